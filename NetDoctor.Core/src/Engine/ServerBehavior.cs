/*
 * Lists five ways a queried server can behave, numbered explicitly from zero.
 */
namespace NetDoctor.Core.Engine;

/// <summary>How a queried server behaved.</summary>
internal enum ServerBehavior
{
    Answering = 0,
    Mismatched = 1,
    Refusing = 2,
    Failing = 3,
    Silent = 4,
}
