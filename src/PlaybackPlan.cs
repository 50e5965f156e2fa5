/*
 * Works out where audio resumes and at what counter value playback should begin, turning a
 * negative audio time into extra lead before the music starts at zero.
 */
using System;

namespace InFalsusPractice;

public readonly struct PlaybackPlan {
    public readonly double AudioBase;
    public readonly long Anchor;

    PlaybackPlan(double audioBase, long anchor) {
        AudioBase = audioBase;
        Anchor = anchor;
    }

    /// <summary>
    /// True only for mode 2 with audio starting at exactly 0 and an anchor still ahead of now.
    /// </summary>
    public static bool IsFutureStart(int mode, double audioBase, long anchor, long now) =>
        mode == 2 && audioBase == 0d && anchor > now;

    public static PlaybackPlan Resume(double audioTime, double speed, long now,
        long frequency, double minimumLead) {
        var start = Math.Max(0d, audioTime);
        // Lead is the larger of minimumLead and the scaled wait until time zero. For audioTime −2,
        // speed 2 and minimumLead 0.05, lead is max(0.05, 1) = 1. At a frequency of 10,000,000 the
        // anchor becomes now + 10,000,000, and audio starts from 0.
        var lead = Math.Max(minimumLead, Math.Max(0d, -audioTime) / speed);
        return new PlaybackPlan(start, now + (long)Math.Ceiling(lead * frequency));
    }
}
