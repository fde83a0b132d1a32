/*
 * Starts the desktop program and the uninstaller as child processes under Mono and checks their
 * exit codes, what they print and the files they create or remove. Each test gets an empty
 * temporary HOME. Host.Run starts the child through Host.Start, reads all of its output and then
 * waits for it to exit. The uninstaller tests first build the shortcut, the registry folder and
 * the install folder that the uninstaller is expected to remove or keep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

// The window tests share one X display and the process-wide session store setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedBarLive.Tests
{
    /// <summary>
    /// Runs the built programs as child processes under Mono. Each gets a temporary HOME, which
    /// Mono maps to the desktop folder, the registry (HKCU) and the session store, so no test
    /// touches the real user's files.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// The test assembly's output folder. The built programs are looked up here, and the chart
        /// test climbs upward from here.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call yields a new
            // folder name.
            string dir = Path.Combine(Path.GetTempPath(), "redbarlive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string exe, string args, string home)
        {
            // Only the program path is quoted, so a path with spaces stays one argument. The
            // callers quote parts of args themselves, as the uninstall test does for
            // --install-dir.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["HOME"] = home;
            // The window tests set XDG_DATA_HOME in this process, and a user's XDG_CONFIG_HOME moves
            // the desktop folder; a child must derive both from HOME.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            return Process.Start(psi);
        }

        public static int Run(string exe, string args, string home, out string stdout)
        {
            using (Process p = Start(exe, args, home))
            {
                // All output is read before WaitForExit, so the child cannot stall on a full
                // stdout pipe while the test waits for it.
                stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class ProgramTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every fact gets its own empty HOME.
        /// </summary>
        private readonly string home = Host.NewTempDir();

        [Fact]
        public void VersionPrintsStrategyVersion()
        {
            string output;
            Assert.Equal(0, Host.Run("RedBarLiveDesktop.exe", "--version", home, out output));
            // Trim removes the line ending that follows the printed version.
            Assert.Equal("v2.5.0-RED-BAR-FINAL", output.Trim());
        }

        [Fact]
        public void SelfTestReportsUnreachableCoordinatorAndCreatesSessionStore()
        {
            string output;
            Assert.Equal(0, Host.Run("RedBarLiveDesktop.exe", "--self-test", home, out output));
            // The self-test is expected to print a single JSON object on stdout.
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output);
            var fencing = (Dictionary<string, object>)result["outage_fencing_check"];
            Assert.Equal("ok", result["status"]);
            Assert.Equal("RedBarLiveDesktop.exe", result["app"]);
            // No server is started here, so the test expects the fencing check to fall back to
            // monitor-only with an unreachable-coordinator reason.
            Assert.Equal("MONITOR_AND_RECOVERY_ONLY", fencing["mode"]);
            Assert.StartsWith("Coordinator unreachable", (string)fencing["reason"]);
            // The session store must be created inside the temporary HOME, which shows the child
            // took its paths from HOME.
            Assert.StartsWith(home, (string)result["session_store_dir"]);
            Assert.True(Directory.Exists((string)result["session_store_dir"]));
        }

        [Fact]
        public void SilentUninstallRemovesShortcutRegistryKeyAndTopLevelFiles()
        {
            // The shortcut is placed in HOME/Desktop, the desktop folder Mono derives from HOME
            // once XDG_CONFIG_HOME has been removed.
            string shortcut = Path.Combine(home, "Desktop", "RED BAR LIVE.lnk");
            // Mono keeps HKCU as folders under ~/.mono/registry, one folder a key.
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/redbarlive");
            string installDir = Path.Combine(home, "RED BAR LIVE");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            Directory.CreateDirectory(key);
            Directory.CreateDirectory(Path.Combine(installDir, "data"));
            File.WriteAllText(shortcut, "");
            File.WriteAllText(Path.Combine(installDir, "RedBarLiveDesktop.exe"), "");
            File.WriteAllText(Path.Combine(installDir, "Uninstall-RedBarLive.exe"), "");
            // A file in a subfolder, to check that only top-level files are removed.
            File.WriteAllText(Path.Combine(installDir, "data", "keep.txt"), "");

            string output;
            Assert.Equal(0, Host.Run("Uninstall-RedBarLive.exe", "--silent \"--install-dir=" + installDir + "\"", home, out output));

            Assert.False(File.Exists(shortcut));
            Assert.False(Directory.Exists(key));
            Assert.False(File.Exists(Path.Combine(installDir, "RedBarLiveDesktop.exe")));
            // The uninstaller's own file and the data subfolder are expected to survive, while the
            // other top-level file is removed.
            Assert.True(File.Exists(Path.Combine(installDir, "Uninstall-RedBarLive.exe")));
            Assert.True(File.Exists(Path.Combine(installDir, "data", "keep.txt")));
        }

        [Fact]
        public void SlashSWithNothingInstalledReturnsZero()
        {
            string output;
            // A fresh HOME has no shortcut, key or install folder, and /S is still expected to
            // exit with 0.
            Assert.Equal(0, Host.Run("Uninstall-RedBarLive.exe", "/S", home, out output));
        }
    }
}
