// Stand-in for the PowerBuilder DataWindow runtime (Sybase.DataWindow), which Puma's label
// printing (Action.PrintLabel) and Maxpos drive and which exists only on Windows. It keeps the
// rows it is given, describes the SELECT of the object it is given (see DataWindowControl.cs)
// and prints nothing: Print() writes a line to the log instead.
using System;
using System.Collections.Generic;
using g;

namespace Sybase.DataWindow
{
	public class DataStore
	{
		private readonly List<xdic> _rows = new List<xdic>();

		public string LibraryList { get; set; } = string.Empty;
		public string DataObject { get; private set; } = string.Empty;
		private DataWindowObjectDefinition _def;
		private string _object = string.Empty;

		public string DataWindowObject
		{
			get { return _object; }
			set
			{
				_object = value ?? string.Empty;
				_def = DataWindowObjectDefinition.Load(LibraryList, _object);
			}
		}

		public int Create(string syntax)
		{
			DataObject = syntax ?? string.Empty;
			return 1;
		}

		/// <summary>The SELECT of the object; nothing else is described.</summary>
		public string Describe(string what)
		{
			if (_def != null && string.Equals((what ?? string.Empty).Trim(), "DataWindow.Table.Select", StringComparison.OrdinalIgnoreCase)) return _def.Select;
			return string.Empty;
		}

		public string Modify(string change)
		{
			return string.Empty;
		}

		public int InsertRow(int before)
		{
			_rows.Add(new xdic());
			return _rows.Count;
		}

		public int SetItemString(int row, string column, string value) { return Set(row, column, value); }
		public int SetItemDecimal(int row, string column, decimal value) { return Set(row, column, value); }
		public int SetItemDateTime(int row, string column, DateTime value) { return Set(row, column, value); }

		private int Set(int row, string column, object value)
		{
			if (row < 1 || row > _rows.Count) return -1;
			_rows[row - 1][column] = value;
			return 1;
		}

		public int Print()
		{
			xlog.write("DataWindow stand-in: " + _rows.Count + " row(s) of " + LibraryList + " not printed");
			return 1;
		}
	}
}
