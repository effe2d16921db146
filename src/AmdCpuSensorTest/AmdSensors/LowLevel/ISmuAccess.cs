namespace AmdCpuSensorTest.AmdSensors.LowLevel;

/// <summary>
/// A backend that reads the SMU's power-management (PM) table.
/// </summary>
public interface ISmuAccess : IDisposable
{
    bool IsAvailable { get; }

    string LastError { get; }

    bool TryGetTableVersion(out string version);

    bool TryGetTableSize(out int size);

    /// <summary>
    /// Copies a fresh PM table into the buffer, at most buffer.Length bytes.
    /// </summary>
    bool TryReadPmTable(byte[] buffer, out int bytesRead);
}
