/*
 * Builds in-memory hardware for the sensor-reading tests: FakeSensor holds one fixed reading,
 * FakeHardware hands back the sensors and sub-hardware it was given, and Of turns
 * "name=value;name=value" into sensors of one type, parsed with invariant culture.
 */
using LibreHardwareMonitor.Hardware;

namespace DRAVALIX.Tests.App;

internal sealed record FakeSensor(string Name, SensorType SensorType, float? Value) : ISensor;

internal sealed class FakeHardware(string name, HardwareType type, params ISensor[] sensors) : IHardware
{
    public string Name => name;
    public HardwareType HardwareType => type;
    public ISensor[] Sensors => sensors;
    /// <summary>
    /// Defaults to an empty array, so code that walks sub-hardware finds nothing instead of null.
    /// </summary>
    public IHardware[] SubHardware { get; init; } = [];
    public void Update() { }

    /// <summary>
    /// Sensors from "name=value" pairs, all of one type.
    /// </summary>
    public static ISensor[] Of(SensorType type, string pairs) =>
        pairs.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('='))
            .Select(parts => (ISensor)new FakeSensor(parts[0], type, float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)))
            .ToArray();
}
