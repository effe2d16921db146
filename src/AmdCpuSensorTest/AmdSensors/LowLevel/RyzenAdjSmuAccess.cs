/*
 * Opens one native RyzenAdj session in the constructor and keeps its handle, which every public
 * member checks before any native call; Dispose frees it. TryReadPmTable copies raw bytes and
 * refreshes on every call. The named getters go through TryGet and RefreshIfStale, sharing
 * _lastRefresh so that a burst of getters reuses one refresh. Setup failures leave a zero handle
 * and a message in LastError.
 */
using System.Runtime.InteropServices;

namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// SMU telemetry through RyzenAdj's native library (libryzenadj). The library is optional: when it
/// is missing or can't reach the SMU the access is unavailable and LastError says why. The TryGet…
/// values are read from a PM table refreshed at most once per update; a value the table lacks
/// reads as NaN, i.e. false.
/// </summary>
public sealed class RyzenAdjSmuAccess : ISmuAccess
{
    /// <summary>
    /// The runtime loads this library on the first extern call, which is init_ryzenadj in the
    /// constructor, so a missing file shows up there as a caught exception.
    /// </summary>
    private const string Library = "libryzenadj";

    /// <summary>
    /// One update asks for some twenty values within milliseconds; updates come a second apart.
    /// </summary>
    private const long RefreshIntervalMilliseconds = 500;

    private IntPtr _handle;
    /// <summary>
    /// Tick count of the last successful refresh made through TryGet. It is null until then, so the
    /// first getter always refreshes.
    /// </summary>
    private long? _lastRefresh;

    public RyzenAdjSmuAccess()
    {
        try
        {
            _handle = init_ryzenadj();

            // A zero handle means the library loaded but could not open the SMU. No exception is
            // thrown, so LastError is the only trace.
            if (_handle == IntPtr.Zero)
            {
                LastError = "RyzenAdj could not access the SMU (driver missing or no administrator rights).";
            }
            else if (init_table(_handle) != 0)
            {
                LastError = "RyzenAdj could not initialize the PM table.";
                // The session is freed at once so that no handle without a table is kept. Zeroing
                // it makes IsAvailable false and Dispose a no-op.
                cleanup_ryzenadj(_handle);
                _handle = IntPtr.Zero;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only load failures are caught here: a missing file, a missing export, or a library
            // built for another architecture.
            LastError = $"RyzenAdj library ({Library}) could not be loaded ({ex.GetType().Name}).";
        }
    }

    public bool IsAvailable => _handle != IntPtr.Zero;

    public string LastError { get; private set; } = string.Empty;

    public bool TryGetTableVersion(out string version)
    {
        version = string.Empty;

        if (!IsAvailable)
        {
            return false;
        }

        // X6 pads to at least six upper-case hex digits, e.g. 0x1234 gives "0x001234", which is
        // the form of SmuTableRegistry's version keys.
        version = $"0x{get_table_ver(_handle):X6}";
        return true;
    }

    public bool TryGetTableSize(out int size)
    {
        size = IsAvailable ? (int)get_table_size(_handle) : 0;
        return size > 0;
    }

    public bool TryReadPmTable(byte[] buffer, out int bytesRead)
    {
        bytesRead = 0;

        // This refreshes on every call and leaves _lastRefresh alone, so a getter called right
        // after it may refresh again.
        if (!IsAvailable || refresh_table(_handle) != 0)
        {
            return false;
        }

        IntPtr table = get_table_values(_handle);

        if (table == IntPtr.Zero)
        {
            return false;
        }

        // Copies no more than the buffer holds. A short copy shows only in bytesRead, which
        // SmuTableLayout.Parse rejects when it is below SizeBytes.
        bytesRead = Math.Min(buffer.Length, (int)get_table_size(_handle));
        Marshal.Copy(table, buffer, 0, bytesRead);
        return true;
    }

    public bool TryGetTctlValue(out float value) => TryGet(get_tctl_temp_value, out value);
    public bool TryGetTctlLimit(out float value) => TryGet(get_tctl_temp, out value);
    public bool TryGetFclk(out float value) => TryGet(get_fclk, out value);
    public bool TryGetMemClock(out float value) => TryGet(get_mem_clk, out value);
    public bool TryGetSocketPower(out float value) => TryGet(get_socket_power, out value);
    public bool TryGetSocPower(out float value) => TryGet(get_soc_power, out value);
    public bool TryGetSocVoltage(out float value) => TryGet(get_soc_volt, out value);
    public bool TryGetFastValue(out float value) => TryGet(get_fast_value, out value);
    public bool TryGetFastLimit(out float value) => TryGet(get_fast_limit, out value);
    public bool TryGetStapmValue(out float value) => TryGet(get_stapm_value, out value);
    public bool TryGetStapmLimit(out float value) => TryGet(get_stapm_limit, out value);
    /// <summary>
    /// The TDC getters call the library's vrm_current functions, and the EDC getters call its
    /// vrmmax_current ones.
    /// </summary>
    public bool TryGetTdcValue(out float value) => TryGet(get_vrm_current_value, out value);
    public bool TryGetTdcLimit(out float value) => TryGet(get_vrm_current, out value);
    public bool TryGetEdcValue(out float value) => TryGet(get_vrmmax_current_value, out value);
    public bool TryGetEdcLimit(out float value) => TryGet(get_vrmmax_current, out value);

    /// <summary>
    /// The core index is cast to uint for the library. Any result other than NaN, zero included,
    /// counts as success.
    /// </summary>
    public bool TryGetCoreClock(int core, out float value) => TryGet(h => get_core_clk(h, (uint)core), out value);
    public bool TryGetCorePower(int core, out float value) => TryGet(h => get_core_power(h, (uint)core), out value);
    public bool TryGetCoreTemperature(int core, out float value) => TryGet(h => get_core_temp(h, (uint)core), out value);
    public bool TryGetCoreVoltage(int core, out float value) => TryGet(h => get_core_volt(h, (uint)core), out value);

    private bool TryGet(Func<IntPtr, float> read, out float value)
    {
        // NaN is the failure marker, so an unavailable session, a failed refresh and a NaN from
        // the library all return false.
        value = float.NaN;

        if (IsAvailable && RefreshIfStale())
        {
            value = read(_handle);
        }

        return !float.IsNaN(value);
    }

    private bool RefreshIfStale()
    {
        long now = Environment.TickCount64;

        // E.g. after a refresh at 10,000 ms, a call at 10,400 reuses the table and a call at
        // 10,500 refreshes it.
        if (_lastRefresh is long last && now - last < RefreshIntervalMilliseconds)
        {
            return true;
        }

        if (refresh_table(_handle) != 0)
        {
            return false;
        }

        _lastRefresh = now;
        return true;
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            cleanup_ryzenadj(_handle);
            _handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Int results from init_table and refresh_table mean success only when they are zero, which is
    /// how the checks above treat them.
    /// </summary>
    [DllImport(Library)] private static extern IntPtr init_ryzenadj();
    [DllImport(Library)] private static extern void cleanup_ryzenadj(IntPtr ry);
    [DllImport(Library)] private static extern int init_table(IntPtr ry);
    [DllImport(Library)] private static extern int refresh_table(IntPtr ry);
    [DllImport(Library)] private static extern uint get_table_ver(IntPtr ry);
    [DllImport(Library)] private static extern nuint get_table_size(IntPtr ry);
    [DllImport(Library)] private static extern IntPtr get_table_values(IntPtr ry);
    [DllImport(Library)] private static extern float get_tctl_temp_value(IntPtr ry);
    [DllImport(Library)] private static extern float get_tctl_temp(IntPtr ry);
    [DllImport(Library)] private static extern float get_fclk(IntPtr ry);
    [DllImport(Library)] private static extern float get_mem_clk(IntPtr ry);
    [DllImport(Library)] private static extern float get_socket_power(IntPtr ry);
    [DllImport(Library)] private static extern float get_soc_power(IntPtr ry);
    [DllImport(Library)] private static extern float get_soc_volt(IntPtr ry);
    [DllImport(Library)] private static extern float get_fast_value(IntPtr ry);
    [DllImport(Library)] private static extern float get_fast_limit(IntPtr ry);
    [DllImport(Library)] private static extern float get_stapm_value(IntPtr ry);
    [DllImport(Library)] private static extern float get_stapm_limit(IntPtr ry);
    [DllImport(Library)] private static extern float get_vrm_current_value(IntPtr ry);
    [DllImport(Library)] private static extern float get_vrm_current(IntPtr ry);
    [DllImport(Library)] private static extern float get_vrmmax_current_value(IntPtr ry);
    [DllImport(Library)] private static extern float get_vrmmax_current(IntPtr ry);
    [DllImport(Library)] private static extern float get_core_clk(IntPtr ry, uint core);
    [DllImport(Library)] private static extern float get_core_power(IntPtr ry, uint core);
    [DllImport(Library)] private static extern float get_core_temp(IntPtr ry, uint core);
    [DllImport(Library)] private static extern float get_core_volt(IntPtr ry, uint core);
}
