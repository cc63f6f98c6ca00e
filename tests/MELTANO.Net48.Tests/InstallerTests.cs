/*
 * Runs the installer's CustomActions.Install against a fresh temporary target folder and checks
 * what regasm recorded. Each test gets its own GUID-named folder, which Dispose deletes. The
 * Install helper sets the working directory to the test binaries' folder first, because that is
 * where the action looks for regasm. The first test copies the DllInstaller assembly into the
 * folder and finds its registration line by that path. The second leaves the folder empty, so
 * registration fails and Install throws.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using DllInstaller;
using Xunit;

namespace MELTANO.Net48.Tests
{
    public class InstallerTests : IDisposable
    {
        // The build puts the regasm stand-in under Microsoft.NET\Framework[64]\v4.0.30319 beside the tests; with
        // Mono's empty Windows folder that is where CustomActions looks, relative to the working directory.
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        private readonly string targetDir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "meltano-install-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(targetDir, true);

        private static void Install(string targetDir)
        {
            Environment.CurrentDirectory = BaseDir;
            var action = new CustomActions { Context = new InstallContext() };
            action.Context.Parameters["targetdir"] = targetDir;
            action.Install(new Hashtable());
        }

        [Fact]
        public void InstallRegistersTheComLibraryWithCodebaseAndTypeLibrary()
        {
            string assemblyPath = Path.Combine(targetDir, "meltano.vba.net48.dll");
            File.Copy(typeof(CustomActions).Assembly.Location, assemblyPath);

            Install(targetDir);

            string folder = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
            string registrations = Path.Combine(BaseDir, "Microsoft.NET", folder, "v4.0.30319", "regasm.registrations.txt");
            // Fields are tab-separated key=value pairs; wrapping the path in tabs matches this
            // test's whole path, and Single fails if it was registered more than once or not at
            // all.
            string line = File.ReadAllLines(registrations).Single(l => l.Contains("\tassembly=" + assemblyPath + "\t"));
            Assert.Contains("\tname=DllInstaller,", line);
            Assert.Contains("\tcodebase=True", line);
            Assert.EndsWith("\ttlb=" + Path.ChangeExtension(assemblyPath, ".tlb"), line);
        }

        [Fact]
        public void InstallThrowsWhenRegasmFailsOnMissingAssembly()
        {
            var ex = Assert.Throws<InstallException>(() => Install(targetDir));
            Assert.Equal("DLL registration failed.", ex.Message);
        }
    }
}
