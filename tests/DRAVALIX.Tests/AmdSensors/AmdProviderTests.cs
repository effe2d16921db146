/*
 * Checks how each AMD sensor provider turns register, RyzenAdj and hwmon values into
 * AmdCpuSensorSnapshot fields. The values come from a StandIns helper, and register lines follow
 * the PawnIO stub format "<space> <address> <value>". Most tests follow the same order: write the
 * values, create the provider, call Initialize with a Cpu description, call Update into a new
 * snapshot, then assert. Per-core clocks and voltages are expected only when CanPin is true and
 * null otherwise. Other tests cover the rejection of unsupported processors, a RyzenSmu provider
 * without a working backend, the LibreHardwareMonitor mapping, and the status lines Program.Start
 * prints.
 */
using AmdCpuSensorTest;
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;
using Xunit;
using static DRAVALIX.Tests.AmdSensors.StandIns;

namespace DRAVALIX.Tests.AmdSensors;

public class AmdProviderTests
{
    [Fact]
    public void Zen_DecodesPackagePowerTemperaturesAndCoreState()
    {
        // The energy counter 0xC001029B is kept out of this array and appended on its own, so the
        // second write can change only the counter while every other register stays the same.
        string[] registers =
        [
            "msr 0xC0010299 0x1000",     // energy unit field 16: 1/65536 J
            "msr 0xC0010293 0x100888",   // FID 0x88, DID 8 (3400 MHz), VID 0x40 (1.15 V)
            "smn 0x59800 0x4B000000",    // Tctl 600 / 8 = 75 °C
            "smn 0x59954 0xB68",         // CCD 1: valid bit, 0x368 / 8 - 49 = 60 °C
            "smn 0x59958 0x7FF",         // CCD 2: valid bit clear (else it would read -49.1 °C)
        ];
        // Power comes only from the change in the counter between two updates, so the first
        // snapshot, taken at 5000 raw units, has no package power.
        using var standIns = new StandIns([.. registers, "msr 0xC001029B 5000"]);
        using var zen = new ZenAmdSensorProvider();
        zen.Initialize(Cpu(0x19, 0x21, "AMD Ryzen 7 2700X"));

        var first = new AmdCpuSensorSnapshot();
        zen.Update(first);
        // The pause sets the smallest possible interval for the upper bound. Rewriting
        // registers.txt takes effect because the stub module reads the file again on every read.
        // The counter rises from 5000 to 5000 + 655360, and at 1/65536 J per unit that is 10 J.
        Thread.Sleep(200);
        // 10 J more over at least 200 ms: at most 50 W, and at least 5 W unless the updates lie
        // two seconds apart.
        standIns.Write("registers.txt", string.Join('\n', [.. registers, $"msr 0xC001029B {5000 + 10 * 65536}"]));
        var second = new AmdCpuSensorSnapshot();
        zen.Update(second);

        Assert.True(zen.IsAvailable);
        Assert.Null(first.PackagePowerW);
        Assert.InRange(second.PackagePowerW!.Value, 5f, 51f);
        // The 2700X reads 10 °C high, so Tdie and the package temperature are 65 °C.
        Assert.Equal((75f, 65f, 65f), (second.TctlTemperatureC, second.TdieTemperatureC, second.PackageTemperatureC));
        // The null slot keeps CCD 2's position in the array, and the average and maximum below are
        // taken from CCD 1's 60 °C alone.
        Assert.Equal(new float?[] { 60f, null }, second.CcdTemperaturesC);
        Assert.Equal((60f, 60f), (second.CcdAverageTemperatureC, second.CcdMaxTemperatureC));
        // Clock and VID are checked on the first snapshot. FID 0x88 = 136 over DID 8, times 200,
        // gives 3400 MHz, and the VID is compared after Round.
        Assert.Equal(CanPin ? 3400f : null, first.CoreClocksMHz.Single());
        Assert.Equal(CanPin ? 1.15f : null, Round(first.CoreVidsV.Single()));
    }

    /// <summary>
    /// Columns: family, model, the temperature register line, the expected °C, the value of COFVID
    /// status MSR 0xC0010071, and the expected core and SoC voltages.
    /// </summary>
    [Theory]
    // Family 15h model 30h: SVI2 VIDs; F3xA4 with both range bits set reads 49 °C lower.
    [InlineData(0x15, 0x30, "misc 0xA4 0x4B030000", 26f, 0x50008000u, 1.15f, 1.05f)]
    // Family 15h model 60h takes the temperature from the SMU instead.
    [InlineData(0x15, 0x60, "smu 0xD8200CA4 0x4B030000", 26f, 0x50008000u, 1.15f, 1.05f)]
    // Family 12h: SVI1 VIDs, no range offset.
    [InlineData(0x12, 0x01, "misc 0xA4 0x32000000", 50f, 0x50004000u, 1.15f, 1.05f)]
    // Family 10h without the WinRing0 driver reads the same through PawnIO.
    [InlineData(0x10, 0x04, "misc 0xA4 0x32000000", 50f, 0x50004000u, 1.15f, 1.05f)]
    public void K10_DecodesTemperatureAndCofvid(
        int family, int model, string temperatureRegister, float temperature, uint cofvid, float? coreV, float? nbV)
    {
        // The current temperature is bits 31:21 in eighths of a degree. 0x32000000 gives 400 / 8 =
        // 50 °C. 0x4B030000 gives 600 / 8 = 75 °C, and its two set range bits lower this by 49 to
        // 26 °C.
        using var standIns = new StandIns(temperatureRegister, $"msr 0xC0010071 {cofvid}");
        using var k10 = new LegacyK10SensorProvider();
        k10.Initialize(Cpu(family, model));
        var snapshot = new AmdCpuSensorSnapshot();
        k10.Update(snapshot);

        Assert.True(k10.IsAvailable);
        // For these families the package temperature and Tctl are the same reading.
        Assert.Equal((temperature, temperature), (snapshot.PackageTemperatureC, snapshot.TctlTemperatureC));
        Assert.Equal(CanPin ? coreV : null, Round(snapshot.CoreVoltageV));
        Assert.Equal(CanPin ? nbV : null, Round(snapshot.SocVoltageV));
    }

    [Fact]
    public void K8_PublishesTheCurrentFidClockAndNullForAFailedRead()
    {
        // FIDVID_STATUS: CurrFID 0x0E (bits 5:0), MaxFID 0x12 (bits 21:16); (14 + 8) × 100 MHz.
        using var standIns = new StandIns("msr 0xC0010042 0x0012000E");
        using var k8 = new LegacyK8SensorProvider();
        k8.Initialize(Cpu(0x0F, 0x6B));
        var first = new AmdCpuSensorSnapshot();
        k8.Update(first);
        // An empty register file makes every read fail, so the second update must publish null
        // instead of carrying over the first clock.
        standIns.Write("registers.txt", "");
        var second = new AmdCpuSensorSnapshot();
        k8.Update(second);

        Assert.True(k8.IsAvailable);
        Assert.Equal(CanPin ? 2200f : null, first.CoreClocksMHz.Single());
        Assert.Null(second.CoreClocksMHz.Single());
    }

    [Fact]
    public void K10_Family10h_FindsTheMiscDeviceAndReadsCofvidThroughWinRing0()
    {
        // Device 18h function 3 answers on bus 1 only: PCI address 1 << 8 | 18h << 3 | 3 = 1C3h,
        // keyed as address << 12 | register. F3xA4 gives 50 °C; COFVID FID 0, DID 0 gives 1600 MHz.
        using var standIns = new StandIns();
        // Only the WinRing0 values are written here. Register 0 and register A4h of the device at
        // 1C3h become the keys 0x1C3000 and 0x1C30A4 by the rule above, and 0x32000000 gives 400 /
        // 8 = 50 °C as in the theory.
        standIns.WriteNative("WINRING0_STANDIN_REGISTERS", "pci 0x1C3000 0x12031022\npci 0x1C30A4 0x32000000\nmsr 0xC0010071 0x50004000");
        using var k10 = new LegacyK10SensorProvider();
        k10.Initialize(Cpu(0x10, 0x04));
        var snapshot = new AmdCpuSensorSnapshot();
        k10.Update(snapshot);

        Assert.Equal((50f, 50f, 1600f), (snapshot.PackageTemperatureC, snapshot.TctlTemperatureC, snapshot.AverageCoreClockMHz));
        Assert.Equal((1.15f, 1.05f), (Round(snapshot.CoreVoltageV), Round(snapshot.NorthbridgeVoltageV)));
    }

    [Fact]
    public void Zen_RyzenAdjFillsWhatTheRegistersLeaveEmpty()
    {
        // Tctl from the SMN register takes priority over RyzenAdj's tctl_temp_value; every other
        // metric comes only from RyzenAdj.
        using var standIns = new StandIns("smn 0x59800 0x4B000000"); // Tctl 75 °C, ahead of RyzenAdj's 71.5
        standIns.WriteNative("RYZENADJ_STANDIN_VALUES", """
            tctl_temp_value 71.5
            fclk 1800
            socket_power 88.5
            fast_value 90
            fast_limit 120
            vrm_current_value 60
            vrm_current 80
            core_clk 0 4650
            core_power 0 7.25
            core_temp 0 68
            core_volt 0 1.25
            """);
        using var zen = new ZenAmdSensorProvider();
        zen.Initialize(Cpu(0x19, 0x21, "AMD Ryzen 7 5800X"));
        var snapshot = new AmdCpuSensorSnapshot();
        zen.Update(snapshot);

        // Traced: PptPercent 75 = 90 / 120 × 100, and TdcPercent 75 = 60 / 80 × 100. EdcCurrentA
        // stays null because no EDC value is given.
        Assert.Equal(
            new float?[] { 75f, 1800f, 88.5f, 90f, 120f, 75f, 60f, 80f, 75f, null },
            new[]
            {
                snapshot.TctlTemperatureC, snapshot.FclkMHz, snapshot.PackagePowerW, snapshot.PptPowerW, snapshot.PptLimitW,
                snapshot.PptPercent, snapshot.TdcCurrentA, snapshot.TdcLimitA, snapshot.TdcPercent, snapshot.EdcCurrentA,
            });
        // core_* lines carry a core index ahead of the value, so each lands in slot 0 of its
        // per-core array.
        Assert.Equal((4650f, 7.25f, 68f, 1.25f), (snapshot.CoreClocksMHz[0], snapshot.CorePowersW[0], snapshot.CoreTemperaturesC[0], snapshot.CoreVidsV[0]));
    }

    [Fact]
    public void RyzenSmu_AppliesAKnownPmTable_AndLeavesAnUnknownOneAlone()
    {
        // 0x380804: PPT, TDC, THM, EDC (limit, value) at 0-5 and 8-9, VDDCR powers 24-25, CPU
        // voltage/current 41-42, SoC 45-46, core clocks from 249, effective clocks from 265 (GHz).
        string table = string.Join('\n',
            "0 142;1 71;2 80;3 60;4 100;5 75;8 140;9 70;24 55;25 12;41 1.25;42 40;45 1.125;46 10;249 4.5;250 4.75;265 4.25;266 3.75"
                .Split(';').Select(element => "table " + element));
        using var standIns = new StandIns();
        // The version and size lines come first, then the table lines. By the layout above, index
        // 0 is the PPT limit 142 and index 1 its value 71.
        standIns.WriteNative("RYZENADJ_STANDIN_VALUES", $"table_ver 0x380804\ntable_size 2212\n{table}");

        // Each call creates, initializes and disposes a new provider, so the second call reads the
        // rewritten table version.
        AmdCpuSensorSnapshot Read()
        {
            using var smu = new RyzenSmuProvider();
            smu.Initialize(Cpu(0x19, 0x21));
            smu.AttachSmuAccess(new RyzenAdjSmuAccess());
            var snapshot = new AmdCpuSensorSnapshot();
            smu.Update(snapshot);
            Assert.True(smu.IsAvailable);
            return snapshot;
        }

        static float?[] Metrics(AmdCpuSensorSnapshot s) =>
        [
            s.PptPowerW, s.PptLimitW, s.PptPercent, s.TdcCurrentA, s.TdcLimitA, s.TdcPercent, s.ThermalLimitC, s.ThermalLimitPercent,
            s.EdcCurrentA, s.EdcLimitA, s.EdcPercent, s.CpuTelemetryPowerW, s.SocTelemetryPowerW, s.CpuTelemetryVoltageV,
            s.CpuTelemetryCurrentA, s.SocTelemetryVoltageV, s.SocTelemetryCurrentA, s.PeakClockMHz, s.AverageCoreClockMHz,
            s.AverageEffectiveClockMHz,
        ];

        // Traced: PPT 71 / 142 = 50 %, TDC 60 / 80 = 75 %, THM 75 / 100 = 75 %, EDC 70 / 140 = 50
        // %. The peak clock is the larger of 4.5 and 4.75 GHz. The averages are (4500 + 4750) / 2
        // = 4625 and (4250 + 3750) / 2 = 4000.
        Assert.Equal(
            new float?[] { 71, 142, 50, 60, 80, 75, 100, 75, 70, 140, 50, 55, 12, 1.25f, 40, 1.125f, 10, 4750, 4625, 4000 },
            Metrics(Read()));

        // 0x400005 is a table version the provider does not apply, so every metric stays null
        // while Read still asserts IsAvailable.
        standIns.WriteNative("RYZENADJ_STANDIN_VALUES", $"table_ver 0x400005\ntable_size 2212\n{table}");
        Assert.All(Metrics(Read()), Assert.Null);
    }

    [Theory]
    [InlineData(typeof(ZenAmdSensorProvider), 0x15, "AMD Family 15h is not supported by Zen provider.")]
    [InlineData(typeof(RyzenSmuProvider), 0x15, "AMD Family 15h is not supported by Ryzen SMU provider.")]
    [InlineData(typeof(Family15hPowerProvider), 0x17, "AMD Family 17h does not use this provider.")]
    [InlineData(typeof(LegacyK10SensorProvider), 0x17, "AMD Family 17h is not supported by K10 provider.")]
    [InlineData(typeof(LegacyK8SensorProvider), 0x10, "AMD Family 10h is not Family 0Fh.")]
    [InlineData(typeof(ZenAmdSensorProvider), -1, "Detected processor is not AMD.")]
    [InlineData(typeof(RyzenSmuProvider), -1, "Detected processor is not AMD.")]
    [InlineData(typeof(Family15hPowerProvider), -1, "Detected processor is not AMD.")]
    [InlineData(typeof(LegacyK10SensorProvider), -1, "Detected processor is not AMD.")]
    [InlineData(typeof(LegacyK8SensorProvider), -1, "Detected processor is not AMD.")]
    [InlineData(typeof(LibreAmdSensorProvider), -1, "Detected processor is not AMD.")]
    public void Initialize_RejectsOtherProcessors(Type providerType, int family, string error)
    {
        using var standIns = new StandIns();
        // Activator.CreateInstance needs each listed provider type to have a public parameterless
        // constructor.
        using var provider = (IAmdSensorProvider)Activator.CreateInstance(providerType)!;
        // A negative family sets IsAmd false. Each case expects IsAvailable false and exactly one
        // error, the one given in the row.
        provider.Initialize(new AmdCpuInfo { IsAmd = family >= 0, Family = family });

        Assert.False(provider.IsAvailable);
        Assert.Equal(error, Assert.Single(provider.Errors));
    }

    [Fact]
    public void RyzenSmu_StaysUnavailableWithoutTheSmu()
    {
        using var smu = new RyzenSmuProvider();
        smu.Initialize(Cpu(0x19));
        // Before any backend is attached, Initialize reports exactly this one error.
        Assert.Equal("SMU backend is not attached.", Assert.Single(smu.Errors));

        // No RyzenAdj values are written in this test, so attaching the backend replaces the
        // earlier error with one about RyzenAdj being unavailable.
        smu.AttachSmuAccess(new RyzenAdjSmuAccess());

        Assert.False(smu.IsAvailable);
        Assert.StartsWith("SMU backend unavailable: RyzenAdj", Assert.Single(smu.Errors));
    }

    [Theory]
    [InlineData("AMD Ryzen 5 5600X", true)]
    [InlineData("Intel(R) Core(TM) i5-12400", false)]
    public void Libre_MapsTheAmdCpuSensors(string modelName, bool isAmdName)
    {
        using var standIns = new StandIns();
        // The Computer stub attaches a k10temp chip's sensors to the CPU node named from cpuinfo.
        // By its divisors, 65000 becomes 65 °C, 55000 becomes 55 °C and 45000000 becomes 45 W.
        standIns.Write("proc/cpuinfo", $"processor\t: 0\nmodel name\t: {modelName}\n");
        standIns.Write("sys/class/hwmon/hwmon0/name", "k10temp");
        standIns.Write("sys/class/hwmon/hwmon0/temp1_label", "Tctl");
        standIns.Write("sys/class/hwmon/hwmon0/temp1_input", "65000");
        standIns.Write("sys/class/hwmon/hwmon0/temp2_label", "Tdie");
        standIns.Write("sys/class/hwmon/hwmon0/temp2_input", "55000");
        standIns.Write("sys/class/hwmon/hwmon0/power1_label", "Package");
        standIns.Write("sys/class/hwmon/hwmon0/power1_input", "45000000");
        using var libre = new LibreAmdSensorProvider();
        libre.Initialize(Cpu(0x19));
        var snapshot = new AmdCpuSensorSnapshot();
        libre.Update(snapshot);

        // With the Intel model name the CPU node still exists, but the provider does not take it
        // as AMD and stays unavailable.
        Assert.Equal(isAmdName, libre.IsAvailable);
        if (!isAmdName)
        {
            Assert.Equal("LibreHardwareMonitor did not expose an AMD CPU hardware device.", Assert.Single(libre.Errors));
            return;
        }

        // The first temperature that matches fills the package temperature.
        Assert.Equal((65f, 55f, 65f), (snapshot.TctlTemperatureC, snapshot.TdieTemperatureC, snapshot.PackageTemperatureC));
        Assert.Equal(45f, snapshot.PackagePowerW);
        // A reading prints as "<hardware name> | <sensor type> | <sensor name> = <value>".
        Assert.Contains(libre.Readings, r => r.ToString() == $"{modelName} | Power | Package = 45");
    }

    [Fact]
    public void Start_InitializesAndPrintsEveryProvider()
    {
        using var standIns = new StandIns();
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Output is redirected so the printed status lines can be searched, and the finally block
        // restores the console even if Start throws.
        Console.SetOut(output);
        List<IAmdSensorProvider> providers;
        try
        {
            providers = Program.Start(Cpu(0x19, 0x21, "AMD Ryzen 7 5800X"));
        }
        finally
        {
            Console.SetOut(console);
        }

        string text = output.ToString();
        // Start must return six providers with distinct names.
        Assert.Equal(6, providers.Select(p => p.Name).Distinct().Count());
        Assert.Contains("AMD Zen / Family 17h-1Ah: available", text);
        foreach (IAmdSensorProvider provider in providers)
        {
            Assert.Contains($"{provider.Name}: {(provider.IsAvailable ? "available" : "unavailable")}", text);
            Assert.All(provider.Errors, error => Assert.Contains($"  error: {error}", text));
            // Each provider is disposed once its own status and error lines have been checked.
            provider.Dispose();
        }
    }
}
