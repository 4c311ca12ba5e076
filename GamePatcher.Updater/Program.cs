/*
 * Replaces an executable with a newer file once a given process has exited, then starts the
 * replaced executable. Main parses the arguments, waits on the process ID, renames the current
 * file to a ".old" backup, moves the new file into its place and launches it. Exit code 0 means
 * the new version was started and 1 means any earlier step failed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace GamePatcher.Updater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int waitPid = -1;
            string currentPath = null;
            string newPath = null;

            // Each flag consumes the next argument, so the loop index skips past it; a flag given
            // last with no value is ignored, and repeated flags keep the later value.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--wait-pid" && i + 1 < args.Length)
                {
                    // A non-numeric value such as "abc" makes TryParse store 0, which the check
                    // below rejects as a usage error.
                    int.TryParse(args[i + 1], out waitPid);
                    i++;
                }
                else if (args[i] == "--current" && i + 1 < args.Length)
                {
                    currentPath = args[i + 1];
                    i++;
                }
                else if (args[i] == "--new" && i + 1 < args.Length)
                {
                    newPath = args[i + 1];
                    i++;
                }
            }

            if (waitPid <= 0 || string.IsNullOrEmpty(currentPath) || string.IsNullOrEmpty(newPath))
            {
                Console.Error.WriteLine("Usage: Updater --wait-pid <PID> --current <pathToCurrentExe> --new <pathToNewExe>");
                return 1;
            }

            if (!File.Exists(newPath))
            {
                Console.Error.WriteLine("New executable not found: " + newPath);
                return 1;
            }

            // Wait for original process to exit
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID, so an
                // already-exited process lets the update continue at once.
                using (Process p = Process.GetProcessById(waitPid))
                {
                    p.WaitForExit();
                }
            }
            catch (ArgumentException)
            {
                // Process already exited
            }

            // For example, "C:\Game\game.exe" gets the backup "C:\Game\game.exe.old".
            string backupPath = currentPath + ".old";
            bool backedUp = false;
            try
            {
                if (File.Exists(currentPath))
                {
                    // File.Move throws if the destination exists, so a stale backup from an
                    // earlier run is deleted first.
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                    File.Move(currentPath, backupPath);
                    backedUp = true;
                }
                File.Move(newPath, currentPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Replace failed: " + ex.Message);
                // If the backup was made, move it back so the current path keeps the old version.
                try
                {
                    // Only a backup this run made is moved back; if restoring fails, the error is
                    // swallowed and the run still returns 1.
                    if (backedUp)
                        File.Move(backupPath, currentPath);
                }
                catch { }
                return 1;
            }

            // Launch new version (do not wait for it)
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = currentPath;
                psi.UseShellExecute = true;
                psi.WorkingDirectory = Path.GetDirectoryName(currentPath);
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Start failed: " + ex.Message);
                return 1;
            }

            // Best-effort cleanup of backup; failures are ignored
            try
            {
                // The backup is deleted only after the launch succeeded; a failed start returns
                // before this point and keeps it.
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
            }
            catch { }

            return 0;
        }
    }
}
