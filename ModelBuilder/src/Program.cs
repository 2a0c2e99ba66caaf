/*
 * Starts the Windows Forms app with a blank model loaded in a main form, and offers a ClickOnce
 * self-update. Process-wide settings and the running form sit in static fields. The update check
 * runs in a fixed order: confirm a ClickOnce install, query the deployment, ask the user, then
 * update and restart.
 */
using System;
using System.Deployment.Application;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Tests")]

namespace ModelBuilder
{
    static class Program
    {
        /// <summary>
        /// Assigned in Main before the message loop starts, so it is null until then.
        /// </summary>
        public static MainForm MainForm;
        /// <summary>
        /// Turns on LogUtils' event timing.
        /// </summary>
        public static bool DebugMode = false;
        /// <summary>
        /// The plugin resource set to compile with: 1 or 2, following the save dialog's filter.
        /// </summary>
        public static int OutputDLLVersion = 1;

        /// <summary>
        /// Windows Forms and its common dialogs need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, because the framework throws once a window
            // exists.
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm = new MainForm();
            // Loaded before Application.Run so the first shown window already holds a model.
            MainForm.LoadBlankModel();
            Application.Run(MainForm);
        }

        /// <summary>
        /// Checks for a newer ClickOnce version and installs it when the user agrees.
        /// </summary>
        public static void InstallUpdateSyncWithInfo()
        {
            const string caption = "Check for Updates";
            // Reading CurrentDeployment outside a ClickOnce install throws, so this guard returns
            // first.
            if (!ApplicationDeployment.IsNetworkDeployed)
            {
                MessageBox.Show("This copy of Model Builder was not installed by ClickOnce, so it cannot update itself.", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ApplicationDeployment deployment = ApplicationDeployment.CurrentDeployment;
            UpdateCheckInfo info;
            try
            {
                // Any of the three caught failures shows its message and ends the check without
                // updating.
                info = deployment.CheckForDetailedUpdate();
            }
            catch (DeploymentDownloadException ex)
            {
                MessageBox.Show("The new version cannot be downloaded now. Check your network connection or try again later.\n\nError: " + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (InvalidDeploymentException ex)
            {
                MessageBox.Show("Cannot check for a new version: the installation is corrupt. Please reinstall the application.\n\nError: " + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show("This application cannot be updated.\n\nError: " + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!info.UpdateAvailable)
            {
                MessageBox.Show("You are running the latest version.", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only an explicit Yes continues; closing the box counts as No.
            if (MessageBox.Show("Version " + info.AvailableVersion + " is available. Would you like to install it now?", caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Update blocks until the new version is installed, and Restart runs only after it
                // succeeds.
                deployment.Update();
                MessageBox.Show("The update has been installed, and Model Builder will now restart.", caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Restart();
            }
            catch (DeploymentDownloadException ex)
            {
                MessageBox.Show("The new version could not be installed. Check your network connection or try again later.\n\nError: " + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
