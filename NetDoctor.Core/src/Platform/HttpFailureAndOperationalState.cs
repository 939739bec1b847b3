/*
 * Declares two status enumerations: the categories an HTTP failure is sorted into, and an
 * adapter's operational state, numbered implicitly in declaration order.
 */
namespace NetDoctor.Core.Platform;

/// <summary>The classification of an HTTP failure.</summary>
public enum HttpFailure
{
    None = 0,
    NameResolution = 1,
    Connection = 2,
    Tls = 3,
    Proxy = 4,
    Timeout = 5,
    Other = 6,
}

/// <summary>How an adapter reports being operational, standardised across Windows drivers.</summary>
public enum OperationalState
{
    Up,
    Down,
    Testing,
    Unknown,
    Dormant,
    NotPresent,
    LowerLayerDown,
}
