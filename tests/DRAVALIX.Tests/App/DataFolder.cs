namespace DRAVALIX.Tests.App;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME on Linux, LOCALAPPDATA on Windows) at a
/// new temporary folder for one test.
/// </summary>
internal sealed class DataFolder : IDisposable
{
    private static readonly string Variable = OperatingSystem.IsWindows() ? "LOCALAPPDATA" : "XDG_DATA_HOME";
    private readonly string? _previous = Environment.GetEnvironmentVariable(Variable);

    public string Root { get; } = Directory.CreateTempSubdirectory("dravalix-data").FullName;

    public string AppFile(string name) => Path.Combine(Root, "DRAVALIX", name);

    public DataFolder() => Environment.SetEnvironmentVariable(Variable, Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, _previous);
        Directory.Delete(Root, true);
    }
}
