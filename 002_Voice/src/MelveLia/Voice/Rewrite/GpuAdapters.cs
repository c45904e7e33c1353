/*
 * Lists the machine's graphics adapters through DXGI COM methods called directly from vtable
 * pointers, and picks one for GPU work. List creates a factory and walks adapters by index,
 * reading each description. It then asks a second factory for the adapter that DXGI ranks first
 * for high performance, and flags the entries whose name equals it. PickHighPerformance prefers
 * that flagged hardware adapter and otherwise falls back to the hardware adapter with the most
 * dedicated video memory. Every COM pointer obtained is released in a finally block, and the
 * static Last* fields expose how the latest factory creation and enumeration went.
 */
using System.Runtime.InteropServices;

namespace MelveLia.Voice.Rewrite;

/// <summary>Enumerate DXGI adapters and their role hints for GPU detection.</summary>
internal static class GpuAdapters
{
    /// <summary>
    /// Index is the position passed to EnumAdapters1. HighPerformanceFirst is always false when
    /// ListByEnumAdapters builds the record and is set only by List.
    /// </summary>
    public sealed record Info(int Index, string Name, long DedicatedBytes, bool Software, bool HighPerformanceFirst);

    /// <summary>
    /// Fields are laid out in sequence with a Unicode charset so the 128-character description
    /// marshals as inline UTF-16 text; field order must match the native struct because GetDesc1
    /// writes into it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        /// <summary>
        /// These are nuint so the memory sizes are pointer-width, matching the native SIZE_T fields
        /// in both 32- and 64-bit processes.
        /// </summary>
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags; // DXGI_ADAPTER_FLAG
    }

    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;
    private const uint DXGI_GPU_PREFERENCE_HIGH_PERFORMANCE = 2;

    private static readonly Guid IID_IDXGIFactory = new("7b7166ec-21c7-44ae-b21a-c9ae321ae369");
    private static readonly Guid IID_IDXGIFactory1 = new("770aa56d-f0f0-4cb3-9c06-ee171e4a8131");
    private static readonly Guid IID_IDXGIFactory6 = new("c1b6694f-ff09-44a9-b03c-77900a0a1d17");
    private static readonly Guid IID_IDXGIAdapter1 = new("29038f61-3839-4626-91fd-cf373305a240");

    /// <summary>
    /// LastFactoryHr and LastEnumHr are written only by ListByEnumAdapters. LastFactoryHow is
    /// overwritten by every CreateFactory call, so after List it describes the factory made by
    /// HighPerformanceName.
    /// </summary>
    internal static int LastFactoryHr;
    internal static int LastEnumHr;
    internal static string? LastFactoryHow;

    [DllImport("dxgi.dll", ExactSpelling = true, PreserveSig = true)]
    private static extern int CreateDXGIFactory(ref Guid riid, out nint ppFactory);

    [DllImport("dxgi.dll", ExactSpelling = true, PreserveSig = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint ppFactory);

    [DllImport("dxgi.dll", ExactSpelling = true, PreserveSig = true)]
    private static extern int CreateDXGIFactory2(uint flags, ref Guid riid, out nint ppFactory);

    /// <summary>
    /// Two separate factories are created, one per helper. If the high-performance query fails, the
    /// name is null and no entry is flagged. Matching is by description text, so two adapters with
    /// identical names would both be flagged.
    /// </summary>
    public static IReadOnlyList<Info> List()
    {
        var list = ListByEnumAdapters();
        var highPerfName = HighPerformanceName();
        return list.Select(a => a with { HighPerformanceFirst = NamesMatch(a.Name, highPerfName) }).ToList();
    }

    /// <summary>
    /// Example: an integrated adapter with 128 MB and a discrete one with 4 GB, neither flagged,
    /// yields the 4 GB one. OrderByDescending is stable, so on equal memory the lower index wins.
    /// Returns null when every adapter is software or none was found.
    /// </summary>
    public static Info? PickHighPerformance()
    {
        var list = List();
        var hp = list.FirstOrDefault(a => a.HighPerformanceFirst && !a.Software);
        if (hp is not null) return hp;
        return list.Where(a => !a.Software).OrderByDescending(a => a.DedicatedBytes).FirstOrDefault();
    }

    /// <summary>
    /// A null or blank b never matches; both sides are trimmed and compared ignoring case.
    /// </summary>
    private static bool NamesMatch(string a, string? b)
        => !string.IsNullOrWhiteSpace(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<Info> ListByEnumAdapters()
    {
        var list = new List<Info>();
        LastEnumHr = 0;
        var factory = CreateFactory(out LastFactoryHr);
        if (factory == nint.Zero) return list;
        try
        {
            // At most 16 indices are tried. The loop stops at the first negative HRESULT, which
            // includes the not-found code DXGI returns past the last adapter.
            for (uint i = 0; i < 16; i++)
            {
                var hr = VTable.CalliEnumAdapters1(factory, i, out var adapter);
                LastEnumHr = hr;
                if (hr < 0) break;
                if (adapter == nint.Zero) break;
                try
                {
                    // An adapter whose GetDesc1 fails is skipped but still released, so the Index
                    // values in the list can have gaps.
                    if (VTable.CalliGetDesc1(adapter, out var desc) >= 0)
                    {
                        var software = (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0;
                        // The fixed-size marshalled string may carry trailing nulls; trimming them
                        // lets NamesMatch compare it with the name from HighPerformanceName.
                        var name = desc.Description.TrimEnd('\0');
                        list.Add(new Info(
                            Index: (int)i,
                            Name: name,
                            DedicatedBytes: (long)desc.DedicatedVideoMemory,
                            Software: software,
                            HighPerformanceFirst: false));
                    }
                }
                finally { Marshal.Release(adapter); }
            }
        }
        finally { Marshal.Release(factory); }
        return list;
    }

    /// <summary>
    /// Only index 0 of the high-performance ordering is read. Null results when the factory does
    /// not support IDXGIFactory6 or any step fails.
    /// </summary>
    private static string? HighPerformanceName()
    {
        var factory = CreateFactory(out _);
        if (factory == nint.Zero) return null;
        try
        {
            // Copied to a local because the call takes the GUID by ref, which a static readonly
            // field cannot supply.
            var iid6 = IID_IDXGIFactory6;
            var hr = VTable.CalliQueryInterface(factory, ref iid6, out var factory6);
            if (hr < 0 || factory6 == nint.Zero) return null;
            try
            {
                var iidAdapter = IID_IDXGIAdapter1;
                hr = VTable.CalliEnumAdapterByGpuPreference(factory6, 0, DXGI_GPU_PREFERENCE_HIGH_PERFORMANCE, ref iidAdapter, out var adapter);
                if (hr < 0 || adapter == nint.Zero) return null;
                try
                {
                    if (VTable.CalliGetDesc1(adapter, out var desc) >= 0)
                        return desc.Description.TrimEnd('\0');
                }
                finally { Marshal.Release(adapter); }
            }
            finally { Marshal.Release(factory6); }
        }
        finally { Marshal.Release(factory); }
        return null;
    }

    /// <summary>
    /// Tries newer creation functions first and falls back to older interfaces. On failure hr holds
    /// the last attempt's result and zero is returned.
    /// </summary>
    private static nint CreateFactory(out int hr)
    {
        var iid6 = IID_IDXGIFactory6;
        hr = CreateDXGIFactory2(0, ref iid6, out var f);
        if (hr >= 0 && f != nint.Zero) { LastFactoryHow = "CreateDXGIFactory2/Factory6"; return f; }

        var iid1 = IID_IDXGIFactory1;
        hr = CreateDXGIFactory2(0, ref iid1, out f);
        if (hr >= 0 && f != nint.Zero) { LastFactoryHow = "CreateDXGIFactory2/Factory1"; return f; }

        hr = CreateDXGIFactory1(ref iid1, out f);
        if (hr >= 0 && f != nint.Zero) { LastFactoryHow = "CreateDXGIFactory1/Factory1"; return f; }

        var iid = IID_IDXGIFactory;
        hr = CreateDXGIFactory(ref iid, out f);
        if (hr >= 0 && f != nint.Zero) { LastFactoryHow = "CreateDXGIFactory/Factory"; return f; }

        LastFactoryHow = "failed";
        return nint.Zero;
    }

    /// <summary>
    /// Each call reads the object's vtable pointer from its first word and loads the function
    /// pointer at the given slot. It wraps that pointer in a delegate of the matching signature and
    /// passes the object itself as the first argument. Slot 0 is QueryInterface.
    /// </summary>
    private static class VTable
    {
        private const int SlotEnumAdapters1 = 12;
        private const int SlotGetDesc1 = 10;
        private const int SlotEnumAdapterByGpuPreference = 29;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int QueryInterfaceDel(nint obj, ref Guid iid, out nint ppv);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapters1Del(nint factory, uint index, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumByPrefDel(nint factory, uint index, uint preference, ref Guid riid, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Del(nint adapter, out DXGI_ADAPTER_DESC1 desc);

        public static int CalliQueryInterface(nint obj, ref Guid iid, out nint ppv)
        { ppv = nint.Zero; return QueryInterfaceDelegate(Get(obj, 0))(obj, ref iid, out ppv); }

        public static int CalliEnumAdapters1(nint factory, uint index, out nint adapter)
        { adapter = nint.Zero; return EnumAdapters1Delegate(Get(factory, SlotEnumAdapters1))(factory, index, out adapter); }

        public static int CalliGetDesc1(nint adapter, out DXGI_ADAPTER_DESC1 desc)
        { desc = default; return GetDesc1Delegate(Get(adapter, SlotGetDesc1))(adapter, out desc); }

        public static int CalliEnumAdapterByGpuPreference(nint factory, uint index, uint preference, ref Guid riid, out nint adapter)
        { adapter = nint.Zero; return EnumByPrefDelegate(Get(factory, SlotEnumAdapterByGpuPreference))(factory, index, preference, ref riid, out adapter); }

        /// <summary>
        /// Example: in a 64-bit process, slot 12 is read at the vtable address plus 96 bytes.
        /// </summary>
        private static nint Get(nint obj, int slot)
        {
            var vtable = Marshal.ReadIntPtr(obj);
            return Marshal.ReadIntPtr(vtable, slot * nint.Size);
        }

        /// <summary>
        /// A new delegate is built on every call; none are cached.
        /// </summary>
        private static QueryInterfaceDel QueryInterfaceDelegate(nint fn) => Marshal.GetDelegateForFunctionPointer<QueryInterfaceDel>(fn);
        private static EnumAdapters1Del EnumAdapters1Delegate(nint fn) => Marshal.GetDelegateForFunctionPointer<EnumAdapters1Del>(fn);
        private static EnumByPrefDel EnumByPrefDelegate(nint fn) => Marshal.GetDelegateForFunctionPointer<EnumByPrefDel>(fn);
        private static GetDesc1Del GetDesc1Delegate(nint fn) => Marshal.GetDelegateForFunctionPointer<GetDesc1Del>(fn);
    }
}
