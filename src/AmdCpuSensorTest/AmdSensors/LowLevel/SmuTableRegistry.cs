namespace AmdCpuSensorTest.AmdSensors.LowLevel;

public static class SmuTableRegistry
{
    private const string UnknownParserId = "unknown";

    /// <summary>
    /// No PM table layout has a parser yet, so no version is known and every table is described
    /// by CreateUnknown.
    /// </summary>
    public static bool TryFind(int family, int model, string version, out SmuTableDescriptor descriptor)
    {
        descriptor = null!;
        return false;
    }

    public static SmuTableDescriptor CreateUnknown(int family, int model, string version, int sizeBytes)
    {
        return new SmuTableDescriptor(family, model, version, UnknownParserId, sizeBytes);
    }
}

public sealed record SmuTableDescriptor(
    int Family,
    int Model,
    string Version,
    string ParserId,
    int ExpectedSizeBytes);
