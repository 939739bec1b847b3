/*
 * Enumerations of view-model state: page run phases, disclosure status, adapter list loading, the
 * selected page, and a tone scale from Neutral to Danger.
 */
namespace NetDoctor.Presentation.ViewModels;

public enum PageState
{
    Preparing,
    Ready,
    Checking,
    ConfirmingLoad,
    Running,
    Stopping,
    Finished,
    Failed
}

public enum DisclosureStatus
{
    Loading,
    Current,
    Updating,
    InvalidOptions,
    Failed
}

/// <summary>
/// State of the network adapter list.
/// </summary>
public enum AdapterListState { Loading, Ready, Failed }

public enum Page { Internet, Gaming }

public enum Tone { Neutral, Success, Info, Warning, Danger }
