/*
 * Replaces a launcher executable and other files with copies staged under Data/Launcher/Temp/LU,
 * then restarts the launcher. Main checks that its one argument names an existing file, waits
 * three seconds, then runs doUpdate, and any exception is reported through logError. doUpdate
 * kills matching processes, swaps the executable, copies each FileList.txt entry that passes
 * isInsideFolder, deletes the staging folder and starts the launcher. All paths resolve against
 * the working directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace Self_Update_Helper {
    class Program {
        static void Main(string[] args) {
            // Any other argument count exits silently, with no message or key wait.
            if (args.Length != 1) {
                return;
            }

            Console.WriteLine("-- DRAVOLIA.Launcher.Premium Update Utility --");

            string launcherExeName = args[0];

            if (!File.Exists(launcherExeName)) {
                logError(String.Format("'{0}' not found.", launcherExeName));
                return;
            }

            Console.WriteLine("Starting intallation in 3 seconds..");
            Thread.Sleep(3000);

            try {
                doUpdate(launcherExeName);
            } catch (Exception ex) {
                logError(String.Format("Unhandled exception!\n{0}", ex));
            }
        }

        static void doUpdate(string launcherExeName) {
            if (!File.Exists(@"Data/Launcher/Temp/LU/NewLauncherVersion.exe")) {
                throw new Exception("'NewLauncherVersion.exe' not found.");
            }

            Console.WriteLine("Started installation");

            //Terminate the process
            Console.WriteLine(String.Format("Terminating '{0}' process.", launcherExeName));
            // Process names carry no extension, so "Launcher.exe" is looked up as "Launcher".
            string launcherProcessName = Path.GetFileNameWithoutExtension(launcherExeName);
            // killProcess returns false on the first Kill that throws, so this retries passes at
            // once until one ends with every match killed or none found.
            while (!killProcess(launcherProcessName)) { }

            //install new launcher
            Console.WriteLine(String.Format("Installing '{0}'", launcherExeName));
            Console.WriteLine("Deleting old file");
            // The old file is removed first because File.Move throws when the destination exists.
            File.Delete(launcherExeName);
            Console.WriteLine("Writing new file");
            File.Move(@"Data/Launcher/Temp/LU/NewLauncherVersion.exe", launcherExeName);

            //install other stuff
            var filesToInstall = File.ReadAllLines(@"Data/Launcher/Temp/LU/FileList.txt");
            foreach (string fileToInstall in filesToInstall) {
                // The executable was already moved above, so its entry is skipped, compared
                // ignoring case.
                if (fileToInstall.Trim().Length == 0 || fileToInstall.Equals("newlauncherversion.exe", StringComparison.CurrentCultureIgnoreCase)) {
                    continue;
                }

                Console.WriteLine(String.Format("Installing '{0}'", fileToInstall));

                string newFileLoc = String.Format(@"Data/Launcher/Temp/LU/{0}", fileToInstall);
                string oldFileLoc = fileToInstall;
                // Both paths are made absolute before checking, so an entry such as "../x.dll"
                // escapes its base and is skipped.
                if (!isInsideFolder(newFileLoc, @"Data/Launcher/Temp/LU") || !isInsideFolder(oldFileLoc, ".")) {
                    Console.WriteLine("[!] Invalid file path");
                    continue;
                }

                if (!File.Exists(newFileLoc)) {
                    Console.WriteLine("[!] Update file not found");
                    continue;
                }

                if (File.Exists(oldFileLoc)) {
                    Console.WriteLine("Deleting old file");
                    File.Delete(oldFileLoc);
                }

                string dirName = Path.GetDirectoryName(oldFileLoc);
                // A bare file name gives an empty directory name, meaning the working directory,
                // which already exists.
                if (!String.IsNullOrWhiteSpace(dirName) && !Directory.Exists(dirName)) {
                    Console.WriteLine("Creating missing directory");
                    Directory.CreateDirectory(dirName);
                }

                Console.WriteLine("Writing new file");
                File.Copy(newFileLoc, oldFileLoc, overwrite: true);
            }

            Console.WriteLine("Deleting temp update files");
            // This also discards staged files skipped as invalid or missing.
            Directory.Delete(@"Data/Launcher/Temp/LU", recursive: true);

            Console.WriteLine("Completed installation");
            Console.WriteLine(String.Format("Starting '{0}'..", launcherExeName));

            Process.Start(launcherExeName, "1");
        }

        static bool isInsideFolder(string path, string baseDir) {
            try {
                // One separator is forced onto the end, so a sibling such as "LU2" does not match
                // "LU", and the base folder itself does not count as inside.
                string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) {
                // Paths that GetFullPath rejects count as outside, so the entry is skipped rather
                // than aborting the update.
                return false;
            }
        }

        /// <summary>
        /// Returns false on the first failed Kill, leaving later processes for the next pass.
        /// Waits for each killed process to exit, as Kill only starts its end.
        /// </summary>
        static bool killProcess(string pName) {
            foreach (var process in Process.GetProcessesByName(pName)) {
                try {
                    process.Kill();
                    process.WaitForExit();
                } catch (Exception) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Blocks on a key press so the console stays open long enough to read the message.
        /// </summary>
        static void logError(string text) {
            Console.WriteLine(text);
            Console.WriteLine("Press any key to close..");
            Console.ReadKey();
        }
    }
}
