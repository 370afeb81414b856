/*
 * Runs the command-line tool that turns on a hypervisor. ParseCommandLine fills the options and
 * may redirect logging. If asked, the virtualization firmware bit is then set, either from a
 * database record for the motherboard and BIOS or through the OEM database stage. After that, WHPX
 * is enabled or Ghaxm is installed or uninstalled, and a Windows Update registry value is set.
 * Most failures end the process through ExitApp with an ExitCodes value after flushing the log,
 * and Main's finally block closes the stream opened for redirected output.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Google.Hpe.HardwareInfo;
using Google.Hpe.Utils;
using Google.Play.Games.DriverUtils;
using Microsoft.Win32;
using Google.Play.Games.Logging;

namespace InstallHypervisor
{
    public class Program
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// These values go straight to Environment.Exit, so renumbering one changes what the
        /// calling process sees.
        /// </summary>
        private enum ExitCodes
        {
            Success = 0,
            FailedToEnableHypervisor = 1,
            RecordNotFoundForV12N = 2,
            CouldNotEnableV12N = 3,
            FailedToEnableHypervisorNonIntel = 4,

            // Error codes from 5 up report failures of the OEM database path.
            CouldNotEnableV12NOemDb = 5,
            /// <summary>
            /// OemDbCodeToExitCodes maps the OEM database result codes onto the entries from here
            /// down.
            /// </summary>
            WmiFetchFailed = 6,
            UnsupportedOem = 7,
            GetDbFailed = 8,
            UnsupportedDevice = 9,
            WmiThreadFailed = 10,
            AcquirePrivilegeFailed = 11,
            GetFirmwareTypeFailed = 12,
            NotUefiFirmware = 13,
            NvDataReadFailed = 14,
            NvDataLocked = 15,
            V12NReadFailed = 16,
            V12NWriteFailed = 17,
            /// <summary>
            /// PrintHelpAndExit uses this for every bad or missing argument and also for --help.
            /// </summary>
            InvalidProgramArgs = 255
        }

        /// <summary>
        /// Set by --ghaxm or --whpx. Undefined after parsing means neither flag was given, which
        /// ParseCommandLine rejects.
        /// </summary>
        private enum HypervisorType
        {
            Undefined,
            Whpx,
            Ghaxm,
        }

        /// <summary>
        /// Holds the file stream opened by --stdout-log-file. It stays null when that flag is
        /// absent, hence the null-conditional calls in Main.
        /// </summary>
        private static FileStream _logStream = null;

        /// <summary>
        /// Translates a nonzero result from EnableVirtualizationOemDb into an exit code. For
        /// example, 2 gives GetDbFailed (8) and 255 gives UnsupportedOem (7), while an unlisted
        /// value such as 4 falls back to CouldNotEnableV12NOemDb (5).
        /// </summary>
        private static ExitCodes OemDbCodeToExitCodes(UInt32 oemDbErrorCode)
        {
            if (oemDbErrorCode == 1)
                return ExitCodes.WmiFetchFailed;
            if (oemDbErrorCode == 255)
                return ExitCodes.UnsupportedOem;
            if (oemDbErrorCode == 2)
                return ExitCodes.GetDbFailed;
            if (oemDbErrorCode == 3)
                return ExitCodes.UnsupportedDevice;
            if (oemDbErrorCode == 5)
                return ExitCodes.WmiThreadFailed;
            if (oemDbErrorCode == 6)
                return ExitCodes.AcquirePrivilegeFailed;
            if (oemDbErrorCode == 7)
                return ExitCodes.GetFirmwareTypeFailed;
            if (oemDbErrorCode == 8)
                return ExitCodes.NotUefiFirmware;
            if (oemDbErrorCode == 9)
                return ExitCodes.NvDataReadFailed;
            if (oemDbErrorCode == 10)
                return ExitCodes.NvDataLocked;
            if (oemDbErrorCode == 11)
                return ExitCodes.V12NReadFailed;
            if (oemDbErrorCode == 12)
                return ExitCodes.V12NWriteFailed;
            return ExitCodes.CouldNotEnableV12NOemDb;
        }


        public static async Task Main(string[] args)
        {
            try
            {
                Logger.AddStandardGlobalFormatHandlers();
                Logger.AddWriter(new ConsoleLogWriter());

                // Parsing comes first because it may add a file log writer or redirect output, and
                // it ends the process on bad arguments before any other work starts.
                ParseCommandLine(args, out var hypervisor, out var driverDir, out var installSource, out var uninstall,
                    out var canOfferRestart, out var enableVirtualization, out var oemDbStage);
                // Without --driver-dir, drivers are looked for next to the executable.
                if (driverDir == null)
                {
                    driverDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                var popupService = new PopupService();
                if (enableVirtualization)
                {
                    // The Firmware constructor requires the system environment privilege, so it is
                    // acquired before any firmware lookup or write.
                    IFirmware firmware = new Firmware();

                    var (motherboard, bios) = await GetMotherboardAndBiosAsync();

                    var firmwareRecord = VirtualizationDatabase.GetFirmwareVariable(motherboard, bios);
                    _log.Info($"Enabling virtualization bit for {motherboard} and {bios}",
                        $"oemDbStage = {oemDbStage}");

                    // With a record, the named variable's bit at BitOffset is set directly.
                    // Without one, the OEM database stage runs only if --oemdb-stage gave zero or
                    // more, since the default is -1.
                    if (firmwareRecord != null)
                    {
                        if (!VirtualizationEnabler.EnableVirtualization(
                            firmware, firmwareRecord.Name, firmwareRecord.Guid, firmwareRecord.BitOffset))
                        {
                            _log.Error($"Could not set virtualization bit for {motherboard} and {bios}");
                            ExitApp((int)ExitCodes.CouldNotEnableV12N);
                        }
                    }
                    else
                    {
                        if (oemDbStage >= 0)
                        {
                            var oemDbResult = VirtualizationEnabler.EnableVirtualizationOemDb(oemDbStage);
                            // Zero means success. Any other value is mapped to an exit code of 5
                            // or above.
                            if (oemDbResult != 0)
                            {
                                _log.Error($"Could not set virtualization bit");
                                ExitApp((int)OemDbCodeToExitCodes(oemDbResult));
                            }
                        }
                        else
                        {
                            _log.Error($"Could not find variable for {motherboard} and {bios}");
                            ExitApp((int)ExitCodes.RecordNotFoundForV12N);
                        }
                    }
                }

                bool success;

                // Reaching here means the virtualization step was skipped or succeeded, because
                // each failure above exits the process.
                if (hypervisor == HypervisorType.Whpx)
                {
                    success = EnableWhpx(popupService, canOfferRestart, new Dism(), new SystemRestore());
                }
                else if (hypervisor == HypervisorType.Ghaxm)
                {
                    // --uninstall only affects Ghaxm, because ParseCommandLine rejects it together
                    // with --whpx.
                    success = uninstall
                        ? UninstallGhaxm(new DriverManager(), driverDir)
                        : InstallGhaxm(new DriverManager(), driverDir, installSource);
                }
                else
                {
                    _log.Error($"Cannot install undefined hypervisor.");
                    success = false;
                }

                if (!success)
                {
                    ExitApp((int)ExitCodes.FailedToEnableHypervisor);
                }
                
                // This runs only after the hypervisor step succeeded. It writes DWORD 1 with a
                // null value name under this key in the 64-bit HKLM view. A failure here is only
                // logged and does not change the exit code.
                bool resultOk = RegistryUtils.SetRegistryValue(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Orchestrator\InstallAtShutdown",
                    null,
                    1,
                    RegistryValueKind.DWord,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64);
                if (!resultOk)
                {
                    _log.Warn($"Could not set registry value for applying pending updates");
                }
            }
            finally
            {
                // Make sure to close it down or the anonymous pipe hangs around many seconds.
                _logStream?.Close();

                // Close and then Dispose release the redirected-output file handle whenever it was
                // opened.
                _logStream?.Dispose();
            }
        }

        /// <summary>
        /// Runs three steps in order: enable the WHPX features, fix the hypervisor launch type,
        /// then optionally reboot. A false result or an exception stops the later steps. Each step
        /// has its own try, so the log names which step threw.
        /// </summary>
        private static bool EnableWhpx(
            IPopupService popupService,
            bool canOfferRestart,
            IDism dism,
            ISystemRestore systemRestore)
        {
            var whpxEnabler = new WhpxEnabler(popupService, dism, systemRestore);
            try
            {
                if (!whpxEnabler.EnsureWhpxEnabled())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failed to ensure WHPX is enabled: {e:full}");
                return false;
            }

            try
            {
                if (!whpxEnabler.FixHypervisorLaunchType())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failed to fix hypervisorlaunchtype: {e:full}");
                return false;
            }

            // The reboot is tried only with --can-offer-restart. Its outcome is not checked; only
            // an exception turns into false.
            if (canOfferRestart)
            {
                try
                {
                    whpxEnabler.TryReboot();
                }
                catch (Exception e)
                {
                    _log.Error($"Failed to reboot: {e:full}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns any exception from the install into a logged false, so Main gets a single boolean
        /// for the Ghaxm path.
        /// </summary>
        private static bool InstallGhaxm(IDriverManager driverManager, string driverDir, IDriverManager.InstallSource source)
        {
            var ghaxmInstaller = new GhaxmInstaller(driverManager, driverDir);
            bool success;
            try
            {
                success = ghaxmInstaller.EnsureGhaxmInstalled(source);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to install Ghaxm: {e:full}");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Like InstallGhaxm, this reports exceptions as a logged false rather than letting them
        /// reach Main.
        /// </summary>
        private static bool UninstallGhaxm(IDriverManager driverManager, string driverDir)
        {
            try
            {
                return new GhaxmInstaller(driverManager, driverDir).Uninstall();
            }
            catch (Exception e)
            {
                _log.Error($"Failed to uninstall Ghaxm: {e:full}");
                return false;
            }
        }

        /// <summary>
        /// Builds motherboard as "Manufacturer:Product", so manufacturer "Maker" and product
        /// "Board1" give "Maker:Board1". A missing SMBIOS version becomes an empty string.
        /// </summary>
        private static async Task<(string motherboard, string bios)> GetMotherboardAndBiosAsync()
        {
            // Fetch the motherboard & BIOS info in parallel (the Wmi queries take many CPU cycles).
            var motherboardEntry = new MotherboardEntry();
            var biosEntry = new BiosEntry();
            // Both WMI queries run on the thread pool and are awaited together. The motherboard
            // query fills its local through ref and the BIOS lambda assigns its local, so both
            // hold results once WhenAll completes.
            await Task.WhenAll(
                Task.Run(() => Retriever.TryGetMotherboardEntryFromWmi(ref motherboardEntry)),
                Task.Run(() => biosEntry = Retriever.GetBiosEntryFromWmi())
            );
            // The null-conditional access means a null entry or null fields produce just ":".
            var motherboard = motherboardEntry?.Manufacturer + ":" + motherboardEntry?.Product;
            var bios = biosEntry.SmBiosVersion ?? "";
            return (motherboard, bios);
        }

        /// <summary>
        /// Every out value gets a default first, so all are assigned even with no arguments.
        /// Options that take a value check that one follows, then advance i past it.
        /// </summary>
        private static void ParseCommandLine(
            string[] args,
            out HypervisorType hypervisor,
            out string driverDir,
            out IDriverManager.InstallSource installSource,
            out bool uninstall,
            out bool canOfferRestart,
            out bool enableVirtualization,
            out int oemDbStage)
        {
            driverDir = null;
            hypervisor = HypervisorType.Undefined;
            installSource = IDriverManager.InstallSource.Undefined;
            uninstall = false;
            canOfferRestart = false;
            enableVirtualization = false;
            oemDbStage = -1;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "-h" || arg == "--help")
                {
                    PrintHelpAndExit();
                    return;
                }
                // Giving both flags, or the same flag twice, exits with an error.
                if (arg == "--ghaxm" || arg == "--whpx")
                {
                    if (hypervisor != HypervisorType.Undefined)
                    {
                        PrintHelpAndExit("Can only specify one of --ghaxm or --whpx");
                    }
                    hypervisor = arg == "--ghaxm" ? HypervisorType.Ghaxm : HypervisorType.Whpx;
                }
                else if (arg == "--install-source")
                {
                    if (i + 1 >= args.Length)
                    {
                        PrintHelpAndExit($"--install-source argument requires a value");
                    } 
                    i++;
                    // An unrecognized source is only logged. installSource stays Undefined and
                    // parsing continues.
                    if (Enum.TryParse<IDriverManager.InstallSource>(args[i], out var source))
                    {
                        installSource = source;
                        _log.Info($"Parsed install source {installSource} from commandline");
                    }
                    else
                    {
                        _log.Error($"Failed to parse install source {args[i]}");
                    }
                }
                else if (arg == "--uninstall")
                {
                    uninstall = true;
                }
                else if (arg == "--log-file")
                {
                    if (i + 1 >= args.Length)
                    {
                        PrintHelpAndExit($"--log-file argument requires a value");
                    }
                    i++;
                    // Each --log-file adds another file writer, so repeating the flag logs to
                    // several files.
                    SetupLoggingToFile(args[i]);
                }
                else if (arg == "--stdout-log-file")
                {
                    if (i + 1 >= args.Length)
                    {
                        PrintHelpAndExit($"--stdout-log-file argument requires a value");
                    }
                    i++;
                    // Output is redirected as soon as the flag is seen, so later parse messages
                    // already go to the file.
                    SetupAllOutputToFile(args[i]);
                }
                else if (arg == "--driver-dir")
                {
                    if (i + 1 >= args.Length)
                    {
                        PrintHelpAndExit($"--driver-dir argument requires a value");
                    }
                    i++;
                    driverDir = args[i];
                    _log.Info($"Parsed driver directory {driverDir} from commandline");
                }
                else if (arg == "--can-offer-restart")
                {
                    canOfferRestart = true;
                }
                else if (arg == "--enable-virtualization")
                {
                    enableVirtualization = true;
                }
                else if (arg == "--oemdb-stage")
                {
                    if (i + 1 >= args.Length)
                    {
                        PrintHelpAndExit($"--oemdb-stage argument requires a value");
                    }

                    i++;

                    // TryParse writes oemDbStage directly. A non-numeric value exits, so only a
                    // parsed number remains.
                    if (int.TryParse(args[i], out oemDbStage))
                    {
                        _log.Info($"Parsed Oem-db stage {oemDbStage} from commandline");
                    }
                    else
                    {
                        PrintHelpAndExit("Failed to parse stage " + args[i]);
                    }
                }
                else
                {
                    // Any unrecognized argument ends the program, including a stray value with no
                    // option before it.
                    PrintHelpAndExit("unknown arg " + arg);
                }
            }

            // These checks run after the loop so that flags may appear in any order.
            if (hypervisor == HypervisorType.Undefined)
            {
                PrintHelpAndExit("Must specify one of --ghaxm or --whpx");
                return;
            }

            if (hypervisor == HypervisorType.Whpx && uninstall)
            {
                PrintHelpAndExit("--uninstall is not yet supported for --whpx");
                return;
            }
        }

        /// <summary>
        /// Logs the optional error and the usage text, then exits with InvalidProgramArgs (255) and
        /// never returns. --help therefore also yields exit code 255.
        /// </summary>
        private static void PrintHelpAndExit(string error = null)
        {
            if (error != null)
            {
                _log.Error($"{error}");
            }
            _log.Info($"usage: InstallHypervisor.exe (--ghaxm | --whpx)", 
                $"[--log-file <log file>] [--stdout-log-file <file>] [--driver-dir <driver dir>]",
                $"[--can-offer-restart]",
                $"[--enable-virtualization] [--oemdb-stage] [--install-source <source>]");
            Logger.Flush();
            ExitApp((int)ExitCodes.InvalidProgramArgs);
        }

        /// <summary>
        /// Log output is flushed first because Environment.Exit ends the process immediately with
        /// the given code.
        /// </summary>
        private static void ExitApp(int code)
        {
            Logger.Flush();
            Environment.Exit(code);
        }

        private static void SetupLoggingToFile(string logFile)
        {
            // A null or empty name adds no writer.
            if (string.IsNullOrEmpty(logFile))
                return;

            Logger.AddWriter(new FileLogWriter(logFile));
        }

        private static void SetupAllOutputToFile(string logFile)
        {
            // FileMode.Create overwrites an existing file. The stream is kept in _logStream so
            // Main can close it at the end.
            _logStream = new FileStream(logFile, FileMode.Create);
            RedirectHelper.SetOutputToFile(_logStream.SafeFileHandle);
        }
    }
}
