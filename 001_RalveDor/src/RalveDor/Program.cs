using System;
using System.Windows.Forms;
using App;
using RalveDor.AppForms.Activation;
using RalveDor.AppForms.ConectionSetting;
using RalveDor.Classes;

namespace RalveDor
{
    internal static class Program
    {
        /// <summary>
        /// Folder names under CommonApplicationData that ProgramDataManager joins as
        /// ProductFolderName\CompanyName.
        /// </summary>
        internal const string ProductFolderName = "Melrolia Accounting & Inventory";
        internal const string CompanyName = "Melrolia Software Solution";

        /// <summary>
        /// The start: the global error handlers come with ClsMain.Instance, the stored licence (or
        /// the trial of a first run) must pass, and the startup host then runs database choice,
        /// first-run setup, sign-in and the main window.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The first use of ClsMain.Instance registers the global error handlers.
            _ = ClsMain.Instance;

            try
            {
                LicenseManager2.ValidateStoredLicense();
            }
            catch (AccessDeniedException ex)
            {
                // A refused licence opens the activation screen; startup goes on only when the
                // licence stored after it passes.
                MessageBox.Show(ex.Message, "Melrolia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                ShowActivation();
                try
                {
                    LicenseManager2.ValidateStoredLicense();
                }
                catch (AccessDeniedException)
                {
                    return;
                }
            }

            // Without a stored connection the sign-in cannot read its users, so a first run asks
            // for the connection first.
            if (!DatabaseAccess.IsDatabaseApplied)
            {
                using (FrmDbSettings settings = new FrmDbSettings(isFirstRun: true))
                    if (settings.ShowDialog() != DialogResult.OK)
                        return;
            }

            Application.Run(new RalveDor.Hybrid.HybridStartupWinFormsHost());
        }

        /// <summary>
        /// FrmActivation hosts WPF. In a method of its own it keeps Main loadable where WPF cannot
        /// load (Mono), since such a runtime fails a whole method that names a WPF type.
        /// </summary>
        private static void ShowActivation()
        {
            using (FrmActivation activation = new FrmActivation())
                activation.ShowDialog();
        }
    }
}
