/*
 * Gathers the user's three probe permissions for the general check and turns them into a
 * DiagnosticRequest for the Internet scenario. The fields hold the current choices and start out
 * permissive: public endpoints and adapter comparison are on, and DNS control uses the first
 * listed choice. Every setter goes through SetOption. BuildDescriptionRequest reads the values at
 * the moment it is called, so the request always reflects the latest choices.
 */
using NetDoctor.Contracts;

namespace NetDoctor.Presentation.ViewModels;

/// <summary>One DNS-control choice, presented readably in the consent form.</summary>
public sealed record ControlDnsChoice(ControlDnsMode Mode, string Title)
{
    /// <summary>
    /// A list control that shows items by their text displays this wording, not the record's
    /// generated text with both Mode and Title.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>The general diagnosis page.</summary>
/// <remarks>
/// The page explains what the diagnosis will measure and lets the user choose which optional
/// probes it may send before it starts.
/// </remarks>
public sealed class GeneralDiagnosisViewModel : DiagnosisPageViewModel
{
    /// <summary>
    /// Never null once constructed, because the constructor assigns it and the ControlDns setter
    /// ignores null.
    /// </summary>
    private ControlDnsChoice _controlDns;
    private bool _contactPublicEndpoints = true;
    private bool _compareAdapters = true;

    /// <summary>When the diagnosis may ask an outside resolver for a comparison.</summary>
    public IReadOnlyList<ControlDnsChoice> ControlDnsChoices { get; } =
    [
        new(ControlDnsMode.WhenNeeded, "Only when DNS misbehaves (recommended)"),
        new(ControlDnsMode.Always, "Always, as a reference"),
        new(ControlDnsMode.Never, "Never"),
    ];

    /// <summary>
    /// ControlDnsChoices is already filled by its property initializer when this body runs, so
    /// index 0 exists and the default is WhenNeeded. The scenario given to the base matches the
    /// Scenario in the request built below.
    /// </summary>
    internal GeneralDiagnosisViewModel(PageServices services) : base(DiagnosticScenario.General, services) =>
        _controlDns = ControlDnsChoices[0];

    /// <summary>Whether the diagnosis may contact the default IPv6 and IPv4 targets.</summary>
    public bool ContactPublicEndpoints
    {
        get => _contactPublicEndpoints;
        set => SetOption(ref _contactPublicEndpoints, value);
    }

    /// <summary>Whether the diagnosis may also measure through other network adapters.</summary>
    public bool CompareAdapters
    {
        get => _compareAdapters;
        set => SetOption(ref _compareAdapters, value);
    }

    /// <summary>The selected DNS-control mode.</summary>
    public ControlDnsChoice ControlDns
    {
        get => _controlDns;
        // A null, such as a selector clearing its selection, is dropped and the previous choice
        // stays. This keeps ControlDns.Mode in BuildDescriptionRequest from dereferencing null.
        set { if (value is not null) SetOption(ref _controlDns, value); }
    }

    /// <summary>Page heading.</summary>
    public string Heading => "Why is my internet not working properly?";

    /// <summary>First paragraph: what the page does.</summary>
    public string Introduction =>
        "NetDoctor checks your connection layer by layer, from the adapter to the web, and explains what it found and how sure it is. " +
        "It only reads settings and sends the small probes listed below; it changes nothing.";

    /// <summary>Start button text.</summary>
    public string StartText => "_Start diagnosis";

    /// <summary>What pressing the button will do, as help text.</summary>
    public string StartHelp => "Sends only the probes listed above. A general diagnosis takes up to a minute.";

    /// <summary>
    /// Each page option maps one-to-one onto a ProbePolicy flag. Adapters.Selection is the
    /// interface picked in the shared adapter picker.
    /// </summary>
    protected override DiagnosticRequest BuildDescriptionRequest() => new()
    {
        Scenario = DiagnosticScenario.General,
        Adapter = Adapters.Selection,
        Probes = new ProbePolicy
        {
            AllowPublicEndpoints = ContactPublicEndpoints,
            ControlDns = ControlDns.Mode,
            AllowAlternateAdapters = CompareAdapters,
        },
    };
}
