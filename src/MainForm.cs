/*
 * Puts a database file on the local SQL Server through SQLDMO, then optionally registers a server
 * alias under HKLM and a data link under HKCU that points at it. A .bak file is restored, and any
 * other file is copied into the server's data folder and attached. On load, every control tagged
 * "Save" gets its value from settings.xml through the Settings dataset's ControlValues table, and
 * on close the values are written back. btnGo_Click checks its inputs through IsCheckFailed before
 * changing anything. Status and progress updates call Application.DoEvents so the window repaints
 * during long synchronous steps.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using SQLDMO;


namespace BrireDor.QuickDBSetup
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Shown as the window caption and as the title of error message boxes.
		/// </summary>
		internal static string _ApplicationTitle = "Quick DB Setup 1.0";
		private AboutForm _AboutForm;
		/// <summary>
		/// Each alias is a subkey of this HKLM path, named after the alias.
		/// </summary>
		private static string _AliasRegLocation = @"Software\SalesLogix\Aliases";
		/// <summary>
		/// Under HKCU this key holds the data links as subkeys Connection1, Connection2 and so on.
		/// </summary>
		private static string _DataLinkRegLocation = @"Software\SalesLogix\ADOLogin";
		/// <summary>
		/// The control that last got an error icon, so the next Go can clear it.
		/// </summary>
		private Control _LastError;
		private ProgressBar _ProgressBar;
		/// <summary>
		/// Service restarted after an alias is written.
		/// </summary>
		private static string _SLXServerServiceName = "SLX Server (OLEDB Service Loader)";
		/// <summary>
		/// Set while saved values are restored, so the TextChanged handlers don't overwrite the
		/// restored alias and data link names with the database name.
		/// </summary>
		private bool _isIgnoreTextChanged;
		/// <summary>
		/// settings.xml in the folder of the running executable.
		/// </summary>
		private string _SettingsFile;

		/// <summary>
		/// Typed dataset whose ControlValues rows pair a control name with its saved value as text.
		/// </summary>
		private Settings settings;
		private Button btnAbout;
		private Button btnBrowse;
		private Button btnClose;
		private Button btnGo;
		private CheckBox cbBlankPassword;
		private CheckBox cbCreateDataLink;
		private CheckBox cbCreateServerAlias;
		private CheckBox cbMakeCurrent;
		private CheckBox cbOverwriteDataLink;
		private CheckBox cbOverwriteDatabase;
		private CheckBox cbOverwriteOldestDataLink;
		private CheckBox cbOverwriteServerAlias;
		private ErrorProvider errorProvider;
		private System.ComponentModel.IContainer components = null;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private Label label5;
		private OpenFileDialog openFileDialog;
		private Panel panel3;
		private Panel pnlCreateDataLink;
		private Panel pnlCreateServerAlias;
		private StatusBar sbMain;
		private StatusBarPanel sbpMain;
		private TextBox tbAliasName;
		private TextBox tbDataLinkName;
		private TextBox tbDatabaseFile;
		private TextBox tbDatabaseName;
		private TextBox tbSysdbaPassword;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
			this.Text = MainForm._ApplicationTitle;

			// Placed at x=371, just right of the 369-wide status panel; its range is left at the
			// ProgressBar defaults of 0 to 100 with a step of 10.
			this._ProgressBar = new ProgressBar();
			this._ProgressBar.Left = 371;
			this._ProgressBar.Top = 2;
			this._ProgressBar.Width = 123;
			this._ProgressBar.Height = 20;
			this.sbMain.Controls.Add(this._ProgressBar);

			this._AboutForm = new AboutForm();

			this._SettingsFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\settings.xml";
		}


		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Only controls with Tag "Save" persist, so cbOverwriteDatabase (Tag "") and
		/// tbSysdbaPassword (no Tag) start from these defaults every run.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			btnBrowse = new System.Windows.Forms.Button();
			btnClose = new System.Windows.Forms.Button();
			btnGo = new System.Windows.Forms.Button();
			cbCreateDataLink = new System.Windows.Forms.CheckBox();
			cbCreateServerAlias = new System.Windows.Forms.CheckBox();
			cbOverwriteDataLink = new System.Windows.Forms.CheckBox();
			cbOverwriteDatabase = new System.Windows.Forms.CheckBox();
			cbOverwriteOldestDataLink = new System.Windows.Forms.CheckBox();
			cbOverwriteServerAlias = new System.Windows.Forms.CheckBox();
			errorProvider = new System.Windows.Forms.ErrorProvider();
			label1 = new System.Windows.Forms.Label();
			label2 = new System.Windows.Forms.Label();
			label3 = new System.Windows.Forms.Label();
			label4 = new System.Windows.Forms.Label();
			label5 = new System.Windows.Forms.Label();
			openFileDialog = new System.Windows.Forms.OpenFileDialog();
			panel3 = new System.Windows.Forms.Panel();
			cbBlankPassword = new System.Windows.Forms.CheckBox();
			tbDatabaseFile = new System.Windows.Forms.TextBox();
			tbDatabaseName = new System.Windows.Forms.TextBox();
			pnlCreateDataLink = new System.Windows.Forms.Panel();
			cbMakeCurrent = new System.Windows.Forms.CheckBox();
			tbDataLinkName = new System.Windows.Forms.TextBox();
			pnlCreateServerAlias = new System.Windows.Forms.Panel();
			tbAliasName = new System.Windows.Forms.TextBox();
			tbSysdbaPassword = new System.Windows.Forms.TextBox();
			sbMain = new System.Windows.Forms.StatusBar();
			sbpMain = new System.Windows.Forms.StatusBarPanel();
			settings = new Settings();
			btnAbout = new System.Windows.Forms.Button();
			panel3.SuspendLayout();
			pnlCreateDataLink.SuspendLayout();
			pnlCreateServerAlias.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(sbpMain)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(settings)).BeginInit();
			SuspendLayout();
			// 
			// btnBrowse
			// 
			btnBrowse.Location = new System.Drawing.Point(364, 32);
			btnBrowse.Name = "btnBrowse";
			btnBrowse.Size = new System.Drawing.Size(92, 24);
			btnBrowse.TabIndex = 2;
			btnBrowse.Text = "&Browse...";
			btnBrowse.Click += new System.EventHandler(btnBrowse_Click);
			// 
			// btnClose
			// 
			btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnClose.Location = new System.Drawing.Point(392, 308);
			btnClose.Name = "btnClose";
			btnClose.Size = new System.Drawing.Size(92, 24);
			btnClose.TabIndex = 6;
			btnClose.Text = "&Close";
			btnClose.Click += new System.EventHandler(btnClose_Click);
			// 
			// btnGo
			// 
			btnGo.Location = new System.Drawing.Point(392, 280);
			btnGo.Name = "btnGo";
			btnGo.Size = new System.Drawing.Size(92, 24);
			btnGo.TabIndex = 5;
			btnGo.Text = "&Go";
			btnGo.Click += new System.EventHandler(btnGo_Click);
			// 
			// cbCreateDataLink
			// 
			cbCreateDataLink.Checked = true;
			cbCreateDataLink.CheckState = System.Windows.Forms.CheckState.Checked;
			cbCreateDataLink.Location = new System.Drawing.Point(16, 236);
			cbCreateDataLink.Name = "cbCreateDataLink";
			cbCreateDataLink.Size = new System.Drawing.Size(108, 16);
			cbCreateDataLink.TabIndex = 3;
			cbCreateDataLink.Tag = "Save";
			cbCreateDataLink.Text = "Create Data Link";
			cbCreateDataLink.CheckedChanged += new System.EventHandler(cbCreateDataLink_CheckedChanged);
			// 
			// cbCreateServerAlias
			// 
			cbCreateServerAlias.Checked = true;
			cbCreateServerAlias.CheckState = System.Windows.Forms.CheckState.Checked;
			cbCreateServerAlias.Location = new System.Drawing.Point(16, 128);
			cbCreateServerAlias.Name = "cbCreateServerAlias";
			cbCreateServerAlias.Size = new System.Drawing.Size(121, 16);
			cbCreateServerAlias.TabIndex = 1;
			cbCreateServerAlias.Tag = "Save";
			cbCreateServerAlias.Text = "Create Server Alias";
			cbCreateServerAlias.CheckedChanged += new System.EventHandler(cbCreateServerAlias_CheckedChanged);
			// 
			// cbOverwriteDataLink
			// 
			cbOverwriteDataLink.Checked = true;
			cbOverwriteDataLink.CheckState = System.Windows.Forms.CheckState.Checked;
			cbOverwriteDataLink.Location = new System.Drawing.Point(20, 44);
			cbOverwriteDataLink.Name = "cbOverwriteDataLink";
			cbOverwriteDataLink.Size = new System.Drawing.Size(260, 16);
			cbOverwriteDataLink.TabIndex = 2;
			cbOverwriteDataLink.Tag = "Save";
			cbOverwriteDataLink.Text = "Overwrite data link if it already exists";
			// 
			// cbOverwriteDatabase
			// 
			cbOverwriteDatabase.Location = new System.Drawing.Point(20, 60);
			cbOverwriteDatabase.Name = "cbOverwriteDatabase";
			cbOverwriteDatabase.Size = new System.Drawing.Size(260, 16);
			cbOverwriteDatabase.TabIndex = 5;
			cbOverwriteDatabase.Tag = "";
			cbOverwriteDatabase.Text = "Overwrite database if it already exists";
			// 
			// cbOverwriteOldestDataLink
			// 
			cbOverwriteOldestDataLink.Location = new System.Drawing.Point(20, 68);
			cbOverwriteOldestDataLink.Name = "cbOverwriteOldestDataLink";
			cbOverwriteOldestDataLink.Size = new System.Drawing.Size(260, 16);
			cbOverwriteOldestDataLink.TabIndex = 3;
			cbOverwriteOldestDataLink.Tag = "Save";
			cbOverwriteOldestDataLink.Text = "Overwrite the oldest data link if 10 already exist";
			// 
			// cbOverwriteServerAlias
			// 
			cbOverwriteServerAlias.Checked = true;
			cbOverwriteServerAlias.CheckState = System.Windows.Forms.CheckState.Checked;
			cbOverwriteServerAlias.Location = new System.Drawing.Point(20, 64);
			cbOverwriteServerAlias.Name = "cbOverwriteServerAlias";
			cbOverwriteServerAlias.Size = new System.Drawing.Size(260, 16);
			cbOverwriteServerAlias.TabIndex = 4;
			cbOverwriteServerAlias.Tag = "Save";
			cbOverwriteServerAlias.Text = "Overwrite server alias if it already exists";
			// 
			// label1
			// 
			label1.Location = new System.Drawing.Point(8, 12);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(104, 16);
			label1.TabIndex = 0;
			label1.Text = "Database File:";
			// 
			// label2
			// 
			label2.Location = new System.Drawing.Point(8, 36);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(104, 16);
			label2.TabIndex = 3;
			label2.Text = "Database Name:";
			// 
			// label3
			// 
			label3.Location = new System.Drawing.Point(8, 16);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(104, 16);
			label3.TabIndex = 0;
			label3.Text = "Server Alias Name:";
			// 
			// label4
			// 
			label4.Location = new System.Drawing.Point(8, 40);
			label4.Name = "label4";
			label4.Size = new System.Drawing.Size(104, 16);
			label4.TabIndex = 2;
			label4.Text = "sysdba Password:";
			// 
			// label5
			// 
			label5.Location = new System.Drawing.Point(8, 20);
			label5.Name = "label5";
			label5.Size = new System.Drawing.Size(104, 16);
			label5.TabIndex = 0;
			label5.Text = "Data Link Name:";
			// 
			// openFileDialog
			// 
			openFileDialog.Filter = "Backup Files (*.bak)|*.bak|Database Files (*.mdf)|*.mdf|All Files|*.*";
			// 
			// panel3
			// 
			panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			panel3.Controls.AddRange(new System.Windows.Forms.Control[] { cbBlankPassword, btnBrowse, tbDatabaseFile, label2, tbDatabaseName, label1, cbOverwriteDatabase });
			panel3.Location = new System.Drawing.Point(8, 8);
			panel3.Name = "panel3";
			panel3.Size = new System.Drawing.Size(480, 112);
			panel3.TabIndex = 0;
			// 
			// cbBlankPassword
			// 
			cbBlankPassword.Location = new System.Drawing.Point(20, 84);
			cbBlankPassword.Name = "cbBlankPassword";
			cbBlankPassword.Size = new System.Drawing.Size(260, 16);
			cbBlankPassword.TabIndex = 6;
			cbBlankPassword.Tag = "Save";
			cbBlankPassword.Text = "Blank the admin password";
			// 
			// tbDatabaseFile
			// 
			tbDatabaseFile.Location = new System.Drawing.Point(116, 8);
			tbDatabaseFile.Name = "tbDatabaseFile";
			tbDatabaseFile.Size = new System.Drawing.Size(340, 20);
			tbDatabaseFile.TabIndex = 1;
			tbDatabaseFile.Tag = "Save";
			tbDatabaseFile.Text = "";
			// 
			// tbDatabaseName
			// 
			tbDatabaseName.Location = new System.Drawing.Point(116, 32);
			tbDatabaseName.Name = "tbDatabaseName";
			tbDatabaseName.Size = new System.Drawing.Size(152, 20);
			tbDatabaseName.TabIndex = 4;
			tbDatabaseName.Tag = "Save";
			tbDatabaseName.Text = "";
			tbDatabaseName.TextChanged += new System.EventHandler(tbDatabaseName_TextChanged);
			// 
			// pnlCreateDataLink
			// 
			pnlCreateDataLink.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			pnlCreateDataLink.Controls.AddRange(new System.Windows.Forms.Control[] { cbMakeCurrent, cbOverwriteDataLink, cbOverwriteOldestDataLink, label5, tbDataLinkName });
			pnlCreateDataLink.Location = new System.Drawing.Point(8, 244);
			pnlCreateDataLink.Name = "pnlCreateDataLink";
			pnlCreateDataLink.Size = new System.Drawing.Size(292, 120);
			pnlCreateDataLink.TabIndex = 4;
			// 
			// cbMakeCurrent
			// 
			cbMakeCurrent.Checked = true;
			cbMakeCurrent.CheckState = System.Windows.Forms.CheckState.Checked;
			cbMakeCurrent.Location = new System.Drawing.Point(20, 92);
			cbMakeCurrent.Name = "cbMakeCurrent";
			cbMakeCurrent.Size = new System.Drawing.Size(260, 16);
			cbMakeCurrent.TabIndex = 4;
			cbMakeCurrent.Tag = "Save";
			cbMakeCurrent.Text = "Make this the current data link";
			// 
			// tbDataLinkName
			// 
			tbDataLinkName.Location = new System.Drawing.Point(116, 16);
			tbDataLinkName.Name = "tbDataLinkName";
			tbDataLinkName.Size = new System.Drawing.Size(152, 20);
			tbDataLinkName.TabIndex = 1;
			tbDataLinkName.Tag = "Save";
			tbDataLinkName.Text = "";
			// 
			// pnlCreateServerAlias
			// 
			pnlCreateServerAlias.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			pnlCreateServerAlias.Controls.AddRange(new System.Windows.Forms.Control[] { label3, label4, cbOverwriteServerAlias, tbAliasName, tbSysdbaPassword });
			pnlCreateServerAlias.Location = new System.Drawing.Point(8, 136);
			pnlCreateServerAlias.Name = "pnlCreateServerAlias";
			pnlCreateServerAlias.Size = new System.Drawing.Size(292, 92);
			pnlCreateServerAlias.TabIndex = 2;
			// 
			// tbAliasName
			// 
			tbAliasName.Location = new System.Drawing.Point(116, 12);
			tbAliasName.Name = "tbAliasName";
			tbAliasName.Size = new System.Drawing.Size(152, 20);
			tbAliasName.TabIndex = 1;
			tbAliasName.Tag = "Save";
			tbAliasName.Text = "";
			tbAliasName.TextChanged += new System.EventHandler(tbAliasName_TextChanged);
			// 
			// tbSysdbaPassword
			// 
			tbSysdbaPassword.Location = new System.Drawing.Point(116, 36);
			tbSysdbaPassword.Name = "tbSysdbaPassword";
			tbSysdbaPassword.PasswordChar = '*';
			tbSysdbaPassword.Size = new System.Drawing.Size(152, 20);
			tbSysdbaPassword.TabIndex = 3;
			tbSysdbaPassword.Text = "";
			// 
			// sbMain
			// 
			sbMain.Location = new System.Drawing.Point(0, 370);
			sbMain.Name = "sbMain";
			sbMain.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] { sbpMain });
			sbMain.ShowPanels = true;
			sbMain.Size = new System.Drawing.Size(494, 22);
			sbMain.SizingGrip = false;
			sbMain.TabIndex = 8;
			sbpMain.Text = " Ready";
			sbpMain.Width = 369;
			// 
			// settings
			// 
			settings.DataSetName = "Settings";
			settings.Locale = new System.Globalization.CultureInfo("en-AU");
			settings.Namespace = "http://tempuri.org/Settings.xsd";
			// 
			// btnAbout
			// 
			btnAbout.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnAbout.Location = new System.Drawing.Point(392, 336);
			btnAbout.Name = "btnAbout";
			btnAbout.Size = new System.Drawing.Size(92, 24);
			btnAbout.TabIndex = 7;
			btnAbout.Text = "&About";
			btnAbout.Click += new System.EventHandler(btnAbout_Click);
			// 
			// MainForm
			// 
			AcceptButton = btnGo;
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			CancelButton = btnClose;
			ClientSize = new System.Drawing.Size(494, 392);
			Controls.AddRange(new System.Windows.Forms.Control[] { btnAbout, sbMain, btnClose, panel3, cbCreateDataLink, pnlCreateDataLink, cbCreateServerAlias, pnlCreateServerAlias, btnGo });
			FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			MaximizeBox = false;
			Name = "MainForm";
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			Load += new EventHandler(MainForm_Load);
			Closed += new EventHandler(MainForm_Closed);
			panel3.ResumeLayout(false);
			pnlCreateDataLink.ResumeLayout(false);
			pnlCreateServerAlias.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(sbpMain)).EndInit();
			((System.ComponentModel.ISupportInitialize)(settings)).EndInit();
			ResumeLayout(false);
		}


		/// <summary>
		/// Windows Forms and the COM-based SQLDMO objects run on this single-threaded apartment
		/// thread.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.Run(new MainForm());
		}

		//-
		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// On a first run there is no file, so the designer defaults stand.
			if (File.Exists(_SettingsFile))
			{
				this.settings.ReadXml(_SettingsFile);
				// Only TextChanged is suppressed; CheckedChanged handlers still fire as check
				// boxes are restored, so panel enabling follows the restored values.
				this._isIgnoreTextChanged = true;
				this.RecursivelyRestoreControlValues(this);
				this._isIgnoreTextChanged = false;
			}
		}
		//-
		private void MainForm_Closed(object sender, System.EventArgs e)
		{
			this.RecursivelySaveControlValues(this);
			this.settings.WriteXml(_SettingsFile);
		}
		//-
		private void RecursivelyRestoreControlValues(System.Windows.Forms.Control Parent)
		{
			// Walks the whole control tree depth first; the panels have no tag, but the recursive
			// call still reaches the controls inside them.
			foreach (System.Windows.Forms.Control control in Parent.Controls)
			{
				if (((string)control.Tag) == "Save")
				{
					System.Data.DataRow[] dataRows = this.settings.ControlValues.Select("Control = '" + control.Name + "'");

					// No row leaves the designer value. Duplicate rows also leave it for this
					// load, and the extra rows are removed.
					if (dataRows.Length == 1)
					{
						// The Value column holds the stored value; a DBNull there makes the cast
						// fail.
						string value = (string)dataRows[0]["Value"];

						if (control is System.Windows.Forms.CheckBox)
						{
							// Text that isn't "True" or "False" leaves the check state as it was.
							try
							{
								((System.Windows.Forms.CheckBox)control).Checked = Boolean.Parse(value);
							}
							catch (System.FormatException)
							{
							}
						}
						else
						{
							control.Text = value;
						}
					}
					else
					{
						for (int index = 1; index < dataRows.Length; index++)
						{
							dataRows[index].Delete();
						}
					}
				}

				RecursivelyRestoreControlValues(control);
			}
		}
		//-
		private void RecursivelySaveControlValues(System.Windows.Forms.Control Parent)
		{
			// Same walk as the restore, creating a row for a control seen for the first time and
			// reusing the first of any duplicates.
			foreach (System.Windows.Forms.Control control in Parent.Controls)
			{
				if (((string)control.Tag) == "Save")
				{
					System.Data.DataRow[] dataRows = this.settings.ControlValues.Select("Control = '" + control.Name + "'");

					Settings.ControlValuesRow row;

					if (dataRows.Length == 0)
					{
						row = this.settings.ControlValues.NewControlValuesRow();
						row.Control = control.Name;
						this.settings.ControlValues.AddControlValuesRow(row);
					}
					else
					{
						row = (Settings.ControlValuesRow)dataRows[0];

						for (int index = 1; index < dataRows.Length; index++)
						{
							dataRows[index].Delete();
						}
					}

					// Check boxes are stored as "True" or "False", which Boolean.Parse reads back
					// on the next load.
					row.Value = control is System.Windows.Forms.CheckBox ? ((System.Windows.Forms.CheckBox)control).Checked.ToString() : control.Text;
				}

				RecursivelySaveControlValues(control);
			}
		}
		//-
		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			// Strips trailing path segments until an existing file or folder is found. Example:
			// with "C:\Data\Old\x.bak" where only C:\Data exists, the search tries the file, then
			// C:\Data\Old, then C:\Data, which becomes the starting folder.
			string path = this.tbDatabaseFile.Text;

			if (path.IndexOfAny(Path.InvalidPathChars) >= 0)
				openFileDialog.FileName = string.Empty;
			else
				while (true)
					if (File.Exists(path))
					{
						openFileDialog.FileName = path;
						break;
					}
					else if (Directory.Exists(path))
					{
						openFileDialog.InitialDirectory = path;
						break;
					}
					else
					{
						int i = path.LastIndexOf('\\');

						// Below 2 means no separator is left, or only a leading one, so the search
						// stops with no file preset; empty text ends here at once.
						if (i < 2)
						{
							openFileDialog.FileName = string.Empty;
							break;
						}
						else
							path = path.Substring(0, i);
					}

			// Only OK changes the text box; Cancel keeps the old path.
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
				this.tbDatabaseFile.Text = openFileDialog.FileName;
		}
		//-
		private void btnGo_Click(object sender, System.EventArgs e)
		{
			if (this._LastError != null) this.errorProvider.SetError(this._LastError, string.Empty);
			this._LastError = null;

			// The data links are Connection1, the current one, to at most Connection10, the oldest.
			RegistryKey dataLinkKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_DataLinkRegLocation, true);
			int dataLinkCount = 0;
			int dataLinkIndex = 0;

			// Counts consecutive Connection subkeys from 1, stopping at the first gap or at 10.
			// The position whose Alias equals the typed name is recorded, and a later match
			// overwrites an earlier one. Example: Connection1 to 3 exist and Connection2 is
			// "Test", giving a count of 3 and an index of 2.
			while (dataLinkKey != null && dataLinkCount < 10)
			{
				RegistryKey key = dataLinkKey.OpenSubKey("Connection" + (dataLinkCount + 1));
				if (key == null) break;
				dataLinkCount++;
				if (this.tbDataLinkName.Text.Equals(key.GetValue("Alias"))) dataLinkIndex = dataLinkCount;
				key.Close();
			}

			// The || chain stops at the first failure, so only one error shows. Alias and data
			// link checks run only when their boxes are checked.
			if (this.IsCheckFailed(!File.Exists(this.tbDatabaseFile.Text), this.tbDatabaseFile, "The database file does not exist.")
				|| this.IsCheckFailed(this.tbDatabaseName.Text.Length == 0, this.tbDatabaseName, "Enter the database name.")
				|| this.cbCreateServerAlias.Checked && (this.IsCheckFailed(this.tbAliasName.Text.Length == 0, this.tbAliasName, "Enter the server alias name.")
					|| this.IsCheckFailed(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_AliasRegLocation + @"\" + this.tbAliasName.Text) != null && !this.cbOverwriteServerAlias.Checked, this.tbAliasName, "The server alias already exists."))
				|| this.cbCreateDataLink.Checked && (this.IsCheckFailed(this.tbDataLinkName.Text.Length == 0, this.tbDataLinkName, "Enter the data link name.")
					|| this.IsCheckFailed(dataLinkIndex > 0 && !this.cbOverwriteDataLink.Checked, this.tbDataLinkName, "The data link already exists.")
					|| this.IsCheckFailed(dataLinkIndex == 0 && dataLinkCount == 10 && !this.cbOverwriteOldestDataLink.Checked, this.tbDataLinkName, "10 data links already exist.")))
				return;

			this._ProgressBar.Value = 0;
			SQLServer server = new SQLServer();

			try
			{
				this.SetStatus("Connecting...");
				// Windows authentication to the default instance on this machine.
				server.LoginSecure = true;
				server.Connect("(local)");

				bool isExisting = this.FindDatabase(server) != null;
				// Returning here still reaches the finally block, which disconnects.
				if (this.IsCheckFailed(isExisting && !this.cbOverwriteDatabase.Checked, this.tbDatabaseName, "The database already exists.")) return;

				if (isExisting)
				{
					this.SetStatus("Dropping the database...");
					server.KillDatabase(this.tbDatabaseName.Text);
				}

				// Path without extension. Example: data root C:\MSSQL and name Sales give
				// C:\MSSQL\Data\Sales, completed later as Sales.mdf or Sales_log.ldf.
				string dataFile = server.Registry.SQLDataRoot + @"\Data\" + this.tbDatabaseName.Text;

				// The comparison ignores case, so .BAK also restores; every other extension is
				// copied and attached.
				if (string.Compare(Path.GetExtension(this.tbDatabaseFile.Text), ".bak", true) == 0)
				{
					this.SetStatus("Restoring...");
					Restore restore = new Restore();
					restore.Action = SQLDMO_RESTORE_TYPE.SQLDMORestore_Database;
					restore.Database = this.tbDatabaseName.Text;
					restore.Files = this.tbDatabaseFile.Text;

					// Each file of the backup goes into the server's data folder, named after the
					// database: the data file as .mdf and the log as _log.ldf.
					QueryResults fileList = restore.ReadFileList(server);
					string relocateFiles = string.Empty;

					for (int row = 1; row <= fileList.Rows; row++)
					{
						// Column 1 is the logical file name and column 3 is compared with "L".
						// Example: "[Sales_Data],[...\Sales.mdf],[Sales_Log],[...\Sales_log.ldf]".
						relocateFiles += (row > 1 ? "," : "") + "[" + fileList.GetColumnString(row, 1) + "],[" + dataFile + (fileList.GetColumnString(row, 3) == "L" ? "_log.ldf" : ".mdf") + "]";
					}

					restore.RelocateFiles = relocateFiles;
					// Restore progress percentages drive the progress bar through Go_Progress.
					restore.PercentComplete += new RestoreSink_PercentCompleteEventHandler(this.Go_Progress);
					restore.SQLRestore(server);
				}
				else
				{
					this.CopyFileWithProgress(this.tbDatabaseFile.Text, dataFile + ".mdf");
					this.SetStatus("Attaching...");
					server.AttachDBWithSingleFile(this.tbDatabaseName.Text, dataFile + ".mdf");
				}

				if (this.cbBlankPassword.Checked)
				{
					this.SetStatus("Blanking the admin password...");
					// The database is looked up again because the steps above created or replaced
					// it.
					this.FindDatabase(server).ExecuteImmediate("UPDATE sysdba.USERSECURITY SET PASSWORD = '' WHERE USERID = 'ADMIN'");
				}

				if (this.cbCreateServerAlias.Checked)
				{
					this.SetStatus("Creating the server alias...");
					// The alias reaches this machine's SQL Server as sysdba, and the typed
					// password is stored as a registry value.
					RegistryKey aliasKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(_AliasRegLocation + @"\" + this.tbAliasName.Text);
					aliasKey.SetValue("Provider", "SQLOLEDB.1");
					aliasKey.SetValue("Data Source", Environment.MachineName);
					aliasKey.SetValue("Initial Catalog", this.tbDatabaseName.Text);
					aliasKey.SetValue("User ID", "sysdba");
					aliasKey.SetValue("Password", this.tbSysdbaPassword.Text);
					aliasKey.Close();

					// The server reads its aliases when it starts, so a running one is restarted.
					ServiceController service = new ServiceController(_SLXServerServiceName);

					// A stopped service is left stopped. If the service isn't installed, reading
					// Status throws, so Go fails after the alias is already written.
					if (service.Status == ServiceControllerStatus.Running)
					{
						this.SetStatus("Restarting the server...");
						service.Stop();
						service.WaitForStatus(ServiceControllerStatus.Stopped);
						service.Start();
						service.WaitForStatus(ServiceControllerStatus.Running);
					}
				}

				if (this.cbCreateDataLink.Checked)
				{
					this.SetStatus("Creating the data link...");
					// Created when no data links exist yet; in that case the count and index are
					// both 0, so the new link goes into Connection1.
					if (dataLinkKey == null) dataLinkKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_DataLinkRegLocation);

					// A data link of that name is replaced in its place; a new one goes after the
					// last, or over the oldest when 10 exist.
					int index = dataLinkIndex > 0 ? dataLinkIndex : Math.Min(dataLinkCount + 1, 10);

					// To make it current, the data links before its place move down one, which
					// leaves index at 1.
					for (; this.cbMakeCurrent.Checked && index > 1; index--)
					{
						// Example with 10 links and no match: index is 10, Connection9 to 1 are
						// copied into 10 to 2, so the old Connection10 is lost and the new link
						// becomes Connection1.
						RegistryKey key = dataLinkKey.OpenSubKey("Connection" + (index - 1));
						SortedList values = new SortedList();
						foreach (string valueName in key.GetValueNames()) values[valueName] = key.GetValue(valueName);
						key.Close();
						this.WriteDataLinkDetails(dataLinkKey, index, values);
					}

					SortedList details = new SortedList();
					details["Alias"] = this.tbDataLinkName.Text;
					details["Provider"] = "SLXOLEDB.1";
					details["Data Source"] = Environment.MachineName;
					// The catalog is the server alias name, so the data link depends on the alias
					// written above.
					details["Initial Catalog"] = this.tbAliasName.Text;
					this.WriteDataLinkDetails(dataLinkKey, index, details);
					dataLinkKey.Close();
				}

				this.SetStatus("Done");
			}
			catch (Exception ex)
			{
				// Steps finished before the exception stay done; nothing is rolled back.
				this.SetStatus("Go failed");
				MessageBox.Show(this, ex.Message, MainForm._ApplicationTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				server.DisConnect();
			}
		}
		//-
		private bool IsCheckFailed(bool IsFailed, Control Control, string Message)
		{
			// Returns its input so checks can be chained with ||; on failure it shows the icon,
			// focuses the control and remembers it for clearing.
			if (IsFailed)
			{
				this.errorProvider.SetError(Control, Message);
				Control.Focus();
				this._LastError = Control;
				this.SetStatus("Ready");
			}

			return IsFailed;
		}
		//-
		private Database FindDatabase(SQLServer Server)
		{
			// Linear scan by name, ignoring case; returns null when no database matches.
			foreach (Database database in Server.Databases)
			{
				if (string.Compare(database.Name, this.tbDatabaseName.Text, true) == 0) return database;
			}

			return null;
		}
        //------------------------------------------------------------------------
		private void WriteDataLinkDetails(RegistryKey DataLinkKey, int Index, SortedList Values)
		{
			// Opened writable, or created if missing, and closed even when writing a value fails.
			RegistryKey subkey = DataLinkKey.OpenSubKey("Connection" + Index, true);

			if (subkey == null) subkey = DataLinkKey.CreateSubKey("Connection" + Index);

			try
			{
				foreach (string valueName in Values.Keys)
				{
					subkey.SetValue(valueName, Values[valueName]);
				}
			}
			finally
			{
				subkey.Close();
			}
		}

        //------------------------------------------------------------------------
		private void Go_Progress(string Message, int Percent)
		{
			// Restore callbacks arrive on the UI thread, so DoEvents lets the bar repaint while
			// SQLRestore is still running.
			this._ProgressBar.Value = Percent;
			Application.DoEvents();
		}

        //------------------------------------------------------------------------
		private void CopyFileWithProgress(string SourceFile, string DestinationFile)
		{
			this.sbpMain.Text = " Copying...";
			Application.DoEvents();

			using (FileStream source = new FileStream(SourceFile, FileMode.Open, FileAccess.Read))
			using (FileStream destination = new FileStream(DestinationFile, FileMode.Create, FileAccess.Write))
			{
				long limit = source.Length;
				// Sized so the file is read in about ten chunks, giving roughly ten progress
				// steps; the +1 keeps the buffer non-empty for a zero-length file. Example: a
				// 1,000,005-byte file gives a 100,001-byte buffer and 10 full reads. The cast
				// comes after dividing, so a file over 2 GB still gives the right size.
				int bufferSize = (int)(limit / 10 + 1);
				byte[] buffer = new byte[bufferSize];

				while (source.Position < limit)
				{
					int iRead = source.Read(buffer, 0, bufferSize);
					destination.Write(buffer, 0, iRead);
					// With the default step of 10 and the bar reset to 0 before Go, the ten or so
					// chunks fill the bar to 100.
					this._ProgressBar.PerformStep();
					Application.DoEvents();
				}
			}
		}

        //------------------------------------------------------------------------
		private void SetStatus(string Status)
		{
			// The leading space matches the padding of " Ready" set in the designer.
			this.sbpMain.Text = " " + Status;
			Application.DoEvents();
		}
        //------------------------------------------------------------------------
		private void cbCreateServerAlias_CheckedChanged(object sender, System.EventArgs e)
		{
			// A data link needs the alias, since its catalog is the alias name, so unchecking the
			// alias also unchecks and disables the data link.
			bool Enabled = this.cbCreateServerAlias.Checked;
			this.pnlCreateServerAlias.Enabled = Enabled;
			this.cbCreateDataLink.Enabled = Enabled;

			if (!Enabled) this.cbCreateDataLink.Checked = false;
		}
        //------------------------------------------------------------------------
		private void cbCreateDataLink_CheckedChanged(object sender, System.EventArgs e)
		{
			this.pnlCreateDataLink.Enabled = this.cbCreateDataLink.Checked;
		}
		//-
		private void tbDatabaseName_TextChanged(object sender, System.EventArgs e)
		{
			// Typing a database name fills both the alias and data link names. Setting the alias
			// text also fires tbAliasName_TextChanged, which writes the same text again.
			if (!this._isIgnoreTextChanged)
			{
				string text = this.tbDatabaseName.Text;
				this.tbAliasName.Text = text;
				this.tbDataLinkName.Text = text;
			}
		}
		//-
		private void tbAliasName_TextChanged(object sender, System.EventArgs e)
		{
			if (!this._isIgnoreTextChanged) this.tbDataLinkName.Text = this.tbAliasName.Text;
		}
        //------------------------------------------------------------------------
		private void btnClose_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
		//-
		private void btnAbout_Click(object sender, System.EventArgs e)
		{
			// The same AboutForm instance, built in the constructor, is reused on every click.
			this._AboutForm.ShowDialog(this);
		}
	}
}
