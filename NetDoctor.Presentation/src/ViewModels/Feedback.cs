/*
 * Keeps two bindable messages. One is an announcement that is set to be heard. The other is a
 * short message that clears itself after a fixed time. A new short message replaces the old one,
 * disposes the old timer and bumps a generation counter. The clearing callback runs on the
 * captured interface context and clears only if no newer message has taken over since it was
 * scheduled.
 */
namespace NetDoctor.Presentation.ViewModels;

/// <summary>The two ways the interface speaks: a short message that shows the whole time it is needed, and one that must be heard while it is no longer shown.</summary>
public sealed class Feedback : Mvvm.ObservableObject, IDisposable
{
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context;
    /// <summary>
    /// Holds only the latest message's timer; it is replaced on each ShowTransient and disposed by
    /// Dispose.
    /// </summary>
    private ITimer? _timer;
    /// <summary>
    /// Numbers each short message, so a clearing callback that was already queued for an older
    /// message can tell that it is stale.
    /// </summary>
    private int _transientGeneration;
    private string? _announcement;
    private string? _transientMessage;
    private bool _transientMessageIsError;

    /// <summary>How long a short message is left to be seen.</summary>
    public static readonly TimeSpan TransientMessageDuration = TimeSpan.FromSeconds(5);

    /// <summary>Captures the interface's context, when there is one, so that timers and announcements are raised where they may be.</summary>
    public Feedback(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        // Whatever context is current at construction is kept, so the object should be built on
        // the interface's thread for clearing to happen there.
        _context = SynchronizationContext.Current;
    }

    /// <summary>The text to be announced; each announcement raises <see cref="Mvvm.ObservableObject.PropertyChanged"/>, so that the same text may be spoken twice in a row.</summary>
    public string? Announcement
    {
        get => _announcement;
        private set => SetProperty(ref _announcement, value);
    }

    /// <summary>The short message that is currently shown, or <c>null</c>.</summary>
    public string? TransientMessage
    {
        get => _transientMessage;
        private set => SetProperty(ref _transientMessage, value);
    }

    /// <summary>Whether the current short message is about an error.</summary>
    public bool TransientMessageIsError
    {
        get => _transientMessageIsError;
        private set => SetProperty(ref _transientMessageIsError, value);
    }

    /// <summary>Says the text aloud; the announcement is cleared first, so that the same text may be announced again after a repeated attempt, which raises <see cref="Mvvm.ObservableObject.PropertyChanged"/> again and is heard again.</summary>
    public void Announce(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        Announcement = null;
        Announcement = text;
    }

    /// <summary>Shows a short message for <see cref="TransientMessageDuration"/>, replacing and restarting any message still shown.</summary>
    public void ShowTransient(string message, bool isError)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Stops the previous message's timer, so a replaced message's time cannot cut the new one
        // short.
        _timer?.Dispose();
        TransientMessageIsError = isError;
        // The same message shown again is a fresh message: clearing first raises PropertyChanged again, so that it is heard again.
        TransientMessage = null;
        TransientMessage = message;
        // For example, message A gets generation 1 and B, shown two seconds later, gets 2. If A's
        // callback was already posted, it finds 1 ≠ 2 and leaves B shown for its full five
        // seconds.
        var generation = ++_transientGeneration;
        // The timer's callback may not touch the interface of its own accord, so that which is seen does not depend on a race between the timer's thread and the interface's; where there is no interface's context at all, nothing would be seen in any case.
        _timer = _time.CreateTimer(_ => OnUiThread(() => { if (generation == _transientGeneration) { TransientMessage = null; } }), null, TransientMessageDuration, Timeout.InfiniteTimeSpan);
    }

    /// <inheritdoc/>
    public void Dispose() => _timer?.Dispose();

    /// <summary>Runs the action where a timer's callback is allowed to be, when there is an interface's context to run it in.</summary>
    private void OnUiThread(Action action)
    {
        var context = _context;
        // Runs the action at once when there is no captured context or when it is already running
        // on that context; otherwise it posts the action to the context.
        if (context is null || SynchronizationContext.Current == context)
        {
            action();
        }
        else
        {
            context.Post(_ => action(), null);
        }
    }
}
