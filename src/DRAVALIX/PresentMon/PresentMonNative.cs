/*
 * P/Invoke declarations for the PresentMon API2 loader library, with enums and structs laid out to
 * match the native types. A session handle comes from pmOpenSession, and query registration,
 * process tracking and closing all take that handle. Each registered query yields its own handle,
 * which polling or frame consumption uses and the matching free call releases. Every import
 * returns the native int status code and nothing here checks it, so callers must.
 */
using System;
using System.Runtime.InteropServices;

namespace DRAVALIX.PresentMon;

/// <summary>
/// P/Invoke bindings to PresentMon API2 (PresentMonAPI2Loader.dll).
/// </summary>
internal static class PresentMonNative
{
    /// <summary>
    /// The runtime resolves this name only when an import is first called, so a missing DLL shows
    /// up as DllNotFoundException at that call rather than at startup.
    /// </summary>
    private const string DllName = "PresentMonAPI2Loader.dll";

    // ---- Enums ----
    internal enum PM_METRIC
    {
        /// <summary>
        /// Members after the first take implicit sequential values, so each member's position is
        /// its native value (PM_METRIC_GPU_VENDOR is 2). Inserting or reordering a member shifts
        /// every later value.
        /// </summary>
        PM_METRIC_APPLICATION = 0, PM_METRIC_SWAP_CHAIN_ADDRESS, PM_METRIC_GPU_VENDOR, PM_METRIC_GPU_NAME,
        PM_METRIC_CPU_VENDOR, PM_METRIC_CPU_NAME, PM_METRIC_CPU_START_TIME, PM_METRIC_CPU_START_QPC,
        PM_METRIC_CPU_FRAME_TIME, PM_METRIC_CPU_BUSY, PM_METRIC_CPU_WAIT, PM_METRIC_DISPLAYED_FPS,
        PM_METRIC_PRESENTED_FPS, PM_METRIC_GPU_TIME, PM_METRIC_GPU_BUSY, PM_METRIC_GPU_WAIT,
        PM_METRIC_DROPPED_FRAMES, PM_METRIC_DISPLAYED_TIME, PM_METRIC_SYNC_INTERVAL, PM_METRIC_PRESENT_FLAGS,
        PM_METRIC_PRESENT_MODE, PM_METRIC_PRESENT_RUNTIME, PM_METRIC_ALLOWS_TEARING, PM_METRIC_GPU_LATENCY,
        PM_METRIC_DISPLAY_LATENCY, PM_METRIC_CLICK_TO_PHOTON_LATENCY, PM_METRIC_GPU_SUSTAINED_POWER_LIMIT,
        PM_METRIC_GPU_POWER, PM_METRIC_GPU_VOLTAGE, PM_METRIC_GPU_FREQUENCY, PM_METRIC_GPU_TEMPERATURE,
        PM_METRIC_GPU_FAN_SPEED, PM_METRIC_GPU_UTILIZATION, PM_METRIC_GPU_RENDER_COMPUTE_UTILIZATION,
        PM_METRIC_GPU_MEDIA_UTILIZATION, PM_METRIC_GPU_POWER_LIMITED, PM_METRIC_GPU_TEMPERATURE_LIMITED,
        PM_METRIC_GPU_CURRENT_LIMITED, PM_METRIC_GPU_VOLTAGE_LIMITED, PM_METRIC_GPU_UTILIZATION_LIMITED,
        PM_METRIC_GPU_MEM_POWER, PM_METRIC_GPU_MEM_VOLTAGE, PM_METRIC_GPU_MEM_FREQUENCY,
        PM_METRIC_GPU_MEM_EFFECTIVE_FREQUENCY, PM_METRIC_GPU_MEM_TEMPERATURE, PM_METRIC_GPU_MEM_SIZE,
        PM_METRIC_GPU_MEM_USED, PM_METRIC_GPU_MEM_UTILIZATION, PM_METRIC_GPU_MEM_MAX_BANDWIDTH,
        PM_METRIC_GPU_MEM_WRITE_BANDWIDTH, PM_METRIC_GPU_MEM_READ_BANDWIDTH, PM_METRIC_GPU_MEM_POWER_LIMITED,
        PM_METRIC_GPU_MEM_TEMPERATURE_LIMITED, PM_METRIC_GPU_MEM_CURRENT_LIMITED,
        PM_METRIC_GPU_MEM_VOLTAGE_LIMITED, PM_METRIC_GPU_MEM_UTILIZATION_LIMITED,
        PM_METRIC_CPU_UTILIZATION, PM_METRIC_CPU_POWER_LIMIT, PM_METRIC_CPU_POWER, PM_METRIC_CPU_TEMPERATURE,
        PM_METRIC_CPU_FREQUENCY, PM_METRIC_CPU_CORE_UTILITY, PM_METRIC_APPLICATION_FPS,
        PM_METRIC_FRAME_TYPE, PM_METRIC_ANIMATION_ERROR, PM_METRIC_ALL_INPUT_TO_PHOTON_LATENCY,
        PM_METRIC_INSTRUMENTED_LATENCY, PM_METRIC_ANIMATION_TIME, PM_METRIC_GPU_EFFECTIVE_FREQUENCY,
        PM_METRIC_GPU_VOLTAGE_REGULATOR_TEMPERATURE, PM_METRIC_GPU_MEM_EFFECTIVE_BANDWIDTH,
        PM_METRIC_GPU_OVERVOLTAGE_PERCENT, PM_METRIC_GPU_TEMPERATURE_PERCENT, PM_METRIC_GPU_POWER_PERCENT,
        PM_METRIC_GPU_FAN_SPEED_PERCENT, PM_METRIC_GPU_CARD_POWER, PM_METRIC_PRESENT_START_TIME,
        PM_METRIC_PRESENT_START_QPC, PM_METRIC_BETWEEN_PRESENTS, PM_METRIC_IN_PRESENT_API,
        PM_METRIC_BETWEEN_DISPLAY_CHANGE, PM_METRIC_UNTIL_DISPLAYED, PM_METRIC_RENDER_PRESENT_LATENCY,
        PM_METRIC_BETWEEN_SIMULATION_START, PM_METRIC_PC_LATENCY, PM_METRIC_DISPLAYED_FRAME_TIME,
        PM_METRIC_BETWEEN_APP_START, PM_METRIC_PRESENTED_FRAME_TIME, PM_METRIC_FLIP_DELAY,
        PM_METRIC_PROCESS_ID, PM_METRIC_SESSION_START_QPC,
    }

    internal enum PM_STAT
    {
        /// <summary>
        /// The values are implicit and sequential, and the percentiles are not in sorted order:
        /// PM_STAT_PERCENTILE_99 is 2 and PM_STAT_PERCENTILE_01 is 5.
        /// </summary>
        PM_STAT_NONE = 0, PM_STAT_AVG, PM_STAT_PERCENTILE_99, PM_STAT_PERCENTILE_95, PM_STAT_PERCENTILE_90,
        PM_STAT_PERCENTILE_01, PM_STAT_PERCENTILE_05, PM_STAT_PERCENTILE_10, PM_STAT_MAX, PM_STAT_MIN,
        PM_STAT_MID_POINT, PM_STAT_MID_LERP, PM_STAT_NEWEST_POINT, PM_STAT_OLDEST_POINT, PM_STAT_COUNT,
        PM_STAT_NON_ZERO_AVG,
    }

    // ---- Structs ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct PM_VERSION
    {
        public ushort Major;
        public ushort Minor;
        public ushort Patch;
        /// <summary>
        /// ByValTStr embeds a fixed char array inline, so SizeConst must match the native field
        /// length. Marshalling stops at the first null, which leaves room for at most 21 visible
        /// characters here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 22)] public string Tag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string Hash;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string Config;
    }

    /// <summary>
    /// Wrapping the same IntPtr in distinct struct types stops session, dynamic-query and
    /// frame-query handles from being passed in place of each other. A default instance holds
    /// IntPtr.Zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PM_SESSION_HANDLE { public IntPtr Value; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PM_DYNAMIC_QUERY_HANDLE { public IntPtr Value; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PM_FRAME_QUERY_HANDLE { public IntPtr Value; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PM_QUERY_ELEMENT
    {
        /// <summary>
        /// The caller fills Metric, Stat, DeviceId and ArrayIndex to select a value.
        /// </summary>
        public PM_METRIC Metric;
        public PM_STAT Stat;
        public uint DeviceId;
        public uint ArrayIndex;
        /// <summary>
        /// DataOffset and DataSize locate this element's value inside each result blob. They are
        /// read back after registration, which is why the registration calls marshal the array [In,
        /// Out].
        /// </summary>
        public ulong DataOffset;
        public ulong DataSize;
    }

    // ---- Imports ----
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmGetApiVersion(out PM_VERSION version);

    /// <summary>
    /// The returned handle is meaningful only when the status reports success.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmOpenSession(out PM_SESSION_HANDLE session);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmCloseSession(PM_SESSION_HANDLE session);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmStartTrackingProcess(PM_SESSION_HANDLE session, uint processId);

    /// <summary>
    /// numElements should equal the array length, because the native side sees only the count and
    /// the array.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmRegisterDynamicQuery(
        PM_SESSION_HANDLE session,
        out PM_DYNAMIC_QUERY_HANDLE query,
        [In, Out] PM_QUERY_ELEMENT[] elements,
        ulong numElements,
        double windowSizeMs,
        double metricOffsetMs);

    /// <summary>
    /// Releases a handle from pmRegisterDynamicQuery; the handle must not be polled afterwards.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmFreeDynamicQuery(PM_DYNAMIC_QUERY_HANDLE query);

    /// <summary>
    /// Poll dynamic query. Writes metric results into the caller's blob buffer.
    /// numSwapChains is in/out.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmPollDynamicQuery(
        PM_DYNAMIC_QUERY_HANDLE query,
        uint processId,
        byte[] data,
        ref uint numSwapChains);

    /// <summary>
    /// Counterpart of pmStartTrackingProcess for the same session and process id.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmStopTrackingProcess(PM_SESSION_HANDLE session, uint processId);

    // Frame query
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmRegisterFrameQuery(
        PM_SESSION_HANDLE session,
        out PM_FRAME_QUERY_HANDLE query,
        [In, Out] PM_QUERY_ELEMENT[] elements,
        ulong numElements,
        out uint blobSize);

    /// <summary>
    /// numberOfFramesToRead goes in as the number of frames the buffer can hold and comes back as
    /// the number actually written. blobs must be sized as that count times the blobSize from
    /// pmRegisterFrameQuery. Frame n's element value starts at n times blobSize plus DataOffset:
    /// with blobSize 64 and DataOffset 8, frame 3 starts at byte 200.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmConsumeFrames(
        PM_FRAME_QUERY_HANDLE query,
        uint processId,
        byte[] blobs,
        ref uint numberOfFramesToRead);

    /// <summary>
    /// Releases a handle from pmRegisterFrameQuery; consuming frames through it afterwards is not
    /// valid.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pmFreeFrameQuery(PM_FRAME_QUERY_HANDLE query);
}
