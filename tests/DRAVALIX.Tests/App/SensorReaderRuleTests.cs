/*
 * Fixes how raw sensors turn into snapshot values: which CPU power and temperature reading wins by
 * name, when FenrovioCpuDetection overwrites or only fills gaps, which GPU load and power are
 * preferred, how memory is split, and which fans, pump and board temperatures are chosen. Each
 * case builds sensors from "name=value" strings with FakeHardware.Of and checks the snapshot
 * fields.
 */
using DRAVALIX.Hardware;
using LibreHardwareMonitor.Hardware;
using Xunit;
using static DRAVALIX.Tests.App.FakeHardware;

namespace DRAVALIX.Tests.App;

public class SensorReaderRuleTests
{
    /// <summary>
    /// Package-like names beat core rails (65 over 30), "CPU Power" beats "PPT" (70 over 80), a
    /// zero reading is skipped, and with no known name the first positive reading wins (5 over 9).
    /// </summary>
    [Theory]
    [InlineData("CPU Cores=30;Package Power=65", 65f)]
    [InlineData("Misc Rail=5;CPU Cores=30", 30f)]
    [InlineData("Package=0;Something=12", 12f)]
    [InlineData("PPT=80;CPU Power=70", 70f)]
    [InlineData("Rail A=5;Rail B=9", 5f)]
    public void CpuPower_TakesTheMostPackageLikePositiveReading(string powers, float expected)
    {
        var snapshot = new SensorSnapshot();
        CpuSensors.Read(new FakeHardware("CPU", HardwareType.Cpu, Of(SensorType.Power, powers)), snapshot);
        Assert.Equal(expected, snapshot.CpuPower);
    }

    /// <summary>
    /// Package 55 beats a higher Core Max of 70; without a package, Core Max is used; without that,
    /// the hottest core (66) fills both fields; "Distance to TjMax" is skipped and the first other
    /// reading, Board 40, wins over the larger 45, with no core maximum.
    /// </summary>
    [Theory]
    [InlineData("Core #1=60;Core Max=70;CPU Package=55;Board=40", 55f, 70f)]
    [InlineData("Core #1=60;Core Max=70;Board=40", 70f, 70f)]
    [InlineData("Core #1=60;Core #2=66;Board=40", 66f, 66f)]
    [InlineData("Distance to TjMax=30;Board=40;Other=45", 40f, null)]
    public void CpuTemperature_FallsBackFromPackageToCoreMaxToHottestCoreToAnyReading(string temperatures, float expected, float? coreMax)
    {
        var snapshot = new SensorSnapshot();
        CpuSensors.Read(new FakeHardware("CPU", HardwareType.Cpu, Of(SensorType.Temperature, temperatures)), snapshot);
        Assert.Equal((expected, coreMax), (snapshot.CpuTemperature, snapshot.CpuCoreMaxTemperature));
    }

    /// <summary>
    /// Shared by both detection cases so that only the CPU name differs between them.
    /// </summary>
    private static readonly ISensor[] AmdSensors =
    [
        .. Of(SensorType.Temperature, "CPU Package=60;Tctl/Tdie=71;CCD1 (Tdie)=75"),
        .. Of(SensorType.Power, "PPT=90;Package=88;Core #1 Power=20"),
        .. Of(SensorType.Voltage, "Core (SVI2 TFN)=1.3;Core #1 VID=1.4"),
        .. Of(SensorType.Clock, "Core #1=4500;Core #2=4700;Core #2 (Effective)=4900;Bus Speed=100"),
        .. Of(SensorType.Load, "CPU Total=12"),
    ];

    /// <summary>
    /// For the Ryzen name the earlier values are replaced: Tctl/Tdie 71 rather than package 60 or
    /// CCD 75, Package 88 rather than PPT 90, the SVI2 voltage over the VID, and the highest plain
    /// core clock 4700 rather than the effective 4900. For another name the earlier values stay and
    /// bus clock stays null; load is kept in both.
    /// </summary>
    [Theory]
    [InlineData("AMD Ryzen 7 5800X", 71f, 88f, 1.3f, 4700f, 100f)]
    [InlineData("Test CPU", 5f, 3f, 1.1f, 4000f, null)]
    public void FenrovioCpuDetection_OverwritesWithAmdPicks_ButOtherwiseOnlyFillsGaps(string name, float temperature, float power, float voltage, float clock, float? busClock)
    {
        var snapshot = new SensorSnapshot { CpuTemperature = 5, CpuPower = 3, CpuVoltage = 1.1f, CpuClock = 4000, CpuLoad = 1 };
        using var detection = new FenrovioCpuDetection();

        detection.Apply([new FakeHardware(name, HardwareType.Cpu, AmdSensors)], snapshot);

        Assert.Equal((temperature, power, voltage, clock, busClock, 1f), (snapshot.CpuTemperature, snapshot.CpuPower, snapshot.CpuVoltage, snapshot.CpuClock, snapshot.CpuBusClock, snapshot.CpuLoad));
    }

    [Fact]
    public void FenrovioCpuDetection_GenericFallbackRanksByName_AndSkipsLimits()
    {
        // NaN counts as a gap, so the temperature is filled in.
        var snapshot = new SensorSnapshot { CpuTemperature = float.NaN };
        using var detection = new FenrovioCpuDetection();
        ISensor[] sensors = [.. Of(SensorType.Temperature, "Core #1=80;CPU Die=62;Critical Limit=100"), .. Of(SensorType.Power, "TDP=65;Core Power=20")];

        // The sensors sit only on sub-hardware, so detection has to search below the top-level
        // CPU; "CPU Die" 62 wins over Core #1 80, and the limit-like "Critical Limit" and "TDP"
        // are passed over.
        detection.Apply([new FakeHardware("Test CPU", HardwareType.Cpu) { SubHardware = [new FakeHardware("Sub", HardwareType.Cpu, sensors)] }], snapshot);

        Assert.Equal((62f, 20f), (snapshot.CpuTemperature, snapshot.CpuPower));
    }

    /// <summary>
    /// GPU Core load wins over D3D 3D in either order, and D3D 3D wins over video decode; Board
    /// Power, GPU Memory Power and GPU Power win over memory power, Chip Power and GPU Package
    /// respectively.
    /// </summary>
    [Theory]
    [InlineData("GPU Core=40;D3D 3D=90", "Board Power=200;GPU Memory Power=30", 40f, 200f)]
    [InlineData("D3D 3D=90;GPU Core=40", "GPU Memory Power=30;Chip Power=150", 40f, 30f)]
    [InlineData("D3D Video Decode=10;D3D 3D=90", "GPU Package=120;GPU Power=140", 90f, 140f)]
    public void GpuLoadAndPower_PreferTheCoreLoadAndTheNamedPowers(string loads, string powers, float load, float power)
    {
        var snapshot = new SensorSnapshot();
        GpuSensors.Read(new FakeHardware("Intel Arc", HardwareType.GpuIntel, [.. Of(SensorType.Load, loads), .. Of(SensorType.Power, powers)]), snapshot);
        Assert.Equal((load, power, "Intel Arc"), (snapshot.GpuLoad, snapshot.GpuPower, snapshot.GpuName));
    }

    [Fact]
    public void Memory_ReadsThePhysicalSensors_NotTheVirtualOnesAfterThem()
    {
        var snapshot = new SensorSnapshot();
        ISensor[] sensors = [.. Of(SensorType.Data, "Memory Used=12;Memory Available=4;Virtual Memory Used=20;Virtual Memory Available=9"), .. Of(SensorType.Load, "Memory=75;Virtual Memory=66")];

        MemorySensors.Read(new FakeHardware("Generic Memory", HardwareType.Memory, sensors), snapshot);

        // Total is used plus available (12 + 4 = 16), and the virtual memory sensors after them
        // are ignored.
        Assert.Equal((12f, 4f, 16f, 75f), (snapshot.RamUsed, snapshot.RamAvailable, snapshot.RamTotal, snapshot.RamLoad));
    }

    [Fact]
    public void FansAndPump_ExactNamesWin_StoppedFansAreReplaced_AndTemperaturesFollowTheirChain()
    {
        var snapshot = new SensorSnapshot();
        var superIo = new FakeHardware("Chip", HardwareType.SuperIO,
        [
            .. Of(SensorType.Fan, "CPU Fan=0;CPU Fan 2=800;Pump Fan=1500;AIO Pump=0;Fan #3=700;System Fan #2=650"),
            .. Of(SensorType.Control, "CPU Fan=40;CPU Fan 2=55;AIO Pump=80"),
            .. Of(SensorType.Temperature, "VRM PCH=50;Chipset=45;M.2 Socket=38"),
        ]);

        MotherboardSensors.Read(superIo, snapshot);
        MotherboardSensors.Read(new FakeHardware("Drive", HardwareType.Storage, Of(SensorType.Fan, "CPU Fan=999")), snapshot);

        // CPU Fan reads 0 rpm, so CPU Fan 2 supplies 800 rpm, but the duty of 40 % still comes
        // from the CPU Fan control. The pump speed comes from Pump Fan and its duty from AIO Pump,
        // System Fan #2 wins over Fan #3, and the storage device's fan is not used.
        Assert.Equal((800f, 40f, 1500f, 80f, 650f), (snapshot.CpuFanRpm, snapshot.CpuFanPercent, snapshot.PumpRpm, snapshot.PumpPercent, snapshot.CaseFanRpm));
        // "VRM PCH" counts as VRM, Chipset gives the PCH, and the M.2 Socket reading fills both
        // the M.2 and CPU socket fields.
        Assert.Equal((50f, 45f, 38f, 38f), (snapshot.VrmTemperature, snapshot.PchTemperature, snapshot.M2Temperature, snapshot.CpuSocketTemperature));
    }
}
