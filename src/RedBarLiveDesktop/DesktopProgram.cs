/*
 * Serves as the desktop entry point and holds helpers that persist a JSON session and ask a cloud
 * coordinator whether this desktop may run in local control mode or only monitor and recover. Main
 * handles the version and self-test flags before opening the main window, and the self-test runs
 * the coordinator check against a loopback address. Session data lives in a per-user local
 * application data folder, which is created on first use. The coordinator check calls health
 * first, then lease status, and returns as soon as one of them settles the mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RedBarLive
{
    public class DesktopProgram
    {
        public const string STRATEGY_VERSION = "v2.5.0-RED-BAR-FINAL";
        public const string DEFAULT_CLOUD_URL = "https://rb.example";

        /// <summary>
        /// Creates the folder whenever it is missing, so every path built from it can be written
        /// without a separate existence check.
        /// </summary>
        public static string GetAppDataDir()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RedBarLive");
            if (!Directory.Exists(appData)) {
                Directory.CreateDirectory(appData);
            }
            return appData;
        }

        public static string GetSessionFilePath()
        {
            return Path.Combine(GetAppDataDir(), "session.json");
        }

        /// <summary>
        /// Callers never receive null. A missing file, a read error, malformed JSON, or JSON that
        /// deserializes to null all produce an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> LoadSession()
        {
            try {
                string sessionPath = GetSessionFilePath();
                if (File.Exists(sessionPath)) {
                    string raw = File.ReadAllText(sessionPath, Encoding.UTF8);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    return serializer.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>();
                }
            } catch {}
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Overwrites the whole file with the serialized dictionary. Any failure is swallowed, so a
        /// lost save is silent to the caller.
        /// </summary>
        public static void SaveSession(Dictionary<string, object> data)
        {
            try {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(data);
                File.WriteAllText(GetSessionFilePath(), json, Encoding.UTF8);
            } catch {}
        }

        /// <summary>
        /// The returned dictionary always carries the local version and node id. The mode is
        /// DESKTOP_LOCAL only when the health call shows no conflicting version and the lease call
        /// finds no active lease held by another node. Every other outcome, failures included,
        /// yields MONITOR_AND_RECOVERY_ONLY.
        /// </summary>
        public static Dictionary<string, object> VerifyCoordinatorFencing(string cloudUrl, string sessionToken, string username, string desktopNodeId)
        {
            Dictionary<string, object> status = new Dictionary<string, object>();
            status["local_strategy_version"] = STRATEGY_VERSION;
            status["desktop_node_id"] = desktopNodeId;

            try {
                // This setting is process-wide, so it also applies to any other web requests the
                // application makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string healthUrl = cloudUrl.TrimEnd('/') + "/api/health";
                HttpWebRequest healthReq = (HttpWebRequest)WebRequest.Create(healthUrl);
                healthReq.Method = "GET";
                // The 3500 ms timeout applies to each request separately. A timeout throws and
                // ends in the unreachable branch below.
                healthReq.Timeout = 3500;

                using (HttpWebResponse healthResp = (HttpWebResponse)healthReq.GetResponse()) {
                    using (StreamReader reader = new StreamReader(healthResp.GetResponseStream(), Encoding.UTF8)) {
                        string respText = reader.ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, object> healthData = serializer.Deserialize<Dictionary<string, object>>(respText);
                        
                        string cloudVersion = healthData.ContainsKey("strategy_version") ? Convert.ToString(healthData["strategy_version"]) : "";
                        status["cloud_strategy_version"] = cloudVersion;

                        // A missing or empty cloud version is not treated as a mismatch. For
                        // example, "v2.4.0" from the cloud restricts the desktop, while an absent
                        // key lets the lease check proceed.
                        if (!string.IsNullOrEmpty(cloudVersion) && cloudVersion != STRATEGY_VERSION) {
                            status["exclusive_control_proven"] = false;
                            status["version_compatible"] = false;
                            status["mode"] = "MONITOR_AND_RECOVERY_ONLY";
                            status["reason"] = "Strategy version mismatch: Desktop=" + STRATEGY_VERSION + " vs Cloud=" + cloudVersion;
                            return status;
                        }
                    }
                }

                string leaseUrl = cloudUrl.TrimEnd('/') + "/api/lease/status";
                HttpWebRequest leaseReq = (HttpWebRequest)WebRequest.Create(leaseUrl);
                leaseReq.Method = "GET";
                leaseReq.Timeout = 3500;
                // Only the lease call carries the session token. The health call is sent without
                // credentials.
                leaseReq.Headers["Authorization"] = "Bearer " + sessionToken;
                leaseReq.Headers["X-Requested-With"] = "dashboard";

                using (HttpWebResponse leaseResp = (HttpWebResponse)leaseReq.GetResponse()) {
                    using (StreamReader reader = new StreamReader(leaseResp.GetResponseStream(), Encoding.UTF8)) {
                        string respText = reader.ReadToEnd();
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        Dictionary<string, object> leaseData = serializer.Deserialize<Dictionary<string, object>>(respText);

                        // Missing keys fall back to an inactive lease, an empty owner and fencing
                        // 0. A value that cannot convert, such as a non-numeric fencing_token,
                        // throws and lands in the catch.
                        bool active = leaseData.ContainsKey("active") && Convert.ToBoolean(leaseData["active"]);
                        string ownerNode = leaseData.ContainsKey("owner_node_id") ? Convert.ToString(leaseData["owner_node_id"]) : "";
                        int fencing = leaseData.ContainsKey("fencing_token") ? Convert.ToInt32(leaseData["fencing_token"]) : 0;

                        status["fencing_token"] = fencing;
                        status["lease_owner"] = ownerNode;
                        status["version_compatible"] = true;

                        // An inactive lease and a lease owned by this node both lead to local
                        // mode. For example, active=true with owner "cloud-vm-1" against node
                        // "desktop-testuser" restricts the desktop and reports that owner's
                        // fencing number.
                        if (active && ownerNode != desktopNodeId) {
                            status["exclusive_control_proven"] = false;
                            status["mode"] = "MONITOR_AND_RECOVERY_ONLY";
                            status["reason"] = "Cloud VM worker (" + ownerNode + ") holds active lease (Fencing #" + fencing + "). Desktop restricted to synchronized monitoring & recovery.";
                            return status;
                        } else {
                            status["exclusive_control_proven"] = true;
                            status["mode"] = "DESKTOP_LOCAL";
                            status["reason"] = "Desktop holds or may acquire exclusive execution lease.";
                            return status;
                        }
                    }
                }
            } catch (Exception ex) {
                // Reached by timeouts, connection failures, and HTTP error statuses, since
                // GetResponse throws for those. It is also reached by a null or unconvertible
                // response body. version_compatible is reported false here even though no version
                // was compared.
                status["exclusive_control_proven"] = false;
                status["version_compatible"] = false;
                status["mode"] = "MONITOR_AND_RECOVERY_ONLY";
                status["reason"] = "Coordinator unreachable (" + ex.Message + "). Restricted to MONITOR_AND_RECOVERY_ONLY until broker reconciliation.";
                return status;
            }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Arguments are scanned in order and the first recognized flag decides the outcome.
            // Unrecognized arguments are ignored and fall through to the GUI.
            foreach (string arg in args) {
                if (arg == "--version") {
                    Console.WriteLine(STRATEGY_VERSION);
                    return 0;
                }
                if (arg == "--self-test") {
                    string appData = GetAppDataDir();
                    // The loopback port lets the self-test show which fencing result is produced
                    // when no coordinator answers there, without a real session.
                    Dictionary<string, object> outageCheck = VerifyCoordinatorFencing("http://127.0.0.1:59999", "test_tok", "testuser", "desktop-testuser");
                    
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> result = new Dictionary<string, object>();
                    result["status"] = "ok";
                    result["app"] = "RedBarLiveDesktop.exe";
                    result["strategy_version"] = STRATEGY_VERSION;
                    // These fields are fixed literals written into the report, not values read
                    // from configuration or state.
                    result["platform_mode"] = "LIVE_ONLY";
                    result["bot_stopped_by_default"] = true;
                    result["live_authorized_by_default"] = false;
                    result["session_store_dir"] = appData;
                    result["outage_fencing_check"] = outageCheck;
                    Console.WriteLine(serializer.Serialize(result));
                    return 0;
                }
            }

            // The window only opens when no flag returned earlier. The STAThread attribute on Main
            // supplies the single-threaded apartment that Windows Forms requires.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainTerminalForm());
            return 0;
        }
    }
}
