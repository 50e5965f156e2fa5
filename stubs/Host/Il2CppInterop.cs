// Stand-in for Il2CppInterop.Runtime (the interop layer BepInEx 6 uses for IL2CPP games): not the real
// library. Each wrapper object owns a block of real unmanaged memory whose first word is its class
// pointer, as in IL2CPP; arrays keep their length and elements there, so spans over them are real.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public const int HeaderSize = 16;
        static readonly Dictionary<IntPtr, Il2CppObjectBase> live = new();
        public IntPtr Pointer { get; }
        /// <summary>A new object of this wrapper's type, with a native block of its own.</summary>
        public Il2CppObjectBase() : this(NewNative(null)) { }
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            if (pointer == IntPtr.Zero) return;
            if (Marshal.ReadIntPtr(pointer) == IntPtr.Zero) Marshal.WriteIntPtr(pointer, ClassRegistry.For(GetType()));
            lock (live) live.TryAdd(pointer, this);
        }
        /// <summary>Allocates a zeroed native object block (header plus room for a few fields).</summary>
        public static IntPtr NewNative(Type type, int extra = 64)
        {
            var block = Marshal.AllocHGlobal(HeaderSize + extra);
            unsafe { new Span<byte>((void*)block, HeaderSize + extra).Clear(); }
            if (type != null) Marshal.WriteIntPtr(block, ClassRegistry.For(type));
            return block;
        }
        /// <summary>The first wrapper made for a native object, as IL2CPP keeps one managed handle per object.</summary>
        public static Il2CppObjectBase Find(IntPtr pointer) { lock (live) return live.TryGetValue(pointer, out var found) ? found : null; }
    }

    /// <summary>Native class pointers: one small block per managed type, mapped back to the type.</summary>
    public static class ClassRegistry
    {
        static readonly Dictionary<Type, IntPtr> pointers = new();
        static readonly Dictionary<IntPtr, Type> types = new();
        public static IntPtr For(Type type)
        {
            lock (pointers)
            {
                if (pointers.TryGetValue(type, out var found)) return found;
                var block = Marshal.AllocHGlobal(64);
                Marshal.WriteIntPtr(block, IntPtr.Zero);
                pointers[type] = block; types[block] = type;
                return block;
            }
        }
        public static Type TypeOf(IntPtr klass) { lock (pointers) return types.TryGetValue(klass, out var type) ? type : null; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Native layout: header (class, monitor), bounds, length, then the elements.</summary>
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        public const int DataOffset = 32;
        protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }
        protected static IntPtr Allocate(long length, int elementSize)
        {
            var block = NewNative(typeof(T[]), (int)(DataOffset - HeaderSize + length * elementSize));
            Marshal.WriteInt64(block, 24, length);
            return block;
        }
        public int Length => (int)Marshal.ReadInt64(Pointer, 24);
        public abstract T this[int index] { get; set; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }
        public unsafe Il2CppStructArray(long size) : base(Allocate(size, sizeof(T))) { }
        public unsafe Il2CppStructArray(T[] items) : this(items.LongLength) { items.CopyTo((Span<T>)this); }
        unsafe Span<T> Elements => new((void*)(Pointer + DataOffset), Length);
        public override T this[int index] { get => Elements[index]; set => Elements[index] = value; }
        public static implicit operator Span<T>(Il2CppStructArray<T> array) => array == null ? Span<T>.Empty : array.Elements;
    }

    /// <summary>Elements are native object pointers; the wrappers are found again by pointer.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }
        public Il2CppReferenceArray(T[] items) : base(Allocate(items.Length, IntPtr.Size)) { for (int i = 0; i < items.Length; i++) this[i] = items[i]; }
        public override T this[int index]
        {
            get => (T)Find(Marshal.ReadIntPtr(Pointer, DataOffset + index * IntPtr.Size));
            set => Marshal.WriteIntPtr(Pointer, DataOffset + index * IntPtr.Size, value?.Pointer ?? IntPtr.Zero);
        }
    }

    /// <summary>Strings are kept managed beside the native block, which holds only the length.</summary>
    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        readonly string[] items;
        public Il2CppStringArray(string[] array) : base(Allocate(array.Length, IntPtr.Size)) { items = (string[])array.Clone(); }
        public override string this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = ClassRegistry.For(typeof(T));
    }

    /// <summary>
    /// The il2cpp_* API over the stand-in's native blocks. Fields are described by a native block
    /// holding the field's offset; methods by a block whose first word is the native entry point.
    /// </summary>
    public static unsafe class IL2CPP
    {
        static readonly Dictionary<(IntPtr, string), IntPtr> fields = new(), methods = new();
        static readonly Dictionary<IntPtr, MemberInfo> fieldMembers = new();

        /// <summary>Registers a field of a class at a native offset (from the object's start); returns its field-info pointer.</summary>
        public static IntPtr RegisterField(Type owner, string name, int offset)
        {
            var klass = ClassRegistry.For(owner);
            lock (fields)
            {
                if (fields.TryGetValue((klass, name), out var known)) return known;
                var info = Marshal.AllocHGlobal(16);
                Marshal.WriteInt64(info, offset);
                fields[(klass, name)] = info;
                fieldMembers[info] = (MemberInfo)owner.GetProperty(name) ?? owner.GetField(name);
                return info;
            }
        }
        /// <summary>Registers the native entry point of a method by name and parameter count.</summary>
        public static IntPtr RegisterMethod(Type owner, string name, int argsCount, IntPtr entry)
        {
            var info = Marshal.AllocHGlobal(16);
            Marshal.WriteIntPtr(info, entry);
            lock (fields) methods[(ClassRegistry.For(owner), name + "/" + argsCount)] = info;
            return info;
        }
        public static uint il2cpp_field_get_offset(IntPtr field) => (uint)Marshal.ReadInt64(field);
        public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount) { lock (fields) return methods.TryGetValue((klass, name + "/" + argsCount), out var m) ? m : IntPtr.Zero; }
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => Marshal.ReadIntPtr(obj);
        public static IntPtr il2cpp_class_get_element_class(IntPtr klass) => ClassRegistry.TypeOf(klass)?.GetElementType() is { } element ? ClassRegistry.For(element) : IntPtr.Zero;
        public static int il2cpp_array_element_size(IntPtr arrayClass) => ClassRegistry.TypeOf(arrayClass)?.GetElementType() is { } element ? SizeOf(element) : 0;
        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name)
        {
            var type = ClassRegistry.TypeOf(klass);
            if (type == null) return IntPtr.Zero;
            lock (fields) if (fields.TryGetValue((klass, name), out var known)) return known;
            return type.GetProperty(name) != null || type.GetField(name) != null ? RegisterField(type, name, -1) : IntPtr.Zero;
        }
        /// <summary>The type pointer of a field is its class pointer here.</summary>
        public static IntPtr il2cpp_field_get_type(IntPtr field) { lock (fields) return fieldMembers.TryGetValue(field, out var m) ? ClassRegistry.For(m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType) : IntPtr.Zero; }
        public static IntPtr il2cpp_class_from_type(IntPtr type) => type;
        public static int il2cpp_class_value_size(IntPtr klass, ref uint align) { var type = ClassRegistry.TypeOf(klass); align = 4; return type != null && type.IsValueType ? SizeOf(type) : IntPtr.Size; }
        /// <summary>Copies a value-type field's bytes out of the object that owns it.</summary>
        public static void il2cpp_field_get_value(IntPtr obj, IntPtr field, void* value)
        {
            MemberInfo member; lock (fields) member = fieldMembers[field];
            var owner = Il2CppObjectBase.Find(obj);
            var boxed = member is PropertyInfo p ? p.GetValue(owner) : ((FieldInfo)member).GetValue(owner);
            var size = SizeOf(boxed.GetType());
            var handle = GCHandle.Alloc(boxed, GCHandleType.Pinned);
            try { Buffer.MemoryCopy((void*)handle.AddrOfPinnedObject(), value, size, size); } finally { handle.Free(); }
        }
        static int SizeOf(Type type) => (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf))!.MakeGenericMethod(type).Invoke(null, null)!;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public struct Il2CppMethodInfo { public IntPtr methodPointer; }

    public interface INativeMethodInfoStruct { IntPtr MethodPointer { get; } }

    public static class UnityVersionHandler
    {
        sealed unsafe class MethodInfoView : INativeMethodInfoStruct
        {
            readonly Il2CppMethodInfo* info;
            public MethodInfoView(Il2CppMethodInfo* info) { this.info = info; }
            public IntPtr MethodPointer => info->methodPointer;
        }
        public static unsafe INativeMethodInfoStruct Wrap(Il2CppMethodInfo* methodPointer) => new MethodInfoView(methodPointer);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public interface IDetour
    {
        void Apply();
        T GenerateTrampoline<T>() where T : Delegate;
    }

    public interface IDetourProvider
    {
        IDetour Create<TDelegate>(IntPtr original, TDelegate target) where TDelegate : Delegate;
    }

    /// <summary>
    /// Native entry points of the game's methods: each is a small jump in executable memory to the
    /// method's code, so that a detour can redirect every call made through the entry point.
    /// </summary>
    public static unsafe class NativeEntry
    {
        [DllImport("libc", SetLastError = true)] static extern IntPtr mmap(IntPtr address, nuint length, int protection, int flags, int fd, nint offset);
        const int ReadWriteExecute = 7, PrivateAnonymous = 0x22;
        static readonly int TargetOffset = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => 8,   // ldr x16, #8; br x16; .quad target
            Architecture.X64 => 6,     // jmp [rip+0]; .quad target
            var other => throw new PlatformNotSupportedException("native entry points on " + other)
        };
        public static IntPtr Create(IntPtr code)
        {
            var entry = mmap(IntPtr.Zero, 4096, ReadWriteExecute, PrivateAnonymous, -1, 0);
            if (entry == new IntPtr(-1)) throw new InvalidOperationException("mmap: " + Marshal.GetLastWin32Error());
            var bytes = (byte*)entry;
            if (TargetOffset == 8) { *(uint*)bytes = 0x58000050; *(uint*)(bytes + 4) = 0xD61F0200; }
            else { bytes[0] = 0xFF; bytes[1] = 0x25; *(int*)(bytes + 2) = 0; }
            Retarget(entry, code);
            return entry;
        }
        public static IntPtr Target(IntPtr entry) => Volatile.Read(ref *(IntPtr*)(entry + TargetOffset));
        public static void Retarget(IntPtr entry, IntPtr code) => Interlocked.Exchange(ref *(IntPtr*)(entry + TargetOffset), code);
    }

    /// <summary>The loader's detour provider: a detour points an entry point at the hook; its trampoline calls the code it pointed at before.</summary>
    public sealed class EntryDetourProvider : IDetourProvider
    {
        public IDetour Create<TDelegate>(IntPtr original, TDelegate target) where TDelegate : Delegate => new EntryDetour(original, target);

        sealed class EntryDetour : IDetour
        {
            readonly IntPtr entry, code;
            readonly Delegate hook;
            public EntryDetour(IntPtr entry, Delegate hook) { this.entry = entry; this.hook = hook; code = NativeEntry.Target(entry); }
            public void Apply() => NativeEntry.Retarget(entry, Marshal.GetFunctionPointerForDelegate(hook));
            public T GenerateTrampoline<T>() where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(code);
        }
    }

    public static class ClassInjector
    {
        public static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (Registered) Registered.Add(typeof(T)); }
    }
}

namespace Il2CppInterop.Runtime.Startup
{
    using Il2CppInterop.Runtime.Injection;

    public sealed class Il2CppInteropRuntime
    {
        public static Il2CppInteropRuntime Instance { get; } = new();
        public IDetourProvider DetourProvider { get; set; } = new EntryDetourProvider();
    }
}
