/*
 * Keeps music pitch steady when the playback speed changes, using pitch-shift DSP effects attached
 * to an FMOD channel through native calls. The first use loads the game's FMOD library once per
 * process and binds the exports into static delegates that all instances share. Each instance owns
 * at most one channel and its pair of DSP handles. Apply creates and attaches the pair when the
 * channel changes, then updates their pitch for the current speed. Dispose detaches and releases
 * the pair, and Apply calls it itself when preservation is off or the speed is about 1.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace InFalsusPractice;

public sealed class PitchPreserver {
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int CreateCall(IntPtr system, int type, out IntPtr dsp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int FloatCall(IntPtr dsp, int index, float value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int AddCall(IntPtr channel, int index, IntPtr dsp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int RemoveCall(IntPtr channel, IntPtr dsp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int DspCall(IntPtr dsp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int PausedCall(IntPtr channel, out int paused);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int FormatCall(IntPtr system, out int frequency, out int speakerMode, out int rawChannels);

    /// <summary>
    /// The library handle and delegates are static, so they are bound once. A non-zero _library
    /// marks initialization as done.
    /// </summary>
    static IntPtr _library;
    static CreateCall _create;
    static FloatCall _setFloat;
    static AddCall _add;
    static RemoveCall _remove;
    static DspCall _release, _reset;
    static PausedCall _paused;
    static FormatCall _format;
    /// <summary>
    /// These are per instance: the channel the DSPs were attached to, and the two pitch-shift DSPs.
    /// All three are zero when nothing is attached.
    /// </summary>
    IntPtr _channel, _first, _second;

    static T Function<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    static void Initialize() {
        if (_library != IntPtr.Zero) return;
        _library = NativeLibrary.Load(Path.Combine(BepInEx.Paths.GameRootPath, "infalsus_Data",
            "Plugins", "x86_64", "fmodstudio.dll"));
        _create = Function<CreateCall>("FMOD5_System_CreateDSPByType");
        _setFloat = Function<FloatCall>("FMOD5_DSP_SetParameterFloat");
        _add = Function<AddCall>("FMOD5_Channel_AddDSP");
        _remove = Function<RemoveCall>("FMOD5_Channel_RemoveDSP");
        _release = Function<DspCall>("FMOD5_DSP_Release");
        _reset = Function<DspCall>("FMOD5_DSP_Reset");
        _paused = Function<PausedCall>("FMOD5_Channel_GetPaused");
        _format = Function<FormatCall>("FMOD5_System_GetSoftwareFormat");
    }

    /// <summary>
    /// Any FMOD result other than 0 becomes an exception that names the step and carries the
    /// numeric code.
    /// </summary>
    static void Check(int status, string operation) {
        if (status != 0) throw new InvalidOperationException($"{operation} FMOD={status}");
    }

    public void Apply(IntPtr system, IntPtr channel, double speed, bool preservePitch) {
        // Speeds within 0.0001 of 1 need no correction, so the effects are removed rather than
        // kept at a neutral setting.
        if (!preservePitch || Math.Abs(speed - 1d) < 0.0001) {
            Dispose();
            return;
        }
        Initialize();
        if (system == IntPtr.Zero || channel == IntPtr.Zero)
            throw new InvalidOperationException("音乐通道尚未就绪");
        // The DSP pair is rebuilt only for a new channel or after a teardown. Later calls on the
        // same channel reach the parameter update at the bottom directly.
        if (_channel != channel || _first == IntPtr.Zero) {
            Dispose();
            _channel = channel;
            try {
                // FMOD_DSP_TYPE_PITCHSHIFT.
                Check(_create(system, 13, out _first), "Create pitch DSP");
                Check(_create(system, 13, out _second), "Create pitch DSP");
                // Parameter 1 is set to 512 on both DSPs, as the step label says, for the FFT
                // window.
                Check(_setFloat(_first, 1, 512f), "Pitch FFT window");
                Check(_setFloat(_second, 1, 512f), "Pitch FFT window");
                Check(_add(channel, -3, _first), "Attach pitch DSP");
                Check(_add(channel, -3, _second), "Attach pitch DSP");
            } catch {
                Dispose();
                throw;
            }
        }
        // Two shifters in series multiply, so each gets the square root of the total correction
        // 1/speed. For speed 1.5, each gets sqrt(1/1.5) ≈ 0.8165 and together they give 0.667. The
        // speed is first clamped to the session's minimum and maximum.
        var correction = (float)Math.Sqrt(1d / Math.Clamp(speed, PracticeSession.MinimumSpeed, PracticeSession.MaximumSpeed));
        Check(_setFloat(_first, 0, correction), "Pitch correction");
        Check(_setFloat(_second, 0, correction), "Pitch correction");
    }

    public void ResetBuffers() {
        // Clears the internal history of each existing DSP. Missing DSPs are skipped, so calling
        // this with nothing attached does nothing.
        if (_first != IntPtr.Zero) Check(_reset(_first), "Reset pitch history");
        if (_second != IntPtr.Zero) Check(_reset(_second), "Reset pitch history");
    }

    public static bool ChannelPaused(IntPtr channel) {
        Initialize();
        // A zero channel or a failed query reads as not paused instead of throwing.
        return channel != IntPtr.Zero && _paused(channel, out var paused) == 0 && paused != 0;
    }

    public static int SampleRate(IntPtr system) {
        Initialize();
        Check(_format(system, out var frequency, out _, out _), "Read mixer format");
        // The mixer's software output rate, never below 1, so callers can divide by it.
        return Math.Max(1, frequency);
    }

    public void Dispose() {
        if (_first != IntPtr.Zero) {
            // Return codes are ignored here, so a failed detach still proceeds to release and
            // clear the handles.
            if (_channel != IntPtr.Zero) _remove(_channel, _first);
            _release(_first);
        }
        if (_second != IntPtr.Zero) {
            if (_channel != IntPtr.Zero) _remove(_channel, _second);
            _release(_second);
        }
        _channel = _first = _second = IntPtr.Zero;
    }
}
