/*
 * A typed DataSet holding one table, ControlValues, with two string columns, Control and Value.
 * The table overrides the row type and the row builder so that its rows are ControlValuesRow
 * objects, whose properties read and write those columns by name. A caller takes a row from
 * NewControlValuesRow, fills it, then adds it with AddControlValuesRow.
 */
using System;
using System.Data;

namespace BrireDor.QuickDBSetup
{
	// The form's saved values: one row a control, its name and its value, kept in settings.xml.
	public class Settings : DataSet
	{
		private ControlValuesDataTable tableControlValues;

		public Settings()
		{
			this.tableControlValues = new ControlValuesDataTable();
			this.Tables.Add(this.tableControlValues);
		}

		public ControlValuesDataTable ControlValues
		{
			get { return this.tableControlValues; }
		}

		//-
		public class ControlValuesDataTable : DataTable
		{
			public ControlValuesDataTable() : base("ControlValues")
			{
				this.Columns.Add("Control", typeof(string));
				this.Columns.Add("Value", typeof(string));
			}

			public ControlValuesRow NewControlValuesRow()
			{
				return (ControlValuesRow)this.NewRow();
			}

			public void AddControlValuesRow(ControlValuesRow row)
			{
				this.Rows.Add(row);
			}

			protected override Type GetRowType()
			{
				return typeof(ControlValuesRow);
			}

			/// <summary>
			/// NewRow builds each row here, which is why the cast in NewControlValuesRow succeeds.
			/// </summary>
			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new ControlValuesRow(builder);
			}
		}

		//-
		public class ControlValuesRow : DataRow
		{
			internal ControlValuesRow(DataRowBuilder rb) : base(rb)
			{
			}

			public string Control
			{
				// A column left unset holds DBNull, and this cast then throws InvalidCastException
				// instead of giving null.
				get { return (string)this["Control"]; }
				set { this["Control"] = value; }
			}

			public string Value
			{
				get { return (string)this["Value"]; }
				set { this["Value"] = value; }
			}
		}
	}
}
