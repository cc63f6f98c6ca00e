/*
 * Registers an assembly for COM during setup by running the framework's regasm tool on the file in
 * the install folder. Install reads the target folder from the installer context and passes it to
 * RegisterDLL. RegisterDLL uses Is64BitEnv to pick the 64-bit or 32-bit regasm, runs it elevated
 * and waits for it to finish. Every failure is logged and rethrown, so the install fails.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using NLog;

namespace DllInstaller
{
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // If the setup passes no targetdir, the null path makes Path.Combine throw, and
            // RegisterDLL's catch logs and rethrows that exception.
            string installPath = Context.Parameters["targetdir"];
            RegisterDLL(installPath);
        }

        public void RegisterDLL(string installPath)
        {
            try
            {
                string assemblyPath = Path.Combine(installPath, "meltano.vba.net48.dll");
                string regasmPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    Is64BitEnv() ? "Framework64" : "Framework",
                    "v4.0.30319",
                    "regasm.exe");

                Logger.Info("Registering DLL: " + assemblyPath + " using regasm: " + regasmPath);

                // /codebase records the file path in the registration and /tlb exports a type
                // library; the runas verb needs UseShellExecute to request elevation.
                ProcessStartInfo startInfo = new ProcessStartInfo(regasmPath, "/codebase /tlb \"" + assemblyPath + "\"")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        Logger.Error("DLL registration failed with exit code: " + process.ExitCode.ToString());
                        // A nonzero exit code becomes an InstallException, which the catch below
                        // logs a second time and rethrows.
                        throw new InstallException("DLL registration failed.");
                    }

                    Logger.Info("DLL registration succeeded.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occurred during DLL registration.");
                throw;
            }
        }

        private bool Is64BitEnv()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                if (key != null)
                {
                    var platformValue = key.GetValue("Platform") as string;
                    if (platformValue != null)
                    {
                        // A value such as "x86" returns false here; the OS check below runs only
                        // when the key or the value is missing.
                        return platformValue.Contains("x64");
                    }
                }
            }

            // Fallback to the environment's ability to determine the 64-bit OS
            return Environment.Is64BitOperatingSystem;
        }
    }
}
