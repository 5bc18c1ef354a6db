/*
 * Starts the program: loads the saved settings, applies the chosen interface language, runs the
 * settings dialog first when no language has been chosen yet, and builds a small window showing
 * the database path. It may also start a background update check. The settings object is shared
 * with the dialog and the update controller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExpertMath;
using ExpertSystem;

namespace ExpertStarter
{
    public class Form1 : Form
    {
        private AppSettings AppSettings;
        private UpdateController_Threaded UpdateCtrl;

        private Label label1;
        private Button button1;

        public Form1()
        {
            AppSettings = new AppSettings();
            AppSettings.Load();
            // The culture is applied before InitializeComponent because the control texts are read
            // from resources at that moment.
            ApplySelectedCulture();

            if (AppSettings.Use_en_US_Culture == null)
            {
                // A first run asks for the database folder and the language before anything else.
                new Form3(AppSettings).ShowDialog();
                // The first-run dialog may have set the language, so the culture is applied again
                // before any text is built.
                ApplySelectedCulture();
            }

            InitializeComponent();

            UpdateCtrl = new UpdateController_Threaded(AppSettings);
            if (AppSettings.AutomaticUpdatesCheckEnabled)
                UpdateCtrl.CheckForUpdates_AutomaticMode_Async();
        }

        private void ApplySelectedCulture()
        {
            CommonUtils.InitValue_IsUsing_en_US_Culture(AppSettings.Use_en_US_Culture);
            CommonUtils.Set_Selected_Culture_For_CurrentThread();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            var form3 = new Form3(AppSettings, UpdateCtrl);
            form3.ShowDialog(this);
            // Only a changed path rewrites the label; otherwise its text stays as it was when the
            // form was built.
            if (form3.IsDBPathWasChanged)
                label1.Text = Properties.Resources.БазаДанных + AppSettings.DBPath;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.button1 = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = Properties.Resources.БазаДанных + AppSettings.DBPath;
            // 
            // button1
            // 
            this.button1.Location = new Point(12, 40);
            this.button1.Name = "button1";
            this.button1.Size = new Size(100, 23);
            this.button1.Text = Properties.Resources.ТИКЭкспертПИОННастройки;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // Form1
            // 
            this.ClientSize = new Size(520, 75);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Name = "Form1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Properties.Resources.Вибродиагностика;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
