namespace InFalsusPractice;

public interface IPreviewSelection
{
    ProjectionSelectionMode Mode { get; }
    double? SelectedTime { get; }
    bool ConfirmPending { get; }
    void Browse(double time);
    void Cancel();
    void SelectMode(ProjectionSelectionMode mode);
    double PointerTime(double playback, double duration);
    bool TryConfirm(out double target);
}

/// <summary>
/// A review-only time selection. It deliberately does not know about music or
/// objects and owns no resources: confirmation merely exposes a target for the
/// ordinary practice seek path to consume.
/// </summary>
public sealed class PreviewSelection : IPreviewSelection
{
    /// <summary>
    /// _run starts at -1 so the first Observe always resets, assuming callers never pass -1 as a
    /// run id.
    /// </summary>
    int _run = -1, _loopCount;
    bool _wasEnabled;
    double _confirmed;
    public ProjectionSelectionMode Mode { get; private set; } = ProjectionSelectionMode.Preview;
    public double? SelectedTime { get; private set; }
    public bool ConfirmPending { get; private set; }

    public void Observe(int run, bool playing, bool enabled,
                        bool seeking, double time, int loopCount = 0)
    {
        // A new run or a stopped song discards selection and mode before anything else is checked.
        if (_run != run || !playing) { Reset(); _run = run; }
        // Looping or switching the overlay off abandons both browsing and any pending
        // confirmation.
        if (loopCount != _loopCount || (_wasEnabled && !enabled)) Cancel();
        // A seek invalidates an unconfirmed browsing point; a seek that lands
        // on the confirmed point consumes it.
        if (seeking && (!ConfirmPending || Math.Abs(time - _confirmed) < 0.005))
            Cancel();
        _loopCount = loopCount;
        _wasEnabled = enabled;
        // While disabled no confirmation stays pending, though SelectedTime may survive if nothing
        // above cancelled it.
        if (!enabled) ConfirmPending = false;
    }

    public void Reset()
    {
        Cancel();
        Mode = ProjectionSelectionMode.Preview;
        _loopCount = 0;
        _wasEnabled = false;
    }
    public void Browse(double time)
    {
        // NaN must not compare as a valid target.
        if (!double.IsFinite(time)) return;
        SelectedTime = time;
        ConfirmPending = false;
    }
    public void Cancel() { SelectedTime = null; ConfirmPending = false; }
    public void SelectMode(ProjectionSelectionMode mode)
    {
        // Reject undefined enum values.
        if (Enum.IsDefined(mode)) Mode = mode;
    }
    /// <summary>Presentation-only display clamp; this neither moves nor owns the song.</summary>
    public double PointerTime(double playback, double duration)
    {
        // A non-finite or non-positive duration collapses the range to zero, so every pointer then
        // reads 0.
        double endpoint = double.IsFinite(duration) && duration > 0.0 ? duration : 0.0;
        double time = SelectedTime ?? playback;
        return double.IsFinite(time) ? Math.Clamp(time, 0.0, endpoint) : 0.0;
    }

    public bool TryConfirm(out double target)
    {
        target = 0.0;
        // A second confirm is refused until the pending seek is consumed or cancelled; browsing
        // again clears the pending flag.
        if (SelectedTime is not double time || ConfirmPending) return false;
        target = _confirmed = time;
        ConfirmPending = true;
        // Keep the selected point highlighted until the seek consumes it.
        return true;
    }

}
