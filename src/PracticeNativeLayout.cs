/*
 * Checks that IL2CPP-owned memory has the layout the managed record types expect, then reads it
 * directly. NativeJudgementArray confirms that an array's element class and 40-byte stride match
 * JudgementRecord, and reinterprets the elements as a span of that record. Its span helpers do no
 * checks of their own, so Validate runs on the array first. NativeTimingHeader finds a tuple's
 * Item1 field by name, checks its class and 12-byte size, and copies the value into a
 * TimingHeader.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using NativeJudgement = _K._cH;
using NativeTimingValue = _b._t;

namespace InFalsusPractice;

public static class NativeJudgementArray {
    public const int Stride = 40;

    // Reject stale or internal IL2CPP stride changes before any game code
    // writes through a borrowed array span.
    public static void Validate(IntPtr owner) {
        if (owner == IntPtr.Zero) throw new InvalidOperationException("判定数组尚未就绪");
        var arrayClass = IL2CPP.il2cpp_object_get_class(owner);
        if (IL2CPP.il2cpp_class_get_element_class(arrayClass) != Il2CppClassPointerStore<NativeJudgement>.NativeClassPtr)
            throw new InvalidOperationException("判定数组元素类型不匹配");
        var size = IL2CPP.il2cpp_array_element_size(arrayClass);
        // Three conditions must hold: the runtime element size, the managed JudgementRecord size,
        // and NativeJudgement holding no references, so raw bytes can be reinterpreted without
        // hiding object references.
        if (size != Stride || Unsafe.SizeOf<JudgementRecord>() != Stride ||
            RuntimeHelpers.IsReferenceOrContainsReferences<NativeJudgement>())
            throw new InvalidOperationException($"原生判定步长不匹配：{size} 字节，预期 {Stride}");
    }

    /// <summary>
    /// An empty view returns an empty span instead of taking a reference to a first element.
    /// Otherwise the new span covers the same elements, one JudgementRecord per NativeJudgement, so
    /// Length is unchanged.
    /// </summary>
    public static Span<JudgementRecord> FromArrayStart(Span<NativeJudgement> arrayView) =>
        arrayView.IsEmpty
            ? Span<JudgementRecord>.Empty
            : MemoryMarshal.CreateSpan(ref Unsafe.As<NativeJudgement, JudgementRecord>(
                ref MemoryMarshal.GetReference(arrayView)), arrayView.Length);

    public static Span<JudgementRecord> Writable(Il2CppStructArray<NativeJudgement> root) =>
        FromArrayStart(root);

    /// <summary>
    /// Gives the same span as Writable, typed read-only so callers cannot write through it.
    /// </summary>
    public static ReadOnlySpan<JudgementRecord> ReadOnly(Il2CppStructArray<NativeJudgement> root) =>
        Writable(root);
}

public static class NativeTimingHeader {
    public static unsafe TimingHeader Read(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase tuple) {
        if (tuple == null || tuple.Pointer == IntPtr.Zero)
            throw new InvalidOperationException("谱面时序头尚未就绪");
        try {
            var tupleClass = IL2CPP.il2cpp_object_get_class(tuple.Pointer);
            // The field is looked up by name on the object's runtime class, so a missing field is
            // an exception rather than a bad offset.
            var field = IL2CPP.il2cpp_class_get_field_from_name(tupleClass, "Item1");
            if (field == IntPtr.Zero) throw new InvalidOperationException("谱面时序头字段缺失");
            var fieldType = IL2CPP.il2cpp_field_get_type(field);
            var fieldClass = IL2CPP.il2cpp_class_from_type(fieldType);
            if (fieldClass != Il2CppClassPointerStore<NativeTimingValue>.NativeClassPtr)
                throw new InvalidOperationException("谱面时序头类型不匹配");
            uint align = 0;
            var size = IL2CPP.il2cpp_class_value_size(fieldClass, ref align);
            // Both sides must be 12 bytes and TimingHeader must hold no references, because the
            // field's bytes are copied raw into it.
            if (size != 12 || Unsafe.SizeOf<TimingHeader>() != 12 ||
                RuntimeHelpers.IsReferenceOrContainsReferences<TimingHeader>())
                throw new InvalidOperationException($"谱面时序头布局不匹配：{size} 字节");
            TimingHeader header = default;
            // The copy goes into the local header on the stack, and the size checks above keep the
            // write inside it.
            IL2CPP.il2cpp_field_get_value(tuple.Pointer, field, &header);
            return header;
        } finally {
            // Keeps the tuple wrapper reachable until the native reads finish, so the object
            // behind its Pointer stays alive.
            GC.KeepAlive(tuple);
        }
    }
}
