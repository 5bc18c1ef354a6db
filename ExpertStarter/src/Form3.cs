/*
 * Settings dialog for the database location, interface language and, when an update controller is
 * supplied, update options. The constructor builds the controls, loads values from the AppSettings
 * instance it was given, and then builds a reusable OpenFileDialog used as a folder picker. Every
 * route that picks a folder ends in GetDBPathFromDialog, which writes the resolved path to
 * textBox2 and sets the two validity flags that OK later relies on. The OK handler validates,
 * copies the control values into AppSettings and saves. A failure at any step shows a message and
 * leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExpertStarter.ExpertStarterInstallation;
using System.IO;
using System.Linq;
using ExpertSystem;
using Localization;

namespace ExpertStarter
{
    public class Form3 : Form
    {
        /// <summary>
        /// Becomes true once an accepted DBPath differs from the value AppSettings held before. It
        /// is never reset, so a later accept with the same path keeps it true.
        /// </summary>
        public bool IsDBPathWasChanged { get; private set; }


        private AppSettings AppSettings;
        private ExpertSystem.UpdateController_Threaded UpdateCtrl;

        /// <summary>
        /// True only when an update controller was passed in; it decides whether the update group
        /// is shown and whether the auto-check flag is saved.
        /// </summary>
        private bool IsAllSettingsShowing;

        /// <summary>
        /// Set by every GetDBPathFromDialog call; ValidateSettings refuses to accept while it is
        /// false.
        /// </summary>
        private bool IsSelectedDBPathCorrect;
        /// <summary>
        /// True when the data folder does not exist yet but its parent is empty; it is passed to
        /// AppSettings.Save.
        /// </summary>
        private bool IsNeedCreateDBPath;
        /// <summary>
        /// Records in MouseDown whether radioButton2 was already checked, because by the time Click
        /// fires the Checked value has already changed.
        /// </summary>
        private bool RadioButton2ClickAllowed;
        private OpenFileDialog FolderBrowserNew;

        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private Button button1;
        private Button button2;
        private FolderBrowserDialog folderBrowserDialog1;
        private TextBox textBox2;
        private GroupBox groupBox1;
        private TableLayoutPanel tableLayoutPanel1;
        private GroupBox groupBox3;
        private CheckBox checkBox1;
        private Button button3;
        private Button button4;
        private GroupBox groupBox2;
        private ComboBox comboBox1;

        private System.ComponentModel.IContainer components = null;

        public Form3(AppSettings appSettings, UpdateController_Threaded updateCtrl = null)
        {
            InitializeComponent();

            this.AppSettings = appSettings;
            UpdateCtrl = updateCtrl;

            IsDBPathWasChanged = false;
            IsAllSettingsShowing = updateCtrl != null;

            Init();

            FolderBrowserNew = GetInitializedFolderBrowserNew();

        }


        private void Init()
        {
            // Resolves the stored path the same way a dialog choice is resolved, so the flags are
            // valid even if the user never opens the picker.
            textBox2.Text = GetDBPathFromDialog(AppSettings.DBPath, out IsSelectedDBPathCorrect, out IsNeedCreateDBPath);

            if (AppSettings.DBPath == AppSettings.DefaultDBPath)
                radioButton1.Checked = true;
            else
                radioButton2.Checked = true;

            folderBrowserDialog1.Description = WrongDBPathErrorText;

            // A true value maps to index 1 and false to index 0, following the item order set in
            // InitializeComponent. An unset value gives -1, which ValidateSettings rejects.
            comboBox1.SelectedIndex = AppSettings.Use_en_US_Culture.HasValue ? AppSettings.Use_en_US_Culture.Value ? 1 : 0 : -1;

            if (IsAllSettingsShowing)
            {
                // показать основные и все настройки
                checkBox1.Checked = AppSettings.AutomaticUpdatesCheckEnabled;
            }
            else
            {
                // показать только основные, скрыть остальные
                this.Height = groupBox1.Top * 2 + groupBox1.Height + groupBox1.Top * 2 + groupBox2.Height +
                              tableLayoutPanel1.Height +
                              this.MinimumSize.Height/2;
                // The height above is recomputed so the form shrinks to the remaining groups
                // before the update group is hidden.
                groupBox3.Visible = false;
            }



        }

        /// <summary>
        /// Normalises a chosen folder to its data folder and classifies it. First a trailing
        /// backslash is ensured. If the path already ends on the data folder it is kept; otherwise
        /// the backslash is dropped and DataSubfolderName is appended, so C:\Base becomes C:\Base\
        /// and then C:\Base followed by that name. An existing result is correct as it is. A
        /// missing one is acceptable only when its parent exists and is empty, and it then needs
        /// creating. A root folder, a non-empty parent or any IO error leaves both flags false.
        /// </summary>
        private string GetDBPathFromDialog(string initialDBPath, out bool isSelectedDBPathCorrect,
            out bool isNeedCreateDBPath)
        {
            string currentDBPath;
            if (initialDBPath.Last() == '\\')
                currentDBPath = initialDBPath;
            else
                currentDBPath = initialDBPath + "\\";

            string dBPath;
            if (AppSettings.IsPathEndsOnDataFolder(currentDBPath))
            {
                dBPath = currentDBPath;
            }
            else
            {
                var path = currentDBPath.Substring(0, currentDBPath.Length - 1);
                dBPath = path + AppSettings.DataSubfolderName;
            }

            var isDBDataFolderExists = Directory.Exists(dBPath);

            if (isDBDataFolderExists)
            {
                isSelectedDBPathCorrect = true;
                isNeedCreateDBPath = false;
            }
            else
            {
                // check if the empty folder is selected and it is not root folder
                try
                {
                    var dbFolderCurrent = new DirectoryInfo(dBPath);
                    var dbFolderParent = dbFolderCurrent.Parent;
                    // A missing parent makes GetFileSystemEntries throw. That exception and the
                    // explicit throw below both land in the catch, so neither message is ever
                    // shown.
                    if (dbFolderParent != null && IsDirectoryEmpty(dbFolderParent.FullName))
                    {
                        isSelectedDBPathCorrect = true;
                        isNeedCreateDBPath = true;
                    }
                    else
                        throw new Exception(Properties.Resources.ПапкаДляБДНеЯвляетсяКорректнойТКОнаКорневаяИлиНеПустая);
                }
                catch
                {
                    isSelectedDBPathCorrect = false;
                    isNeedCreateDBPath = false;
                }
            }

            return dBPath;
        }

        private bool IsDirectoryEmpty(string path)
        {
            return Directory.GetFileSystemEntries(path).Length == 0;
        }





        private static readonly string WrongDBPathErrorText =
            Properties.Resources.ВыберитеПапкуСБазойДанныхСодержащуюПапкуDataИлиПустуюПапкуДляНовойБазыДанных;

        private static readonly string FolderDialogNew_DefaultFileName = Properties.Resources.ВыберитеПапку;


        private void ValidateSettings()
        {
            if (!IsSelectedDBPathCorrect)
            {
                throw new Exception(
                    Properties.Resources.ПроверьтеЧтоВыбраннаяПапкаСуществует +
                    WrongDBPathErrorText);
            }
            if (comboBox1.SelectedIndex == -1)
            {
                throw new Exception(Resources.ВыберитеЯзыкИнтерфейса);
            }
        }

        /// <summary>
        /// Mutates AppSettings before Save runs, so if saving fails the in-memory settings still
        /// hold the new values.
        /// </summary>
        private void AcceptSettings()
        {
            // The comparison has to run before DBPath is overwritten on the next line, and a change
            // made by an attempt whose save failed still counts.
            IsDBPathWasChanged = IsDBPathWasChanged ||
            AppSettings.DBPath != textBox2.Text;
            AppSettings.DBPath = textBox2.Text;
            AppSettings.Use_en_US_Culture = comboBox1.SelectedIndex == 1;

            if (IsAllSettingsShowing)
            {
                AppSettings.AutomaticUpdatesCheckEnabled = checkBox1.Checked;
            }
        }



        private void button2_Click(object sender, EventArgs e)
        {
            try
            {
                ValidateSettings();
                AcceptSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Resources.Ошибка, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Save runs only after validation and acceptance have succeeded. A save failure
                // returns before DialogResult is set, so the form stays open.
                AppSettings.Save(IsNeedCreateDBPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.Resources.ОшибкаСохраненияНастроек + ex.Message, Resources.Ошибка, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }




        /// <summary>
        /// Checking radioButton1 resets the path to the default. Unchecking it, which happens when
        /// radioButton2 becomes checked, opens the picker.
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton1.Checked)
            {
                textBox2.Text = GetDBPathFromDialog(AppSettings.DefaultDBPath, out IsSelectedDBPathCorrect, out IsNeedCreateDBPath);
            }
            else
            {
                if (ShowFolderDialog_WithErrorControl() != DialogResult.OK)
                {
                    // если файловый диалог отменен,
                    // значит radioButton2 остается выделенным, что неверно,
                    // поэтому делаем выделенным снова radioButton1.
                    radioButton1.Checked = true;
                }
            }
        }



        private void radioButton2_MouseDown(object sender, MouseEventArgs e)
        {
            // Click then reopens the picker only when radioButton2 was already selected. A first
            // selection is handled by radioButton1_CheckedChanged, which would otherwise show a
            // second dialog.
            RadioButton2ClickAllowed = radioButton2.Checked;
        }

        private void radioButton2_Click(object sender, EventArgs e)
        {
            if (RadioButton2ClickAllowed)
            {
                ShowFolderDialog_WithErrorControl();
            }
        }

        private void button4_Click(object sender, EventArgs e)
        {
            if (ShowFolderDialog_WithErrorControl() == DialogResult.OK)
            {
                // The handler is detached so that unchecking radioButton1 here does not open the
                // picker again after the user has already chosen a folder.
                radioButton1.CheckedChanged -= new EventHandler(radioButton1_CheckedChanged);
                radioButton2.Checked = true;
                radioButton1.CheckedChanged += new EventHandler(radioButton1_CheckedChanged);
            }
        }



        /// <summary>
        /// Keeps reshowing the picker until the chosen folder passes GetDBPathFromDialog or the
        /// user cancels. An invalid choice still overwrites textBox2 and the flags before the error
        /// message appears.
        /// </summary>
        private DialogResult ShowFolderDialog_WithErrorControl()
        {
            while (true)
            {
                InitializeFolderBrowserNew_BeforeShow();
                DialogResult dlgResult = FolderBrowserNew.ShowDialog();
                if (dlgResult == DialogResult.OK)
                {
                    // Clears the start folder set at construction, so it is not forced again on
                    // the next showing.
                    FolderBrowserNew.InitialDirectory = "";

                    // The OpenFileDialog serves as a folder picker: only the directory part of the
                    // returned file name is used, and the placeholder file itself need not exist.
                    var folderPath = Path.GetDirectoryName(FolderBrowserNew.FileName);
                    textBox2.Text = GetDBPathFromDialog(folderPath, out IsSelectedDBPathCorrect,
                        out IsNeedCreateDBPath);

                    if (IsSelectedDBPathCorrect)
                        return DialogResult.OK;

                    // can select any path, but it must exist or be empty

                    MessageBox.Show(WrongDBPathErrorText, Resources.Ошибка, MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                else
                {
                    return DialogResult.Cancel;
                }
            }
        }


        private OpenFileDialog GetInitializedFolderBrowserNew()
        {
            // ValidateNames and CheckFileExists are off so the placeholder name can be confirmed
            // inside any folder, while CheckPathExists still requires the folder itself to exist.
            var folderBrowserNew = new OpenFileDialog {ValidateNames = false, CheckFileExists = false, CheckPathExists = true};
            folderBrowserNew.FileName = FolderDialogNew_DefaultFileName;
            FolderBrowserNew_TrySetInitialDirectory(folderBrowserNew);
            folderBrowserNew.Title = Properties.Resources.ВыберитеПапкуОткройтеЕеИНажмитеОткрытьДляПодтвержденияВыбора;

            return folderBrowserNew;
        }

        private void InitializeFolderBrowserNew_BeforeShow()
        {
            // Restores the placeholder name before each showing, replacing whatever name the
            // previous showing returned.
            FolderBrowserNew.FileName = FolderDialogNew_DefaultFileName;
        }


        /// <summary>
        /// Runs once, at construction after Init, so radioButton2 reflects the saved setting. For a
        /// custom path it starts the picker three levels above the data path. Any null parent or
        /// other failure falls back to an empty InitialDirectory.
        /// </summary>
        private void FolderBrowserNew_TrySetInitialDirectory(OpenFileDialog folderBrowserNew)
        {
            if (radioButton2.Checked)
            {
                try
                {
                    string initialDirectory = Directory.GetParent(textBox2.Text).Parent.Parent.FullName;
                    if (Directory.Exists(initialDirectory))
                    {
                        folderBrowserNew.InitialDirectory = initialDirectory;
                        return;
                    }
                }
                catch
                {
                }
            }

            folderBrowserNew.InitialDirectory = "";
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // UpdateCtrl is null when the update group is hidden, and this button lives inside
            // that group.
            UpdateCtrl.CheckForUpdates_InteractiveMode_Async();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires their events. button1 closes the form with
        /// DialogResult.Ignore without saving. The comboBox item order defines the language indices
        /// used in Init and AcceptSettings.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form3));
            this.radioButton1 = new RadioButton();
            this.radioButton2 = new RadioButton();
            this.button1 = new Button();
            this.button2 = new Button();
            this.folderBrowserDialog1 = new FolderBrowserDialog();
            this.textBox2 = new TextBox();
            this.groupBox1 = new GroupBox();
            this.button4 = new Button();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.groupBox3 = new GroupBox();
            this.button3 = new Button();
            this.checkBox1 = new CheckBox();
            this.groupBox2 = new GroupBox();
            this.comboBox1 = new ComboBox();
            this.groupBox1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new Point(34, 21);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new Size(90, 17);
            this.radioButton1.TabIndex = 3;
            this.radioButton1.TabStop = true;
            this.radioButton1.Tag = "1";
            this.radioButton1.Text = Properties.Resources.Стандартное;
            this.radioButton1.UseVisualStyleBackColor = true;
            this.radioButton1.CheckedChanged += new EventHandler(this.radioButton1_CheckedChanged);
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new Point(34, 44);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new Size(87, 17);
            this.radioButton2.TabIndex = 4;
            this.radioButton2.TabStop = true;
            this.radioButton2.Tag = "1";
            this.radioButton2.Text = Properties.Resources.Выборочное;
            this.radioButton2.UseVisualStyleBackColor = true;
            this.radioButton2.Click += new EventHandler(this.radioButton2_Click);
            this.radioButton2.MouseDown += new MouseEventHandler(this.radioButton2_MouseDown);
            // 
            // button1
            // 
            this.button1.DialogResult = DialogResult.Ignore;
            this.button1.Location = new Point(165, 3);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.TabIndex = 31;
            this.button1.Text = Resources.Отмена;
            this.button1.UseVisualStyleBackColor = true;
            // 
            // button2
            // 
            this.button2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.button2.Location = new Point(84, 3);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.TabIndex = 30;
            this.button2.Text = "ОК";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // textBox2
            // 
            this.textBox2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox2.Location = new Point(6, 72);
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.Size = new Size(293, 20);
            this.textBox2.TabIndex = 6;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.radioButton1);
            this.groupBox1.Controls.Add(this.button4);
            this.groupBox1.Controls.Add(this.radioButton2);
            this.groupBox1.Controls.Add(this.textBox2);
            this.groupBox1.Location = new Point(10, 7);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(305, 100);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = Properties.Resources.РасположениеБазыДанных;
            // 
            // button4
            // 
            this.button4.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button4.Location = new Point(225, 44);
            this.button4.Name = "button4";
            this.button4.Size = new Size(75, 23);
            this.button4.TabIndex = 5;
            this.button4.Text = Properties.Resources.Выбрать;
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new EventHandler(this.button4_Click);
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.button2, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.button1, 1, 0);
            this.tableLayoutPanel1.Dock = DockStyle.Bottom;
            this.tableLayoutPanel1.Location = new Point(0, 251);
            this.tableLayoutPanel1.Margin = new Padding(2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            this.tableLayoutPanel1.Size = new Size(324, 38);
            this.tableLayoutPanel1.TabIndex = 20;
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox3.Controls.Add(this.button3);
            this.groupBox3.Controls.Add(this.checkBox1);
            this.groupBox3.Location = new Point(10, 169);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(305, 74);
            this.groupBox3.TabIndex = 17;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = Properties.Resources.ОбновлениеПО;
            // 
            // button3
            // 
            this.button3.Location = new Point(6, 43);
            this.button3.Name = "button3";
            this.button3.Size = new Size(155, 23);
            this.button3.TabIndex = 8;
            this.button3.Text = Resources.ПроверитьОбновления;
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new EventHandler(this.button3_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new Point(7, 20);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(224, 17);
            this.checkBox1.TabIndex = 7;
            this.checkBox1.Text = Properties.Resources.АвтоматическаяПроверкаОбновлений;
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.comboBox1);
            this.groupBox2.Location = new Point(10, 113);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(305, 50);
            this.groupBox2.TabIndex = 15;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = Resources.ЯзыкИнтерфейса;
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Русский",
            "English"});
            this.comboBox1.Location = new Point(7, 20);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(154, 21);
            this.comboBox1.TabIndex = 0;
            // 
            // Form3
            // 
            this.AcceptButton = this.button2;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.button1;
            this.ClientSize = new Size(324, 289);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.tableLayoutPanel1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimumSize = new Size(0, 64);
            this.Name = "Form3";
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = Properties.Resources.ТИКЭкспертПИОННастройки;
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
