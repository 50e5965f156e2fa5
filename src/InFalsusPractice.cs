using System.Runtime.InteropServices;

namespace InFalsusPractice
{
    public enum UiLanguage
    {
        Chinese,
        English,
        Japanese
    }

    public enum CoachingPracticeScope
    {
        Segment,
        WholeChart
    }

    /// <summary>
    /// Stored as one byte, so values must stay within 0 to 255.
    /// </summary>
    public enum SkyEdgeCurve : byte
    {
        Linear,
        SineOut,
        SineIn
    }

    /// <summary>
    /// Explicit layout fixes the size at 12 bytes; offsets 4 to 7 hold no field, so tempo and
    /// measure data stay apart.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 12)]
    public struct TimingHeader
    {
        [FieldOffset(0)]
        public float Bpm;

        [FieldOffset(8)]
        public float BeatsPerMeasure;
    }
}
