/*
 * Lets the user pick a month, year or lifetime plan, creates a payment order through the shared
 * LicenseClient, and opens the returned payment link in the default browser. It then polls the
 * order until it is paid, expires or reaches the poll limit. The pay button starts this sequence
 * and stays disabled while an order is being polled. Each timer tick queries the order and either
 * keeps waiting, re-enables the button on failure or timeout, or closes the dialog with
 * DialogResult.OK on payment. The account and plan lines are filled once, while the controls are
 * built.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace TransparentLayerApp
{
    public class SubscriptionForm : Form
    {
        /// <summary>
        /// Passed in by the caller rather than created here, so the account state shown and the
        /// orders created belong to whatever client the caller holds.
        /// </summary>
        private LicenseClient license;
        /// <summary>
        /// A Windows Forms timer, so ticks run on the UI thread and can update the labels directly.
        /// It is started only after an order is created.
        /// </summary>
        private Timer pollTimer;
        /// <summary>
        /// Counts ticks for the current order. It is reset to 0 for each new order and capped at
        /// 120 in PollTimer_Tick.
        /// </summary>
        private int pollCount = 0;

        private Label lblTitle;
        private Label lblCurrentAccount;
        private Label lblCurrentPlan;
        private RadioButton rbMonth;
        private RadioButton rbYear;
        private RadioButton rbLifetime;
        private Label lblNote;
        private Button btnPay;
        private Button btnClose;
        private Label lblMsg;

        /// <summary>
        /// Empty means no order has been created yet, which makes any tick return immediately.
        /// </summary>
        private string currentOrderNo = "";

        public SubscriptionForm(LicenseClient license)
        {
            this.license = license;
            Text = "开通订阅";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 370);
            BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            // With scaling turned off, the hard-coded pixel positions below are used as they are.
            AutoScaleMode = AutoScaleMode.None;

            BuildControls();

            pollTimer = new Timer();
            pollTimer.Interval = 3000;
            pollTimer.Tick += new EventHandler(PollTimer_Tick);
        }

        private void BuildControls()
        {
            lblTitle = new Label { Text = "开通订阅（订阅跟随账号，换机登录即用）", Location = new Point(24, 12), AutoSize = true, BackColor = System.Drawing.Color.FromArgb(12, 18, 16), ForeColor = System.Drawing.Color.FromArgb(232, 242, 236) };
            lblCurrentAccount = new Label { Text = "", Location = new Point(24, 44), Size = new Size(512, 22), BackColor = System.Drawing.Color.FromArgb(12, 18, 16), ForeColor = System.Drawing.Color.FromArgb(232, 242, 236) };
            lblCurrentPlan = new Label { Text = "", Location = new Point(24, 66), Size = new Size(512, 24), BackColor = System.Drawing.Color.FromArgb(12, 18, 16), ForeColor = System.Drawing.Color.FromArgb(255, 201, 77) };
            // Called before the radio buttons exist, which works because it only touches the two
            // labels created just above.
            UpdateCurrentText();

            rbMonth = MakeRadio("月付 5.9 元/月", new Point(24, 100), new Size(400, 26));
            rbYear = MakeRadio("年付 49 元/年（推荐）", new Point(24, 132), new Size(400, 26));
            rbLifetime = MakeRadio("买断 99 元（永久有效）", new Point(24, 164), new Size(400, 26));
            // Year is the preselected plan, and SelectedPlan also falls back to it when neither
            // other option is checked.
            rbYear.Checked = true;

            lblNote = new Label { Text = "支付完成后本窗口自动刷新；若浏览器未弹出请点击下方按钮重试。", Location = new Point(24, 200), Size = new Size(512, 34), BackColor = System.Drawing.Color.FromArgb(12, 18, 16), ForeColor = System.Drawing.Color.FromArgb(140, 163, 151) };

            btnPay = new Button { Text = "去支付", Location = new Point(24, 244), Size = new Size(200, 44), BackColor = System.Drawing.Color.FromArgb(0, 200, 83), ForeColor = System.Drawing.Color.FromArgb(4, 20, 10), FlatStyle = FlatStyle.Flat };
            btnPay.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 200, 83); btnPay.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(62, 227, 137);
            btnPay.Click += new EventHandler(BtnPay_Click);

            btnClose = new Button { Text = "关闭", Location = new Point(252, 244), Size = new Size(150, 44), BackColor = System.Drawing.Color.FromArgb(20, 28, 24), ForeColor = System.Drawing.Color.FromArgb(232, 242, 236), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(44, 62, 52); btnClose.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(30, 46, 38);

            lblMsg = new Label { Text = "", Location = new Point(24, 300), Size = new Size(512, 32), BackColor = System.Drawing.Color.FromArgb(12, 18, 16), ForeColor = System.Drawing.Color.FromArgb(62, 227, 137) };

            Controls.Add(lblTitle);
            Controls.Add(lblCurrentAccount);
            Controls.Add(lblCurrentPlan);
            Controls.Add(rbMonth);
            Controls.Add(rbYear);
            Controls.Add(rbLifetime);
            Controls.Add(lblNote);
            Controls.Add(btnPay);
            Controls.Add(btnClose);
            Controls.Add(lblMsg);
        }

        private RadioButton MakeRadio(string text, Point location, Size size)
        {
            RadioButton r = new RadioButton();
            r.Text = text;
            r.Location = location;
            r.Size = size;
            r.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            r.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            return r;
        }

        /// <summary>
        /// The order of checks matters. Lifetime is tested before expiry, so a lifetime plan never
        /// shows as expired, and an expired status wins over the trial and dated branches. A trial
        /// with no expiry date falls through to the dated check and, still having no date, ends at
        /// not subscribed. Any other plan with a date shows its end date.
        /// </summary>
        private void UpdateCurrentText()
        {
            if (string.IsNullOrEmpty(license.Username))
            {
                lblCurrentAccount.Text = "账号：未登录";
                lblCurrentPlan.Text = "当前：未开通订阅";
                return;
            }

            lblCurrentAccount.Text = "账号 " + license.Username;

            if (license.Plan == "lifetime")
            {
                lblCurrentPlan.Text = "当前：买断版 · 永久有效";
                return;
            }

            if (license.GetStatus() == LicenseStatus.Expired)
            {
                lblCurrentPlan.Text = "当前：订阅已到期";
                return;
            }

            if (license.Plan == "trial")
            {
                if (license.GetExpireAt() != null) { lblCurrentPlan.Text = "当前：试用版 · 剩余 " + license.GetTrialRemainDays() + " 天"; return; }
            }

            if (license.GetExpireAt() != null) { lblCurrentPlan.Text = "当前：专业版 · 有效期至 " + license.GetExpireAt().Value.ToString("yyyy-MM-dd"); return; }

            lblCurrentPlan.Text = "当前：未开通订阅";
        }

        private string SelectedPlan()
        {
            if (rbMonth.Checked) return "month";
            if (rbLifetime.Checked) return "lifetime";
            return "year";
        }

        /// <summary>
        /// If the order cannot be created, nothing else changes: the returned message is shown in
        /// red and the timer stays stopped.
        /// </summary>
        private void BtnPay_Click(object sender, EventArgs e)
        {
            string orderNo;
            string payUrl;
            string message;
            if (!license.PayCreate(SelectedPlan(), out orderNo, out payUrl, out message))
            {
                lblMsg.ForeColor = System.Drawing.Color.FromArgb(255, 120, 120);
                lblMsg.Text = message;
                return;
            }

            currentOrderNo = orderNo;
            pollCount = 0;
            lblMsg.ForeColor = System.Drawing.Color.FromArgb(62, 227, 137);
            lblMsg.Text = "正在打开支付宝收银台，请在浏览器中完成支付…";
            // Disabled until polling ends, so a second order isn't created while one is being
            // watched.
            btnPay.Enabled = false;
            try
            {
                Process.Start(payUrl);
            }
            catch (Exception)
            {
                lblMsg.ForeColor = System.Drawing.Color.FromArgb(255, 120, 120);
                lblMsg.Text = "浏览器打开失败，请复制支付链接手动访问。";
            }

            // Polling starts even when the browser failed to open, so a payment made by other
            // means is still detected.
            pollTimer.Start();
        }

        /// <summary>
        /// At the 3000 ms interval, 120 ticks give about 6 minutes (120 × 3 s = 360 s) before
        /// giving up. A failed query ends polling at once rather than retrying. Every stop path
        /// except success re-enables the pay button.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (currentOrderNo == "") return;
            pollCount++;

            string status;
            string message;
            if (!license.PayQuery(currentOrderNo, out status, out message))
            {
                lblMsg.ForeColor = System.Drawing.Color.FromArgb(255, 120, 120);
                lblMsg.Text = message;
                pollTimer.Stop();
                btnPay.Enabled = true;
                return;
            }

            if (status == "paid")
            {
                pollTimer.Stop();
                lblMsg.ForeColor = System.Drawing.Color.FromArgb(62, 227, 137);
                lblMsg.Text = "支付成功，订阅已开通！";
                MessageBox.Show(this, "支付成功，订阅已开通。", "开通订阅", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            if (status == "expired" || pollCount >= 120)
            {
                pollTimer.Stop();
                btnPay.Enabled = true;
                lblMsg.ForeColor = System.Drawing.Color.FromArgb(255, 120, 120);
                lblMsg.Text = "订单超时或尚未检测到支付，请确认后重新下单。";
                return;
            }

            lblMsg.Text = "等待支付中…（若已完成支付将自动刷新）";
        }
    }
}
