using System;
using System.Configuration;

namespace ExpertStarter.ExpertStarterInstallation
{
    /// <summary>
    /// What the update check needs to know about this installation.
    /// </summary>
    public static class Installation
    {
        public static Version RunningVersion
        {
            get { return typeof(Installation).Assembly.GetName().Version; }
        }

        /// <summary>
        /// The address of the newest version string, set in App.config.
        /// </summary>
        public static string UpdateAddress
        {
            get { return ConfigurationManager.AppSettings["UpdateAddress"]; }
        }
    }
}
