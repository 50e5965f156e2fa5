namespace InFalsusPractice;

public sealed class ProjectionMotion
{
    public const double Duration = .10;
    bool _ready, _moving;
    int _run;
    double _target, _from, _start, _span, _lastNow;
    public bool Moving => _moving;
    public void Reset() => _ready = _moving = false;

    /// <summary>Time is supplied by the caller.</summary>
    public double Observe(int run, double target, bool selected, double span,
                          double now, bool blocked)
    {
        // A non-finite clock reuses the last time so the animation neither jumps nor yields NaN.
        if (!double.IsFinite(now)) now = _ready ? _lastNow : 0.0;
        // Spans and targets are compared exactly; any change, or deselection, ends the animation
        // by snapping.
        bool reuse = _ready && run == _run && span == _span && target == _target && selected;
        // Time running backwards also snaps, since Sample would otherwise clamp to the start
        // position.
        if (!reuse || blocked || now < _lastNow) Snap(run, target, span, now);
        _lastNow = now;
        return Sample(now);
    }
    /// <summary>
    /// Animate toward a wheel target, starting at most 20% of the span behind
    /// or 8% ahead of it.
    /// </summary>
    public void Wheel(int run, double target, double span, double now)
    {
        // The start point is sampled before validation so an in-flight animation continues from
        // where it is drawn.
        double from = _ready && run == _run && span == _span ? Sample(now) : target;
        if (!double.IsFinite(now) || !double.IsFinite(target) || !double.IsFinite(span) || span <= 0.0)
            return;
        // A new chart, block, or field span pages instead of stretching one
        // continuous wheel detent over several screenfuls.
        if (Math.Abs(target - from) > span * .25 || Math.Abs(target - from) < 1e-9)
        { Snap(run, target, span, now); return; }
        // E.g. span 10 and target 50 clamp the start to 48..50.8, so one detent never sweeps far.
        _from = Math.Clamp(from, target - span * .2, target + span * .08);
        _target = target; _run = run; _span = span; _start = _lastNow = now;
        _ready = _moving = true;
    }
    public void Snap(int run, double target, double span, double now)
    {
        _ready = true; _moving = false; _run = run; _target = _from = target;
        _span = span; _start = _lastNow = double.IsFinite(now) ? now : 0.0;
    }
    double Sample(double now)
    {
        if (!_moving) return _target;
        double t = Math.Clamp((now - _start) / Duration, 0.0, 1.0);
        if (t >= 1.0) { _moving = false; return _target; }
        double inverse = 1.0 - t;
        // Cubic ease-out: at t = 0.5 the position is 87.5% of the way to the target.
        return _from + (_target - _from) * (1.0 - inverse * inverse * inverse);
    }
}
