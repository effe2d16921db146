// Stand-in for LibreHardwareMonitorLib: Open() discovers hardware from Linux /proc and /sys under the
// root directory in LHM_STANDIN_ROOT (default "/"); a value that can't be read is null.

using System.Globalization;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    public const string RootVariable = "LHM_STANDIN_ROOT";

    // hwmon file kinds in sensor order: type, name used when there is no _label file, divisor to
    // the library's unit (millidegree -> °C, 0-255 -> %, mV -> V, µW -> W, mA -> A, Hz -> MHz).
    private static readonly (string Kind, SensorType Type, string Name, double Divisor)[] _kinds =
    [
        ("temp", SensorType.Temperature, "Temperature", 1000),
        ("fan", SensorType.Fan, "Fan", 1),
        ("pwm", SensorType.Control, "Fan", 2.55),
        ("in", SensorType.Voltage, "Voltage", 1000),
        ("power", SensorType.Power, "Power", 1e6),
        ("curr", SensorType.Current, "Current", 1000),
        ("freq", SensorType.Clock, "Clock", 1e6),
    ];

    private static readonly Regex _hwmonFile = new(@"^(temp|fan|pwm|in|power|curr|freq)(\d+)(_input|_average|)$");

    private readonly List<IHardware> _hardware = new();
    private string _root = "/";

    /// <summary>
    /// In this stub the Is…Enabled flags are read only by Open, so a change made after Open has no
    /// effect until Open runs again. The library's setters instead add or remove that hardware
    /// group on an open computer. IsControllerEnabled, IsNetworkEnabled and IsPowerMonitorEnabled
    /// are never read here.
    /// </summary>
    public bool IsCpuEnabled { get; set; }

    public bool IsMotherboardEnabled { get; set; }

    public bool IsMemoryEnabled { get; set; }

    public bool IsGpuEnabled { get; set; }

    public bool IsStorageEnabled { get; set; }

    public bool IsControllerEnabled { get; set; }

    public bool IsNetworkEnabled { get; set; }

    public bool IsPowerMonitorEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _root = Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root ? root : "/";
        _hardware.Clear();

        var cpu = IsCpuEnabled ? CreateCpu() : null;
        if (cpu != null)
            _hardware.Add(cpu);
        if (IsMemoryEnabled)
            _hardware.Add(CreateMemory());
        var board = IsMotherboardEnabled
            ? new StandInHardware(ReadText(RootPath("sys/class/dmi/id/board_name")) ?? "Motherboard", HardwareType.Motherboard)
            : null;

        var hwmon = RootPath("sys/class/hwmon");
        var chips = Directory.Exists(hwmon) ? Directory.GetDirectories(hwmon, "hwmon*") : [];
        foreach (var chip in chips.OrderBy(c => c.Length).ThenBy(c => c, StringComparer.Ordinal))
        {
            var chipName = ReadText(Path.Join(chip, "name")) ?? Path.GetFileName(chip);
            StandInHardware? target = chipName switch
            {
                "k10temp" or "coretemp" or "zenpower" => cpu,
                "amdgpu" when IsGpuEnabled => new StandInHardware("AMD GPU", HardwareType.GpuAmd),
                "nouveau" when IsGpuEnabled => new StandInHardware("NVIDIA GPU", HardwareType.GpuNvidia),
                "i915" when IsGpuEnabled => new StandInHardware("Intel GPU", HardwareType.GpuIntel),
                "nvme" or "drivetemp" when IsStorageEnabled => new StandInHardware(chipName, HardwareType.Storage),
                "amdgpu" or "nouveau" or "i915" or "nvme" or "drivetemp" => null,
                _ when board != null => new StandInHardware(chipName, HardwareType.SuperIO),
                _ => null,
            };
            if (target == null)
                continue;

            AddChipSensors(target, chip);
            if (target.HardwareType == HardwareType.GpuAmd)
            {
                var device = Path.Join(chip, "device");
                target.Add("GPU Core", SensorType.Load, () => ReadNumber(Path.Join(device, "gpu_busy_percent"), 1));
                target.Add("GPU Memory Used", SensorType.SmallData, () => ReadNumber(Path.Join(device, "mem_info_vram_used"), 1 << 20));
                target.Add("GPU Memory Total", SensorType.SmallData, () => ReadNumber(Path.Join(device, "mem_info_vram_total"), 1 << 20));
            }

            if (target.HardwareType == HardwareType.SuperIO)
                board!.AddSubHardware(target);
            else if (target != cpu)
                _hardware.Add(target);
        }

        if (board != null)
            _hardware.Add(board);
    }

    /// <summary>
    /// In this stub Close only empties the list, while the library also closes each hardware group
    /// it opened.
    /// </summary>
    public void Close()
    {
        _hardware.Clear();
    }

    public void Accept(IVisitor visitor)
    {
        visitor.VisitComputer(this);
    }

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware)
            visitor.VisitHardware(hardware);
    }

    /// <summary>
    /// Loads come from /proc/stat differences between two updates, so they are null after the
    /// first; clocks from cpufreq's scaling_cur_freq (kHz).
    /// </summary>
    private StandInHardware CreateCpu()
    {
        var modelName = Field(ReadText(RootPath("proc/cpuinfo")), "model name");
        var cpu = new StandInHardware(string.IsNullOrEmpty(modelName) ? "CPU" : modelName, HardwareType.Cpu);

        var statPath = RootPath("proc/stat");
        var previous = new Dictionary<string, (double Total, double Idle)>();
        var loads = new Dictionary<string, float?>();
        cpu.BeforeUpdate = () =>
        {
            loads.Clear();
            foreach (var fields in StatCpuLines(statPath))
            {
                var times = fields.Skip(1).Take(8).Select(f => Parse(f) ?? double.NaN).ToArray();
                if (times.Length < 5 || times.Any(double.IsNaN))
                    continue;

                double total = times.Sum(), idle = times[3] + times[4];
                if (previous.TryGetValue(fields[0], out var last) && total > last.Total)
                    loads[fields[0]] = (float)(100 * (1 - (idle - last.Idle) / (total - last.Total)));
                previous[fields[0]] = (total, idle);
            }
        };

        var cores = StatCpuLines(statPath).Select(fields => fields[0][3..]).Where(id => id.Length > 0).ToList();
        cpu.Add("CPU Total", SensorType.Load, () => loads.GetValueOrDefault("cpu"));
        foreach (var id in cores)
            cpu.Add($"CPU Core #{int.Parse(id) + 1}", SensorType.Load, () => loads.GetValueOrDefault("cpu" + id));
        foreach (var id in cores)
        {
            var freq = RootPath($"sys/devices/system/cpu/cpu{id}/cpufreq/scaling_cur_freq");
            cpu.Add($"Core #{int.Parse(id) + 1}", SensorType.Clock, () => ReadNumber(freq, 1000));
        }

        return cpu;
    }

    /// <summary>
    /// Used and available in GB, load in %, from MemTotal and MemAvailable (kB).
    /// </summary>
    private StandInHardware CreateMemory()
    {
        var memory = new StandInHardware("Generic Memory", HardwareType.Memory);
        var meminfoPath = RootPath("proc/meminfo");
        double? total = null, available = null;
        memory.BeforeUpdate = () =>
        {
            var meminfo = ReadText(meminfoPath);
            total = Parse(Field(meminfo, "MemTotal")?.Replace("kB", ""));
            available = Parse(Field(meminfo, "MemAvailable")?.Replace("kB", ""));
        };

        memory.Add("Memory Used", SensorType.Data, () => (float?)((total - available) / (1 << 20)));
        memory.Add("Memory Available", SensorType.Data, () => (float?)(available / (1 << 20)));
        memory.Add("Memory", SensorType.Load, () => (float?)(100 * (total - available) / total));
        return memory;
    }

    /// <summary>
    /// Adds a sensor for every temp/fan/pwm/in/power/curr/freq file of the chip (power*_average
    /// where there is no power*_input), named by its _label file (pwmN by fanN_label), else
    /// "&lt;kind&gt; #N" with the file's own number.
    /// </summary>
    private static void AddChipSensors(StandInHardware hardware, string chip)
    {
        var files = new Dictionary<(int Kind, int Number), string>();
        foreach (var file in Directory.GetFiles(chip))
        {
            var match = _hwmonFile.Match(Path.GetFileName(file));
            var suffix = match.Groups[3].Value;
            if (!match.Success || (match.Groups[1].Value == "pwm") != (suffix == ""))
                continue;

            var kind = Array.FindIndex(_kinds, k => k.Kind == match.Groups[1].Value);
            var key = (kind, int.Parse(match.Groups[2].Value));
            if (suffix != "_average" || !files.ContainsKey(key))
                files[key] = file;
        }

        foreach (var ((kind, number), file) in files.OrderBy(f => f.Key))
        {
            var (prefix, type, name, divisor) = _kinds[kind];
            var label = ReadText(Path.Join(chip, $"{(prefix == "pwm" ? "fan" : prefix)}{number}_label"));
            hardware.Add(string.IsNullOrEmpty(label) ? $"{name} #{number}" : label, type, () => ReadNumber(file, divisor));
        }
    }

    private static IEnumerable<string[]> StatCpuLines(string statPath) =>
        (ReadText(statPath) ?? "").Split('\n')
            .Where(line => line.StartsWith("cpu", StringComparison.Ordinal))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields[0] == "cpu" || fields[0][3..].All(char.IsAsciiDigit));

    /// <summary>
    /// The value after the first "key:" line of a /proc file.
    /// </summary>
    private static string? Field(string? text, string key) =>
        (text ?? "").Split('\n')
            .Select(line => line.Split(':', 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim() == key)?[1].Trim();

    private string RootPath(string relative) => Path.Join(_root, relative);

    private static string? ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static float? ReadNumber(string path, double divisor) => (float?)(Parse(ReadText(path)) / divisor);

    private static double? Parse(string? text) =>
        double.TryParse(text, CultureInfo.InvariantCulture, out var value) ? value : null;
}
