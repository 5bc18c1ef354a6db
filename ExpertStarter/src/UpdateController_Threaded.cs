/*
 * Reads the newest version number from a web address, compares it with the running assembly's
 * version, records the check in the shared settings and reports through a message box. Both public
 * starters run the same check on a background thread. The interactive mode reports every outcome,
 * errors included. The automatic mode stays silent unless a newer version appears that it has not
 * reported before.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using ExpertMath;
using ExpertStarter;
using ExpertStarter.ExpertStarterInstallation;
using ExpertStarter.Properties;

namespace ExpertSystem
{
    public class UpdateController_Threaded
    {
        private AppSettings AppSettings;

        public UpdateController_Threaded(AppSettings appSettings)
        {
            this.AppSettings = appSettings;
        }

        public void CheckForUpdates_InteractiveMode_Async()
        {
            StartCheck(true);
        }

        public void CheckForUpdates_AutomaticMode_Async()
        {
            StartCheck(false);
        }

        private void StartCheck(bool isInteractiveMode)
        {
            var thread = new Thread(() =>
            {
                // The worker thread applies the selected culture itself so that the resource texts
                // it shows follow the chosen language.
                CommonUtils.Set_Selected_Culture_For_CurrentThread();
                string message = CheckForUpdates(isInteractiveMode);
                if (message != null)
                    MessageBox.Show(message, Resources.ПроверкаОбновлений, MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // A background thread does not keep the process alive after the window closes.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reads the newest version, records the check in the settings and returns what to tell the
        /// user, or null when there is nothing to tell. The automatic mode tells only of a newer
        /// version that it has not told of before.
        /// </summary>
        public string CheckForUpdates(bool isInteractiveMode)
        {
            string newestVersionString;
            bool isNewer;
            try
            {
                using (var client = new WebClient())
                    newestVersionString = client.DownloadString(Installation.UpdateAddress).Trim();
                isNewer = new Version(newestVersionString) > Installation.RunningVersion;
            }
            catch (Exception ex)
            {
                // A failed download, or a string that Version cannot parse, ends here before
                // anything is saved.
                return isInteractiveMode ? Resources.ОшибкаПроверкиОбновлений + ex.Message : null;
            }

            bool isToldBefore = AppSettings.LastUpdatesCheckVersionString == newestVersionString;
            AppSettings.LastUpdatesCheckDateStamp = DateTime.Now;
            AppSettings.LastUpdatesCheckVersionString = newestVersionString;
            AppSettings.Save();

            // A newer version is always reported when interactive. In automatic mode, a repeat of
            // the same string returns null.
            if (isNewer && (isInteractiveMode || !isToldBefore))
                return String.Format(Resources.ДоступнаНоваяВерсия, newestVersionString);
            return isInteractiveMode ? Resources.УстановленаПоследняяВерсия : null;
        }
    }
}
