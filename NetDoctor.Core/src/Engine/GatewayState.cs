/*
 * Lists the four ways the default gateway can respond, with fixed underlying values.
 */
namespace NetDoctor.Core.Engine;

/// <summary>How the default gateway responded to the diagnosis.</summary>
internal enum GatewayState
{
    Responding = 0,
    Silent = 1,
    Unreachable = 2,
    NoReplies = 3,
}
