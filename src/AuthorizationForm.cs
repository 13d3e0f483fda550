/*
 * Collects an account name, password and optional redemption code in a modal dark-themed dialog
 * and passes them to a LicenseClient. Login and registration each check the input locally, call
 * the client, then optionally redeem the code on that same client, and show the outcome in a
 * message box. Only a fully successful path sets DialogResult to OK, which closes the dialog.
 * Every failure leaves the dialog open for another try. With the title-bar controls hidden, the
 * Cancel button (also bound to Esc) is the other way out.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TransparentLayerApp
{
    public class AuthorizationForm : Form
    {
        /// <summary>
        /// Created in the constructor after the controls. Both button handlers share this one
        /// instance, so a redemption runs on the same client that just logged in or registered.
        /// </summary>
        private LicenseClient license;

        private Label lblMessage;
        private Label lblUsername;
        private TextBox txtUsername;
        private Label lblPassword;
        private TextBox txtPassword;
        private Label lblLicenseKey;
        private TextBox txtLicenseKey;
        private Label lblTrial;
        private Button btnLogin;
        private Button btnRegister;
        private Button btnCancel;

        public AuthorizationForm()
        {
            InitializeComponent();
            license = new LicenseClient();
        }

        private void InitializeComponent()
        {
            lblMessage = new Label();
            txtUsername = new TextBox();
            txtPassword = new TextBox();
            txtLicenseKey = new TextBox();
            btnLogin = new Button();
            btnRegister = new Button();
            btnCancel = new Button();
            lblUsername = new Label();
            lblPassword = new Label();
            lblLicenseKey = new Label();
            lblTrial = new Label();
            SuspendLayout();
            // 
            // lblMessage
            // 
            lblMessage.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            lblMessage.ForeColor = System.Drawing.Color.FromArgb(140, 163, 151);
            lblMessage.Location = new Point(18, 16);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(464, 46);
            lblMessage.TabIndex = 0;
            lblMessage.Text = "登录或注册即可使用；新账号自动开通 7 天免费试用（服务器计时）";
            // 
            // lblUsername
            // 
            lblUsername.AutoSize = true;
            lblUsername.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            lblUsername.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            lblUsername.Location = new Point(18, 76);
            lblUsername.Margin = new Padding(4, 0, 4, 0);
            lblUsername.Name = "lblUsername";
            lblUsername.Size = new Size(70, 24);
            lblUsername.TabIndex = 1;
            lblUsername.Text = "账号:";
            // 
            // txtUsername
            // 
            txtUsername.BackColor = System.Drawing.Color.FromArgb(14, 22, 19);
            txtUsername.BorderStyle = BorderStyle.FixedSingle;
            txtUsername.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            txtUsername.Location = new Point(110, 72);
            txtUsername.Margin = new Padding(4);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new Size(364, 35);
            txtUsername.TabIndex = 2;
            // 
            // lblPassword
            // 
            lblPassword.AutoSize = true;
            lblPassword.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            lblPassword.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            lblPassword.Location = new Point(18, 128);
            lblPassword.Margin = new Padding(4, 0, 4, 0);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(70, 24);
            lblPassword.TabIndex = 3;
            lblPassword.Text = "密码:";
            // 
            // txtPassword
            // 
            txtPassword.BackColor = System.Drawing.Color.FromArgb(14, 22, 19);
            txtPassword.BorderStyle = BorderStyle.FixedSingle;
            txtPassword.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            txtPassword.Location = new Point(110, 124);
            txtPassword.Margin = new Padding(4);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(364, 35);
            txtPassword.TabIndex = 4;
            txtPassword.UseSystemPasswordChar = true;
            // 
            // lblLicenseKey
            // 
            lblLicenseKey.AutoSize = true;
            lblLicenseKey.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            lblLicenseKey.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            lblLicenseKey.Location = new Point(18, 180);
            lblLicenseKey.Margin = new Padding(4, 0, 4, 0);
            lblLicenseKey.Name = "lblLicenseKey";
            lblLicenseKey.Size = new Size(86, 24);
            lblLicenseKey.TabIndex = 5;
            lblLicenseKey.Text = "兑换码（选填）：";
            // 
            // txtLicenseKey
            // 
            txtLicenseKey.BackColor = System.Drawing.Color.FromArgb(14, 22, 19);
            txtLicenseKey.BorderStyle = BorderStyle.FixedSingle;
            txtLicenseKey.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            txtLicenseKey.Location = new Point(150, 176);
            txtLicenseKey.Margin = new Padding(4);
            txtLicenseKey.Name = "txtLicenseKey";
            txtLicenseKey.Size = new Size(324, 35);
            txtLicenseKey.TabIndex = 6;
            // 
            // lblTrial
            // 
            lblTrial.BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            lblTrial.ForeColor = System.Drawing.Color.FromArgb(140, 163, 151);
            lblTrial.Location = new Point(18, 236);
            lblTrial.Name = "lblTrial";
            lblTrial.Size = new Size(464, 44);
            lblTrial.TabIndex = 7;
            lblTrial.Text = "提示：试用到期后需购买订阅（月付 5.9 元 / 年付 49 元 / 买断 99 元，软件内可直接支付宝支付）；订阅跟随账号，换机登录即用。";
            // 
            // btnLogin
            // 
            btnLogin.BackColor = System.Drawing.Color.FromArgb(0, 200, 83);
            btnLogin.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 200, 83);
            btnLogin.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(62, 227, 137);
            btnLogin.FlatStyle = FlatStyle.Flat;
            btnLogin.ForeColor = System.Drawing.Color.FromArgb(4, 20, 10);
            btnLogin.Location = new Point(18, 300);
            btnLogin.Margin = new Padding(4);
            btnLogin.Name = "btnLogin";
            btnLogin.Size = new Size(130, 44);
            btnLogin.TabIndex = 8;
            btnLogin.Text = "登录";
            btnLogin.UseVisualStyleBackColor = false;
            btnLogin.Click += new EventHandler(BtnLogin_Click);
            // 
            // btnRegister
            // 
            btnRegister.BackColor = System.Drawing.Color.FromArgb(0, 200, 83);
            btnRegister.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(0, 200, 83);
            btnRegister.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(62, 227, 137);
            btnRegister.FlatStyle = FlatStyle.Flat;
            btnRegister.ForeColor = System.Drawing.Color.FromArgb(4, 20, 10);
            btnRegister.Location = new Point(168, 300);
            btnRegister.Margin = new Padding(4);
            btnRegister.Name = "btnRegister";
            btnRegister.Size = new Size(164, 44);
            btnRegister.TabIndex = 9;
            btnRegister.Text = "注册并登录";
            btnRegister.UseVisualStyleBackColor = false;
            btnRegister.Click += new EventHandler(BtnRegister_Click);
            // 
            // btnCancel
            // 
            btnCancel.BackColor = System.Drawing.Color.FromArgb(20, 28, 24);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(44, 62, 52);
            btnCancel.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(30, 46, 38);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            btnCancel.Location = new Point(352, 300);
            btnCancel.Margin = new Padding(4);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(130, 44);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "取消";
            btnCancel.UseVisualStyleBackColor = false;
            // 
            // AuthorizationForm
            // 
            AcceptButton = btnLogin;
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(12, 18, 16);
            CancelButton = btnCancel;
            ClientSize = new Size(500, 400);
            ControlBox = false;
            Controls.Add(btnCancel);
            Controls.Add(btnRegister);
            Controls.Add(btnLogin);
            Controls.Add(lblTrial);
            Controls.Add(txtLicenseKey);
            Controls.Add(lblLicenseKey);
            Controls.Add(txtPassword);
            Controls.Add(lblPassword);
            Controls.Add(txtUsername);
            Controls.Add(lblUsername);
            Controls.Add(lblMessage);
            ForeColor = System.Drawing.Color.FromArgb(232, 242, 236);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new Padding(4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AuthorizationForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "登录订阅";
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Login only requires both fields to be non-empty. The username and code are trimmed, but
        /// the password is used as typed. If a code is entered, its result alone decides whether
        /// the dialog closes: a failed redemption keeps the dialog open even though the login
        /// itself succeeded.
        /// </summary>
        private void BtnLogin_Click(object sender, EventArgs e)
        {
            string user = txtUsername.Text.Trim();
            string pass = txtPassword.Text;
            string key = txtLicenseKey.Text.Trim();

            if (user.Length == 0 || pass.Length == 0)
            {
                MessageBox.Show("请输入账号和密码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string message;
            if (!license.Login(user, pass, out message))
            {
                MessageBox.Show(message, "登录失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Read before any redemption and used only for the summary shown when no code was
            // entered.
            DateTime? exp = license.GetExpireAt();

            if (key.Length > 0)
            {
                if (license.ActivateLicense(key, out message))
                {
                    MessageBox.Show("订阅开通成功！有效期至 " + license.GetExpireAt().Value.ToString("yyyy-MM-dd"), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    return;
                }

                MessageBox.Show(message, "兑换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (exp != null)
            {
                MessageBox.Show("登录成功！订阅有效期至 " + exp.Value.ToString("yyyy-MM-dd") + "。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("登录成功！该账号当前未开通订阅，可在主界面点击「订阅」购买，或先使用 7 天免费试用。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Registration requires a trimmed username of at least 3 characters and an untrimmed
        /// password of at least 6. For example, " ab " trims to "ab" and is rejected.
        /// </summary>
        private void BtnRegister_Click(object sender, EventArgs e)
        {
            string user = txtUsername.Text.Trim();
            string pass = txtPassword.Text;
            string key = txtLicenseKey.Text.Trim();

            if (user.Length < 3)
            {
                MessageBox.Show("账号至少 3 个字符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (pass.Length < 6)
            {
                MessageBox.Show("密码至少 6 个字符。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string message;
            if (!license.Register(user, pass, out message))
            {
                MessageBox.Show(message, "注册失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (key.Length > 0)
            {
                if (license.ActivateLicense(key, out message))
                {
                    MessageBox.Show("注册成功，订阅已开通！有效期至 " + license.GetExpireAt().Value.ToString("yyyy-MM-dd"), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    return;
                }

                MessageBox.Show(message, "兑换失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show("注册成功！订阅有效期至 " + (license.GetExpireAt().HasValue ? license.GetExpireAt().Value.ToString("yyyy-MM-dd") : "未开通，可继续试用"), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }
    }
}
