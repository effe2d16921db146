/*
 * Reads package temperature, per-core clocks and core and northbridge voltages from AMD families
 * 10h to 16h into a sensor snapshot. Initialize must run first: it chooses between a WinRing0
 * PCI/MSR path, used only for family 10h when its driver loads, and a PawnIO module path. It also
 * sets the SVI2 and SMU-temperature flags, and on the PawnIO clock path it measures a TSC
 * multiplier once. Update then fills temperature first and clocks and voltages second. On the
 * PawnIO path a core clock is the core's current FID/DID multiplier times a bus clock, which is
 * the measured TSC frequency divided by the stored multiplier. Dispose releases both handles and
 * is also the first step of Initialize.
 */
using System;
using System.Collections.Generic;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.Providers
{
    public sealed class LegacyK10SensorProvider : IAmdSensorProvider, IDisposable
    {
        /// <summary>
        /// Collects messages from Initialize and from every failed Update; only Initialize clears
        /// it, so failures pile up one per update.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// The three WinRing0 fields are set only for family 10h with a loaded driver. A null
        /// _miscControlDevice disables only the WinRing0 temperature read, because the clock path
        /// needs just _pciReader.
        /// </summary>
        private WinRing0PciAccess _pciAccess;
        private PciReader _pciReader;
        private PciDeviceInfo _miscControlDevice;

        private const ushort REPORTED_TEMPERATURE_CONTROL_REGISTER = 0xA4;
        private const uint CLOCK_POWER_TIMING_CONTROL_0_REGISTER = 0xD4;
        /// <summary>
        /// MSR read once per core on both clock paths; the decoding below uses only its low 32 bits
        /// (EAX).
        /// </summary>
        private const uint COFVID_STATUS = 0xC0010071u;
        /// <summary>
        /// SMU offset read only when _hasSmuTemperatureRegister is true; otherwise PawnIO reads
        /// REPORTED_TEMPERATURE_CONTROL_REGISTER.
        /// </summary>
        private const uint SMU_REPORTED_TEMP_CTRL_OFFSET = 0xD8200CA4u;

        private AmdCpuInfo _cpuInfo;
        private AmdFamily10 _pawnModule;

        private bool _hasSmuTemperatureRegister;
        private bool _isSvi2;
        /// <summary>
        /// Multiplier decoded from the COFVID sample taken while the TSC was measured. It stays
        /// null when the measurement is skipped or fails, and every clock calculation on the PawnIO
        /// path is then skipped.
        /// </summary>
        private double? _tscMultiplier;

        public string Name => "Legacy AMD K10 / Family 10h-16h";
        public bool IsAvailable { get; private set; }
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>
        /// Releases what an earlier call opened and resets all per-run state first, so a failed
        /// re-initialization leaves IsAvailable false and Update does nothing.
        /// </summary>
        public void Initialize(AmdCpuInfo cpuInfo)
        {
            _errors.Clear();
            Dispose();
            // Dispose leaves this field alone, so it must be reset here; otherwise a family 10h
            // run that never remeasures would carry a stale multiplier.
            _tscMultiplier = null;

            if (!cpuInfo.IsAmd)
            {
                _errors.Add("Detected processor is not AMD.");
                return;
            }

            if (!IsSupportedFamily(cpuInfo.Family))
            {
                _errors.Add(
                    $"AMD Family {cpuInfo.Family:X}h " +
                    "is not supported by K10 provider.");

                return;
            }

            try
            {
                // Stored before any device access, because Update and both update helpers return
                // at once while it is null.
                _cpuInfo = cpuInfo;
                // The PawnIO module is created for every family. Family 10h uses it for
                // temperature when the WinRing0 path finds no value, and for clocks and voltages
                // when the WinRing0 driver is not available.
                _pawnModule = new AmdFamily10();

                // Family 10h uses WinRing0 for PCI and MSR access.
                if (cpuInfo.Family == 0x10)
                {
                    _pciAccess = new WinRing0PciAccess();

                    // When the driver does not load, _pciReader stays null. Family 10h then takes
                    // the PawnIO clock path and gets a TSC multiplier further down.
                    if (_pciAccess.IsAvailable)
                    {
                        _pciReader = new PciReader(_pciAccess);

                        PciDeviceEnumerator enumerator =
                            new PciDeviceEnumerator(_pciReader);

                        if (enumerator.TryFindAmdDevice(
                            0x18,
                            0x03,
                            out PciDeviceInfo device))
                        {
                            _miscControlDevice = device;
                        }
                    }
                }

                // SVI2 parts use an 8-bit VID in 6.25 mV steps; the others use a 7-bit VID in 12.5
                // mV steps. For example, family 15h model 0x02 is SVI1 and model 0x13 is SVI2.
                _isSvi2 =
                    (cpuInfo.Family == 0x15 && cpuInfo.Model >= 0x10) ||
                    cpuInfo.Family == 0x16;

                // Family 15h models 60h-7Fh report temperature through the SMU.
                _hasSmuTemperatureRegister =
                    cpuInfo.Family == 0x15 &&
                    ((cpuInfo.Model & 0xF0) == 0x60 ||
                     (cpuInfo.Model & 0xF0) == 0x70);

                Console.WriteLine();
                Console.WriteLine("[K10-DIAG] Initialization");

                Console.WriteLine(
                    $"[K10-DIAG] Family=0x{cpuInfo.Family:X}, " +
                    $"Model=0x{cpuInfo.Model:X}, " +
                    $"Stepping=0x{cpuInfo.Stepping:X}");

                Console.WriteLine(
                    $"[K10-DIAG] Physical cores={cpuInfo.PhysicalCoreCount}, " +
                    $"Logical processors={cpuInfo.LogicalProcessorCount}");

                Console.WriteLine(
                    $"[K10-DIAG] SVI2={_isSvi2}, " +
                    $"SMU temperature path={_hasSmuTemperatureRegister}");

                // Family 10h with WinRing0 computes its clocks directly from FID and DID in 100 MHz
                // units, so it needs no TSC multiplier.
                if (cpuInfo.Family != 0x10 || _pciReader == null)
                {
                    TryInitializeTscMultiplier();
                }

                // Reached only when nothing above threw, so a failing constructor or PCI search
                // leaves the provider unavailable.
                IsAvailable = true;
            }
            catch (Exception ex)
            {
                // IsAvailable keeps the false value that Dispose set, so every later Update
                // returns at its first check.
                _errors.Add("Legacy K10 initialization failed: " + ex.Message);
            }
        }

        public void Update(AmdCpuSensorSnapshot snapshot)
        {
            if (!IsAvailable || _cpuInfo == null || _pawnModule == null)
            {
                return;
            }

            try
            {
                Console.WriteLine();
                Console.WriteLine("[K10-DIAG] ===== UPDATE BEGIN =====");

                // Temperature runs before clocks. An exception escaping it skips the clock step
                // for this update and is recorded below.
                UpdateTemperature(snapshot);
                UpdateClocksAndVoltages(snapshot);

                Console.WriteLine("[K10-DIAG] ===== UPDATE END =====");
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                _errors.Add("Legacy K10 update failed: " + ex.Message);
            }
        }

        private void UpdateTemperature(AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null) return;
            if (_pawnModule == null) return;

            // Family 10h reads F3xA4 through WinRing0 PCI access
            if (_cpuInfo.Family == 0x10 &&
                _pciReader != null &&
                _miscControlDevice != null)
            {
                if (_pciReader.TryReadDword(
                    _miscControlDevice.Bus,
                    _miscControlDevice.Device,
                    _miscControlDevice.Function,
                    REPORTED_TEMPERATURE_CONTROL_REGISTER,
                    out uint f3xA4))
                {
                    // Bits 31:21 hold an 11-bit temperature in eighths of a degree, with no offset
                    // on this path. For example, a field of 0x1A0 (416) gives 52.0 °C.
                    float wr = (float)((f3xA4 >> 21) & 0x7FF) / 8.0f;

                    // An all-zero register counts as no reading, and control falls through to the
                    // PawnIO read.
                    if (f3xA4 != 0 && IsReasonableTemperature(wr))
                    {
                        snapshot.PackageTemperatureC = wr;
                        snapshot.TctlTemperatureC = wr;
                        snapshot.SetSource(
                            nameof(snapshot.PackageTemperatureC),
                            "WinRing0 PCI F3xA4");
                        snapshot.SetSource(
                            nameof(snapshot.TctlTemperatureC),
                            "WinRing0 PCI F3xA4");

                        // Returning here keeps the PawnIO fallback from running. Source labels are
                        // recorded only on this path.
                        return;
                    }
                }
            }

            // Fallback reading through the PawnIO module
            uint value;

            // Any exception from the PawnIO read ends the temperature step quietly, with no entry
            // in Errors.
            try
            {
                if (_hasSmuTemperatureRegister)
                {
                    value = _pawnModule.ReadSmu(SMU_REPORTED_TEMP_CTRL_OFFSET);
                }
                else
                {
                    value = _pawnModule.ReadMiscCtl(
                        0,
                        REPORTED_TEMPERATURE_CONTROL_REGISTER);
                }
            }
            catch
            {
                return;
            }

            // A zero register is treated as nothing read, and the snapshot is left untouched.
            if (value == 0)
            {
                return;
            }

            float temperature = DecodeTemperature(
                value,
                _cpuInfo.Family,
                _cpuInfo.Model);

            if (!IsReasonableTemperature(temperature))
            {
                return;
            }

            // ??= keeps any temperature already present in the snapshot. No source label is set on
            // this path.
            snapshot.PackageTemperatureC ??= temperature;
            snapshot.TctlTemperatureC ??= temperature;
        }

        private void UpdateClocksAndVoltages(AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null || _pawnModule == null)
                return;

            // Family 10h uses WinRing0 when its driver is available
            if (_cpuInfo.Family == 0x10 && _pciReader != null)
            {
                UpdateFamily10WinRing0(snapshot);
                return;
            }

            // At least one entry is used, even when the reported physical core count is zero.
            int coreCount = Math.Max(
                1,
                _cpuInfo.PhysicalCoreCount);

            // Pads with nulls or trims a longer list left from an earlier run, so every index used
            // in the loop below exists.
            EnsureListSize(
                snapshot.CoreClocksMHz,
                coreCount);

            // The maxima start at 0, so a VID decoded to 0 never wins. If every core fails, they
            // stay 0 and no voltage is written.
            float maximumCoreVoltage = 0f;
            float maximumNbVoltage = 0f;

            double? tscFrequencyMHz = null;

            // The TSC frequency is measured on every update, while the stored multiplier is fixed
            // since Initialize.
            if (TscClockReader.TryGetTscFrequencyMHz(
                out double measuredTscFrequencyMHz))
            {
                tscFrequencyMHz = measuredTscFrequencyMHz;

                Console.WriteLine(
                    $"[K10-DIAG] TSC frequency=" +
                    $"{measuredTscFrequencyMHz:F3} MHz");
            }
            else
            {
                Console.WriteLine(
                    "[K10-DIAG] TSC frequency unavailable.");
            }

            Console.WriteLine(
                _tscMultiplier.HasValue
                    ? $"[K10-DIAG] Stored TSC multiplier=" +
                      $"{_tscMultiplier.Value:F6}"
                    : "[K10-DIAG] Stored TSC multiplier unavailable.");

            // This bus clock only feeds the printout; the per-core loop computes it again.
            if (tscFrequencyMHz != null &&
                _tscMultiplier != null &&
                _tscMultiplier.Value > 0.0)
            {
                double busClockMHz =
                    tscFrequencyMHz.Value /
                    _tscMultiplier.Value;

                Console.WriteLine(
                    $"[K10-DIAG] Calculated bus clock=" +
                    $"{busClockMHz:F3} MHz");
            }

            // The core index is passed straight on as a logical processor number, so entry N comes
            // from logical processor N.
            for (int core = 0; core < coreCount; core++)
            {
                bool readSuccess = false;
                uint eax = 0;
                uint edx = 0;

                // MSRs belong to a logical processor, so the read runs inside the affinity helper.
                // The lambda writes readSuccess, eax and edx through captured locals.
                bool affinitySuccess =
                    ThreadAffinityHelper.TryRunOnLogicalProcessor(
                        core,
                        () =>
                        {
                            readSuccess = _pawnModule.ReadMsr(
                                COFVID_STATUS,
                                ref eax,
                                ref edx);
                        });

                Console.WriteLine();
                Console.WriteLine(
                    $"[K10-DIAG] Core #{core}");

                Console.WriteLine(
                    $"[K10-DIAG]   Affinity success=" +
                    $"{affinitySuccess}");

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID read success=" +
                    $"{readSuccess}");

                // A failed affinity switch or MSR read nulls this core's clock and skips its
                // voltages, so the maxima ignore it.
                if (!affinitySuccess || !readSuccess)
                {
                    snapshot.CoreClocksMHz[core] = null;
                    continue;
                }

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID EAX=0x{eax:X8}");

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID EDX=0x{edx:X8}");

                // Bits 5:0 hold FID, 8:6 DID, 15:9 VID and 31:25 NB VID. They feed the printout
                // and the voltage decode; the multiplier is decoded separately per family.
                uint cpuFid =
                    eax & 0x3F;

                uint cpuDid =
                    (eax >> 6) & 0x7;

                uint cpuVid =
                    (eax >> 9) & 0x7F;

                uint nbVid =
                    (eax >> 25) & 0x7F;

                Console.WriteLine(
                    $"[K10-DIAG]   CpuFid={cpuFid} " +
                    $"(0x{cpuFid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   CpuDid={cpuDid} " +
                    $"(0x{cpuDid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   CpuVid={cpuVid} " +
                    $"(0x{cpuVid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   NbVid={nbVid} " +
                    $"(0x{nbVid:X})");

                double currentMultiplier =
                    GetCoreMultiplier(
                        eax,
                        _cpuInfo.Family);

                Console.WriteLine(
                    $"[K10-DIAG]   " +
                    $"Calculated multiplier=" +
                    $"{currentMultiplier:F6}");

                // Example: a 2800 MHz TSC over a stored multiplier of 14 gives a 200 MHz bus, and
                // a current multiplier of 7 gives 1400 MHz.
                if (currentMultiplier > 0 &&
                    tscFrequencyMHz != null &&
                    _tscMultiplier != null &&
                    _tscMultiplier.Value > 0.0)
                {
                    double busClockMHz =
                        tscFrequencyMHz.Value /
                        _tscMultiplier.Value;

                    double coreClock =
                        currentMultiplier * busClockMHz;

                    Console.WriteLine(
                        $"[K10-DIAG]   BusClock=" +
                        $"{busClockMHz:F3} MHz");

                    Console.WriteLine(
                        $"[K10-DIAG]   CoreClock=" +
                        $"{coreClock:F3} MHz");

                    // An out-of-range clock is not written, so the entry keeps whatever the list
                    // already held.
                    if (IsReasonableClock(coreClock))
                    {
                        snapshot.CoreClocksMHz[core] =
                            (float)coreClock;
                    }

                    if (IsReasonableBusClock(busClockMHz))
                    {
                        // The first core with a reasonable bus clock sets it, and only when the
                        // snapshot has none.
                        snapshot.BusClockMHz ??=
                            (float)busClockMHz;
                    }
                }
                else
                {
                    Console.WriteLine(
                        $"[K10-DIAG]   Clock calculation skipped.");
                }

                float coreVoltage;
                float nbVoltage;

                if (_isSvi2)
                {
                    // Bit 20 of EAX becomes bit 7 of an 8-bit VID. Example: bit 20 set with cpuVid
                    // 0x10 gives 0x90.
                    uint coreVid =
                        ((eax >> 13) & 0x80) |
                        cpuVid;

                    // Takes all 8 bits from 31:24, one bit wider than the nbVid field printed
                    // above.
                    uint svi2NbVid =
                        eax >> 24;

                    coreVoltage =
                        DecodeSvi2Voltage(coreVid);

                    nbVoltage =
                        DecodeSvi2Voltage(svi2NbVid);

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI2 Core VID=" +
                        $"{coreVid}");

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI2 NB VID=" +
                        $"{svi2NbVid}");
                }
                else
                {
                    coreVoltage =
                        DecodeSvi1Voltage(cpuVid);

                    // Shifting by 25 leaves the same 7 bits as nbVid.
                    uint rawNbVid =
                        eax >> 25;

                    nbVoltage =
                        DecodeSvi1Voltage(rawNbVid);

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI1 Core VID={cpuVid}");

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI1 NB VID raw=" +
                        $"{rawNbVid}");
                }

                Console.WriteLine(
                    $"[K10-DIAG]   Core voltage decoded=" +
                    $"{coreVoltage:F6} V");

                Console.WriteLine(
                    $"[K10-DIAG]   NB voltage decoded=" +
                    $"{nbVoltage:F6} V");

                // Package-level voltages are the highest decoded across cores.
                if (coreVoltage > maximumCoreVoltage)
                {
                    maximumCoreVoltage = coreVoltage;
                }

                if (nbVoltage > maximumNbVoltage)
                {
                    maximumNbVoltage = nbVoltage;
                }
            }

            Console.WriteLine();

            Console.WriteLine(
                $"[K10-DIAG] " +
                $"Maximum decoded core voltage=" +
                $"{maximumCoreVoltage:F6} V");

            Console.WriteLine(
                $"[K10-DIAG] " +
                $"Maximum decoded NB voltage=" +
                $"{maximumNbVoltage:F6} V");

            if (maximumCoreVoltage > 0f)
            {
                // Filled only when empty. On this path the northbridge voltage goes into
                // SocVoltageV.
                snapshot.CoreVoltageV ??=
                    maximumCoreVoltage;
            }

            if (maximumNbVoltage > 0f)
            {
                snapshot.SocVoltageV ??=
                    maximumNbVoltage;
            }
        }

        /// <summary>
        /// Family 10h WinRing0 path. It reads COFVID on each logical processor and decodes the
        /// clock directly in 100 MHz units. Unlike the PawnIO path, it overwrites snapshot fields
        /// and records their sources.
        /// </summary>
        private void UpdateFamily10WinRing0(AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null || _pciAccess == null) return;
            int coreCount = Math.Max(1, _cpuInfo.PhysicalCoreCount);
            EnsureListSize(snapshot.CoreClocksMHz, coreCount);
            EnsureListSize(snapshot.CoreVidsV, coreCount);

            float maximumCoreVid = 0f;
            float maximumNbVid = 0f;
            float maximumClock = 0f;
            double totalClock = 0.0;
            int validClockCount = 0;

            for (int core = 0; core < coreCount; core++)
            {
                if (!_pciAccess.TryReadOnLogicalProcessor(
                    COFVID_STATUS,
                    core,
                    out uint eax,
                    out uint edx))
                {
                    snapshot.CoreClocksMHz[core] = null;
                    snapshot.CoreVidsV[core] = null;
                    continue;
                }

                // Joins EDX:EAX only to test for an all-zero result, which is treated like a
                // failed read.
                ulong cofvid = ((ulong)edx << 32) | eax;
                if (cofvid == 0)
                {
                    snapshot.CoreClocksMHz[core] = null;
                    snapshot.CoreVidsV[core] = null;
                    continue;
                }

                uint cpuFid = eax & 0x3F;
                uint cpuDid = (eax >> 6) & 0x7;
                uint cpuVid = (eax >> 9) & 0x7F;
                uint nbVid = (eax >> 25) & 0x7F;

                double divisor = 1 << (int)cpuDid;
                // Clock is 100 MHz times (FID + 16) over 2^DID, e.g. FID 0x0C, DID 1 gives 100 *
                // 28 / 2 = 1400 MHz.
                double clock = 100.0 * (cpuFid + 0x10) / divisor;

                // Both VIDs are 7-bit SVI1 codes. Example: VID 0x20 gives 1.55 − 0.4 = 1.15 V.
                float coreVid = DecodeFamily10Vid(cpuVid);
                float nbCoreVid = DecodeFamily10Vid(nbVid);

                if (IsReasonableClock(clock))
                {
                    float cacl = (float)clock;
                    snapshot.CoreClocksMHz[core] = cacl;
                    totalClock += cacl;
                    validClockCount++;
                    if (cacl > maximumClock) maximumClock = cacl;
                }
                else
                {
                    snapshot.CoreClocksMHz[core] = null;
                }

                // Values in (0, 2.0] V are kept. A VID of 0x7C or above decodes to 0 and is nulled
                // here.
                if (coreVid > 0f && coreVid <= 2.0f)
                {
                    snapshot.CoreVidsV[core] = coreVid;
                    if (coreVid > maximumCoreVid) maximumCoreVid = coreVid;
                }
                else
                {
                    snapshot.CoreVidsV[core] = null;
                }

                // The NB VID feeds only the maximum; it has no per-core list.
                if (nbCoreVid > 0f && nbCoreVid <= 2.0f)
                {
                    if (nbCoreVid > maximumNbVid) maximumNbVid = nbCoreVid;
                }
            }

            if (maximumCoreVid > 0)
            {
                snapshot.CoreVoltageV = maximumCoreVid;
                snapshot.CoreVidV = maximumCoreVid;
                snapshot.SetSource(nameof(snapshot.CoreVoltageV), "WinRing0 MSR C001_0071 CurCpuVid");
                snapshot.SetSource(nameof(snapshot.CoreVidV), "WinRing0 MSR C001_0071 CurCpuVid");
            }

            if (maximumNbVid > 0)
            {
                snapshot.NorthbridgeVoltageV = maximumNbVid;
                snapshot.SetSource(nameof(snapshot.NorthbridgeVoltageV), "WinRing0 MSR C001_0071 CurNbVid");
            }

            if (validClockCount > 0)
            {
                // Averages only the cores with valid clocks; for example, 1400 and 2800 MHz give
                // 2100 MHz.
                snapshot.AverageCoreClockMHz = (float)(totalClock / validClockCount);
                snapshot.PeakClockMHz = maximumClock;
                snapshot.SetSource(nameof(snapshot.AverageCoreClockMHz), "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
                snapshot.SetSource(nameof(snapshot.PeakClockMHz), "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
            }

            // Cleared because this path reports the northbridge in NorthbridgeVoltageV instead.
            snapshot.SocVoltageV = null;
        }

        /// <summary>
        /// Asks PawnIO for a counter-per-tick value and a COFVID sample. ctrPerTick is only checked
        /// to be positive and printed; the multiplier comes from the COFVID low half alone.
        /// </summary>
        private void TryInitializeTscMultiplier()
        {
            if (_pawnModule == null || _cpuInfo == null)
                return;

            try
            {
                _pawnModule.MeasureTscMultiplier(
                    out long ctrPerTick,
                    out long cofVid);

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier ctrPerTick={ctrPerTick}");

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier cofVid=" +
                    $"0x{(ulong)cofVid:X16}");

                if (ctrPerTick <= 0)
                {
                    Console.WriteLine(
                        "[K10-DIAG] MeasureTscMultiplier returned " +
                        "invalid ctrPerTick.");

                    return;
                }

                uint cofVidEax = (uint)cofVid;

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier " +
                    $"COFVID low32=0x{cofVidEax:X8}");

                double initialMultiplier = GetCoreMultiplier(
                    cofVidEax,
                    _cpuInfo.Family);

                Console.WriteLine(
                    $"[K10-DIAG] Initial TSC multiplier decoded=" +
                    $"{initialMultiplier:F6}");

                // Zero comes from an unhandled family, or from family 14h without a module.
                if (initialMultiplier <= 0.0)
                {
                    Console.WriteLine(
                        "[K10-DIAG] Initial multiplier rejected.");

                    return;
                }

                _tscMultiplier = initialMultiplier;
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "[K10-DIAG] MeasureTscMultiplier exception: " +
                    ex.Message);

                // After a failure the multiplier stays null, and every update skips clock
                // calculation.
                _tscMultiplier = null;
            }
        }

        /// <summary>
        /// Returns the core multiplier encoded in COFVID EAX for the given family, or 0.0 for any
        /// family not listed.
        /// </summary>
        private double GetCoreMultiplier(
            uint cofVidEax,
            int family)
        {
            switch (family)
            {
                case 0x10:
                case 0x11:
                case 0x15:
                case 0x16:
                {
                    uint currentDid =
                        (cofVidEax >> 6) & 0x7;

                    uint currentFid =
                        cofVidEax & 0x3F;

                    // Example: FID 0x0C and DID 1 give 0.5 × 28 / 2 = 7. This matches the family
                    // 10h WinRing0 formula, since 7 × 200 MHz = 1400 MHz = 100 × 28 / 2.
                    return
                        0.5 * (currentFid + 0x10) /
                        (1 << (int)currentDid);
                }

                // Family 12h packs FID into bits 8:4 and DID into bits 3:0, and DID picks a
                // divisor from the table; DIDs above 8 act as 1. Example: FID 10 and DID 5 give 26
                // / 6 ≈ 4.33.
                case 0x12:
                {
                    uint currentFid =
                        (cofVidEax >> 4) & 0x1F;

                    uint currentDid =
                        cofVidEax & 0xF;

                    double divisor =
                        currentDid switch
                        {
                            0 => 1.0,
                            1 => 1.5,
                            2 => 2.0,
                            3 => 3.0,
                            4 => 4.0,
                            5 => 6.0,
                            6 => 8.0,
                            7 => 12.0,
                            8 => 16.0,
                            _ => 1.0
                        };

                    return (currentFid + 0x10) / divisor;
                }

                // Family 14h reads a clock register through PawnIO on every call, and an exception
                // there reaches the caller's catch. The result is (minimum FID + 16) over (FID +
                // DID/4 + 1).
                case 0x14:
                {
                    uint currentFid =
                        (cofVidEax >> 4) & 0x1F;

                    uint currentDid =
                        cofVidEax & 0xF;

                    if (_pawnModule == null)
                        return 0.0;

                    uint clockControl =
                        _pawnModule.ReadMiscCtl(
                            0,
                            CLOCK_POWER_TIMING_CONTROL_0_REGISTER);

                    uint minimumFid =
                        clockControl & 0x1F;

                    // Example: minimum FID 0x0C, FID 4 and DID 2 give 28 / (4 + 0.5 + 1) ≈ 5.09.
                    return
                        (minimumFid + 0x10) /
                        (currentFid + currentDid * 0.25 + 1.0);
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Turns the raw register into °C from bits 31:21 in eighths of a degree. Families 15h and
        /// 16h may subtract 49.
        /// </summary>
        private static float DecodeTemperature(
            uint value,
            int family,
            int model)
        {
            // The 49-degree offset applies only when bits 17:16 are both set and the family is 15h
            // or 16h.
            if ((family == 0x15 || family == 0x16) &&
                ((value & 0x30000) == 0x30000))
            {
                // Models 00h–0Fh mask the low two bits away, giving 0.5 °C resolution. Example:
                // field 0x2A3 becomes 0x2A0 = 672, so 84 − 49 = 35.0 °C.
                if (family == 0x15 &&
                    (model & 0xF0) == 0x00)
                {
                    return
                        ((value >> 21) & 0x7FC) / 8.0f - 49.0f;
                }

                return
                    ((value >> 21) & 0x7FF) / 8.0f - 49.0f;
            }

            return
                ((value >> 21) & 0x7FF) / 8.0f;
        }

        /// <summary>
        /// SVI1 voltage decoding.
        /// </summary>
        private static float DecodeSvi1Voltage(uint vid)
        {
            // Codes 0x7C and above return 0, which callers treat as no reading. Example: VID 0x20
            // gives 1.15 V.
            if (vid >= 0x7C)
                return 0.0f;

            return 1.5500f - 0.0125f * vid;
        }

        /// <summary>
        /// Family 10h SVI1 voltage decoding.
        /// </summary>
        private static float DecodeFamily10Vid(uint vid)
        {
            if (vid >= 0x7C)
                return 0.0f;

            return 1.5500f - 0.0125f * vid;
        }

        /// <summary>
        /// SVI2 voltage decoding.
        /// </summary>
        private static float DecodeSvi2Voltage(uint vid)
        {
            // An 8-bit code in 6.25 mV steps, for example 0x40 gives 1.55 − 0.4 = 1.15 V; codes
            // 0xF8 and above return 0.
            if (vid >= 0xF8)
                return 0.0f;

            return 1.5500f - 0.00625f * vid;
        }

        /// <summary>
        /// Lists the same six families that GetCoreMultiplier decodes.
        /// </summary>
        private static bool IsSupportedFamily(int family)
        {
            return family == 0x10 ||
                   family == 0x11 ||
                   family == 0x12 ||
                   family == 0x14 ||
                   family == 0x15 ||
                   family == 0x16;
        }

        /// <summary>
        /// The −50 lower bound keeps the small values that the −49 offset produces.
        /// </summary>
        private static bool IsReasonableTemperature(float value)
        {
            return !float.IsNaN(value) &&
                !float.IsInfinity(value) &&
                value >= -50.0f &&
                value <= 150.0f;
        }

        /// <summary>
        /// Accepts 100 MHz to 10 GHz; NaN and infinity fail.
        /// </summary>
        private static bool IsReasonableClock(double value)
        {
            return !double.IsNaN(value) &&
                   !double.IsInfinity(value) &&
                   value >= 100.0 &&
                   value <= 10000.0;
        }

        /// <summary>
        /// Accepts 25 to 500 MHz, which is applied to the TSC-derived bus clock.
        /// </summary>
        private static bool IsReasonableBusClock(double value)
        {
            return !double.IsNaN(value) &&
                   !double.IsInfinity(value) &&
                   value >= 25.0 &&
                   value <= 500.0;
        }

        /// <summary>
        /// Changes the caller's list in place, padding with nulls or trimming, so that Count equals
        /// size.
        /// </summary>
        private static void EnsureListSize(
            List<float?> list,
            int size)
        {
            while (list.Count < size)
            {
                list.Add(null);
            }

            if (list.Count > size)
            {
                list.RemoveRange(
                    size,
                    list.Count - size);
            }
        }

        /// <summary>
        /// Each release sits in its own try, so a throwing Close still lets the WinRing0 handle be
        /// disposed. Fields are nulled either way, and IsAvailable false turns Update into a no-op.
        /// Calling Dispose again finds null fields, and Errors is untouched.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _pawnModule?.Close();
            }
            catch
            {
            }

            _pawnModule = null;
            _cpuInfo = null;

            try
            {
                _pciAccess?.Dispose();
            }
            catch { }

            _pciReader = null;
            _miscControlDevice = null;
            _pciAccess = null;

            IsAvailable = false;
        }
    }
}
