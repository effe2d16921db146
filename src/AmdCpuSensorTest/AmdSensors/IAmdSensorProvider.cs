namespace AmdCpuSensorTest.AmdSensors;

public interface IAmdSensorProvider : IDisposable
{
    string Name { get; }

    bool IsAvailable { get; }

    IReadOnlyList<string> Errors { get; }

    void Initialize(AmdCpuInfo cpuInfo);

    /// <summary>
    /// Fills the snapshot fields this provider can read; per-core lists are indexed by core.
    /// </summary>
    void Update(AmdCpuSensorSnapshot snapshot);
}
