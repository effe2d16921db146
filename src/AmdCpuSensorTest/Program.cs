/*
 * Detects the processor, initializes a fixed list of AMD sensor providers and prints their status,
 * then once a second merges every available provider's readings into a fresh snapshot and prints
 * it until Ctrl+C, after which the providers are disposed. The snapshot's properties are found by
 * reflection once and used both to credit each newly filled value to its provider and to print the
 * values with their sources.
 */
using System.Reflection;
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace AmdCpuSensorTest;

public static class Program
{
    private static readonly PropertyInfo[] SnapshotProperties = typeof(AmdCpuSensorSnapshot).GetProperties();

    public static void Main()
    {
        AmdCpuInfo cpuInfo = AmdCpuInfo.Detect();
        List<IAmdSensorProvider> providers = Start(cpuInfo);

        using CancellationTokenSource stop = new();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event stops the runtime from ending the process, so the loop below
            // exits normally and the providers get disposed.
            e.Cancel = true;
            stop.Cancel();
        };

        while (!stop.IsCancellationRequested)
        {
            PrintUpdate(cpuInfo, providers);
            // Waits up to one second but wakes as soon as the token is cancelled, so Ctrl+C ends
            // the loop without a full delay.
            stop.Token.WaitHandle.WaitOne(1000);
        }

        providers.ForEach(provider => provider.Dispose());
    }

    /// <summary>
    /// Prints the processor, then initializes every provider and prints its status and errors.
    /// The order of the list is the order of updates, so earlier providers win fields set by ??=.
    /// </summary>
    public static List<IAmdSensorProvider> Start(AmdCpuInfo cpuInfo)
    {
        Console.WriteLine(
            $"CPU: {cpuInfo.Name} | AMD={cpuInfo.IsAmd} | Family 0x{cpuInfo.Family:X} " +
            $"Model 0x{cpuInfo.Model:X} Stepping 0x{cpuInfo.Stepping:X} | " +
            $"{cpuInfo.PhysicalCoreCount} cores, {cpuInfo.LogicalProcessorCount} logical processors");

        RyzenSmuProvider smuProvider = new();
        List<IAmdSensorProvider> providers = new()
        {
            new ZenAmdSensorProvider(),
            new Family15hPowerProvider(),
            new LegacyK10SensorProvider(),
            new LegacyK8SensorProvider(),
            smuProvider,
            new LibreAmdSensorProvider()
        };

        foreach (IAmdSensorProvider provider in providers)
        {
            provider.Initialize(cpuInfo);

            // SMU access is attached right after Initialize and before the status and errors below
            // are read.
            if (provider == smuProvider)
            {
                smuProvider.AttachSmuAccess(new RyzenAdjSmuAccess());
            }

            Console.WriteLine($"{provider.Name}: {(provider.IsAvailable ? "available" : "unavailable")}");

            foreach (string error in provider.Errors)
            {
                Console.WriteLine($"  error: {error}");
            }
        }

        return providers;
    }

    private static void PrintUpdate(AmdCpuInfo cpuInfo, List<IAmdSensorProvider> providers)
    {
        AmdCpuSensorSnapshot snapshot = new() { CpuName = cpuInfo.Name };

        foreach (IAmdSensorProvider provider in providers.Where(provider => provider.IsAvailable))
        {
            provider.Update(snapshot);

            // A value the provider filled without naming its source is credited to the provider.
            foreach (PropertyInfo property in SnapshotProperties)
            {
                // Runs after each provider, so a value is credited only if it became non-null
                // during this provider's Update and has no source yet; values from earlier
                // providers already have a key. Values that Format rejects, such as a list with no
                // values, are never credited.
                if (Format(property.GetValue(snapshot)) != null && !snapshot.Sources.ContainsKey(property.Name))
                {
                    snapshot.SetSource(property.Name, provider.Name);
                }
            }
        }

        Console.WriteLine($"--- {DateTime.Now:HH:mm:ss} {snapshot.CpuName}");

        foreach (PropertyInfo property in SnapshotProperties)
        {
            string? value = Format(property.GetValue(snapshot));

            if (value != null)
            {
                // Relies on the crediting loop above having recorded a source for every value that
                // formats.
                Console.WriteLine($"  {property.Name} = {value}  ({snapshot.Sources[property.Name]})");
            }
        }

        // Readings come from every LibreAmdSensorProvider in the list, available or not.
        foreach (LibreSensorReading reading in providers.OfType<LibreAmdSensorProvider>().SelectMany(p => p.Readings))
        {
            Console.WriteLine($"  LHM: {reading}");
        }
    }

    private static string? Format(object? value)
    {
        // A float prints with up to three decimals (3.14159f gives 3.142); a list with at least
        // one value joins its items with " | " and nulls as "-" (41.5, null, 43 gives 41.5 | - |
        // 43); anything else gives null, meaning not shown.
        return value switch
        {
            float number => number.ToString("0.###"),
            List<float?> list when list.Any(item => item.HasValue) =>
                string.Join(" | ", list.Select(item => item?.ToString("0.###") ?? "-")),
            _ => null
        };
    }
}
