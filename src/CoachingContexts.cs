using System.Collections.Generic;

namespace InFalsusPractice
{
    public static class CoachingConstraints
    {
        public static int KeyboardMask(PracticeNote note) => 0;

        public static CoachingConstraintDetail? Describe(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, int noteIndex) => null;
    }

    public sealed class CoachingMouseContext
    {
        public string Key { get; private set; } = "";
        public bool Flick { get; private set; }
        public bool Field { get; private set; }
        public bool FixedField { get; private set; }
        public string Advice { get; private set; } = "";
        public string ShortAdvice { get; private set; } = "";

        public static CoachingMouseContext Analyze(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, double start, double end) => new CoachingMouseContext();
    }

    public sealed class CoachingHoldContext
    {
        public string Key { get; private set; } = "";

        public static CoachingHoldContext Analyze(IReadOnlyList<PracticeNote> notes, IReadOnlyList<int> order, double start, double end) => new CoachingHoldContext();
    }

    public static class CoachingScenario
    {
        public static string? DiscreteContext(IReadOnlyList<PracticeNote> notes, int noteIndex) => null;

        public static string? At(IReadOnlyList<PracticeNote> notes, int noteIndex) => null;
    }
}
