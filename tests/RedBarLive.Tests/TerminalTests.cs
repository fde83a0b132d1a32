/*
 * Opens MainTerminalForm windows inside the test process and fills their private text boxes
 * through reflection. It clicks buttons found by caption and then checks labels, the log console
 * and the saved session file. The replies come from a RedBarServer child process on a free
 * loopback port. xUnit builds a new instance for each test, so each test starts its own server
 * with fresh state: alex and jordan as seeded, and the lease held by cloud-vm-worker with fencing
 * token 1. Dispose closes every window and kills every server the test started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RedBarLive.Tests
{
    /// <summary>
    /// Drives the real terminal window, shown on the X display, against the server replacement in
    /// stubs/, started here on a free port.
    /// </summary>
    public class TerminalTests : IDisposable
    {
        /// <summary>
        /// The same password the server seeds for alex.
        /// </summary>
        private const string AlexPassword = "alex-live-2025";
        private readonly List<Process> servers = new List<Process>();
        private readonly List<Form> forms = new List<Form>();
        /// <summary>
        /// This folder serves twice: as XDG_DATA_HOME for this process, so the session file lands
        /// here, and as HOME for the server child.
        /// </summary>
        private readonly string storeDir = Host.NewTempDir();
        private readonly string url;

        public TerminalTests()
        {
            // Mono reads HOME once per process but the data folder on every call, so pointing it
            // at a temporary folder keeps session.json away from the real user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", storeDir);
            // The server reports the desktop's own strategy version, so sync marks it compatible.
            // Only OtherServerVersionIsAMismatch starts a server with a different version.
            url = StartServer(DesktopProgram.STRATEGY_VERSION);
        }

        public void Dispose()
        {
            foreach (Form form in forms) form.Dispose();
            foreach (Process server in servers) server.Kill();
        }

        private string StartServer(string version)
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped right away so
            // the server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            servers.Add(Host.Start("RedBarServer.exe", port + " " + version, storeDir));
            string serverUrl = "http://127.0.0.1:" + port;
            // Polls /api/health up to 100 times, 100 ms apart, so it waits about ten seconds.
            // WebException covers the refused connections that happen while the server is still
            // starting. The URL has no trailing slash, and the tests compare it as is.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(serverUrl + "/api/health");
                    return serverUrl;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("RedBarServer did not start on " + serverUrl);
        }

        private MainTerminalForm OpenTerminal()
        {
            MainTerminalForm form = new MainTerminalForm();
            forms.Add(form);
            form.Show();
            return form;
        }

        private static T Field<T>(Form form, string name)
        {
            // GetField returns null for a field name that does not exist, so a renamed field fails
            // here with a NullReferenceException.
            return (T)typeof(MainTerminalForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string Text(Form form, string name)
        {
            return Field<Control>(form, name).Text;
        }

        /// <summary>
        /// Searches the control tree depth-first and clicks the first button whose caption ends
        /// with the given text, so a prefix on the caption still matches. It returns false if no
        /// button matches, and the callers ignore that result.
        /// </summary>
        private static bool Click(Control parent, string caption)
        {
            foreach (Control c in parent.Controls)
            {
                Button button = c as Button;
                if (button != null && button.Text.EndsWith(caption))
                {
                    button.PerformClick();
                    return true;
                }
                if (Click(c, caption)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the form even when the login fails, so the tests can inspect the error state.
        /// </summary>
        private MainTerminalForm LoginAs(string serverUrl, string username, string password)
        {
            MainTerminalForm form = OpenTerminal();
            Field<TextBox>(form, "txtServerUrl").Text = serverUrl;
            Field<TextBox>(form, "txtUsername").Text = username;
            Field<TextBox>(form, "txtPassword").Text = password;
            Click(form, "Login & Sync Account");
            return form;
        }

        private string SavedSession()
        {
            // Returns null when no session file was written, which is what
            // WrongPasswordLogsLoginFailedAndSavesNothing checks for.
            string path = Path.Combine(storeDir, "RedBarLive", "session.json");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void LoginSyncsAccountLabelsAndSavesSessionWithoutPassword()
        {
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);

            Assert.StartsWith("Synchronized with " + url + " | Account: alex", Text(form, "lblStatusBadge"));
            Assert.Equal("DHAN (CONNECTED)", Text(form, "lblBrokerValue"));
            // The expected text is formatted with N2 in the current culture, so it follows the
            // machine's number format. The amounts are alex's seeded funds and margin.
            Assert.Equal("₹" + 250000.0.ToString("N2"), Text(form, "lblFundsValue"));
            Assert.Equal("₹" + 42500.0.ToString("N2"), Text(form, "lblMarginValue"));
            // The P&L shown is realized plus unrealized: 1500 + (-250.5) = 1249.5.
            Assert.Equal("₹" + 1249.5.ToString("N2"), Text(form, "lblPnlValue"));
            Assert.Equal("STOPPED (LOCKED)", Text(form, "lblBotStateValue"));
            Assert.Equal("Strategy: v2.5.0-RED-BAR-FINAL (COMPATIBLE)", Text(form, "lblVersionBadge"));
            // The server's sync gives DESKTOP_LOCAL only when the lease is inactive or owned by
            // "desktop-" + username. At the start, cloud-vm-worker holds the lease, so the desktop
            // is monitor-only.
            Assert.Equal("Lease Owner: cloud-vm-worker (Fencing #1) | Desktop: MONITOR_AND_RECOVERY_ONLY", Text(form, "lblLeaseBadge"));
            Assert.Contains("Authenticated as Alex Carter (alex).", Text(form, "txtLogConsole"));
            Assert.Equal("", Text(form, "txtPassword"));

            string saved = SavedSession();
            Assert.Contains("\"username\":\"alex\"", saved);
            Assert.Contains("\"session_token\":\"" + Field<string>(form, "sessionToken") + "\"", saved);
            // The saved session must hold the token but neither the password field nor its value.
            Assert.DoesNotContain("password", saved);
            Assert.DoesNotContain(AlexPassword, saved);
        }

        [Fact]
        public void DisconnectedBrokerShowsNoFundsAndRefusesLive()
        {
            MainTerminalForm form = LoginAs(url, "jordan", "jordan-live-2025");
            Click(form, "1. Authorize Live");

            Assert.Equal("DHAN (RECONNECT)", Text(form, "lblBrokerValue"));
            // Jordan's account has FundsDataAvailable false, so the server sends null for
            // available and margin.
            Assert.Equal("DATA UNAVAILABLE", Text(form, "lblFundsValue"));
            Assert.Equal("DATA UNAVAILABLE", Text(form, "lblMarginValue"));
            // The server checks the confirmation phrase before the broker state. Getting the Dhan
            // reason therefore shows the click sent AUTHORIZE LIVE.
            Assert.Contains("Authorize Live response: Dhan is not connected (RECONNECT_REQUIRED).", Text(form, "txtLogConsole"));
            Assert.Equal("STOPPED (LOCKED)", Text(form, "lblBotStateValue"));
        }

        [Fact]
        public void WrongPasswordLogsLoginFailedAndSavesNothing()
        {
            MainTerminalForm form = LoginAs(url, "alex", "wrong");

            Assert.Contains("Login failed", Text(form, "txtLogConsole"));
            Assert.StartsWith("Login Error:", Text(form, "lblStatusBadge"));
            Assert.Null(SavedSession());
        }

        [Fact]
        public void SavedSessionSyncsNewWindowAtStart()
        {
            // This login writes session.json in storeDir, and the second window reads it when it
            // opens.
            LoginAs(url, "alex", AlexPassword);

            MainTerminalForm restored = OpenTerminal();

            Assert.Equal(url, Text(restored, "txtServerUrl"));
            Assert.Contains("Restored saved session for 'alex'", Text(restored, "txtLogConsole"));
            Assert.StartsWith("Synchronized with " + url + " | Account: alex", Text(restored, "lblStatusBadge"));
            Assert.Equal("DHAN (CONNECTED)", Text(restored, "lblBrokerValue"));
        }

        [Fact]
        public void StartIsRefusedUntilLiveIsAuthorized()
        {
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);

            Click(form, "2. START / STOP Engine");
            // On the server, toggling while stopped and unauthorized returns blocked without
            // changing the engine state.
            Assert.Contains("Toggle Bot response: status=blocked (Live execution is not authorized.)", Text(form, "txtLogConsole"));
            Assert.Equal("STOPPED (LOCKED)", Text(form, "lblBotStateValue"));

            Click(form, "1. Authorize Live");
            Assert.Contains("Authorize Live response: Live execution authorized for alex.", Text(form, "txtLogConsole"));
            // Authorization alone does not start the engine. The next toggle starts it.
            Assert.Equal("STOPPED (AUTH)", Text(form, "lblBotStateValue"));

            Click(form, "2. START / STOP Engine");
            Assert.Equal("RUNNING (LIVE)", Text(form, "lblBotStateValue"));
        }

        [Fact]
        public void RevokeLiveStopsTheEngine()
        {
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);
            Click(form, "1. Authorize Live");
            Click(form, "2. START / STOP Engine");

            // The server's revoke branch clears both LiveAuthorized and BotRunning, so the running
            // engine shows as stopped and locked.
            Click(form, "Revoke Live");

            Assert.Contains("Live execution authorization REVOKED; engine STOPPED.", Text(form, "txtLogConsole"));
            Assert.Equal("STOPPED (LOCKED)", Text(form, "lblBotStateValue"));
        }

        [Fact]
        public void TakeoverMovesTheLeaseOnlyWhenTheBrokerCanBeReconciled()
        {
            // Jordan's broker needs a reconnect, so nobody has reconciled its positions.
            MainTerminalForm refused = LoginAs(url, "jordan", "jordan-live-2025");
            // The server allows a takeover only when the body says broker_reconciled or the
            // account's broker is CONNECTED. A refusal leaves the owner and the token unchanged.
            Click(refused, "Standby Failover Takeover");
            Assert.Contains("Standby Failover Takeover result: ok=False", Text(refused, "txtLogConsole"));
            Assert.StartsWith("Lease Owner: cloud-vm-worker (Fencing #1)", Text(refused, "lblLeaseBadge"));

            // Both windows use the same server, so the lease state carries over from jordan's
            // refused attempt. Alex's broker is CONNECTED, so the token rises once, from 1 to 2.
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);

            Click(form, "Standby Failover Takeover");

            Assert.Contains("Standby Failover Takeover result: ok=True", Text(form, "txtLogConsole"));
            // The owner becomes the node_id sent, desktop-alex, which matches "desktop-" +
            // username, so sync reports DESKTOP_LOCAL.
            Assert.Equal("Lease Owner: desktop-alex (Fencing #2) | Desktop: DESKTOP_LOCAL", Text(form, "lblLeaseBadge"));
        }

        [Fact]
        public void PanicStopsEngineAndBooksPnl()
        {
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);
            Click(form, "1. Authorize Live");
            Click(form, "2. START / STOP Engine");

            // Panic releases the margin into funds, 250000 + 42500 = 292500, and sets margin to 0.
            // It books unrealized into realized, 1500 - 250.5 = 1249.5, with unrealized now 0, so
            // the P&L total stays 1249.5.
            Click(form, "PANIC SQUARE-OFF");

            Assert.Contains("EMERGENCY PANIC EXECUTED: All positions squared off", Text(form, "txtLogConsole"));
            Assert.Equal("STOPPED (LOCKED)", Text(form, "lblBotStateValue"));
            Assert.Equal("₹" + 0.0.ToString("N2"), Text(form, "lblMarginValue"));
            Assert.Equal("₹" + 292500.0.ToString("N2"), Text(form, "lblFundsValue"));
            Assert.Equal("₹" + 1249.5.ToString("N2"), Text(form, "lblPnlValue"));
        }

        [Fact]
        public void OpenFullChartWorkspaceLaunchesBrowserWithServerUrl()
        {
            string stubs = Host.Dir;
            while (!File.Exists(Path.Combine(stubs, "stubs", "msedge.exe"))) stubs = Path.GetDirectoryName(stubs);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + path);
            try
            {
                MainTerminalForm form = OpenTerminal();
                // No login is needed. Only the server URL is set, and the test expects it to
                // appear in the log line.
                Field<TextBox>(form, "txtServerUrl").Text = url;

                Click(form, "Open Full Chart Workspace");

                Assert.Contains("Opened full RED BAR LIVE Chart Workspace in native App Window (" + url + ").", Text(form, "txtLogConsole"));
            }
            finally
            {
                // PATH is restored even when an assertion fails, so later tests see the original
                // value.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void FencingFollowsTheLeaseOwner()
        {
            MainTerminalForm form = LoginAs(url, "alex", AlexPassword);
            string token = Field<string>(form, "sessionToken");

            // Before the takeover, cloud-vm-worker owns the lease, so desktop-alex cannot prove
            // exclusive control.
            var before = DesktopProgram.VerifyCoordinatorFencing(url, token, "alex", "desktop-alex");
            Assert.Equal("MONITOR_AND_RECOVERY_ONLY", before["mode"]);
            Assert.Equal(false, before["exclusive_control_proven"]);
            Assert.Equal("cloud-vm-worker", before["lease_owner"]);

            Click(form, "Standby Failover Takeover");
            var after = DesktopProgram.VerifyCoordinatorFencing(url, token, "alex", "desktop-alex");
            Assert.Equal("DESKTOP_LOCAL", after["mode"]);
            Assert.Equal(true, after["exclusive_control_proven"]);
            // This is one takeover on a fresh server, so the token goes from 1 to 2.
            Assert.Equal(2, after["fencing_token"]);
        }

        [Fact]
        public void OtherServerVersionIsAMismatch()
        {
            // The second server is also added to servers, so Dispose kills it too.
            string otherUrl = StartServer("v2.4.0-OTHER");

            // Even with an empty token, the test expects the mismatch reason to name both
            // versions.
            var status = DesktopProgram.VerifyCoordinatorFencing(otherUrl, "", "alex", "desktop-alex");
            Assert.Equal("MONITOR_AND_RECOVERY_ONLY", status["mode"]);
            Assert.Equal(false, status["version_compatible"]);
            Assert.Equal("Strategy version mismatch: Desktop=v2.5.0-RED-BAR-FINAL vs Cloud=v2.4.0-OTHER", status["reason"]);

            MainTerminalForm form = LoginAs(otherUrl, "alex", AlexPassword);
            // The version badge shows the server's version, not the desktop's.
            Assert.Equal("Strategy: v2.4.0-OTHER (VERSION MISMATCH!)", Text(form, "lblVersionBadge"));
        }
    }
}
