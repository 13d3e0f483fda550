/*
 * Each test makes fresh random accounts through SignedIn, which writes that account into the
 * user's real session file. The forms' own LicenseClient instances then pick the account up. All
 * tests share that file and the one static server, which is why the assembly attribute turns off
 * parallel runs. Private controls and fields are reached by reflection by name. Buttons are
 * pressed with PerformClick, poll ticks are raised by invoking Timer.OnTick, and Boxes reads and
 * closes any message boxes on a 50 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TransparentLayerApp.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TransparentLayerApp.Tests
{
    /// <summary>
    /// The dialogs as the start joins them, against the stand-in server started here on the port
    /// that App.config names: fields filled, buttons clicked, message boxes read and dismissed.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// The same path LicenseClient uses; deleting it makes a new client start signed out.
        /// </summary>
        private static readonly string SessionPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TransparentLayerApp", "session.json");

        /// <summary>
        /// Started once when the class loads. It is not readonly because the unreachable-server
        /// test stops it and puts a new one in its place.
        /// </summary>
        private static AccountServer server = StartServer();

        [Fact]
        public void RegisterSignsInANewAccountAndKeepsTheDialogOpenOnRefusals()
        {
            // This account exists only to supply a name that is already taken. It also becomes the
            // saved session until the registration below replaces it.
            string taken = SignedIn(null, null);
            // "u" plus 10 hex characters, unique enough that runs never collide in the server's
            // in-memory accounts.
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            using (AuthorizationForm form = new AuthorizationForm())
            {
                // Shown first, because PerformClick does nothing on a button that can't be
                // selected, and a control on a hidden form can't be.
                form.Show();
                // The padded two-letter name is expected to fail the length rule, so the dialog is
                // expected to count the name without its surrounding spaces.
                Fill(form, "  ab ", "secret1", "");
                Assert.Equal(new[] { "账号至少 3 个字符。" }, Click(form, "btnRegister"));
                Fill(form, user, "12345", "");
                Assert.Equal(new[] { "密码至少 6 个字符。" }, Click(form, "btnRegister"));
                Fill(form, taken, "secret1", "");
                // This refusal comes from the server's register answer and is shown unchanged.
                Assert.Equal(new[] { "该账号已被注册。" }, Click(form, "btnRegister"));
                Assert.Equal(DialogResult.None, form.DialogResult);

                Fill(form, user, "secret1", "");
                Assert.Equal(new[] { "注册成功！订阅有效期至 未开通，可继续试用" }, Click(form, "btnRegister"));
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }

            // The successful registration saved the session, so a fresh client reads the new name.
            // The following sign-in proves the password was stored.
            Assert.Equal(user, new LicenseClient().Username);
            string message;
            Assert.True(new LicenseClient().Login(user, "secret1", out message), message);
        }

        [Fact]
        public void SignInNeedsBothFieldsAndTheRightPassword()
        {
            // Local time: SetAccount stores it as UTC, and the dialog is expected to show it back
            // as a local yyyy-MM-dd date.
            DateTime until = DateTime.Now.AddDays(30);
            string user = SignedIn("year", until);
            using (AuthorizationForm form = new AuthorizationForm())
            {
                form.Show();
                Fill(form, user, "", "");
                Assert.Equal(new[] { "请输入账号和密码。" }, Click(form, "btnLogin"));
                Fill(form, user, "secret2", "");
                Assert.Equal(new[] { "账号或密码错误。" }, Click(form, "btnLogin"));
                Assert.Equal(DialogResult.None, form.DialogResult);

                Fill(form, user, "secret1", "");
                Assert.Equal(new[] { "登录成功！订阅有效期至 " + until.ToString("yyyy-MM-dd") + "。" }, Click(form, "btnLogin"));
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
        }

        [Fact]
        public void ARedeemCodeIsRefusedAndTheDialogStaysOpenThoughSignedIn()
        {
            string user = SignedIn(null, null);
            // The account exists but the session file is gone, so the dialog starts with no one
            // signed in.
            File.Delete(SessionPath);
            using (AuthorizationForm form = new AuthorizationForm())
            {
                form.Show();
                Fill(form, user, "secret1", "CODE-1");
                Assert.Equal(new[] { "兑换码无效。" }, Click(form, "btnLogin"));
                Assert.Equal(DialogResult.None, form.DialogResult);
            }

            // Sign-in succeeded and saved the session before the redemption was refused, so the
            // account stays signed in even though the dialog stays open.
            Assert.Equal(user, new LicenseClient().Username);
        }

        [Fact]
        public void TheHeaderShowsTheAccountAndItsPlan()
        {
            File.Delete(SessionPath);
            Assert.Equal("账号：未登录 当前：未开通订阅", Header());
            string user = SignedIn(null, null);
            Assert.Equal("账号 " + user + " 当前：未开通订阅", Header());
            // 3 days and 1 hour ahead: the extra hour keeps the truncated day count at 3 while the
            // test runs.
            SignedIn("trial", DateTime.Now.AddDays(3).AddHours(1));
            Assert.EndsWith(" 当前：试用版 · 剩余 3 天", Header());
            // A lifetime plan with a past expiry still shows as lifetime, because GetStatus checks
            // the plan before the date.
            SignedIn("lifetime", DateTime.Now.AddDays(-1));
            Assert.EndsWith(" 当前：买断版 · 永久有效", Header());
            SignedIn("trial", DateTime.Now.AddDays(-1));
            Assert.EndsWith(" 当前：订阅已到期", Header());
            DateTime until = DateTime.Now.AddDays(30);
            SignedIn("month", until);
            Assert.EndsWith(" 当前：专业版 · 有效期至 " + until.ToString("yyyy-MM-dd"), Header());
        }

        [Fact]
        public void BuyingAPlanPollsTheOrderUntilItIsPaid()
        {
            SignedIn(null, null);
            using (SubscriptionForm form = new SubscriptionForm(new LicenseClient()))
            {
                form.Show();
                Get<RadioButton>(form, "rbLifetime").Checked = true;
                // Creating the order shows no box; the pay button is then disabled while polling.
                Assert.Empty(Click(form, "btnPay"));
                Assert.False(Get<Button>(form, "btnPay").Enabled);
                Assert.Empty(Tick(form));
                Assert.Equal("等待支付中…（若已完成支付将自动刷新）", Get<Label>(form, "lblMsg").Text);

                // Reads the order number the form keeps privately. Marking it paid also gives the
                // account the lifetime plan, which the next tick's query answer carries.
                server.SetOrderStatus(Get<string>(form, "currentOrderNo"), "paid");
                Assert.Equal(new[] { "支付成功，订阅已开通。" }, Tick(form));
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }

            // PayQuery saved the paid answer, so the header's fresh client sees the lifetime plan.
            Assert.EndsWith(" 当前：买断版 · 永久有效", Header());
        }

        [Fact]
        public void AnExpiredTimedOutOrFailedQueryGivesThePayButtonBack()
        {
            string user = SignedIn(null, null);
            using (SubscriptionForm form = new SubscriptionForm(new LicenseClient()))
            {
                form.Show();
                Click(form, "btnPay");
                server.SetOrderStatus(Get<string>(form, "currentOrderNo"), "expired");
                Tick(form);
                Assert.True(Get<Button>(form, "btnPay").Enabled);
                Assert.False(Get<Timer>(form, "pollTimer").Enabled);
                Assert.Equal("订单超时或尚未检测到支付，请确认后重新下单。", Get<Label>(form, "lblMsg").Text);

                Click(form, "btnPay");
                // Puts the private poll counter near its end so that one more tick, with the order
                // still pending, is expected to end the polling.
                typeof(SubscriptionForm).GetField("pollCount", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, 119);
                Tick(form);
                Assert.True(Get<Button>(form, "btnPay").Enabled);

                // The server unreachable: a refusal with a message, in the polling and at sign-in.
                Click(form, "btnPay");
                // Closing the listener makes the serving thread's GetContext throw, so the thread
                // exits. Later requests fail to connect and reach Post's catch.
                server.Stop();
                try
                {
                    Tick(form);
                    Assert.True(Get<Button>(form, "btnPay").Enabled);
                    Assert.StartsWith("无法连接服务器", Get<Label>(form, "lblMsg").Text);
                    using (AuthorizationForm authorization = new AuthorizationForm())
                    {
                        authorization.Show();
                        Fill(authorization, user, "secret1", "");
                        Assert.StartsWith("无法连接服务器", Assert.Single(Click(authorization, "btnLogin")));
                        Assert.Equal(DialogResult.None, authorization.DialogResult);
                    }
                }
                finally
                {
                    server = StartServer();
                }
            }
        }

        private static AccountServer StartServer()
        {
            AccountServer started = new AccountServer(new Uri(ConfigurationManager.AppSettings["ServerUrl"]).Port);
            started.Start();
            return started;
        }

        /// <summary>A new account on the stand-in with the given plan, signed in on this machine.</summary>
        private static string SignedIn(string plan, DateTime? expireAt)
        {
            string user = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            string message;
            // Registering saves a session with the account's initial empty plan.
            Assert.True(new LicenseClient().Register(user, "secret1", out message), message);
            server.SetAccount(user, plan, expireAt);
            // Signs in again after SetAccount, so the saved session carries the plan and expiry
            // just set rather than the empty ones from registration.
            Assert.True(new LicenseClient().Login(user, "secret1", out message), message);
            return user;
        }

        private static T Get<T>(object owner, string field)
        {
            // Private instance fields only. A wrong name makes GetField return null, and the test
            // then fails with a NullReferenceException.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static void Fill(AuthorizationForm form, string user, string pass, string key)
        {
            Get<TextBox>(form, "txtUsername").Text = user;
            Get<TextBox>(form, "txtPassword").Text = pass;
            Get<TextBox>(form, "txtLicenseKey").Text = key;
        }

        private static string Header()
        {
            // A fresh client, so the header reflects whatever the session file holds right now.
            using (SubscriptionForm form = new SubscriptionForm(new LicenseClient()))
            {
                return Get<Label>(form, "lblCurrentAccount").Text + " " + Get<Label>(form, "lblCurrentPlan").Text;
            }
        }

        private static List<string> Click(Form form, string button)
        {
            return Boxes(() => Get<Button>(form, button).PerformClick());
        }

        /// <summary>One tick of the form's poll timer, as its interval would raise it.</summary>
        private static List<string> Tick(SubscriptionForm form)
        {
            // OnTick is protected. Invoking it raises the form's Tick handlers at once, whether or
            // not the timer is enabled.
            MethodInfo onTick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
            return Boxes(() => onTick.Invoke(Get<Timer>(form, "pollTimer"), new object[] { EventArgs.Empty }));
        }

        /// <summary>Runs an action and returns the text of each message box it showed, each closed in turn.</summary>
        private static List<string> Boxes(Action action)
        {
            List<string> texts = new List<string>();
            // The action runs on this thread. A message box's modal loop pumps messages, so this
            // timer still fires while the box is open.
            using (Timer dismiss = new Timer { Interval = 50 })
            {
                dismiss.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // Depends on message boxes being managed forms named MessageBoxForm, with
                        // a private msgbox_text field, listed in Application.OpenForms.
                        if (open.GetType().Name != "MessageBoxForm" || !open.Visible) continue;
                        texts.Add(Get<string>(open, "msgbox_text"));
                        open.Close();
                        // Closes at most one box per tick, so several boxes shown one after
                        // another are collected in the order they appeared.
                        return;
                    }
                };
                dismiss.Start();
                action();
            }
            // An action that showed no box gives an empty list, which is what the Assert.Empty
            // checks rely on.
            return texts;
        }
    }
}
