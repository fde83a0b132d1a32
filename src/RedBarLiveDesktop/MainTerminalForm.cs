/*
 * A Windows Forms control panel for a remote trading server: it logs in, keeps a bearer session
 * token, and mirrors the server's account, lease and engine state into labels and a log console.
 * BuildUI creates every control and wires each button to a method that posts JSON through
 * ApiPostJson. After each command, that method calls PollAuthoritativeSync to redraw the labels
 * from GET /api/desktop/sync. A four-second UI timer repeats that poll while a token is held. The
 * server URL and token are the shared state read by every request, and the saved session is
 * restored at startup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RedBarLive
{
    /// <summary>
    /// The form owns all of its state: the text boxes are read fresh on every request, and the
    /// labels are written only by the sync and log paths.
    /// </summary>
    public class MainTerminalForm : Form
    {
        /// <summary>
        /// Read and trimmed on every API call and browser launch, so editing it redirects the next
        /// request without a new login.
        /// </summary>
        private TextBox txtServerUrl;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Label lblStatusBadge;
        private Label lblVersionBadge;
        /// <summary>
        /// Shows the server's lease owner and fencing number after a good sync, and is switched to
        /// the unreachable banner whenever a sync throws.
        /// </summary>
        private Label lblLeaseBadge;

        /// <summary>
        /// These value labels are the ones returned by AddMetricCard. PollAuthoritativeSync is
        /// their only writer after construction.
        /// </summary>
        private Label lblFundsValue;
        private Label lblMarginValue;
        private Label lblPnlValue;
        private Label lblBrokerValue;
        private Label lblBotStateValue;
        private TextBox txtLogConsole;
        
        private Button btnLoginSync;
        private Button btnOpenDashboard;
        private Button btnAuthorizeLive;
        private Button btnStartStop;
        private Button btnPanic;
        private Button btnTakeover;
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and the sync it starts can write
        /// the labels directly.
        /// </summary>
        private Timer syncTimer;

        /// <summary>
        /// An empty string means "not logged in". The timer skips polling and the API helpers omit
        /// the Authorization header in that case.
        /// </summary>
        private string sessionToken = "";
        /// <summary>
        /// Set from the login reply or the restored username, and used in status text, log lines
        /// and the takeover node id.
        /// </summary>
        private string currentUsername = "";

        public MainTerminalForm()
        {
            this.Text = "RED BAR LIVE — Windows Desktop Trading Terminal (" + DesktopProgram.STRATEGY_VERSION + ")";
            this.Size = new Size(1060, 720);
            this.MinimumSize = new Size(960, 640);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(7, 11, 20);
            this.ForeColor = Color.FromArgb(229, 235, 245);
            this.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);

            // BuildUI must run first because LoadSavedSession writes into the text boxes and may
            // call PollAuthoritativeSync, which writes to labels created there.
            BuildUI();
            LoadSavedSession();

            syncTimer = new Timer();
            // Interval in milliseconds: a background poll every 4 seconds.
            syncTimer.Interval = 4000;
            syncTimer.Tick += (s, e) =>
            {
                // Polls only once a token exists, and passes verbose=false so the periodic refresh
                // does not add a log line every tick.
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    PollAuthoritativeSync(false);
                }
            };
            syncTimer.Start();
        }

        /// <summary>
        /// Lays out the panels with fixed pixel positions rather than docking, except the header.
        /// The log console is created last, so the two startup AppendLog calls at the end are the
        /// earliest point where logging works.
        /// </summary>
        private void BuildUI()
        {
            // --- TOP HEADER BRANDING ---
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 64;
            pnlHeader.BackColor = Color.FromArgb(13, 20, 36);
            pnlHeader.Padding = new Padding(16, 10, 16, 10);

            Label lblTitle = new Label();
            lblTitle.Text = "⚡ RED BAR LIVE — DESKTOP TERMINAL";
            lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(56, 189, 248);
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(16, 10);

            lblVersionBadge = new Label();
            lblVersionBadge.Text = "Strategy: " + DesktopProgram.STRATEGY_VERSION + " | LIVE-ONLY";
            lblVersionBadge.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            lblVersionBadge.ForeColor = Color.FromArgb(16, 185, 129);
            lblVersionBadge.AutoSize = true;
            lblVersionBadge.Location = new Point(18, 36);

            lblLeaseBadge = new Label();
            lblLeaseBadge.Text = "Execution Lease: STANDBY (MONITOR_AND_RECOVERY_ONLY)";
            lblLeaseBadge.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblLeaseBadge.ForeColor = Color.FromArgb(245, 158, 11);
            lblLeaseBadge.AutoSize = true;
            // The initial lease text is only a placeholder until the first successful sync
            // replaces it.
            lblLeaseBadge.Location = new Point(430, 22);

            pnlHeader.Controls.Add(lblTitle);
            pnlHeader.Controls.Add(lblVersionBadge);
            pnlHeader.Controls.Add(lblLeaseBadge);
            this.Controls.Add(pnlHeader);

            // --- LOGIN & CREDENTIALS PANEL ---
            Panel pnlLogin = new Panel();
            pnlLogin.Location = new Point(18, 80);
            pnlLogin.Size = new Size(1008, 92);
            pnlLogin.BackColor = Color.FromArgb(15, 23, 42);

            pnlLogin.Controls.Add(new Label { Text = "Authoritative Server URL:", Location = new Point(14, 14), AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184) });
            txtServerUrl = new TextBox { Text = "https://terminal.example", Location = new Point(14, 36), Width = 270, BackColor = Color.FromArgb(7, 11, 20), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            pnlLogin.Controls.Add(txtServerUrl);

            pnlLogin.Controls.Add(new Label { Text = "Username (alex / jordan):", Location = new Point(300, 14), AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184) });
            txtUsername = new TextBox { Text = "alex", Location = new Point(300, 36), Width = 150, BackColor = Color.FromArgb(7, 11, 20), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            pnlLogin.Controls.Add(txtUsername);

            pnlLogin.Controls.Add(new Label { Text = "Password:", Location = new Point(466, 14), AutoSize = true, ForeColor = Color.FromArgb(148, 163, 184) });
            // Masked entry. DoLoginAndSync clears this box after a successful login, so the
            // password is not kept in the form.
            txtPassword = new TextBox { Location = new Point(466, 36), Width = 170, PasswordChar = '•', BackColor = Color.FromArgb(7, 11, 20), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            pnlLogin.Controls.Add(txtPassword);

            btnLoginSync = new Button { Text = "🔐 Login & Sync Account", Location = new Point(652, 32), Size = new Size(168, 34), BackColor = Color.FromArgb(2, 132, 199), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnLoginSync.Click += (s, e) => DoLoginAndSync();
            pnlLogin.Controls.Add(btnLoginSync);

            btnOpenDashboard = new Button { Text = "📊 Open Full Chart Workspace", Location = new Point(830, 32), Size = new Size(164, 34), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.FromArgb(56, 189, 248), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnOpenDashboard.Click += (s, e) => OpenFullChartWorkspace();
            pnlLogin.Controls.Add(btnOpenDashboard);

            lblStatusBadge = new Label { Text = "Status: Not Logged In — Enter Alex or Jordan credentials to synchronize with terminal.example", Location = new Point(14, 68), AutoSize = true, ForeColor = Color.FromArgb(251, 191, 36) };
            pnlLogin.Controls.Add(lblStatusBadge);

            // --- BROKER CONNECT BUTTON ---
            Button btnBrokerSetup = new Button { Text = "🏦 Dhan Setup / Reconnect", Location = new Point(784, 68), Size = new Size(210, 26), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(56, 189, 248), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.2F, FontStyle.Bold) };
            // Opens the server's broker page in the default handler. A failure to launch is
            // logged, not thrown.
            btnBrokerSetup.Click += (s, e) => {
                try {
                    // The base is trimmed of spaces only, then "/brokers" is appended.
                    string url = txtServerUrl.Text.Trim() + "/brokers";
                    System.Diagnostics.Process.Start(url);
                } catch (Exception ex) {
                    AppendLog("Could not open browser: " + ex.Message);
                }
            };
            pnlLogin.Controls.Add(btnBrokerSetup);

            this.Controls.Add(pnlLogin);

            // --- AUTHORITATIVE METRICS PANEL ---
            Panel pnlMetrics = new Panel();
            pnlMetrics.Location = new Point(18, 184);
            pnlMetrics.Size = new Size(1008, 100);
            pnlMetrics.BackColor = Color.FromArgb(15, 23, 42);

            // Cards sit 200 px apart starting at x=14, so with a card width of 185 each gap is 15
            // px. The fifth card at 814 ends at 999, inside the 1008 px panel.
            this.lblBrokerValue = AddMetricCard(pnlMetrics, "CONNECTED BROKER", "NOT CONNECTED", 14);
            this.lblFundsValue = AddMetricCard(pnlMetrics, "AVAILABLE FUNDS", "DATA UNAVAILABLE", 214);
            this.lblMarginValue = AddMetricCard(pnlMetrics, "UTILIZED MARGIN", "DATA UNAVAILABLE", 414);
            this.lblPnlValue = AddMetricCard(pnlMetrics, "REALIZED / LIVE P&L", "₹0.00", 614);
            this.lblBotStateValue = AddMetricCard(pnlMetrics, "EXECUTION STATE", "STOPPED (SAFE)", 814);

            this.Controls.Add(pnlMetrics);

            // --- REMOTE CONTROL ACTION TOOLBAR ---
            Panel pnlControls = new Panel();
            pnlControls.Location = new Point(18, 296);
            pnlControls.Size = new Size(1008, 62);
            pnlControls.BackColor = Color.FromArgb(15, 23, 42);

            // The numbered captions mirror the order that the safety log line below spells out:
            // authorize first, then start.
            btnAuthorizeLive = new Button { Text = "🔐 1. Authorize Live", Location = new Point(14, 14), Size = new Size(185, 34), BackColor = Color.FromArgb(217, 119, 6), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnAuthorizeLive.Click += (s, e) => SendAuthorizeLive(true);
            pnlControls.Controls.Add(btnAuthorizeLive);

            Button btnRevokeLive = new Button { Text = "🔒 Revoke Live", Location = new Point(210, 14), Size = new Size(140, 34), BackColor = Color.FromArgb(51, 65, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnRevokeLive.Click += (s, e) => SendAuthorizeLive(false);
            pnlControls.Controls.Add(btnRevokeLive);

            btnStartStop = new Button { Text = "▶ 2. START / STOP Engine", Location = new Point(362, 14), Size = new Size(200, 34), BackColor = Color.FromArgb(5, 150, 105), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnStartStop.Click += (s, e) => SendToggleBot();
            pnlControls.Controls.Add(btnStartStop);

            btnTakeover = new Button { Text = "🖥️ Standby Failover Takeover", Location = new Point(574, 14), Size = new Size(210, 34), BackColor = Color.FromArgb(79, 70, 229), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnTakeover.Click += (s, e) => SendStandbyTakeover();
            pnlControls.Controls.Add(btnTakeover);

            btnPanic = new Button { Text = "🚨 PANIC SQUARE-OFF", Location = new Point(796, 14), Size = new Size(198, 34), BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnPanic.Click += (s, e) => SendEmergencyPanic();
            pnlControls.Controls.Add(btnPanic);

            this.Controls.Add(pnlControls);

            // --- OPERATION LOG CONSOLE ---
            txtLogConsole = new TextBox();
            txtLogConsole.Location = new Point(18, 370);
            txtLogConsole.Size = new Size(1008, 295);
            txtLogConsole.Multiline = true;
            txtLogConsole.ReadOnly = true;
            txtLogConsole.ScrollBars = ScrollBars.Vertical;
            txtLogConsole.BackColor = Color.FromArgb(4, 7, 15);
            txtLogConsole.ForeColor = Color.FromArgb(167, 243, 208);
            txtLogConsole.Font = new Font("Consolas", 9.5F, FontStyle.Regular);
            txtLogConsole.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(txtLogConsole);

            AppendLog("⚡ RED BAR LIVE Windows Desktop Terminal (" + DesktopProgram.STRATEGY_VERSION + ") initialized.");
            AppendLog("🛡️ Safety Policy: Live trading is STOPPED by default. Sequence required: Broker Connected -> Authorize Live -> START.");
        }

        /// <summary>
        /// Builds one card containing a grey title and a value label. Only the value label is
        /// returned, so the caller can keep a reference and update it later while the title stays
        /// fixed.
        /// </summary>
        private Label AddMetricCard(Panel parent, string title, string initialVal, int x)
        {
            Panel pnlCard = new Panel();
            pnlCard.Location = new Point(x, 12);
            pnlCard.Size = new Size(185, 76);
            pnlCard.BackColor = Color.FromArgb(7, 11, 20);

            Label lblTit = new Label { Text = title, Location = new Point(10, 8), AutoSize = true, Font = new Font("Segoe UI", 7.8F, FontStyle.Bold), ForeColor = Color.FromArgb(148, 163, 184) };
            Label lblVal = new Label { Text = initialVal, Location = new Point(10, 32), AutoSize = true, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = Color.White };

            pnlCard.Controls.Add(lblTit);
            pnlCard.Controls.Add(lblVal);
            parent.Controls.Add(pnlCard);
            return lblVal;
        }

        private void AppendLog(string msg)
        {
            // Each line is prefixed with local time as HH:mm:ss. AppendText also moves the caret
            // to the end, so the console follows the newest entry.
            string logLine = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine;
            txtLogConsole.AppendText(logLine);
        }

        /// <summary>
        /// Copies the saved URL, username and token into the form. When the token is non-empty, it
        /// runs a verbose sync at once, without waiting for the first timer tick.
        /// </summary>
        private void LoadSavedSession()
        {
            var state = DesktopProgram.LoadSession();
            if (state.ContainsKey("server_url")) txtServerUrl.Text = Convert.ToString(state["server_url"]);
            if (state.ContainsKey("username")) txtUsername.Text = Convert.ToString(state["username"]);
            if (state.ContainsKey("session_token"))
            {
                this.sessionToken = Convert.ToString(state["session_token"]);
                // Taken from the username box, which the line above has just filled from the saved
                // state, so it matches the stored session.
                this.currentUsername = txtUsername.Text.Trim();
                if (!string.IsNullOrEmpty(sessionToken))
                {
                    AppendLog("🔄 Restored saved session for '" + currentUsername + "'. Synchronizing with server...");
                    PollAuthoritativeSync(true);
                }
            }
        }

        /// <summary>
        /// Posts the payload as UTF-8 JSON to base URL plus path and returns the reply parsed into
        /// a dictionary. Network errors, HTTP error statuses and parse failures all reach the
        /// caller as exceptions, and every caller catches them and logs.
        /// </summary>
        private Dictionary<string, object> ApiPostJson(string path, Dictionary<string, object> payload)
        {
            // Forces TLS 1.2 for the process before each request, so every call uses it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string baseUrl = txtServerUrl.Text.Trim();
            // A trailing slash on the base is dropped so the path's own leading slash is not
            // doubled, e.g. a base of "…/" plus "/api/login" yields a single slash.
            string fullUrl = baseUrl.TrimEnd('/') + path;
            
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fullUrl);
            req.Method = "POST";
            req.ContentType = "application/json";
            // 6000 ms for commands, one second more than the 5000 ms GET used by polling.
            req.Timeout = 6000;
            req.Headers["X-Requested-With"] = "dashboard";
            req.Headers["X-Desktop-Strategy-Version"] = DesktopProgram.STRATEGY_VERSION;
            
            if (!string.IsNullOrEmpty(sessionToken))
            {
                // Sent only after a login or restore has set the token. The login request itself
                // goes without it.
                req.Headers["Authorization"] = "Bearer " + sessionToken;
            }

            JavaScriptSerializer js = new JavaScriptSerializer();
            byte[] bytes = Encoding.UTF8.GetBytes(js.Serialize(payload));
            // ContentLength is the byte count of the UTF-8 encoding, not the string length, so
            // non-ASCII text in the payload is sized correctly.
            req.ContentLength = bytes.Length;
            
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // The whole body is read and deserialized into nested Dictionary<string,
                    // object> values. Callers then cast sub-objects with "as" and read scalars
                    // through Convert.
                    return js.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                // An error status carries its response, which holds a pooled connection until it
                // is closed.
                if (ex.Response != null) ex.Response.Close();
                throw;
            }
        }

        /// <summary>
        /// The GET counterpart of ApiPostJson, with the same URL building and headers but no body.
        /// Only PollAuthoritativeSync uses it.
        /// </summary>
        private Dictionary<string, object> ApiGetJson(string path)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string baseUrl = txtServerUrl.Text.Trim();
            string fullUrl = baseUrl.TrimEnd('/') + path;
            
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(fullUrl);
            req.Method = "GET";
            req.Timeout = 5000;
            req.Headers["X-Requested-With"] = "dashboard";
            req.Headers["X-Desktop-Strategy-Version"] = DesktopProgram.STRATEGY_VERSION;
            
            if (!string.IsNullOrEmpty(sessionToken))
            {
                req.Headers["Authorization"] = "Bearer " + sessionToken;
            }
            
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    return js.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                // As in ApiPostJson, the error response is closed so that polls keep a free
                // connection.
                if (ex.Response != null) ex.Response.Close();
                throw;
            }
        }

        /// <summary>
        /// Posts the credentials. Only a reply whose "status" is "ok" changes state: it stores the
        /// token and username, saves the session, clears the password and runs a verbose sync. Any
        /// other reply leaves the form unchanged, and thrown errors go to the status badge and the
        /// log.
        /// </summary>
        private void DoLoginAndSync()
        {
            try
            {
                Dictionary<string, object> login = new Dictionary<string, object>();
                login["username"] = txtUsername.Text.Trim();
                login["password"] = txtPassword.Text;
                // Tags the client kind in the login body, alongside the version header that
                // ApiPostJson adds.
                login["client_type"] = "windows_desktop";

                Dictionary<string, object> result = ApiPostJson("/api/login", login);
                if (result.ContainsKey("status") && Convert.ToString(result["status"]) == "ok")
                {
                    var userObj = result["user"] as Dictionary<string, object>;
                    this.sessionToken = Convert.ToString(userObj["session_token"]);
                    this.currentUsername = Convert.ToString(userObj["username"]);

                    Dictionary<string, object> session = new Dictionary<string, object>();
                    session["server_url"] = txtServerUrl.Text.Trim();
                    session["username"] = this.currentUsername;
                    session["session_token"] = this.sessionToken;
                    // Persists URL, username and token together, the same three keys that
                    // LoadSavedSession reads back at the next start.
                    DesktopProgram.SaveSession(session);
                    txtPassword.Text = "";

                    AppendLog("✅ Authenticated as " + Convert.ToString(userObj["full_name"]) + " (" + this.currentUsername + ").");
                    PollAuthoritativeSync(true);
                }
            }
            catch (Exception ex)
            {
                lblStatusBadge.Text = "Login Error: " + ex.Message;
                AppendLog("❌ Login failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pulls one snapshot from /api/desktop/sync and rewrites the version, lease, broker,
        /// funds, margin, P&amp;L, engine state and status labels from it. A reply that is null or
        /// lacks a "status" key returns early and leaves every label as it was. Only the key's
        /// presence is checked, not its value. verbose controls only the log lines, never the
        /// labels.
        /// </summary>
        private void PollAuthoritativeSync(bool verbose)
        {
            try
            {
                Dictionary<string, object> res = ApiGetJson("/api/desktop/sync");
                if (res == null || !res.ContainsKey("status")) return;

                string version = res.ContainsKey("strategy_version") ? Convert.ToString(res["strategy_version"]) : "";
                // Compatible only when the key is present and true. A missing key reads as a
                // mismatch.
                bool compat = res.ContainsKey("version_compatible") && Convert.ToBoolean(res["version_compatible"]);
                
                lblVersionBadge.Text = "Strategy: " + version + (compat ? " (COMPATIBLE)" : " (VERSION MISMATCH!)");

                var lease = res["execution_lease"] as Dictionary<string, object>;
                if (lease != null)
                {
                    string owner = lease.ContainsKey("owner_node_id") ? Convert.ToString(lease["owner_node_id"]) : "";
                    // Defaults to 0 when absent, so the badge shows "Fencing #0".
                    int token = lease.ContainsKey("fencing_token") ? Convert.ToInt32(lease["fencing_token"]) : 0;
                    // The mode comes from the top-level reply, not the lease object, and falls
                    // back to the same text as the initial badge.
                    string mode = res.ContainsKey("desktop_execution_mode") ? Convert.ToString(res["desktop_execution_mode"]) : "MONITOR_AND_RECOVERY_ONLY";
                    
                    lblLeaseBadge.Text = "Lease Owner: " + owner + " (Fencing #" + token + ") | Desktop: " + mode;
                }

                var accounting = res["accounting"] as Dictionary<string, object>;
                if (accounting != null)
                {
                    var bFunds = accounting["broker_funds"] as Dictionary<string, object>;
                    // Funds count as available only when the broker_funds object exists and its
                    // data_available flag is true. Funds and margin below depend on this one flag.
                    bool hasData = bFunds != null && bFunds.ContainsKey("data_available") && Convert.ToBoolean(bFunds["data_available"]);
                    string bName = bFunds != null && bFunds.ContainsKey("broker_name") ? Convert.ToString(bFunds["broker_name"]) : "DISCONNECTED";
                    
                    // This is the baseline broker text, in the card's starting white. A recognised
                    // runtime state below overrides both.
                    lblBrokerValue.Text = hasData ? bName.ToUpper() + " (READY)" : "NOT CONNECTED";
                    lblBrokerValue.ForeColor = Color.White;

                    // Read runtime Dhan connection state
                    if (res.ContainsKey("brokers"))
                    {
                        var brokers = res["brokers"] as Dictionary<string, object>;
                        if (brokers != null && brokers.ContainsKey("brokers"))
                        {
                            var bRec = brokers["brokers"] as Dictionary<string, object>;
                            if (bRec != null && bRec.ContainsKey("dhan"))
                            {
                                var dhanRec = bRec["dhan"] as Dictionary<string, object>;
                                // Only these four states change the broker card. Any other value,
                                // or an empty one, keeps the baseline text and white colour set
                                // above.
                                string runtimeState = dhanRec.ContainsKey("connection_state") ? Convert.ToString(dhanRec["connection_state"]) : "";
                                if (runtimeState == "CONNECTED") 
                                {
                                    lblBrokerValue.Text = "DHAN (CONNECTED)";
                                    lblBrokerValue.ForeColor = Color.FromArgb(74, 222, 128);
                                }
                                else if (runtimeState == "TOKEN_EXPIRING")
                                {
                                    lblBrokerValue.Text = "DHAN (EXPIRING)";
                                    lblBrokerValue.ForeColor = Color.FromArgb(251, 191, 36);
                                }
                                else if (runtimeState == "RECONNECT_REQUIRED")
                                {
                                    lblBrokerValue.Text = "DHAN (RECONNECT)";
                                    lblBrokerValue.ForeColor = Color.FromArgb(248, 113, 113);
                                }
                                else if (runtimeState == "DATA_STALE")
                                {
                                    lblBrokerValue.Text = "DHAN (STALE)";
                                    lblBrokerValue.ForeColor = Color.FromArgb(251, 191, 36);
                                }
                            }
                        }
                    }

                    // Each figure shows "DATA UNAVAILABLE" when there is no data or the value is
                    // null. Otherwise it is formatted with two decimals and culture grouping, e.g.
                    // 125000.5 becomes "₹125,000.50" under an en-US style culture.
                    lblFundsValue.Text = (!hasData || bFunds["available"] == null) ? "DATA UNAVAILABLE" : "₹" + Convert.ToDouble(bFunds["available"]).ToString("N2");
                    lblMarginValue.Text = (!hasData || bFunds["margin_used"] == null) ? "DATA UNAVAILABLE" : "₹" + Convert.ToDouble(bFunds["margin_used"]).ToString("N2");
                    
                    // P&L is realized plus unrealized, with each missing part counted as 0. For
                    // example, r=1250.5 and u=-200 give "₹1,050.50".
                    double r = accounting.ContainsKey("realized_pnl") ? Convert.ToDouble(accounting["realized_pnl"]) : 0.0;
                    double u = accounting.ContainsKey("unrealized_pnl") ? Convert.ToDouble(accounting["unrealized_pnl"]) : 0.0;
                    lblPnlValue.Text = "₹" + (r + u).ToString("N2");
                }

                var trading = res["trading_state"] as Dictionary<string, object>;
                if (trading != null)
                {
                    bool isRunning = trading.ContainsKey("bot_running") && Convert.ToBoolean(trading["bot_running"]);
                    bool isAuth = trading.ContainsKey("live_authorized") && Convert.ToBoolean(trading["live_authorized"]);
                    
                    // Running wins over authorization. A stopped engine shows AUTH or LOCKED
                    // depending on live_authorized, and both stopped states share the amber
                    // colour.
                    lblBotStateValue.Text = isRunning ? "RUNNING (LIVE)" : (isAuth ? "STOPPED (AUTH)" : "STOPPED (LOCKED)");
                    lblBotStateValue.ForeColor = isRunning ? Color.FromArgb(34, 197, 94) : Color.FromArgb(251, 191, 36);
                }

                // Written only when no step above threw, so the timestamp marks the last complete
                // sync.
                lblStatusBadge.Text = "Synchronized with " + txtServerUrl.Text.Trim() + " | Account: " + currentUsername + " | Last sync: " + DateTime.Now.ToString("HH:mm:ss");
                
                if (verbose)
                {
                    AppendLog("🔄 Authoritative state synchronized for '" + currentUsername + "'.");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the sync, including one from the request, ends here. Labels
                // already updated earlier in the same pass keep their new values.
                lblLeaseBadge.Text = "Coordinator Unreachable -> Restricted to MONITOR_AND_RECOVERY_ONLY";
                // Errors from timer polls are not logged, which keeps an unreachable server from
                // filling the console every 4 seconds.
                if (verbose) AppendLog("⚠️ Sync warning: " + ex.Message);
            }
        }

        /// <summary>
        /// One method serves both buttons: true authorizes and false revokes. Each case sends its
        /// own confirmation phrase, and both refresh the labels afterwards.
        /// </summary>
        private void SendAuthorizeLive(bool auth)
        {
            try
            {
                Dictionary<string, object> req = new Dictionary<string, object>();
                req["authorize"] = auth;
                req["confirm"] = auth ? "AUTHORIZE LIVE" : "REVOKE";
                Dictionary<string, object> res = ApiPostJson("/api/authorize_live", req);
                // For authorize, the log shows the reply's "message", else its "reason", else
                // "OK". For revoke, a fixed line is logged whatever the reply says.
                AppendLog(auth ? "🔐 Authorize Live response: " + Convert.ToString(res.ContainsKey("message") ? res["message"] : (res.ContainsKey("reason") ? res["reason"] : "OK")) : "🔒 Live execution authorization REVOKED; engine STOPPED.");
                // A quiet sync, so the engine-state card reflects the server's answer rather than
                // an assumed one.
                PollAuthoritativeSync(false);
            }
            catch (Exception ex)
            {
                AppendLog("❌ Authorize/Revoke error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends an empty body. The client never says whether to start or stop; the server's
        /// current state decides, and the following sync shows the outcome.
        /// </summary>
        private void SendToggleBot()
        {
            try
            {
                Dictionary<string, object> res = ApiPostJson("/api/toggle_bot", new Dictionary<string, object>());
                // Reads "status" with a direct index, while "reason" is appended only when
                // present.
                AppendLog("⚙️ Toggle Bot response: status=" + Convert.ToString(res["status"]) + (res.ContainsKey("reason") ? " (" + Convert.ToString(res["reason"]) + ")" : ""));
                PollAuthoritativeSync(false);
            }
            catch (Exception ex)
            {
                AppendLog("❌ Toggle Bot error: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the server to hand the execution lease to this desktop. The result and the new
        /// owner show in the log and the lease badge after the following sync.
        /// </summary>
        private void SendStandbyTakeover()
        {
            try
            {
                Dictionary<string, object> req = new Dictionary<string, object>();
                // For example, "desktop-" plus the current username, or "desktop-user" when no one
                // is logged in.
                req["node_id"] = "desktop-" + (string.IsNullOrEmpty(currentUsername) ? "user" : currentUsername);
                // broker_reconciled is sent as false because this client does no reconciliation of
                // its own before the call. Reconciling is left to the server.
                req["broker_reconciled"] = false;
                Dictionary<string, object> res = ApiPostJson("/api/lease/takeover", req);
                // Logs the reply's "ok" value, or False when the key is missing.
                AppendLog("🖥️ Standby Failover Takeover result: ok=" + Convert.ToString(res.ContainsKey("ok") ? res["ok"] : false));
                PollAuthoritativeSync(false);
            }
            catch (Exception ex)
            {
                AppendLog("❌ Takeover error: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts an empty body to the panic endpoint. The log shows the server's message, or a
        /// fixed line when the reply carries none.
        /// </summary>
        private void SendEmergencyPanic()
        {
            try
            {
                Dictionary<string, object> res = ApiPostJson("/api/panic", new Dictionary<string, object>());
                AppendLog("🚨 EMERGENCY PANIC EXECUTED: " + Convert.ToString(res.ContainsKey("message") ? res["message"] : "All positions closed & bot stopped."));
                PollAuthoritativeSync(false);
            }
            catch (Exception ex)
            {
                AppendLog("❌ Panic error: " + ex.Message);
            }
        }

        /// <summary>
        /// First tries msedge.exe in app-window mode pointed at the server URL. Any failure there
        /// falls back to shell-opening the URL itself.
        /// </summary>
        private void OpenFullChartWorkspace()
        {
            string url = txtServerUrl.Text.Trim();
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = "msedge.exe";
                // "--app=" makes the browser open the page in a chromeless app window instead of a
                // normal tab.
                psi.Arguments = "--app=" + url;
                // UseShellExecute lets the executable be found by name through the shell rather
                // than needing a full path.
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
                AppendLog("📊 Opened full RED BAR LIVE Chart Workspace in native App Window (" + url + ").");
            }
            catch
            {
                // The fallback opens the URL with the default handler. If that fails too, it is
                // logged as the Dhan Setup button does.
                try
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = url;
                    psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    AppendLog("Could not open browser: " + ex.Message);
                }
            }
        }
    }
}
