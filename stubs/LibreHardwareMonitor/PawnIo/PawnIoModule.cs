// Stand-in for the PawnIO driver modules (a device): no driver is loaded; register values are
// served from the text file named by the environment variable PAWNIO_STANDIN_REGISTERS.
//
// Line format, one register a line; blank lines and text after '#' are ignored:
//     <space> <address> <value>
// <space> is a word that names the register space a module reads (msr, smn, misc, smu,
// thermtrip, tsc, nvidia, ...); <address> and <value> are hexadecimal with a 0x prefix or
// decimal. A register missing from the file reads as a failure (false, or an exception where the
// call returns the value itself). The file is read again on every read. Without the variable, or
// when the file doesn't exist, a module's constructor throws, as on a machine without the driver.

using System.Globalization;

namespace LibreHardwareMonitor.PawnIo;

public abstract class PawnIoModule
{
    public const string RegistersVariable = "PAWNIO_STANDIN_REGISTERS";

    private readonly string _path;

    protected PawnIoModule()
    {
        string? path = Environment.GetEnvironmentVariable(RegistersVariable);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("PawnIO driver is not available.");
        }

        _path = path;
    }

    /// <summary>
    /// The file is read again on every call, so a test can change a register between two reads.
    /// </summary>
    protected bool TryRead(string space, ulong address, out ulong value)
    {
        foreach (string rawLine in File.ReadAllLines(_path))
        {
            string[] parts = rawLine.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 3 &&
                parts[0].Equals(space, StringComparison.OrdinalIgnoreCase) &&
                ParseNumber(parts[1]) == address)
            {
                value = ParseNumber(parts[2]);
                return true;
            }
        }

        value = 0;
        return false;
    }

    protected ulong Read(string space, ulong address)
    {
        if (!TryRead(space, address, out ulong value))
        {
            throw new IOException($"PawnIO: {space} register 0x{address:X} could not be read.");
        }

        return value;
    }

    public void Close()
    {
    }

    private static ulong ParseNumber(string text)
    {
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : ulong.Parse(text, CultureInfo.InvariantCulture);
    }
}
