// Stand-in for the account, licence and payment server, which can't be had here: a small HTTP
// program on 127.0.0.1 that keeps accounts and orders in memory and answers the JSON requests of
// src/LicenseClient.cs. It grants no trial and refuses every redeem code. An order stays
// "pending" until an in-process call (a test's own) sets it "paid" or "expired"; no request does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TransparentLayerApp.Stubs
{
    /// <summary>
    /// Serve takes requests one at a time on the background thread that Start launches, reads each
    /// body as a JSON object and, holding the lock on accounts, lets Handle choose a reply by URL
    /// path. An error while reading or handling becomes a refusal with ok set to false. Register
    /// falls through to login, so a new account is signed in at once and gets a token that later
    /// pay requests map back to its user. SetOrderStatus and SetAccount take the same lock, so
    /// changes a test makes never interleave with a request. Stop closes the listener, which ends
    /// the Serve loop.
    /// </summary>
    public class AccountServer
    {
        private class Account
        {
            public string Password;
            public string Plan;
            public DateTime? ExpireAt;
        }

        private class Order
        {
            public string Username;
            public string Plan;
            public string Status = "pending";
        }

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public AccountServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
        }

        public static void Main(string[] args)
        {
            AccountServer server = new AccountServer(args.Length > 0 ? int.Parse(args[0]) : 8790);
            server.Start();
            Console.WriteLine("Account stand-in listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        /// <summary>Sets an order "paid" (the account gets its plan) or "expired".</summary>
        public void SetOrderStatus(string orderNo, string status)
        {
            lock (accounts)
            {
                Order order = orders[orderNo];
                order.Status = status;
                if (status != "paid") return;
                Account account = accounts[order.Username];
                DateTime from = account.ExpireAt > DateTime.UtcNow ? account.ExpireAt.Value : DateTime.UtcNow;
                account.ExpireAt = order.Plan == "lifetime" ? (DateTime?)null : order.Plan == "month" ? from.AddMonths(1) : from.AddYears(1);
                account.Plan = order.Plan;
            }
        }

        public void SetAccount(string user, string plan, DateTime? expireAt)
        {
            lock (accounts)
            {
                accounts[user].Plan = plan;
                accounts[user].ExpireAt = expireAt == null ? (DateTime?)null : expireAt.Value.ToUniversalTime();
            }
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Dictionary<string, object> answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (accounts) answer = Handle(context.Request.Url.AbsolutePath, json.Deserialize<Dictionary<string, object>>(body));
                }
                catch (Exception ex)
                {
                    answer = Refuse("请求无效：" + ex.Message);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private Dictionary<string, object> Handle(string path, Dictionary<string, object> request)
        {
            string user;
            Account account;
            Order order;
            switch (path)
            {
                case "/api/register":
                    user = (string)request["username"];
                    if (accounts.ContainsKey(user)) return Refuse("该账号已被注册。");
                    accounts[user] = new Account { Password = (string)request["password"] };
                    goto case "/api/login";

                case "/api/login":
                    user = (string)request["username"];
                    if (!accounts.TryGetValue(user, out account) || account.Password != (string)request["password"]) return Refuse("账号或密码错误。");
                    string token = Guid.NewGuid().ToString("N");
                    tokens[token] = user;
                    return Describe(user, "token", token);

                case "/api/redeem":
                    return Refuse("兑换码无效。");

                case "/api/pay/create":
                    string plan = (string)request["plan"];
                    if (!tokens.TryGetValue((string)request["token"] ?? "", out user)) return Refuse("登录已失效，请重新登录。");
                    if (plan != "month" && plan != "year" && plan != "lifetime") return Refuse("未知的订阅方案。");
                    string orderNo = Guid.NewGuid().ToString("N");
                    orders[orderNo] = new Order { Username = user, Plan = plan };
                    return new Dictionary<string, object> { { "ok", true }, { "orderNo", orderNo }, { "payUrl", Url + "pay/" + orderNo } };

                case "/api/pay/query":
                    if (!tokens.TryGetValue((string)request["token"] ?? "", out user) || !orders.TryGetValue((string)request["orderNo"], out order) || order.Username != user) return Refuse("订单不存在。");
                    return Describe(user, "status", order.Status);
            }

            return Refuse("未知的请求。");
        }

        /// <summary>The account's plan and expiry, with one more field.</summary>
        private Dictionary<string, object> Describe(string user, string key, object value)
        {
            Account account = accounts[user];
            return new Dictionary<string, object>
            {
                { "ok", true },
                { key, value },
                { "username", user },
                { "plan", account.Plan },
                { "expireAt", account.ExpireAt == null ? null : account.ExpireAt.Value.ToString("o") }
            };
        }

        private static Dictionary<string, object> Refuse(string message)
        {
            return new Dictionary<string, object> { { "ok", false }, { "message", message } };
        }
    }
}
