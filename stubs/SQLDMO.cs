// A plain stand-in for SQL-DMO, the Windows COM library through which the program drives the
// local database server; it is not a database server. Each database is kept as its files under a
// data root, the environment variable SQLDMO_DATAROOT or else ~/.local/share/SQLDMO, and listed in
// catalogue.txt there, a line a database: its name and its files, tab-separated. A backup (.bak) is
// a zip archive of the database's files, each entry named by its logical name, a log with ".ldf".
// Each statement run on a database is appended to a ".sql" log beside its data file.
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;

namespace SQLDMO
{
	public delegate void RestoreSink_PercentCompleteEventHandler(string Message, int Percent);

	public enum SQLDMO_RESTORE_TYPE
	{
		SQLDMORestore_Database = 0
	}

	//-
	public class Registry
	{
		public string SQLDataRoot
		{
			get { return Environment.GetEnvironmentVariable("SQLDMO_DATAROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SQLDMO"); }
		}
	}

	//-
	public class SQLServer
	{
		/// <summary>
		/// Stored but read by nothing in this stub; in SQL-DMO it chooses Windows authentication
		/// for Connect.
		/// </summary>
		public bool LoginSecure { get; set; }

		public Registry Registry
		{
			get { return new Registry(); }
		}

		private string Catalogue
		{
			get { return Path.Combine(this.Registry.SQLDataRoot, "catalogue.txt"); }
		}

		public Databases Databases
		{
			get
			{
				Databases databases = new Databases();
				if (File.Exists(this.Catalogue))
					foreach (string line in File.ReadAllLines(this.Catalogue))
						databases.Add(new Database(line.Split('\t')));
				return databases;
			}
		}

		/// <summary>
		/// Ignores the server name, login and password and only creates the Data folder under the
		/// data root, unlike SQL-DMO's Connect, which opens a connection to the named server.
		/// </summary>
		public void Connect(object ServerName = null, object Login = null, object Password = null)
		{
			Directory.CreateDirectory(Path.Combine(this.Registry.SQLDataRoot, "Data"));
		}

		/// <summary>
		/// Does nothing in this stub; SQL-DMO's DisConnect closes the server connection.
		/// </summary>
		public void DisConnect()
		{
		}

		public void KillDatabase(string DatabaseName)
		{
			if (this.Find(DatabaseName) == null) throw new InvalidOperationException("Database '" + DatabaseName + "' does not exist.");

			ArrayList lines = new ArrayList();
			foreach (Database database in this.Databases)
				if (string.Compare(database.Name, DatabaseName, true) != 0) lines.Add(string.Join("\t", database.Entry));
				else for (int i = 1; i < database.Entry.Length; i++) File.Delete(database.Entry[i]);
			File.WriteAllLines(this.Catalogue, (string[])lines.ToArray(typeof(string)));
		}

		public void AttachDBWithSingleFile(string DatabaseName, string DataFile)
		{
			if (!File.Exists(DataFile)) throw new FileNotFoundException("Cannot open the data file '" + DataFile + "'.");
			this.Add(DatabaseName, DataFile);
		}

		internal Database Find(string DatabaseName)
		{
			foreach (Database database in this.Databases)
				if (string.Compare(database.Name, DatabaseName, true) == 0) return database;
			return null;
		}

		internal void Add(string DatabaseName, params string[] Files)
		{
			if (this.Find(DatabaseName) != null) throw new InvalidOperationException("Database '" + DatabaseName + "' already exists.");
			File.AppendAllText(this.Catalogue, DatabaseName + "\t" + string.Join("\t", Files) + Environment.NewLine);
		}
	}

	//-
	public class Databases : IEnumerable
	{
		private ArrayList list = new ArrayList();

		internal void Add(Database database)
		{
			this.list.Add(database);
		}

		public IEnumerator GetEnumerator()
		{
			return this.list.GetEnumerator();
		}
	}

	//-
	public class Database
	{
		internal string[] Entry;

		internal Database(string[] Entry)
		{
			this.Entry = Entry;
		}

		public string Name
		{
			get { return this.Entry[0]; }
		}

		public void ExecuteImmediate(string Command)
		{
			File.AppendAllText(Path.ChangeExtension(this.Entry[1], ".sql"), Command + Environment.NewLine);
		}
	}

	//-
	public class QueryResults
	{
		private string[][] rows;

		internal QueryResults(string[][] rows)
		{
			this.rows = rows;
		}

		public int Rows
		{
			get { return this.rows.Length; }
		}

		public string GetColumnString(int Row, int Column)
		{
			return this.rows[Row - 1][Column - 1];
		}
	}

	//-
	public class Restore
	{
		public SQLDMO_RESTORE_TYPE Action { get; set; }
		public string Database { get; set; }
		public string Files { get; set; }
		public string RelocateFiles { get; set; }
		public event RestoreSink_PercentCompleteEventHandler PercentComplete;

		// Rows of logical name, physical name and type: "D" for data, "L" for a log.
		public QueryResults ReadFileList(SQLServer ServerObject)
		{
			using (ZipArchive archive = ZipFile.OpenRead(this.Files))
			{
				string[][] rows = new string[archive.Entries.Count][];
				for (int i = 0; i < rows.Length; i++)
				{
					string name = archive.Entries[i].FullName;
					rows[i] = new string[] { Path.GetFileNameWithoutExtension(name), name, Path.GetExtension(name).ToLower() == ".ldf" ? "L" : "D" };
				}
				return new QueryResults(rows);
			}
		}

		// RelocateFiles reads "[logical],[physical],[logical],[physical]...".
		public void SQLRestore(SQLServer ServerObject)
		{
			if (ServerObject.Find(this.Database) != null) throw new InvalidOperationException("Database '" + this.Database + "' already exists.");

			Hashtable relocations = new Hashtable(StringComparer.OrdinalIgnoreCase);
			string[] parts = this.RelocateFiles.Trim('[', ']').Split(new string[] { "],[" }, StringSplitOptions.None);
			for (int i = 0; i + 1 < parts.Length; i += 2) relocations[parts[i]] = parts[i + 1];

			using (ZipArchive archive = ZipFile.OpenRead(this.Files))
			{
				long total = 0, done = 0;
				foreach (ZipArchiveEntry entry in archive.Entries) total += entry.Length;

				string[] targets = new string[archive.Entries.Count];
				for (int i = 0; i < targets.Length; i++)
				{
					ZipArchiveEntry entry = archive.Entries[i];
					targets[i] = (string)relocations[Path.GetFileNameWithoutExtension(entry.FullName)];
					if (targets[i] == null) throw new InvalidOperationException("No place is given for the file '" + entry.FullName + "'.");

					byte[] buffer = new byte[65536];
					using (Stream source = entry.Open())
					using (FileStream destination = new FileStream(targets[i], FileMode.Create, FileAccess.Write))
						for (int read; (read = source.Read(buffer, 0, buffer.Length)) > 0; )
						{
							destination.Write(buffer, 0, read);
							done += read;
							int percent = (int)(done * 100 / total);
							if (this.PercentComplete != null) this.PercentComplete(percent + " percent restored.", percent);
						}
				}
				ServerObject.Add(this.Database, targets);
			}
		}
	}
}
