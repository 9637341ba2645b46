/*
 * End-to-end tests for the plate installer: each test builds a scratch app folder holding the
 * built program and its Plates folder, plus an empty working folder, then starts the program there
 * and checks its console text and the files it leaves behind. The program's Windows paths contain
 * backslashes, which are not separators on this host, so each whole path becomes one odd file or
 * folder name directly inside the working folder. Tests block those names in advance to force each
 * failure branch. Run feeds the program its keyboard input and returns its output with carriage
 * returns removed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace PlateInstaller.Tests
{
    /// <summary>
    /// Runs the built program as a user does: PlateInstaller.dll in a scratch app folder beside its
    /// Plates folder, started from a scratch working folder, where the Windows paths of the program
    /// are plain folder names.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        const string Target = @"C:\Users\Public\Documents\Taldarix\SonoLab\Plates";
        const string Backups = @"C:\Users\Public\Documents\Taldarix\SonoLab\BackupPlates";

        /// <summary>
        /// Field initializers run before the constructor body, so root already exists when app and
        /// work are made inside it.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("plates-").FullName;
        readonly string app;
        readonly string work;

        public InstallerTests()
        {
            app = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // The program is run from app rather than the test output folder, so it finds only the
            // Plates folders that a test creates there.
            foreach (string name in new[] { "PlateInstaller.dll", "PlateInstaller.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(app, name));
            }
        }

        /// <summary>
        /// Recursive delete, so every file and folder the program wrote under work goes too.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        string Plates(params string[] names)
        {
            string plates = Directory.CreateDirectory(Path.Combine(app, "Plates")).FullName;
            foreach (string name in names)
            {
                // Each copy holds "new " plus its name, which tells it apart from the "old ..."
                // contents planted in the target.
                File.WriteAllText(Path.Combine(plates, name), "new " + name);
            }
            return plates;
        }

        string InWork(string name) => Path.Combine(work, name);

        void OldPlateInTarget() =>
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(InWork(Target)).FullName, "a.plate"), "old a");

        string TargetPlate() => File.ReadAllText(Path.Combine(InWork(Target), "a.plate"));

        /// <summary>The stamps the program may take if it starts within the next few seconds.</summary>
        static string[] StampsAhead() =>
            Enumerable.Range(-1, 12).Select(s => DateTime.Now.AddSeconds(s).ToString("MMddyy_HHmmss")).ToArray();

        string Run(string input = "")
        {
            // script runs the command inside a pseudo-terminal and discards its typescript to
            // /dev/null; the single quotes keep the app path as one shell word.
            var start = new ProcessStartInfo("script", new[] { "-qec", $"dotnet '{app}/PlateInstaller.dll'", "/dev/null" })
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process process = Process.Start(start)!;
            // Closing stdin after the answer ends the input, so any further read by the program
            // finds nothing.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Output is read before waiting so the process cannot stall on a full output pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the program did not end");
            // Every path, success or abort, must end at the exit prompt.
            Assert.Contains("Press any key to exit...", output.Result);
            // The terminal turns each newline into "\r\n"; dropping "\r" lets the expected strings
            // use "\n" alone.
            return output.Result.Replace("\r", "");
        }

        [Fact]
        public void InstallsIntoNewTarget()
        {
            // The sub folder must not be copied: only the two files appear in the target.
            Directory.CreateDirectory(Path.Combine(Plates("a.plate", "b.plate"), "sub"));

            string output = Run();

            Assert.Contains("Operation completed. Plate Definition files installed to: \n" + Target, output);
            Assert.DoesNotContain("backed up", output);
            Assert.Equal(new[] { "a.plate", "b.plate" }, Directory.GetFileSystemEntries(InWork(Target)).Select(Path.GetFileName).Order());
            Assert.Equal("new a.plate", TargetPlate());
            // When the target is new, nothing else, such as a backup folder, is created.
            Assert.Equal(new[] { InWork(Target) }, Directory.GetFileSystemEntries(work));
        }

        [Fact]
        public void BacksUpExistingPlatesBeforeOverwriting()
        {
            Plates("a.plate");
            OldPlateInTarget();
            File.WriteAllText(Path.Combine(InWork(Target), "c.plate"), "old c");

            string output = Run();

            // The backup path is printed on the line after the one containing "backed up to:".
            string reported = output.Split('\n').SkipWhile(l => !l.Contains("backed up to:")).ElementAt(1);
            Assert.StartsWith(Backups + @"\", reported);
            // The last 13 characters match the length of "MMddyy_HHmmss" (6 + 1 + 6).
            DateTime stamp = DateTime.ParseExact(reported.Substring(reported.Length - 13), "MMddyy_HHmmss", CultureInfo.InvariantCulture);
            Assert.InRange(stamp, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Contains("installed to: \n" + Target, output);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(InWork(reported), "a.plate")));
            Assert.Equal("old c", File.ReadAllText(Path.Combine(InWork(reported), "c.plate")));
            Assert.Equal("new a.plate", TargetPlate());
        }

        [Theory]
        [InlineData(0, "No \"Plates\" folder found in application folder")]
        [InlineData(2, "Multiple \"Plates\" folders found in application folder")]
        public void RefusesWithoutExactlyOnePlatesFolder(int folders, string message)
        {
            for (int i = 0; i < folders; i++)
            {
                // With 2 this makes Plates0 and Plates1, which the test expects the program to
                // count as two Plates folders.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app, "Plates" + i)).FullName, "a.plate"), "a");
            }

            string output = Run();

            Assert.Contains(message, output);
            // A refused run must create nothing in the working folder.
            Assert.Empty(Directory.GetFileSystemEntries(work));
        }

        [Theory]
        [InlineData("y\n")]
        [InlineData("\n")]
        public void AsksWhenBackupFolderCannotBeMade(string answer)
        {
            Plates("a.plate");
            OldPlateInTarget();
            foreach (string stamp in StampsAhead())
            {
                // A file under each likely stamp name stops the backup folder from being created;
                // the stamps run from one second before now to ten seconds after, so a start at
                // 09:59:58 still hits a blocked name up to 10:00:08.
                File.WriteAllText(InWork(Backups + @"\" + stamp), "");
            }

            string output = Run(answer);

            Assert.Contains("Could not find or create directory to back up plate files: \n" + Backups + "\n", output);
            Assert.Contains("Enter 'y' to proceed, or any other input to abort:", output);
            Assert.DoesNotContain("backed up to:", output);
            Assert.Contains("Unspecified errors occured in read/write operations.", output);
            if (answer == "y\n")
            {
                Assert.Contains("Operation completed.", output);
                Assert.Equal("new a.plate", TargetPlate());
            }
            else
            {
                Assert.Contains("Operation aborted.", output);
                Assert.Equal("old a", TargetPlate());
            }
        }

        [Fact]
        public void AbortsWhenTargetCannotBeMade()
        {
            Plates("a.plate");
            // A plain file where the target folder should be stops it from being created.
            File.WriteAllText(InWork(Target), "");

            string output = Run();

            Assert.Contains("Could not find or create target directory: " + Target + "\n\nOperation aborted.", output);
        }

        [Fact]
        public void CountsPlatesThatCouldNotBeBackedUp()
        {
            Plates("a.plate");
            OldPlateInTarget();
            foreach (string stamp in StampsAhead())
            {
                // Each possible backup folder already holds a.plate, so copying the old a.plate
                // there fails and is counted.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(InWork(Backups + @"\" + stamp)).FullName, "a.plate"), "older a");
            }

            string output = Run();

            Assert.Contains("Could not back up file a.plate", output);
            Assert.Contains("1 files could not be backed up, and may have been overwritten.", output);
            Assert.Equal("new a.plate", TargetPlate());
        }

        [Fact]
        public void AbortsWhenTargetFailsWriteProbe()
        {
            Plates("a.plate");
            // A folder named tempFile.tmp inside the target blocks the write probe, so no plate
            // file may reach the target.
            Directory.CreateDirectory(InWork(Target + @"\tempFile.tmp"));

            string output = Run();

            Assert.Contains("Operation aborted.", output);
            Assert.Contains("you do not \nhave read+write permissions for all necessary files and folders:\n", output);
            Assert.Empty(Directory.GetFiles(InWork(Target)));
        }
    }
}
