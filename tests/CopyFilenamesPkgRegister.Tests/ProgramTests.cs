/*
 * Runs the built CopyFilenamesPkgRegister program as a separate dotnet process and checks its exit
 * code and standard output. Run points XDG_DATA_HOME at a per-test temporary folder, so
 * registrations kept under local application data start empty in each test. WritePackage builds a
 * zip holding only a manifest with an Identity element, which is enough for registration to read a
 * name, version and publisher. Dispose deletes the folder and everything in it after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace CopyFilenamesPkgRegister.Tests
{
    // Runs the built program as its users do, with its registrations kept in a temporary folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder,
        /// which holds both the written packages and the registrations.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private (int ExitCode, string Output) Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CopyFilenamesPkgRegister.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so this keeps
            // registrations out of the user's real data folder; on Windows the variable has no
            // such effect.
            start.Environment["XDG_DATA_HOME"] = folder;
            using Process process = Process.Start(start);
            // Reading the output before waiting keeps the child from blocking on a full pipe while
            // the test waits for it to exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
                process.Kill(); // a deployment that never completes fails the test instead of hanging it
            return (process.ExitCode, output.Result);
        }

        private string WritePackage(string name, string version)
        {
            string path = Path.Combine(folder, name + version + ".msix");
            using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using StreamWriter writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open());
            // No ProcessorArchitecture is given, so the registration uses "neutral", which the
            // full names asserted below rely on.
            writer.Write($"<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
                $"<Identity Name=\"{name}\" Publisher=\"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US\" Version=\"{version}\" /></Package>");
            return path;
        }

        [Fact]
        public void RegistersPackage()
        {
            var (exitCode, output) = Run(WritePackage("CopyFilenames", "1.0.0.0"));

            Assert.Equal(0, exitCode);
            Assert.Contains("Package Registration succeeded!", output);
        }

        [Fact]
        public void RemovesEveryPackageOfFamilyOnly()
        {
            // Each Run is a separate process, so these registrations carry over to the removal
            // only through the files in the shared folder.
            Run(WritePackage("CopyFilenames", "1.0.0.0"));
            Run(WritePackage("CopyFilenames", "2.0.0.0"));
            Run(WritePackage("Other", "1.0.0.0"));

            // Removal matches the family, which is the name and the publisher ID, so "Other"
            // shares the publisher but must be left in place.
            var (exitCode, output) = Run("-remove", "CopyFilenames_8wekyb3d8bbwe");
            Assert.Equal(0, exitCode);
            Assert.Contains("Package removed successfully: CopyFilenames_1.0.0.0_neutral__8wekyb3d8bbwe", output);
            Assert.Contains("Package removed successfully: CopyFilenames_2.0.0.0_neutral__8wekyb3d8bbwe", output);
            Assert.DoesNotContain("Other", output);

            (exitCode, output) = Run("-remove", "CopyFilenames_8wekyb3d8bbwe");
            Assert.Equal(0, exitCode);
            Assert.Contains("No packages found for family", output);
        }

        [Theory]
        [InlineData("-remove")]
        [InlineData("a.msix", "b.msix")]
        public void PrintsUsageForOtherArguments(params string[] args)
        {
            var (exitCode, output) = Run(args);

            Assert.Equal(1, exitCode);
            Assert.StartsWith("Usage:", output);
        }

        [Fact]
        public void FailsOnMissingFileOrNotAPackage()
        {
            var (exitCode, output) = Run(Path.Combine(folder, "missing.msix"));
            Assert.Equal(1, exitCode);
            Assert.Contains("Error: File not found: ", output);

            string text = Path.Combine(folder, "text.msix");
            File.WriteAllText(text, "not a package");
            (exitCode, output) = Run(text);
            Assert.Equal(1, exitCode);
            Assert.Contains("Installation Error: ", output);
            Assert.DoesNotContain(" at ", output);
        }
    }
}
