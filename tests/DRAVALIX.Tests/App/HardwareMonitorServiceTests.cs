/*
 * Runs the hardware monitor service end to end against a temporary folder laid out like a Linux
 * /proc and /sys tree, then checks every value the sensor registry shows. The tree is found
 * through LHM_STANDIN_ROOT; the variable, the current culture and the working directory are put
 * back, and the folder is deleted, in finally, so later tests see the earlier state.
 */
using System.Globalization;
using DRAVALIX.Hardware;
using DRAVALIX.Services;
using Xunit;

namespace DRAVALIX.Tests.App;

public class HardwareMonitorServiceTests
{
    [Fact]
    public void Read_FillsTheRegistryFromTheMachinesSensors()
    {
        var root = Directory.CreateTempSubdirectory("dravalix-lhm").FullName;
        void Write(string path, string text)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }

        Write("proc/cpuinfo", "processor\t: 0\nmodel name\t: Test CPU 8000\n");
        Write("proc/stat", "cpu  100 0 100 800 0 0 0 0\ncpu0 100 0 100 800 0 0 0 0\n");
        // The expected 16 GB total and 12.0 GB used follow from 16777216 kB total less 4194304 kB
        // available, which also gives the 75 % RAM load.
        Write("proc/meminfo", "MemTotal:       16777216 kB\nMemAvailable:    4194304 kB\n");
        Write("sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq", "3600000\n");
        Write("sys/class/dmi/id/board_name", "TEST BOARD\n");
        // Each chip entry is split on ';' into files and on '=' into path and content;
        // temperatures are in millidegrees (65000 is 65 °C), power in microwatts (45000000 is 45.0
        // W), pwm1=51 of 255 is the expected 20 % fan duty, and VRAM is in bytes (4 GiB used of 8
        // GiB).
        var chips = new Dictionary<string, string>
        {
            ["hwmon0"] = "name=k10temp;temp1_input=65000;temp1_label=Tctl;power1_input=45000000;power1_label=Package",
            ["hwmon1"] = "name=nct6798;fan1_input=1200;fan1_label=CPU Fan;pwm1=51;fan2_input=2000;fan2_label=Pump Fan;fan3_input=900;"
                + "temp1_input=55000;temp1_label=VRM;temp2_input=48000;temp2_label=PCH",
            ["hwmon2"] = "name=amdgpu;temp1_input=70000;temp1_label=edge;temp2_input=85000;temp2_label=junction;"
                + "device/gpu_busy_percent=97;device/mem_info_vram_used=4294967296;device/mem_info_vram_total=8589934592",
            ["hwmon3"] = "name=nvme;temp1_input=40000;temp1_label=Composite;temp2_input=80000;temp2_label=Sensor 1",
        };
        foreach (var (chip, files) in chips)
            foreach (var file in files.Split(';').Select(f => f.Split('=')))
                Write($"sys/class/hwmon/{chip}/{file[0]}", file[1] + "\n");

        var previousRoot = Environment.GetEnvironmentVariable("LHM_STANDIN_ROOT");
        var previousCulture = CultureInfo.CurrentCulture;
        var previousDirectory = Environment.CurrentDirectory;
        Environment.SetEnvironmentVariable("LHM_STANDIN_ROOT", root);
        // Invariant culture keeps the decimal point in "45.0 W" and "12.0 GB" whatever culture the
        // host uses.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            using var monitor = new HardwareMonitorService();
            // Read before Start throws, so the service has to be started first.
            Assert.Throws<InvalidOperationException>(() => monitor.Read());
            monitor.Start();
            // This first read only gives a CPU time sample that the next read can take a
            // difference against.
            monitor.Read();
            // The expected 50 % load comes from the change between the two samples: busy time
            // rises by 200 (user and system each 100 to 200) while the total rises by 400 (1000 to
            // 1400).
            Write("proc/stat", "cpu  200 0 200 1000 0 0 0 0\ncpu0 200 0 200 1000 0 0 0 0\n");
            var snapshot = monitor.Read();

            var registry = new SensorRegistry();
            registry.UpdateHardware(snapshot);
            var shown = registry.AvailableSensors.ToDictionary(s => s.Id, s => s.IsTextOnly ? s.TextValue : s.FormattedValue);

            // Frame-rate entries are listed with a dash since no frames were given; the unlabelled
            // fan3 becomes the case fan and the NVMe Composite reading the storage temperature.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Fps"] = "—", ["AverageFps"] = "—", ["OnePercentLow"] = "—", ["FrameTime"] = "—",
                ["CpuName"] = "Test CPU 8000", ["CpuLoad"] = "50 %", ["CpuTemperature"] = "65 °C", ["CpuPower"] = "45.0 W",
                ["CpuClock"] = "3600 MHz",
                ["GpuName"] = "AMD GPU", ["GpuLoad"] = "97 %", ["GpuTemperature"] = "70 °C", ["GpuHotspot"] = "85 °C",
                ["RamLoad"] = "75 %", ["RamUsed"] = "12.0 GB", ["VramUsed"] = "4.0 GB",
                ["CpuFanRpm"] = "1200 RPM", ["CpuFanPercent"] = "20 %", ["PumpRpm"] = "2000 RPM", ["CaseFanRpm"] = "900 RPM",
                ["VrmTemperature"] = "55 °C", ["PchTemperature"] = "48 °C", ["StorageTemperature"] = "40 °C",
            }, shown);
            Assert.Equal(("TEST BOARD", 16f, 8f), (snapshot.MotherboardName, snapshot.RamTotal!.Value, snapshot.VramTotal!.Value));
        }
        finally
        {
            Environment.SetEnvironmentVariable("LHM_STANDIN_ROOT", previousRoot);
            CultureInfo.CurrentCulture = previousCulture;
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(root, true);
        }
    }
}
