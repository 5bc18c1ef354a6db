/*
 * Checks the starter's settings and update check. The settings are written to, and read back from,
 * a per-test folder chosen through XDG_CONFIG_HOME. The settings dialog is driven by its controls.
 * The version answer is served by a local HTTP listener. The environment variable, the fixed port
 * and the library's static paths are shared, so tests must not run in parallel.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExpertStarter;
using ExpertStarter.ExpertStarterInstallation;
using ExpertStarter.Properties;
using ExpertSystem;
using Xunit;

// Both test classes set the library's static paths and culture.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExpertStarterTests
{
    // Mono takes the settings folder (Application.UserAppDataPath) from XDG_CONFIG_HOME.
    static readonly string Config = Path.Combine(Path.GetTempPath(), "expertstarter-tests");

    static AppSettings FirstRun()
    {
        // Deleting the folder before each test makes Load behave as on a first run.
        if (Directory.Exists(Config))
            Directory.Delete(Config, true);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        AppSettings settings = new AppSettings();
        settings.Load();
        return settings;
    }

    static AppSettings Reload()
    {
        // A new instance reads the file, proving that values were saved and not only held in
        // memory.
        AppSettings settings = new AppSettings();
        settings.Load();
        return settings;
    }

    [Fact]
    public void FirstRunWritesSettingsAndCreatesDataFolder()
    {
        AppSettings settings = FirstRun();
        Assert.True(File.Exists(Directory.GetParent(Application.UserAppDataPath) + @"\Settings.dat"));
        // A first run takes the default database path, creates the folder and hands the same path
        // to CommonUtils. It leaves the language unset, which makes Form1 open the settings dialog
        // at start.
        Assert.Equal(settings.DefaultDBPath, settings.DBPath);
        Assert.True(Directory.Exists(settings.DBPath));
        Assert.Equal(settings.DBPath, ExpertMath.CommonUtils.DBPath);
        Assert.Null(settings.Use_en_US_Culture);
    }

    [Fact]
    public void DBPathMustEndInDataFolder()
    {
        AppSettings settings = FirstRun();
        // The setter throws a plain Exception for a path that does not end in a Data folder.
        Assert.Throws<Exception>(() => settings.DBPath = Config + @"\Base\");
        settings.DBPath = Config + @"\Base\Data\";
        Assert.Equal(Config + @"\Base\Data\", settings.DBPath);
    }

    [Fact]
    public void SettingsOkSavesLanguageDatabasePathAndUpdateCheck()
    {
        AppSettings settings = FirstRun();
        settings.DBPath = Config + @"\Custom\Data\";
        // A custom path is saved first, so choosing the standard folder in the dialog counts as a
        // change.
        settings.Save(true);
        using (Form3 form3 = new Form3(settings, new UpdateController_Threaded(settings)))
        {
            // The form is shown non-modally so its controls exist and the OK click can run in the
            // test.
            form3.Show();
            ((RadioButton)form3.Controls.Find("radioButton1", true)[0]).Checked = true; // back to the standard folder
            ((ComboBox)form3.Controls.Find("comboBox1", true)[0]).SelectedIndex = 1;
            ((CheckBox)form3.Controls.Find("checkBox1", true)[0]).Checked = false;
            ((Button)form3.Controls.Find("button2", true)[0]).PerformClick();
            Assert.Equal(DialogResult.OK, form3.DialogResult);
            Assert.True(form3.IsDBPathWasChanged);
        }
        // Reloading confirms that the OK button saved all three choices: the default path, English
        // and no automatic checks.
        AppSettings reloaded = Reload();
        Assert.Equal(reloaded.DefaultDBPath, reloaded.DBPath);
        Assert.True(reloaded.Use_en_US_Culture);
        Assert.False(reloaded.AutomaticUpdatesCheckEnabled);
    }

    // Serves one answer at the address in App.config while the check runs.
    static string CheckWithServer(AppSettings settings, string newestVersion, bool isInteractiveMode)
    {
        // The prefix must match the address in App.config. The listener starts before the check so
        // the request is not refused.
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8765/");
        listener.Start();
        // One request is answered, then the worker ends.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.ASCII.GetBytes(newestVersion);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        });
        // CheckForUpdates is called directly, on this thread, so its message is returned here and
        // no message box opens.
        try { return new UpdateController_Threaded(settings).CheckForUpdates(isInteractiveMode); }
        finally { listener.Close(); }
    }

    [Fact]
    public void UpdateCheckReportsNewerVersionOnceAutomaticallyAndUpToDate()
    {
        AppSettings settings = FirstRun();
        // The first interactive check reports 99.1 and saves both the version string and the time
        // of the check.
        Assert.Contains("99.1", CheckWithServer(settings, "99.1", true));
        Assert.Equal("99.1", Reload().LastUpdatesCheckVersionString);
        Assert.Equal(DateTime.Today, Reload().LastUpdatesCheckDateStamp.Date);
        // The same version in automatic mode returns null because the settings already hold
        // "99.1".
        Assert.Null(CheckWithServer(settings, "99.1", false));
        // A different newer version is reported again in automatic mode.
        Assert.Contains("99.2", CheckWithServer(settings, "99.2", false));
        // The running version's own string is not newer, so the interactive check reports that the
        // latest version is installed.
        Assert.Equal(Resources.УстановленаПоследняяВерсия, CheckWithServer(settings, Installation.RunningVersion.ToString(), true));
        // With no listener running, the download fails and the interactive mode returns the error
        // text followed by the exception message.
        Assert.StartsWith(Resources.ОшибкаПроверкиОбновлений, new UpdateController_Threaded(settings).CheckForUpdates(true));
    }
}
