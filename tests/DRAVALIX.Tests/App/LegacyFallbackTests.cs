/*
 * Checks the fallbacks used when the monitoring library gives no reading: an NVIDIA hotspot read
 * through PawnIO, an AMD hotspot read through ADLX, and Intel CPU values read from model-specific
 * registers. Register lines go into a temporary file named by PAWNIO_STANDIN_REGISTERS, and
 * Dispose restores that variable, unsets ADLX_STANDIN_HOTSPOT and deletes the file.
 */
using DRAVALIX.Hardware;
using LibreHardwareMonitor.Hardware;
using Xunit;
using static DRAVALIX.Tests.AmdSensors.StandIns;

namespace DRAVALIX.Tests.App;

public sealed class LegacyFallbackTests : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("PAWNIO_STANDIN_REGISTERS");
    private readonly string _registers = Path.GetTempFileName();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PAWNIO_STANDIN_REGISTERS", _previous);
        NativeEnvironment.Set("ADLX_STANDIN_HOTSPOT", null);
        File.Delete(_registers);
    }

    private void UseRegisters(string? lines)
    {
        File.WriteAllText(_registers, lines ?? string.Empty);
        // Null unsets the variable, so the driver counts as absent; an empty string still points
        // at an empty file, so the driver is present with no registers.
        Environment.SetEnvironmentVariable("PAWNIO_STANDIN_REGISTERS", lines is null ? null : _registers);
    }

    /// <summary>
    /// 92 lies inside the accepted window and is kept, 250 is rejected, and an empty register file
    /// or no driver leaves the hotspot null; the core temperature of 60 passes through in every
    /// case.
    /// </summary>
    [Theory]
    [InlineData("nvidia 0 92", 92f)]
    [InlineData("nvidia 0 250", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void NvidiaGpuWithoutAHotspotSensor_ReadsItThroughPawnIo_WithinTheAcceptedWindow(string? registers, float? expected)
    {
        UseRegisters(registers);
        var snapshot = new SensorSnapshot();

        GpuSensors.Read(new FakeHardware("NVIDIA GeForce RTX 4070", HardwareType.GpuNvidia, new FakeSensor("GPU Core", SensorType.Temperature, 60)), snapshot);

        Assert.Equal((60f, expected), (snapshot.GpuTemperature, snapshot.GpuHotspot));
    }

    [Theory]
    [InlineData("88", 88f)]
    [InlineData("250", null)]
    [InlineData(null, null)]
    public void AmdGpuWithoutAHotspotSensor_ReadsItThroughAdlx_WithinTheAcceptedWindow(string? hotspot, float? expected)
    {
        // The variable goes into the C environment, where the ADLX reader looks; null unsets it.
        NativeEnvironment.Set("ADLX_STANDIN_HOTSPOT", hotspot);
        var snapshot = new SensorSnapshot();

        GpuSensors.Read(new FakeHardware("AMD Radeon RX 7800 XT", HardwareType.GpuAmd, new FakeSensor("GPU Core", SensorType.Temperature, 60)), snapshot);

        Assert.Equal((60f, expected), (snapshot.GpuTemperature, snapshot.GpuHotspot));
    }

    [Fact]
    public void IntelCpuWithoutReadings_IsFilledFromTheModelSpecificRegisters()
    {
        const string Fixed = "msr 0x1A2 0x00640000\nmsr 0x1B1 0x00230000\nmsr 0x19C 0x801E0000\nmsr 0x198 0x2D00\nmsr 0x606 0xE00\n";
        UseRegisters(Fixed + "msr 0x611 0xFFFFC000\n");
        using var detection = new FenrovioCpuDetection();
        var cpu = new FakeHardware("Intel Core i5-9600K", HardwareType.Cpu);

        // Apply runs again until a temperature appears, since the register values need not be
        // there on the first call; no power is expected yet because only one energy-counter sample
        // has been taken.
        var first = Poll(() =>
        {
            var snapshot = new SensorSnapshot();
            detection.Apply([cpu], snapshot);
            return snapshot.CpuTemperature is null ? null : snapshot;
        });
        // Per-core registers are read pinned to each logical processor, which some hosts don't allow.
        Assert.Equal((65f, CanPin ? 70f : null, CanPin ? 4500f : null, (float?)null), (first.CpuTemperature, first.CpuCoreMaxTemperature, first.CpuClock, first.CpuPower));

        // 50 J counted across the wrap of the 32-bit counter, over the time between two samples (at
        // most a few seconds, so a wrong energy unit or a signed difference falls outside the range).
        File.WriteAllText(_registers, Fixed + $"msr 0x611 {16384 * 49}\n");
        // After the counter value changes, polling goes on until a second sample yields a power
        // reading.
        var power = Poll(() =>
        {
            var snapshot = new SensorSnapshot();
            detection.Apply([cpu], snapshot);
            return snapshot.CpuPower;
        });
        Assert.InRange(power!.Value, 5f, 5000f);
    }

    [Fact]
    public void IntelFallback_StaysOff_WithoutThePawnIoDriver()
    {
        UseRegisters(null);
        using var detection = new FenrovioCpuDetection();
        var snapshot = new SensorSnapshot();

        detection.Apply([new FakeHardware("Intel Core i5-9600K", HardwareType.Cpu)], snapshot);

        Assert.Equal(((float?)null, (float?)null), (snapshot.CpuTemperature, snapshot.CpuPower));
    }

    /// <summary>
    /// Returns the first non-null result, retrying every 50 ms; null fails the type pattern, and
    /// after ten seconds a TimeoutException ends the test.
    /// </summary>
    private static T Poll<T>(Func<T?> read)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            if (read() is T value)
                return value;
            Thread.Sleep(50);
        }

        throw new TimeoutException();
    }
}
