/*
 * Runs MainForm end to end against the SQLDMO and ServiceController stubs. The constructor empties
 * a shared temp data root, points SQLDMO_DATAROOT at it, deletes settings.xml beside the program
 * and both SalesLogix registry trees, then opens a form. Each test sets controls found by name,
 * clicks btnGo and reads the outcome from files under the root, the registry, console lines or the
 * form's error provider. All tests share that folder, variable, file and keys, so the assembly
 * attribute turns off parallel runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrireDor.QuickDBSetup.Tests
{
	// Each test drives the real MainForm; the databases go to a data root of its own, and the
	// registry keys it reads are set up by the test.
	public class MainFormTests : IDisposable
	{
		private static string root = Path.Combine(Path.GetTempPath(), "QuickDBSetup.Tests");
		private MainForm form;

		public MainFormTests()
		{
			if (Directory.Exists(root)) Directory.Delete(root, true);
			Directory.CreateDirectory(root);
			// The stub's Registry reads this variable on each access, so catalogue.txt and the
			// Data folder land under root for everything the form does afterwards.
			Environment.SetEnvironmentVariable("SQLDMO_DATAROOT", root);
			// Deleted so values saved by an earlier test's form are not loaded into this one.
			File.Delete(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "settings.xml"));
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\SalesLogix", false);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\SalesLogix", false);
			this.form = Open();
		}

		public void Dispose()
		{
			this.form.Close();
		}

		/// <summary>
		/// Show, not the constructor alone, raises the form's Load event.
		/// </summary>
		private static MainForm Open()
		{
			MainForm form = new MainForm();
			form.Show();
			return form;
		}

		/// <summary>
		/// Searching with true reaches controls inside panels; an unknown name makes [0] throw, and
		/// a control of another type fails the cast.
		/// </summary>
		private T Find<T>(string name) where T : Control
		{
			return (T)this.form.Controls.Find(name, true)[0];
		}

		private string Error(string name)
		{
			// errorProvider is a private field, so it is read by reflection; GetError gives an
			// empty string for a control with no error, which is what the tests compare against.
			ErrorProvider errorProvider = (ErrorProvider)typeof(MainForm).GetField("errorProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.form);
			return errorProvider.GetError(this.Find<Control>(name));
		}

		/// <summary>
		/// The file's name and its text are both the given word, so DataFile("data") writes "data"
		/// to root/data.mdf; asserts read a file's text back to tell which source landed where.
		/// </summary>
		private static string DataFile(string content)
		{
			string file = Path.Combine(root, content + ".mdf");
			File.WriteAllText(file, content);
			return file;
		}

		/// <summary>
		/// Typing the name also copies it into the alias and data link boxes, so any alias set
		/// before Go is replaced by the database name.
		/// </summary>
		private void Go(string file, string name)
		{
			this.Find<TextBox>("tbDatabaseFile").Text = file;
			this.Find<TextBox>("tbDatabaseName").Text = name;
			this.Find<Button>("btnGo").PerformClick();
		}

		/// <summary>
		/// Creates or reopens Connection1 to Connection&lt;count&gt; with aliases L1, L2 and so on;
		/// reopened keys keep their other values and only Alias is reset.
		/// </summary>
		private static void DataLinks(int count)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SalesLogix\ADOLogin");
			for (int i = 1; i <= count; i++) key.CreateSubKey("Connection" + i).SetValue("Alias", "L" + i);
		}

		private static string DataLink(int index, string valueName)
		{
			RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\SalesLogix\ADOLogin\Connection" + index);
			return key == null ? null : (string)key.GetValue(valueName);
		}

		/// <summary>
		/// Everything typed comes back except the password, which returns empty, and the overwrite
		/// box, which returns unchecked.
		/// </summary>
		[Fact]
		public void SavedValuesComeBackAtTheNextStart()
		{
			this.Find<TextBox>("tbDatabaseName").Text = "Sales";
			this.Find<TextBox>("tbAliasName").Text = "SalesAlias";
			this.Find<TextBox>("tbSysdbaPassword").Text = "secret";
			this.Find<CheckBox>("cbBlankPassword").Checked = true;
			this.Find<CheckBox>("cbOverwriteDatabase").Checked = true;
			this.form.Close();

			this.form = Open();
			Assert.Equal("Sales", this.Find<TextBox>("tbDatabaseName").Text);
			Assert.Equal("SalesAlias", this.Find<TextBox>("tbAliasName").Text);
			Assert.Equal("SalesAlias", this.Find<TextBox>("tbDataLinkName").Text);
			Assert.True(this.Find<CheckBox>("cbBlankPassword").Checked);
			Assert.Equal("", this.Find<TextBox>("tbSysdbaPassword").Text);
			Assert.False(this.Find<CheckBox>("cbOverwriteDatabase").Checked);
		}

		[Fact]
		public void NamesAndPanelsFollowTheirControls()
		{
			this.Find<TextBox>("tbDatabaseName").Text = "Sales";
			Assert.Equal("Sales", this.Find<TextBox>("tbAliasName").Text);
			Assert.Equal("Sales", this.Find<TextBox>("tbDataLinkName").Text);
			this.Find<TextBox>("tbAliasName").Text = "SalesAlias";
			Assert.Equal("SalesAlias", this.Find<TextBox>("tbDataLinkName").Text);

			// Unchecking the server alias box also unchecks and disables the data link box, and
			// with it the data link panel.
			this.Find<CheckBox>("cbCreateDataLink").Checked = false;
			Assert.False(this.Find<Panel>("pnlCreateDataLink").Enabled);
			this.Find<CheckBox>("cbCreateDataLink").Checked = true;
			this.Find<CheckBox>("cbCreateServerAlias").Checked = false;
			Assert.False(this.Find<Panel>("pnlCreateServerAlias").Enabled);
			Assert.False(this.Find<CheckBox>("cbCreateDataLink").Enabled);
			Assert.False(this.Find<CheckBox>("cbCreateDataLink").Checked);
			Assert.False(this.Find<Panel>("pnlCreateDataLink").Enabled);
		}

		/// <summary>
		/// The zip holds SalesData.mdf (4 bytes) and SalesLog.ldf (3 bytes); the form must relocate
		/// them to Data/Sales.mdf and Data/Sales_log.ldf, and the blank-password update lands in
		/// the stub's Sales.sql log.
		/// </summary>
		[Fact]
		public void GoRestoresABackupAndBlanksThePassword()
		{
			string backup = Path.Combine(root, "sales.bak");
			using (ZipArchive archive = ZipFile.Open(backup, ZipArchiveMode.Create))
			{
				archive.CreateEntryFromFile(DataFile("data"), "SalesData.mdf");
				archive.CreateEntryFromFile(DataFile("log"), "SalesLog.ldf");
			}
			this.Find<CheckBox>("cbCreateServerAlias").Checked = false;
			this.Find<CheckBox>("cbBlankPassword").Checked = true;

			this.Go(backup, "Sales");
			Assert.Equal("data", File.ReadAllText(Path.Combine(root, "Data", "Sales.mdf")));
			Assert.Equal("log", File.ReadAllText(Path.Combine(root, "Data", "Sales_log.ldf")));
			Assert.Contains("UPDATE sysdba.USERSECURITY SET PASSWORD = '' WHERE USERID = 'ADMIN'", File.ReadAllText(Path.Combine(root, "Data", "Sales.sql")));
			// The stub's last progress event has 7 of 7 bytes done, so 7 * 100 / 7 gives 100.
			Assert.Equal(100, this.Find<StatusBar>("sbMain").Controls.OfType<ProgressBar>().Single().Value);
		}

		[Fact]
		public void GoAttachesADataFile()
		{
			this.Find<CheckBox>("cbCreateServerAlias").Checked = false;
			Directory.CreateDirectory(Path.Combine(root, "Data"));
			// A longer file already sits at the target; reading back exactly "data" shows it was
			// replaced whole, not written over from the start.
			File.WriteAllText(Path.Combine(root, "Data", "Sales.mdf"), "a longer file left there");

			this.Go(DataFile("data"), "Sales");
			Assert.Equal("data", File.ReadAllText(Path.Combine(root, "Data", "Sales.mdf")));
			Assert.StartsWith("Sales\t", File.ReadAllText(Path.Combine(root, "catalogue.txt")));
			Assert.False(File.Exists(Path.Combine(root, "Data", "Sales.sql")));
		}

		[Fact]
		public void GoOverwritesAnExistingDatabaseOnlyWhenAsked()
		{
			this.Find<CheckBox>("cbCreateServerAlias").Checked = false;
			this.Go(DataFile("old"), "Sales");

			// The stub's Add refuses a name already in catalogue.txt, so without the overwrite box
			// the form marks the name box and the old file stays.
			this.Go(DataFile("new"), "Sales");
			Assert.NotEqual("", this.Error("tbDatabaseName"));
			Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Data", "Sales.mdf")));

			this.Find<CheckBox>("cbOverwriteDatabase").Checked = true;
			this.Go(DataFile("new"), "Sales");
			Assert.Equal("", this.Error("tbDatabaseName"));
			Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Data", "Sales.mdf")));
		}

		/// <summary>
		/// An empty name clears the file box's error and marks the name box, and the absent
		/// catalogue.txt shows nothing was attached.
		/// </summary>
		[Fact]
		public void GoChecksTheDatabaseFileAndName()
		{
			this.Go(Path.Combine(root, "missing.mdf"), "Sales");
			Assert.NotEqual("", this.Error("tbDatabaseFile"));

			this.Go(DataFile("data"), "");
			Assert.Equal("", this.Error("tbDatabaseFile"));
			Assert.NotEqual("", this.Error("tbDatabaseName"));
			Assert.False(File.Exists(Path.Combine(root, "catalogue.txt")));
		}

		[Fact]
		public void GoWritesTheServerAliasAndRestartsTheServer()
		{
			RegistryKey alias = Registry.LocalMachine.CreateSubKey(@"Software\SalesLogix\Aliases\Sales");
			alias.SetValue("Password", "old");
			this.Find<CheckBox>("cbCreateDataLink").Checked = false;
			this.Find<CheckBox>("cbOverwriteServerAlias").Checked = false;
			this.Find<TextBox>("tbSysdbaPassword").Text = "secret";

			this.Go(DataFile("data"), "Sales");
			Assert.NotEqual("", this.Error("tbAliasName"));
			Assert.Equal("old", alias.GetValue("Password"));

			// Output is captured only around this click, which reuses the file and name Go left;
			// (.|\n)* in the pattern spans lines, so the stub's Stopped line must come before
			// Running.
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			this.Find<CheckBox>("cbOverwriteServerAlias").Checked = true;
			this.Find<Button>("btnGo").PerformClick();
			Console.SetOut(stdout);
			alias = Registry.LocalMachine.OpenSubKey(@"Software\SalesLogix\Aliases\Sales");
			Assert.Equal("secret", alias.GetValue("Password"));
			Assert.Equal("Sales", alias.GetValue("Initial Catalog"));
			Assert.Equal("sysdba", alias.GetValue("User ID"));
			Assert.Matches("Stopped(.|\n)*Running", output.ToString());
		}

		[Fact]
		public void GoPlacesTheDataLink()
		{
			DataLinks(3);
			this.Find<CheckBox>("cbMakeCurrent").Checked = false;
			// Typing L2 makes the alias L2 too, so Connection2 is filled in and no Connection4 is
			// made.
			this.Go(DataFile("data"), "L2");
			Assert.Equal("L2", DataLink(2, "Initial Catalog"));
			Assert.Null(DataLink(4, "Alias"));

			this.Find<CheckBox>("cbMakeCurrent").Checked = true;
			this.Go(DataFile("data"), "New");
			// With make-current on, New takes Connection1 and L1, L2, L3 each move down one;
			// Connection3's Initial Catalog of L2 shows its other values moved with it.
			Assert.Equal(new[] { "New", "L1", "L2", "L3" }, new[] { DataLink(1, "Alias"), DataLink(2, "Alias"), DataLink(3, "Alias"), DataLink(4, "Alias") });
			Assert.Equal("L2", DataLink(3, "Initial Catalog"));

			DataLinks(10);
			this.Find<CheckBox>("cbOverwriteOldestDataLink").Checked = true;
			this.Find<CheckBox>("cbMakeCurrent").Checked = false;
			// Ten links fill the list; with overwrite-oldest on, Newest replaces Connection10
			// while Connection9 keeps L9.
			this.Go(DataFile("data"), "Newest");
			Assert.Equal("Newest", DataLink(10, "Alias"));
			Assert.Equal("L9", DataLink(9, "Alias"));
		}

		[Fact]
		public void GoChecksTheAliasAndDataLink()
		{
			DataLinks(10);
			this.Find<CheckBox>("cbOverwriteDataLink").Checked = false;
			this.Find<TextBox>("tbDatabaseFile").Text = DataFile("data");
			this.Find<TextBox>("tbDatabaseName").Text = "Sales";
			// Set after the name, since typing the name would refill the alias box.
			this.Find<TextBox>("tbAliasName").Text = "";
			this.Find<Button>("btnGo").PerformClick();
			Assert.NotEqual("", this.Error("tbAliasName"));

			this.Find<TextBox>("tbAliasName").Text = "L1";
			this.Find<Button>("btnGo").PerformClick();
			Assert.Equal("The data link already exists.", this.Error("tbDataLinkName"));

			this.Find<TextBox>("tbAliasName").Text = "New";
			this.Find<Button>("btnGo").PerformClick();
			// Ten links and a new name: Connection10 is unchanged, and no catalogue.txt shows
			// these checks stop Go before anything is attached.
			Assert.Equal("10 data links already exist.", this.Error("tbDataLinkName"));
			Assert.Equal("L10", DataLink(10, "Alias"));
			Assert.False(File.Exists(Path.Combine(root, "catalogue.txt")));
		}
	}
}
