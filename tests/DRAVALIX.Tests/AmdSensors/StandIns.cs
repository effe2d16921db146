using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;

namespace DRAVALIX.Tests.AmdSensors;

/// <summary>
/// A temporary folder that is both the LibreHardwareMonitor stand-in's root and the home of the
/// PawnIO register file and the native stand-ins' files; the variables are restored on Dispose.
/// </summary>
internal sealed class StandIns : IDisposable
{
    private readonly string? _registers = Environment.GetEnvironmentVariable(PawnIoModule.RegistersVariable);
    private readonly string? _root = Environment.GetEnvironmentVariable(Computer.RootVariable);
    private readonly List<string> _nativeVariables = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("amd-standins").FullName;

    public StandIns(params string[] registers)
    {
        Write("registers.txt", string.Join('\n', registers));
        Environment.SetEnvironmentVariable(PawnIoModule.RegistersVariable, Path.Join(Root, "registers.txt"));
        Environment.SetEnvironmentVariable(Computer.RootVariable, Root);
    }

    /// <summary>
    /// Per-core registers are read pinned to the core's logical processor; where the host can't
    /// pin (no affinity call, processor 0 not allowed) the tests expect no per-core values.
    /// </summary>
    public static bool CanPin => ThreadAffinityHelper.TryRunOnLogicalProcessor(0, () => { });

    public static AmdCpuInfo Cpu(int family, int model = 0, string name = "") =>
        new() { IsAmd = true, Family = family, Model = model, Name = name, PhysicalCoreCount = 1, LogicalProcessorCount = 1 };

    public static float? Round(float? value) => value is { } number ? MathF.Round(number, 3) : null;

    public void Write(string relativePath, string text)
    {
        string path = Path.Join(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Writes a file under Root and names it in a native stand-in's variable; unset on Dispose.
    /// </summary>
    public void WriteNative(string variable, string text)
    {
        Write(variable, text);
        NativeEnvironment.Set(variable, Path.Join(Root, variable));
        _nativeVariables.Add(variable);
    }

    public void Dispose()
    {
        _nativeVariables.ForEach(variable => NativeEnvironment.Set(variable, null));
        Environment.SetEnvironmentVariable(PawnIoModule.RegistersVariable, _registers);
        Environment.SetEnvironmentVariable(Computer.RootVariable, _root);
        Directory.Delete(Root, true);
    }
}
