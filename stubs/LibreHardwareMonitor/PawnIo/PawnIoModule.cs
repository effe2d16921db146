// Stand-in for the PawnIO driver modules (a device): no driver is loaded; register values are
// served from the text file named by the environment variable PAWNIO_STANDIN_REGISTERS.
//
// Line format, one register a line; blank lines and text after '#' are ignored:
//     <space> <address> <value>
// <space> is a word that names the register space a module reads (msr, smn, misc, smu,
// thermtrip, tsc, nvidia, ...); <address> and <value> are hexadecimal with a 0x prefix or
// decimal. A register missing from the file reads as a failure (false, or an exception where the
// call returns the value itself). Without the variable, or when the file can't be read, a
// module's constructor throws, as on a machine without the driver.

using System.Globalization;

namespace LibreHardwareMonitor.PawnIo;

public abstract class PawnIoModule
{
    public const string RegistersVariable = "PAWNIO_STANDIN_REGISTERS";

    private readonly Dictionary<(string Space, ulong Address), ulong> _registers = new();

    protected PawnIoModule()
    {
        string? path = Environment.GetEnvironmentVariable(RegistersVariable);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("PawnIO driver is not available.");
        }

        foreach (string rawLine in File.ReadAllLines(path))
        {
            string line = rawLine.Split('#')[0].Trim();
            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 3)
            {
                continue;
            }

            _registers[(parts[0].ToLowerInvariant(), ParseNumber(parts[1]))] = ParseNumber(parts[2]);
        }
    }

    protected bool TryRead(string space, ulong address, out ulong value)
    {
        return _registers.TryGetValue((space, address), out value);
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
        _registers.Clear();
    }

    private static ulong ParseNumber(string text)
    {
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? ulong.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : ulong.Parse(text, CultureInfo.InvariantCulture);
    }
}
