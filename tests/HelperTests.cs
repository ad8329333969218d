/*
 * Runs the built SelfUpdateHelper as a child process in a fresh temporary working folder and
 * checks its standard output and the files it leaves behind. The constructor creates the staging
 * folder. stageUpdate copies the stub launcher, starts it, and stages a changed copy, a file list
 * and payload files; runHelper then runs the helper and returns what it printed. waitForLog polls
 * launcher.log in the working folder, and Dispose uses the process ids in that log to end launcher
 * processes before deleting the whole temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Self_Update_Helper.Tests {
    // Each test runs the built helper in a fresh temporary folder, the way the launcher runs it.
    // The helper kills every process named Launcher, so these tests share one class and never
    // run at the same time as each other.
    public class HelperTests : IDisposable {
        /// <summary>
        /// Relative to the working folder; the new version, FileList.txt and payload files are
        /// staged here.
        /// </summary>
        const string staging = "Data/Launcher/Temp/LU";
        static readonly string stub = Path.Combine(AppContext.BaseDirectory, "stubs", "Launcher");
        // The working folder sits one level down, so that "../x" stays inside the temporary folder.
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "work");
        /// <summary>
        /// Set only by stageUpdate, so tests that never stage leave it null and Dispose skips the
        /// log-based cleanup.
        /// </summary>
        Process launcher;

        public HelperTests() {
            Directory.CreateDirectory(Path.Combine(dir, staging));
        }

        string runHelper(params string[] args) {
            // Standard input is redirected and never written, so the helper's closing prompt does
            // not read from the test runner's console.
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SelfUpdateHelper"), args) {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var helper = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // helper while the test waits.
            string output = helper.StandardOutput.ReadToEnd();
            helper.WaitForExit();
            return output;
        }

        // Starts the stand-in as the running launcher and stages it, with one line added, as the new
        // version, beside the list and each named file (holding "new " and its name).
        void stageUpdate(string fileList, params string[] files) {
            File.Copy(stub, Path.Combine(dir, "Launcher"));
            launcher = Process.Start(new ProcessStartInfo(Path.Combine(dir, "Launcher")) { WorkingDirectory = dir });
            File.Copy(stub, Path.Combine(dir, staging, "NewLauncherVersion.exe"));
            // The extra line makes the staged copy differ from the stub, which lets the first test
            // tell which one ended up installed as Launcher.
            File.AppendAllText(Path.Combine(dir, staging, "NewLauncherVersion.exe"), "# staged\n");
            File.WriteAllText(Path.Combine(dir, staging, "FileList.txt"), fileList);
            foreach (string file in files) {
                // Join, unlike Combine, does not drop the earlier parts when a name is rooted, so
                // even the absolute name in the second test is written inside the staging folder.
                string path = Path.Join(dir, staging, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "new " + file);
            }
        }

        string[] waitForLog(int lines) {
            string log = Path.Combine(dir, "launcher.log");
            // Tries at most 50 times, 100 ms apart (about 5 seconds), until the log exists and has
            // at least the given number of lines; if it never appears, an empty array is returned.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < lines); i++) {
                Thread.Sleep(100);
            }
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        // Ends the launcher and its restarted copy by the process ids in the log.
        public void Dispose() {
            if (launcher != null) {
                foreach (string line in waitForLog(2)) {
                    try {
                        // Each log line is expected to start with a process id followed by a
                        // space; bad lines and exited processes throw and are ignored.
                        using var process = Process.GetProcessById(int.Parse(line.Split(' ')[0]));
                        // The name check keeps a reused process id belonging to some other program
                        // from being killed.
                        if (process.ProcessName == "Launcher") {
                            process.Kill();
                        }
                    } catch (Exception) { }
                }
            }
            // Deleting the random parent folder also removes files placed beside the working
            // folder, such as rooted.txt.
            Directory.Delete(Path.GetDirectoryName(dir), recursive: true);
        }

        [Fact]
        public void UpdateReplacesTheLauncherInstallsTheListAndRestartsIt() {
            File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
            stageUpdate("old.txt\nsub/dir/new.txt\n", "old.txt", "sub/dir/new.txt");

            Assert.Contains("Completed installation", runHelper("Launcher"));
            Assert.True(launcher.WaitForExit(5000));
            Assert.Equal(File.ReadAllText(stub) + "# staged\n", File.ReadAllText(Path.Combine(dir, "Launcher")));
            Assert.Equal("new old.txt", File.ReadAllText(Path.Combine(dir, "old.txt")));
            Assert.Equal("new sub/dir/new.txt", File.ReadAllText(Path.Combine(dir, "sub/dir/new.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, staging)));
            Assert.Matches(@"^\d+ 1$", waitForLog(2)[1]);
        }

        [Fact]
        public void ListSkipsBlankAndLauncherEntriesAndRejectsOutsideOrUnstagedOnes() {
            string rooted = Path.Combine(Path.GetDirectoryName(dir), "rooted.txt");
            // The blank line and NewLauncherVersion.exe produce no Installing line: the expected
            // output goes straight from "Writing new file" to '../x'.
            stageUpdate($"\nNewLauncherVersion.exe\n../x\n{rooted}\nmissing.txt\n", "../x", rooted);

            Assert.Contains("Writing new file\nInstalling '../x'\n[!] Invalid file path\n"
                + $"Installing '{rooted}'\n[!] Invalid file path\n"
                + "Installing 'missing.txt'\n[!] Update file not found\nDeleting temp update files\n", runHelper("Launcher"));
            // This path resolves to the temporary parent folder, outside the working folder.
            Assert.False(File.Exists(Path.Combine(dir, "../x")));
            Assert.False(File.Exists(rooted));
        }

        [Fact]
        public void NoArgumentOrMoreThanOneExitsSilently() {
            File.WriteAllText(Path.Combine(dir, "Launcher"), "old");
            Assert.Equal("", runHelper());
            // Two arguments are treated the same as none: nothing is printed.
            Assert.Equal("", runHelper("Launcher", "1"));
        }

        [Fact]
        public void MissingLauncherFileIsReported() {
            // Nothing is staged and no Launcher file exists, so the helper fails on its first
            // check.
            Assert.EndsWith("'Launcher' not found.\nPress any key to close..\n", runHelper("Launcher"));
        }

        [Fact]
        public void MissingStagedVersionLeavesTheLauncherAsItWas() {
            File.WriteAllText(Path.Combine(dir, "Launcher"), "old");
            string output = runHelper("Launcher");
            Assert.Contains("Unhandled exception!\nSystem.Exception: 'NewLauncherVersion.exe' not found.", output);
            Assert.EndsWith("Press any key to close..\n", output);
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "Launcher")));
        }
    }
}
