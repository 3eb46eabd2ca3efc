/*
 * Runs Setup.exe in a child mono process and checks its exit code and standard output lines. Run
 * writes the installed-product file, puts the stubs directory first on PATH and LD_LIBRARY_PATH,
 * and points TMPDIR at the test's own temporary directory. Each test then asserts on what Run
 * returns and, for quiet installs, on the log file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Setup.Tests
{
    public class SetupTests
    {
        const string ProductCode = "{6A1B3C5D-2E4F-4A7B-9C8D-0E1F2A3B4C5D}";

        /// <summary>
        /// Climbs four levels from the test build output to the Setup project's Debug net48 build,
        /// so it depends on that folder layout.
        /// </summary>
        static readonly string SetupDirectory = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "../../../../Setup/bin/Debug/net48"));

        static readonly string StubsDirectory = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "../../../../../../../stubs"));

        /// <summary>
        /// xUnit creates one class instance per test, so every test gets a fresh directory.
        /// </summary>
        readonly string temporaryDirectory = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The tests expect Setup to pass this path to msiexec after /l*v and to write its log
        /// there.
        /// </summary>
        string LogFileName => Path.Combine(temporaryDirectory, "PostSharp 2.0 Setup.log");

        // Runs Setup.exe under mono with the stand-ins, in a temporary folder of its own;
        // installedVersion, when given, is listed as installed in MSI_PRODUCTS.
        (int ExitCode, string[] Output) Run(string installedVersion, params string[] args)
        {
            string products = Path.Combine(temporaryDirectory, "products.txt");
            // With no installed version the file is empty; otherwise it holds one line with the
            // product code and version, separated by a space.
            File.WriteAllText(products, installedVersion == null ? "" : ProductCode + " " + installedVersion + "\n");

            ProcessStartInfo startInfo = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(SetupDirectory, "Setup.exe"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            // Prepending with ':' makes lookups hit the stubs before system commands.
            startInfo.Environment["PATH"] = StubsDirectory + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.Environment["LD_LIBRARY_PATH"] = StubsDirectory;
            startInfo.Environment["TMPDIR"] = temporaryDirectory;
            startInfo.Environment["MSI_PRODUCTS"] = products;

            using Process process = Process.Start(startInfo);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // RemoveEmptyEntries drops the empty piece after the final newline.
            return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ExtractToFolderCopiesTheSetupFiles()
        {
            string target = Path.Combine(temporaryDirectory, "extracted");

            Assert.Equal(0, Run(null, "/xd", target).ExitCode);
            Assert.True(File.Exists(Path.Combine(target, "Setup.exe")));
            Assert.True(File.Exists(Path.Combine(target, "setup.ini")));
            // Extracting again into the now-existing folder must still succeed.
            Assert.Equal(0, Run(null, "/xd", target).ExitCode);

            // /xd without a target folder must fail with exit code 1.
            Assert.Equal(1, Run(null, "/xd").ExitCode);
        }

        [Fact]
        public void ExtractAndShowOpensTheNewFolderInExplorer()
        {
            var (exitCode, output) = Run(null, "/x");

            Assert.Equal(0, exitCode);
            // The first output line is taken as the newly created folder.
            Assert.True(File.Exists(Path.Combine(output[0], "Setup.exe")));
            Assert.Contains("setup.ini", output);
        }

        [Fact]
        public void QuietInstallRunsMsiexecAndLogsIt()
        {
            var (exitCode, output) = Run(null, "/q");

            Assert.Equal(0, exitCode);
            string msiFileName = Path.Combine(SetupDirectory,
                Environment.Is64BitProcess ? "PostSharp-x64.msi" : "PostSharp-x86.msi");
            Assert.Equal(new[] { "/i", msiFileName, "/quiet", "/l*v", LogFileName }, output);
            Assert.StartsWith("Starting: \"msiexec.exe\" /i", File.ReadAllText(LogFileName));
        }

        [Fact]
        public void ParametersAfterDashArePassedOnAndRawPassesOnlyThem()
        {
            // Skip(3) passes over "/i", the MSI path and "/quiet".
            Assert.Equal(new[] { "/l*v", LogFileName, "PROPERTY=1", "a b" },
                Run(null, "/q", "-", "PROPERTY=1", "a b").Output.Skip(3));

            Assert.Equal(new[] { "PROPERTY=1", "a b" }, Run(null, "/raw", "-", "PROPERTY=1", "a b").Output);
        }

        /// <summary>
        /// An older installed version gives "/fvomus", the same version gives "/i", and a newer one
        /// gives exit code 2 with no output.
        /// </summary>
        [Theory]
        [InlineData("1.5.0.0", 0, "/fvomus")]
        [InlineData("2.0.0.0", 0, "/i")]
        [InlineData("2.5.0.0", 2, null)]
        public void InstalledVersionDecidesUpgradeInstallOrRefusal(string installedVersion, int expectedExitCode, string expectedModeFlag)
        {
            var (exitCode, output) = Run(installedVersion, "/q");

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Equal(expectedModeFlag, output.FirstOrDefault());
        }
    }
}
