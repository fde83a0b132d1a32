// Working replacement for the RED BAR LIVE authoritative server, which is outside this project and
// can't be had here. It serves only the endpoints that RedBarLiveDesktop.exe calls, on
// http://127.0.0.1:PORT/, and computes every reply from its own in-memory state: two accounts, one
// execution lease and each account's broker, funds and engine state. No real broker is reached.
//
// Usage: RedBarServer.exe [port] [strategy-version]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace RedBarServer
{
    public class Account
    {
        public string Username;
        public string Password;
        public string FullName;
        public string DhanState;
        public bool FundsDataAvailable;
        public double Available;
        public double MarginUsed;
        public double RealizedPnl;
        public double UnrealizedPnl;
        public bool BotRunning;
        public bool LiveAuthorized;
    }

    public class RedBarServerProgram
    {
        private static string strategyVersion = "v2.5.0-RED-BAR-FINAL";
        private static Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private static Dictionary<string, Account> sessions = new Dictionary<string, Account>();

        // The single execution lease starts held by the cloud worker, so a desktop begins in
        // monitor-only mode until it takes over.
        private static bool leaseActive = true;
        private static string leaseOwner = "cloud-vm-worker";
        private static int fencingToken = 1;

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            if (args.Length > 1) strategyVersion = args[1];

            accounts["alex"] = new Account { Username = "alex", Password = "alex-live-2025", FullName = "Alex Carter", DhanState = "CONNECTED", FundsDataAvailable = true, Available = 250000.0, MarginUsed = 42500.0, RealizedPnl = 1500.0, UnrealizedPnl = -250.5 };
            accounts["jordan"] = new Account { Username = "jordan", Password = "jordan-live-2025", FullName = "Jordan Reyes", DhanState = "RECONNECT_REQUIRED" };

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("RedBarServer " + strategyVersion + " listening on http://127.0.0.1:" + port + "/");

            // Requests are handled one at a time, so the state needs no locking.
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    // A request the listener has already answered itself, such as a POST with no
                    // length, takes no reply; the server goes on with the next one.
                    try { Reply(ctx, 500, Error(ex.Message)); } catch { }
                }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;
            JavaScriptSerializer js = new JavaScriptSerializer();
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (method == "POST")
            {
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    string raw = reader.ReadToEnd();
                    if (raw.Trim().Length > 0) body = js.Deserialize<Dictionary<string, object>>(raw);
                }
            }

            if (method == "GET" && path == "/api/health")
            {
                Dictionary<string, object> health = new Dictionary<string, object>();
                health["status"] = "ok";
                health["strategy_version"] = strategyVersion;
                Reply(ctx, 200, health);
                return;
            }

            if (method == "POST" && path == "/api/login")
            {
                string username = body.ContainsKey("username") ? Convert.ToString(body["username"]) : "";
                string password = body.ContainsKey("password") ? Convert.ToString(body["password"]) : "";
                if (!accounts.ContainsKey(username) || accounts[username].Password != password)
                {
                    Reply(ctx, 401, Error("Invalid username or password."));
                    return;
                }
                Account acct = accounts[username];
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = acct;

                Dictionary<string, object> user = new Dictionary<string, object>();
                user["username"] = acct.Username;
                user["full_name"] = acct.FullName;
                user["session_token"] = token;
                Dictionary<string, object> login = new Dictionary<string, object>();
                login["status"] = "ok";
                login["user"] = user;
                Reply(ctx, 200, login);
                return;
            }

            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string bearer = auth.StartsWith("Bearer ") ? auth.Substring("Bearer ".Length) : "";
            if (!sessions.ContainsKey(bearer))
            {
                Reply(ctx, 401, Error("Not authenticated."));
                return;
            }
            Account a = sessions[bearer];
            Dictionary<string, object> res = new Dictionary<string, object>();

            if (method == "GET" && path == "/api/lease/status")
            {
                Reply(ctx, 200, Lease());
            }
            else if (method == "POST" && path == "/api/lease/takeover")
            {
                // A node that has not reconciled the broker positions itself leaves it to the
                // server, which can reconcile them only while the account's broker is connected.
                bool reconciled = (body.ContainsKey("broker_reconciled") && Convert.ToBoolean(body["broker_reconciled"])) || a.DhanState == "CONNECTED";
                if (reconciled)
                {
                    // A new owner gets a higher fencing token, so anything the old owner still
                    // sends under its token can be told apart and refused.
                    leaseActive = true;
                    leaseOwner = Convert.ToString(body["node_id"]);
                    fencingToken++;
                    res = Lease();
                    res["ok"] = true;
                }
                else
                {
                    res["ok"] = false;
                    res["reason"] = "Broker positions must be reconciled before a takeover.";
                }
                Reply(ctx, 200, res);
            }
            else if (method == "GET" && path == "/api/desktop/sync")
            {
                Reply(ctx, 200, Sync(a, ctx.Request.Headers["X-Desktop-Strategy-Version"]));
            }
            else if (method == "POST" && path == "/api/authorize_live")
            {
                bool authorize = body.ContainsKey("authorize") && Convert.ToBoolean(body["authorize"]);
                string confirm = body.ContainsKey("confirm") ? Convert.ToString(body["confirm"]) : "";
                if (!authorize)
                {
                    a.LiveAuthorized = false;
                    a.BotRunning = false;
                    res["status"] = "revoked";
                    res["message"] = "Live authorization revoked; engine stopped.";
                }
                else if (confirm != "AUTHORIZE LIVE")
                {
                    res["status"] = "refused";
                    res["reason"] = "Confirmation phrase must be AUTHORIZE LIVE.";
                }
                else if (a.DhanState != "CONNECTED")
                {
                    res["status"] = "refused";
                    res["reason"] = "Dhan is not connected (" + a.DhanState + ").";
                }
                else
                {
                    a.LiveAuthorized = true;
                    res["status"] = "authorized";
                    res["message"] = "Live execution authorized for " + a.Username + ".";
                }
                Reply(ctx, 200, res);
            }
            else if (method == "POST" && path == "/api/toggle_bot")
            {
                if (a.BotRunning)
                {
                    a.BotRunning = false;
                    res["status"] = "stopped";
                }
                else if (a.LiveAuthorized)
                {
                    a.BotRunning = true;
                    res["status"] = "running";
                }
                else
                {
                    res["status"] = "blocked";
                    res["reason"] = "Live execution is not authorized.";
                }
                Reply(ctx, 200, res);
            }
            else if (method == "POST" && path == "/api/panic")
            {
                a.BotRunning = false;
                a.LiveAuthorized = false;
                a.RealizedPnl += a.UnrealizedPnl;
                a.UnrealizedPnl = 0.0;
                a.Available += a.MarginUsed;
                a.MarginUsed = 0.0;
                res["status"] = "ok";
                res["message"] = "All positions squared off, engine stopped, live authorization revoked.";
                Reply(ctx, 200, res);
            }
            else
            {
                Reply(ctx, 404, Error("Not found: " + method + " " + path));
            }
        }

        private static Dictionary<string, object> Lease()
        {
            Dictionary<string, object> lease = new Dictionary<string, object>();
            lease["active"] = leaseActive;
            lease["owner_node_id"] = leaseOwner;
            lease["fencing_token"] = fencingToken;
            return lease;
        }

        private static Dictionary<string, object> Sync(Account a, string desktopVersion)
        {
            Dictionary<string, object> funds = new Dictionary<string, object>();
            funds["data_available"] = a.FundsDataAvailable;
            funds["broker_name"] = "Dhan";
            funds["available"] = a.FundsDataAvailable ? (object)a.Available : null;
            funds["margin_used"] = a.FundsDataAvailable ? (object)a.MarginUsed : null;

            Dictionary<string, object> accounting = new Dictionary<string, object>();
            accounting["broker_funds"] = funds;
            accounting["realized_pnl"] = a.RealizedPnl;
            accounting["unrealized_pnl"] = a.UnrealizedPnl;

            Dictionary<string, object> dhan = new Dictionary<string, object>();
            dhan["connection_state"] = a.DhanState;
            Dictionary<string, object> brokerMap = new Dictionary<string, object>();
            brokerMap["dhan"] = dhan;
            Dictionary<string, object> brokers = new Dictionary<string, object>();
            brokers["brokers"] = brokerMap;

            Dictionary<string, object> trading = new Dictionary<string, object>();
            trading["bot_running"] = a.BotRunning;
            trading["live_authorized"] = a.LiveAuthorized;

            Dictionary<string, object> sync = new Dictionary<string, object>();
            sync["status"] = "ok";
            sync["strategy_version"] = strategyVersion;
            sync["version_compatible"] = desktopVersion == strategyVersion;
            sync["execution_lease"] = Lease();
            sync["desktop_execution_mode"] = !leaseActive || leaseOwner == "desktop-" + a.Username ? "DESKTOP_LOCAL" : "MONITOR_AND_RECOVERY_ONLY";
            sync["accounting"] = accounting;
            sync["brokers"] = brokers;
            sync["trading_state"] = trading;
            return sync;
        }

        private static Dictionary<string, object> Error(string reason)
        {
            Dictionary<string, object> err = new Dictionary<string, object>();
            err["status"] = "error";
            err["reason"] = reason;
            return err;
        }

        private static void Reply(HttpListenerContext ctx, int code, Dictionary<string, object> data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
