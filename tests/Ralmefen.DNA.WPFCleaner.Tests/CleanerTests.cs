/*
 * Runs the built cleaner executable under mono with HOME and XDG_DATA_HOME pointing into a temp
 * home. It then checks the exit code, its console text and whether the data folder it should
 * remove still exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Ralmefen.DNA.WPFCleaner.Tests
{
    // Runs the built cleaner under mono, as its users start it. Mono maps
    // LocalApplicationData to $XDG_DATA_HOME (else $HOME/.local/share), so both point into a temp home.
    public class CleanerTests : IDisposable
    {
        private readonly string _home = Directory.CreateTempSubdirectory("cleaner-home").FullName;

        private string DataFolder => Path.Combine(_home, ".local", "share", "Ralmefen Security");

        /// <summary>
        /// Deletes the whole temp home recursively, including any files a test left in it.
        /// </summary>
        public void Dispose() => Directory.Delete(_home, true);

        private (int ExitCode, string Output) RunCleaner()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Ralmefen.DNA.WPFCleaner.exe"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["HOME"] = _home;
            info.Environment["XDG_DATA_HOME"] = Path.Combine(_home, ".local", "share");
            using var process = Process.Start(info)!;
            // stderr is read asynchronously while stdout is read to the end, so neither full pipe
            // can block the child.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        [Fact]
        public void RemovesDataFolderWithLogsAndFaceImages()
        {
            // What the app writes there: the database (002), day log files (006) and face photos (001).
            Directory.CreateDirectory(Path.Combine(DataFolder, "Logs"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "FaceImages"));
            File.WriteAllText(Path.Combine(DataFolder, "ralmefen.db3"), "db");
            File.WriteAllText(Path.Combine(DataFolder, "Logs", "2026-01-01.txt"), "log");
            File.WriteAllText(Path.Combine(DataFolder, "FaceImages", "face.jpg"), "jpg");

            var (exitCode, output) = RunCleaner();

            // The captured output is the assertion message, so a failing run shows what the
            // cleaner printed.
            Assert.True(exitCode == 0, output);
            Assert.Contains("Clean completed", output);
            Assert.False(Directory.Exists(DataFolder));
        }

        [Fact]
        public void NoDataFolderSaysSo()
        {
            var (exitCode, output) = RunCleaner();

            Assert.Equal(0, exitCode);
            Assert.Contains("No directory found for clean", output);
            // When nothing is found, the cleaner must not report a clean as completed.
            Assert.DoesNotContain("Clean completed", output);
        }
    }
}
