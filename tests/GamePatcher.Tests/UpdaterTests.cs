using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace GamePatcher.Tests
{
    /// <summary>
    /// Runs the built Updater.dll with dotnet, with the arguments the launcher passes to it.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("gp-updater-").FullName;

        public void Dispose() => Directory.Delete(_dir, recursive: true);

        /// <summary>
        /// Standard error is read to the end before WaitForExit, so a full pipe cannot hold the
        /// child process.
        /// </summary>
        private static (int ExitCode, string Error) RunUpdater(params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
            // Updater.dll is expected next to the test assembly.
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error);
        }

        [Fact]
        [SupportedOSPlatform("linux")]
        public void Updater_WaitsForLauncher_SwapsInNewExe_AndStartsIt()
        {
            var current = Path.Combine(_dir, "Launcher.exe");
            var newExe = Path.Combine(_dir, "Launcher.new.exe");
            var marker = Path.Combine(_dir, "started");
            File.WriteAllText(current, "old launcher");
            // The new executable is a shell script that writes the marker when it runs. This shows
            // the updater started it.
            File.WriteAllText(newExe, $"#!/bin/sh\necho started > '{marker}'\n");
            File.SetUnixFileMode(newExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var script = File.ReadAllBytes(newExe);
            // The updater gets the PID of a process that exits after a second. That process must
            // have exited by the time the updater returns.
            using var launcher = Process.Start("sleep", "1");

            var (exitCode, error) = RunUpdater("--wait-pid", launcher.Id.ToString(), "--current", current, "--new", newExe);

            Assert.True(exitCode == 0, error);
            Assert.True(launcher.HasExited);
            Assert.Equal(script, File.ReadAllBytes(current));
            Assert.False(File.Exists(newExe));
            // No backup of the old executable may remain.
            Assert.False(File.Exists(current + ".old"));
            // The new executable may still be starting when the updater exits, so the marker is
            // polled for up to 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void Updater_RefusesMissingArguments_AndMissingNewExe()
        {
            var (exitCode, error) = RunUpdater();
            Assert.Equal(1, exitCode);
            Assert.Contains("Usage: Updater --wait-pid <PID> --current <pathToCurrentExe> --new <pathToNewExe>", error);

            // A missing new executable must end with exit code 1 and leave the current file
            // unchanged.
            var current = Path.Combine(_dir, "Launcher.exe");
            File.WriteAllText(current, "old launcher");
            (exitCode, error) = RunUpdater("--wait-pid", Environment.ProcessId.ToString(), "--current", current, "--new", Path.Combine(_dir, "missing.exe"));
            Assert.Equal(1, exitCode);
            Assert.Contains("New executable not found", error);
            Assert.Equal("old launcher", File.ReadAllText(current));
        }
    }
}
