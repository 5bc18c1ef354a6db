/*
 * Keeps the program's settings in an XML file, Settings.dat, in the parent of the per-user
 * application data folder. TikExpertSettings is the serialized record. AppSettings wraps it: Load
 * reads the file and Save writes it, and each then copies the database and static data paths into
 * static fields of other modules. Load must run before any property is read, because Settings
 * stays null until then.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace ExpertStarter
{
    [Serializable]
    public class TikExpertSettings
    {
        public string DBPath;
        public bool AutomaticUpdatesCheckEnabled;
        public DateTime LastUpdatesCheckDateStamp;
        public string LastUpdatesCheckVersionString;
        public bool? Use_en_US_Culture;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. Elements missing from the
        /// file keep these values.
        /// </summary>
        public TikExpertSettings()
        {
            this.DBPath = null;
            this.AutomaticUpdatesCheckEnabled = true;
            this.LastUpdatesCheckDateStamp = DateTime.MinValue;
            this.LastUpdatesCheckVersionString = null;
            this.Use_en_US_Culture = null;
        }

        /// <summary>
        /// Gives the same values as the constructor, except that DBPath gets the given default. It
        /// is used on first run.
        /// </summary>
        public void SetDefaults(string defaultDBPath)
        {
            this.DBPath = defaultDBPath;
            this.AutomaticUpdatesCheckEnabled = true;
            this.LastUpdatesCheckDateStamp = DateTime.MinValue;
            this.LastUpdatesCheckVersionString = null;
            this.Use_en_US_Culture = null;
        }

        /// <summary>
        /// Throws when DBPath is null, empty or whitespace, which makes Load drop the file and
        /// start over with defaults.
        /// </summary>
        public void Check()
        {
            if (String.IsNullOrWhiteSpace(this.DBPath))
                throw new Exception();
        }
    }

    public class AppSettings
    {
        /// <summary>
        /// The leading backslash is needed because the name is appended straight to a folder path
        /// that has no trailing separator.
        /// </summary>
        const string SettingsFileName = @"\Settings.dat";
        public const string DataSubfolderName = @"\Data\";
        public const string RulesSubfolderName = @"\Rules\";

        TikExpertSettings Settings;

        public AppSettings()
        {
        }

        private string SettingsFilePath
        {
            get
            {
                return Directory.GetParent(Application.UserAppDataPath) + SettingsFileName;
            }
        }

        /// <summary>
        /// Путь к базе данных. Заканчивается слешем.
        /// </summary>
        public string DBPath
        {
            get
            {
                return Settings.DBPath;
            }
            set
            {
                // Only the value in memory changes. Call Save to write it and to refresh the
                // copies held by other modules.
                if (IsPathEndsOnDataFolder(value)) 
                    Settings.DBPath = value; 
                else 
                    throw new Exception("Некорректный путь к базе данных. Путь должен оканчиваться строкой \"" + DataSubfolderName + "\"");
            }
        }

        public bool AutomaticUpdatesCheckEnabled
        {
            get { return Settings.AutomaticUpdatesCheckEnabled; }
            set { Settings.AutomaticUpdatesCheckEnabled = value; }
        }

        public DateTime LastUpdatesCheckDateStamp
        {
            get { return Settings.LastUpdatesCheckDateStamp; }
            set { Settings.LastUpdatesCheckDateStamp = value; }
        }

        public string LastUpdatesCheckVersionString
        {
            get { return Settings.LastUpdatesCheckVersionString; }
            set { Settings.LastUpdatesCheckVersionString = value; }
        }

        public bool? Use_en_US_Culture
        {
            get { return Settings.Use_en_US_Culture; }
            set { Settings.Use_en_US_Culture = value; }
        }

        /// <summary>
        /// Путь к БД по умолчанию. Заканчивается слешем.
        /// </summary>
        public string DefaultDBPath
        {
            get
            {
                // For a user data folder X\App\1.0 this gives X\App\Data\.
                return Directory.GetParent(Application.UserAppDataPath) + DataSubfolderName;
            }
        }

        /// <summary>
        /// Путь к статическим базам данных (шаблонам). Заканчивается слешем.
        /// </summary>
        public string StaticDataPath
        {
            get
            {
                // StartupPath is the folder of the executable, without a trailing separator.
                return Application.StartupPath + DataSubfolderName;
            }
        }

        /// <summary>
        /// Путь к статическим правилам (в основном, это описание экранов, используется но еще не задано в БД). Заканчивается слешем.
        /// </summary>
        public string StaticRulesPath
        {
            get
            {
                return Application.StartupPath + RulesSubfolderName;
            }
        }

        public void Load()
        {
            try
            {
                // Any failure here lands in the catch, which resets everything to defaults and
                // overwrites the file: a missing file, bad XML, or a blank DBPath rejected by
                // Check.
                using (StreamReader reader = new StreamReader(this.SettingsFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TikExpertSettings));
                    this.Settings = (TikExpertSettings)serializer.Deserialize(reader);
                }
                this.Settings.Check();
                this.UpdateDependencies();
            }
            catch
            {
                // Exceptions thrown inside DoFirstRunInit are not caught and leave Load.
                this.DoFirstRunInit();
            }

        }

        public void Save(bool isNeedCreateDBPath = false)
        {
            // Passing false overwrites the file instead of appending to it.
            using (StreamWriter writer = new StreamWriter(this.SettingsFilePath, false))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TikExpertSettings));
                serializer.Serialize(writer, this.Settings);
            }

            if (isNeedCreateDBPath)
                Directory.CreateDirectory(this.Settings.DBPath);

            this.UpdateDependencies();
        }

        public bool IsPathEndsOnDataFolder(string pathWithSlash)
        {
            // This is an ordinal, case-sensitive suffix test: C:\X\Data\ passes, while C:\X\Data
            // and C:\X\data\ fail. The length check keeps Substring from getting a negative start.
            return pathWithSlash.Length >= DataSubfolderName.Length && 
                !(pathWithSlash.Substring(pathWithSlash.Length - DataSubfolderName.Length, DataSubfolderName.Length) != DataSubfolderName);
        }

        private void DoFirstRunInit()
        {
            this.Settings = new TikExpertSettings();
            this.Settings.SetDefaults(this.DefaultDBPath);
            // Save(true) also creates the default data folder and runs UpdateDependencies.
            this.Save(true);
        }

        void UpdateDependencies()
        {
            // These static copies are refreshed only here, so other modules see a changed path
            // only after Load or Save.
            ExpertMath.CommonUtils.DBPath = this.DBPath;
            ExpertSystem.Utils.DBPath = this.DBPath;
            ExpertSystem.Utils.StaticDataPath = this.StaticDataPath;
            ExpertSystem.Utils.StaticRulesPath = this.StaticRulesPath;
            ExpertView.ViewSample.DBPath = this.DBPath;
            ExpertView.ViewSample.StaticDataPath = this.StaticDataPath;
            ExpertView.ViewUtils.DBPath = this.DBPath;
            ExpertView.ViewUtils.StaticDataPath = this.StaticDataPath;
            ExpertSystem.ViewGisto.DBPath = this.DBPath;
            ExpertSystem.ViewGisto.StaticDataPath = this.StaticDataPath;
        }
    }
}
