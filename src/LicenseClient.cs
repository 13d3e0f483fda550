/*
 * Keeps one signed-in session per machine: token, user name, plan and expiry. It calls the server
 * to register, sign in, redeem a key, and create and check payment orders. Every request goes
 * through Post, which succeeds only when the answer's "ok" is the boolean true. Exchange, and
 * PayQuery on a paid order, then take the answer's session fields with Apply and write them to the
 * session file with Save; the constructor reads that file back through the same Apply. The redeem
 * and payment calls send the kept token, so they need a session loaded or signed in first. Status
 * and remaining days are worked out locally from plan and expiry against the local clock.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TransparentLayerApp
{
    public enum LicenseStatus
    {
        None,
        Active,
        Expired
    }

    /// <summary>
    /// Client of the account, licence and payment server (JSON over HTTP, address from the
    /// ServerUrl setting). The signed-in session is kept in the user's application-data folder, so
    /// every new client finds the account that was last signed in on this machine. No call throws:
    /// failures come back as false with a message for the dialogs to show.
    /// </summary>
    public class LicenseClient
    {
        /// <summary>
        /// One per-user path shared by every instance. Save creates the folder on first write, and
        /// the constructor only reads the file if it exists.
        /// </summary>
        private static readonly string SessionPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TransparentLayerApp", "session.json");

        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Sent with the redeem and payment requests. It is null until a session file is loaded or
        /// an exchange succeeds.
        /// </summary>
        private string token;
        /// <summary>
        /// Held in local time, because Apply converts what it parses. Null means no expiry is
        /// known; Save writes it back as UTC round-trip text.
        /// </summary>
        private DateTime? expireAt;

        public string Username { get; private set; }
        public string Plan { get; private set; }

        public LicenseClient()
        {
            try
            {
                if (File.Exists(SessionPath)) Apply(json.Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionPath)));
            }
            catch (Exception)
            {
                // An unreadable session file is the same as none: the user signs in again.
            }
        }

        public bool Register(string user, string pass, out string message)
        {
            // Registration goes through Exchange like sign-in, so a successful answer's session
            // fields are kept and saved, and the new account becomes the signed-in one.
            return Exchange("api/register", new Dictionary<string, object> { { "username", user }, { "password", pass } }, out message);
        }

        public bool Login(string user, string pass, out string message)
        {
            return Exchange("api/login", new Dictionary<string, object> { { "username", user }, { "password", pass } }, out message);
        }

        public bool ActivateLicense(string key, out string message)
        {
            // Uses the current token, so redemption is tied to whichever account the session
            // holds.
            return Exchange("api/redeem", new Dictionary<string, object> { { "token", token }, { "key", key } }, out message);
        }

        public DateTime? GetExpireAt()
        {
            return expireAt;
        }

        public LicenseStatus GetStatus()
        {
            // The plan is checked first, so a lifetime plan with an expiry in the past still
            // counts as Active.
            if (Plan == "lifetime") return LicenseStatus.Active;
            // With no expiry and a plan other than lifetime the status is None, whatever the plan
            // is named.
            if (expireAt == null) return LicenseStatus.None;
            // Compared with the local clock, and an expiry equal to now already counts as Expired.
            return expireAt.Value <= DateTime.Now ? LicenseStatus.Expired : LicenseStatus.Active;
        }

        public int GetTrialRemainDays()
        {
            // TimeSpan.Days truncates. With 3 days and 1 hour left the result is 3, with 20 hours
            // left it is 0, and a past expiry gives a negative count that Math.Max turns into 0.
            return expireAt == null ? 0 : Math.Max(0, (expireAt.Value - DateTime.Now).Days);
        }

        public bool PayCreate(string plan, out string orderNo, out string payUrl, out string message)
        {
            orderNo = "";
            payUrl = "";
            Dictionary<string, object> answer;
            // A failed request leaves both outputs as empty strings. On success the two values are
            // only handed back: the session is neither changed nor saved.
            if (!Post("api/pay/create", new Dictionary<string, object> { { "token", token }, { "plan", plan } }, out answer, out message)) return false;
            orderNo = (string)answer["orderNo"];
            payUrl = (string)answer["payUrl"];
            return true;
        }

        public bool PayQuery(string orderNo, out string status, out string message)
        {
            status = "";
            Dictionary<string, object> answer;
            if (!Post("api/pay/query", new Dictionary<string, object> { { "token", token }, { "orderNo", orderNo } }, out answer, out message)) return false;
            status = (string)answer["status"];
            // Only a paid answer carries a session change. Any other status is handed back with
            // the session left as it was, and the call still returns true.
            if (status == "paid")
            {
                Apply(answer);
                Save();
            }
            return true;
        }

        /// <summary>
        /// Posts a request whose answer carries the session (sign-in, redemption) and keeps it.
        /// </summary>
        private bool Exchange(string path, Dictionary<string, object> body, out string message)
        {
            Dictionary<string, object> answer;
            if (!Post(path, body, out answer, out message)) return false;
            // Apply comes before Save so the file always mirrors the fields in memory after a
            // successful exchange.
            Apply(answer);
            Save();
            return true;
        }

        /// <summary>
        /// Takes the session fields an answer (or the session file) carries; absent ones stay.
        /// </summary>
        private void Apply(Dictionary<string, object> values)
        {
            object value;
            if (values.TryGetValue("token", out value)) token = (string)value;
            if (values.TryGetValue("username", out value)) Username = (string)value;
            if (values.TryGetValue("plan", out value)) Plan = (string)value;
            // A key that is present with a null value clears the expiry, while an absent key keeps
            // it. The difference matters for lifetime plans.
            if (values.TryGetValue("expireAt", out value))
            {
                // RoundtripKind keeps a trailing Z or offset, and ToLocalTime shifts to local
                // time. Text with no offset is parsed as Unspecified, which ToLocalTime treats as
                // UTC.
                expireAt = value == null ? (DateTime?)null : DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
            // The whole file is overwritten each time. The expiry goes out as UTC in the "o"
            // format so that the constructor's Apply restores the same instant.
            File.WriteAllText(SessionPath, json.Serialize(new Dictionary<string, object>
            {
                { "token", token },
                { "username", Username },
                { "plan", Plan },
                { "expireAt", expireAt == null ? null : expireAt.Value.ToUniversalTime().ToString("o") }
            }));
        }

        private bool Post(string path, Dictionary<string, object> body, out Dictionary<string, object> answer, out string message)
        {
            answer = null;
            message = "";
            try
            {
                using (WebClient web = new WebClient())
                {
                    web.Encoding = Encoding.UTF8;
                    web.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    answer = json.Deserialize<Dictionary<string, object>>(web.UploadString(ConfigurationManager.AppSettings["ServerUrl"] + path, json.Serialize(body)));
                }
            }
            catch (Exception ex)
            {
                // Any failure lands here with its own text after the fixed prefix: no connection,
                // an HTTP error status that WebClient raises as an exception, or a body that is
                // not JSON.
                message = "无法连接服务器：" + ex.Message;
                return false;
            }

            // Only a boolean true passes. A string "true" or the number 1 counts as a refusal.
            if (answer.ContainsKey("ok") && true.Equals(answer["ok"])) return true;
            // Uses the server's own message when the answer has one; otherwise a fixed generic
            // refusal text.
            message = answer.ContainsKey("message") ? (string)answer["message"] : "服务器拒绝了请求。";
            return false;
        }
    }
}
