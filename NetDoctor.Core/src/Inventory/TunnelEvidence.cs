namespace NetDoctor.Core.Inventory;

/// <summary>The strength of the identification behind a tunnel or VPN verdict.</summary>
public enum TunnelEvidence
{
    /// <summary>No specific tunnelling identity was found.</summary>
    None = 0,

    /// <summary>Only weak, shared signals.</summary>
    Possible = 1,

    /// <summary>A named tunnelling family was recognised.</summary>
    Identified = 2,
}
