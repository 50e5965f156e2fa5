/*
 * Rewrites native judgement records in place for a seek. Each record in a range loses its result
 * and is marked finalized when its time lies before the target, and the finalized count is
 * returned. The pointer overload reads a pointer and length pair from native memory and forwards
 * them to the span overload.
 */
using System;
using System.Runtime.InteropServices;

namespace InFalsusPractice;

/// <summary>
/// An in-place view of the game's 40-byte native judgement record.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = NativeJudgementArray.Stride)]
public struct JudgementRecord
{
    [FieldOffset(0)]
    public int Id;

    [FieldOffset(8)]
    public double AbsoluteMs;

    [FieldOffset(24)]
    public byte Result;

    [FieldOffset(25)]
    public byte Finalized;
}

public static class JudgementBuffer
{
    public static unsafe int Reset(
        IntPtr spanData,
        int start,
        int end,
        double targetMs)
    {
        if (spanData == IntPtr.Zero)
            throw new InvalidOperationException("判定缓冲区尚未就绪");
        // spanData points at a data pointer followed by an int length.
        var data = Marshal.ReadIntPtr(spanData);
        int length = Marshal.ReadInt32(spanData, IntPtr.Size);
        if (start < 0 || end < start || end > length ||
            (end != 0 && data == IntPtr.Zero))
            throw new InvalidOperationException("判定缓冲区范围不正确");
        return Reset(
            new Span<JudgementRecord>(data.ToPointer(), length),
            start,
            end,
            targetMs
        );
    }

    public static int Reset(Span<JudgementRecord> span, int start, int end, double targetMs)
    {
        if (start < 0 || end < start || end > span.Length)
            throw new InvalidOperationException("判定缓冲区范围不正确");
        int skipped = 0;
        for (int i = start; i < end; i++) {
            ref var value = ref span[i];
            // A non-finite time throws after earlier records in the range were already rewritten.
            if (!double.IsFinite(value.AbsoluteMs))
                throw new InvalidOperationException("判定时间无效");
            value.Result = 0;
            // The comparison is strict: with targetMs 5000, records at 4000, 5000 and 6000
            // finalize only the first, so 1 is returned.
            value.Finalized = (byte)(value.AbsoluteMs < targetMs ? 1 : 0);
            skipped += value.Finalized;
        }
        return skipped;
    }
}
