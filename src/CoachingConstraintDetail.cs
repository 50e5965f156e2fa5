/*
 * Plain data holder for one coaching constraint's names, span, rate and masks.
 */
namespace InFalsusPractice;

public sealed class CoachingConstraintDetail {
    public string? Name, Sequence, Role, Drill, ShortDrill;
    public double Start, End, PeakRate;
    public int HeldMask, RequiredMask, PairMask;
}
