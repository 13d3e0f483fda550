using System;
using System.Windows.Forms;

namespace TransparentLayerApp
{
    internal static class Program
    {
        /// <summary>
        /// Sign in first; only an OK from the dialog leads on to the subscription window. Both are
        /// dialogs, shown modally so that their DialogResult buttons close them.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (AuthorizationForm auth = new AuthorizationForm())
            {
                if (auth.ShowDialog() != DialogResult.OK) return;
            }
            using (SubscriptionForm subscription = new SubscriptionForm(new LicenseClient()))
            {
                subscription.ShowDialog();
            }
        }
    }
}
