// Stand-in for the PowerBuilder DataWindow .NET control (Sybase.DataWindow.DataWindowControl),
// a commercial Windows-only component that no package serves. It shows its rows in a grid (which
// the cashier may edit) and its text objects as labels above it. A DataWindow object is the
// plainest working form of the real one: its columns, its SELECT and its text objects, read from
// "<library>.json" beside the program for the library named in LibraryList (tomlibrary.dll ->
// tomlibrary.json), e.g. {"dw_x": {"columns": "id number,name", "select": "select id,name from t",
// "texts": {"t_message": ""}, "edit": "name"}}; a column may name its type after a space (else it
// is taken from its values); the cashier edits only the columns "edit" names. It prints nothing: Print() writes a line to the log.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using g;

namespace Sybase.DataWindow
{
	public enum FileSaveAsType { Text, CSV, Xml }
	public enum DataWindowBorderStyle { None, FixedSingle, Fixed3D }
	public enum DataWindowScrollBars { None, Horizontal, VerticalOnly, Both }

	/// <summary>A DataWindow object: its columns, SELECT and text objects.</summary>
	public class DataWindowObjectDefinition
	{
		public List<string> Columns = new List<string>();
		public Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public HashSet<string> Edit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public string Select = string.Empty;
		public xdic Texts = new xdic();

		/// <summary>The object of that name in the first library of the list that holds it; null when none does.</summary>
		public static DataWindowObjectDefinition Load(string libraryList, string name)
		{
			foreach (string lib in (libraryList ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.ChangeExtension(Path.GetFileName(lib.Trim()), ".json"));
				if (!File.Exists(file)) continue;
				var objects = xjson.to_object(File.ReadAllText(file)) as xdic;
				if (!(objects?[name] is xdic o)) continue;
				var def = new DataWindowObjectDefinition { Select = o.GetString("select") };
				foreach (string[] c in o.GetString("columns").Split(',').Select(c => c.Trim().Split(new[] { ' ' }, 2)).Where(c => c[0].Length > 0))
				{
					def.Columns.Add(c[0]);
					if (c.Length > 1) def.Types[c[0]] = c[1].Trim();
				}
				if (o["texts"] is xdic texts) def.Texts = texts;
				def.Edit.UnionWith(o.GetString("edit").Split(',').Select(c => c.Trim()));
				return def;
			}
			return null;
		}
	}

	public class DataWindowControl : UserControl
	{
		DataTable _rows = new DataTable();
		readonly DataGridView _grid = new DataGridView();
		readonly FlowLayoutPanel _texts = new FlowLayoutPanel();
		readonly Dictionary<string, Label> _labels = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
		DataWindowObjectDefinition _def = new DataWindowObjectDefinition();
		string _object = string.Empty;

		public DataWindowControl()
		{
			_grid.Dock = DockStyle.Fill;
			_grid.AllowUserToAddRows = false;
			_grid.RowHeadersVisible = false;
			_grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			_grid.DataSource = _rows;
			_grid.KeyDown += (s, e) => OnKeyDown(e);
			_grid.DoubleClick += (s, e) => OnDoubleClick(e);
			_grid.CellBeginEdit += (s, e) => e.Cancel = !_def.Edit.Contains(_grid.Columns[e.ColumnIndex].DataPropertyName);
			_texts.Dock = DockStyle.Top;
			_texts.AutoSize = true;
			Controls.Add(_grid);
			Controls.Add(_texts);
		}

		string _library = string.Empty;

		/// <summary>Setting the library list after the object loads the object from it (as the control does whichever is set last).</summary>
		public string LibraryList
		{
			get { return _library; }
			set
			{
				_library = value ?? string.Empty;
				if (_object.Length > 0) DataWindowObject = _object;
			}
		}
		public Icon Icon { get; set; }
		public DataWindowScrollBars ScrollBars { get; set; } = DataWindowScrollBars.Both;
		public new DataWindowBorderStyle BorderStyle { get; set; }

		/// <summary>Setting the object loads its definition from LibraryList and clears the rows.</summary>
		public string DataWindowObject
		{
			get { return _object; }
			set
			{
				_object = value ?? string.Empty;
				_def = (_object.Length > 0 ? DataWindowObjectDefinition.Load(LibraryList, _object) : null) ?? new DataWindowObjectDefinition();
				var table = new DataTable();
				foreach (string c in _def.Columns) table.Columns.Add(c, typeof(object));
				SetTable(table);
				_texts.Controls.Clear();
				_labels.Clear();
				foreach (var kv in _def.Texts)
				{
					var label = new Label { Name = kv.Key, Text = Convert.ToString(kv.Value), AutoSize = true };
					_labels[kv.Key] = label;
					_texts.Controls.Add(label);
				}
			}
		}

		void SetTable(DataTable table)
		{
			_rows = table;
			_grid.DataSource = _rows;
		}

		public int RowCount => _rows.Rows.Count;

		public int CurrentRow => _grid.CurrentCell == null ? (RowCount > 0 ? 1 : 0) : _grid.CurrentCell.RowIndex + 1;

		public string Describe(string what)
		{
			string w = (what ?? string.Empty).Trim();
			if (w.Equals("DataWindow.Table.Select", StringComparison.OrdinalIgnoreCase)) return _def.Select;
			if (w.Equals("DataWindow.Objects", StringComparison.OrdinalIgnoreCase))
				return string.Join("\t", _def.Columns.Concat(_labels.Keys));
			int dot = w.LastIndexOf('.');
			if (dot <= 0) return "!";
			string name = w.Substring(0, dot), prop = w.Substring(dot + 1).ToLowerInvariant();
			bool isColumn = _rows.Columns.Contains(name), isText = _labels.ContainsKey(name);
			if (!isColumn && !isText) return "!";
			switch (prop)
			{
				case "type": return isColumn ? "column" : "text";
				case "band": return isColumn ? "detail" : "header";
				case "coltype": return isColumn ? ColumnType(name) : "!";
				case "text": return isText ? _labels[name].Text : "!";
				case "visible": return isText ? (_labels[name].Visible ? "1" : "0") : "1";
				default: return "?";
			}
		}

		string ColumnType(string name)
		{
			if (_def.Types.TryGetValue(name, out string declared)) return declared;
			foreach (DataRow r in _rows.Rows)
			{
				object v = r[name];
				if (v == null || v is DBNull) continue;
				if (v is string) return "char(" + Math.Max(1, ((string)v).Length) + ")";
				if (v is DateTime) return "datetime";
				return "number";
			}
			return "char(40)";
		}

		static readonly Regex SelectChange = new Regex("^\\s*DataWindow\\.Table\\.Select\\s*=\\s*\"(.*)\"\\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		static readonly Regex PropertyChange = new Regex("^\\s*(\\w+)\\.(text|visible)\\s*=\\s*'?(.*?)'?\\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>Changes the SELECT, a text object's text or visibility; zoom and printer are accepted and ignored. "" when done, else the error.</summary>
		public string Modify(string change)
		{
			Match m = SelectChange.Match(change ?? string.Empty);
			if (m.Success) { _def.Select = m.Groups[1].Value; return string.Empty; }
			m = PropertyChange.Match(change ?? string.Empty);
			if (m.Success && _labels.TryGetValue(m.Groups[1].Value, out Label label))
			{
				if (m.Groups[2].Value.Equals("text", StringComparison.OrdinalIgnoreCase)) label.Text = m.Groups[3].Value;
				else label.Visible = m.Groups[3].Value != "0";
				return string.Empty;
			}
			if (Regex.IsMatch(change ?? string.Empty, "^\\s*DataWindow\\.(Zoom|Printer)\\s*=", RegexOptions.IgnoreCase)) return string.Empty;
			return "unknown change: " + change;
		}

		DataRow Row(int row) => row >= 1 && row <= RowCount ? _rows.Rows[row - 1] : null;

		object Item(int row, string column)
		{
			DataRow r = Row(row);
			return r == null || !_rows.Columns.Contains(column) ? null : r[column];
		}

		public string GetItemString(int row, string column)
		{
			object v = Item(row, column);
			return v == null || v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public double GetItemDouble(int row, string column)
		{
			object v = Item(row, column);
			if (v == null || v is DBNull) return 0;
			if (v is string s) return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) ? d : 0;
			return Convert.ToDouble(v, CultureInfo.InvariantCulture);
		}

		public decimal GetItemDecimal(int row, string column) => (decimal)GetItemDouble(row, column);

		public bool IsItemNull(int row, string column)
		{
			object v = Item(row, column);
			return v == null || v is DBNull;
		}

		int Set(int row, string column, object value)
		{
			DataRow r = Row(row);
			if (r == null) return -1;
			if (!_rows.Columns.Contains(column)) _rows.Columns.Add(column, typeof(object));
			r[column] = value ?? (object)DBNull.Value;
			return 1;
		}

		public int SetItemString(int row, string column, string value) => Set(row, column, value);
		public int SetItemDouble(int row, string column, double value) => Set(row, column, value);
		public int SetItemDecimal(int row, string column, decimal value) => Set(row, column, value);
		public int SetItemDateTime(int row, string column, DateTime value) => Set(row, column, value);

		/// <summary>Inserts an empty row before the given one (0: at the end); its 1-based number.</summary>
		public int InsertRow(int before)
		{
			DataRow r = _rows.NewRow();
			if (before < 1 || before > RowCount) { _rows.Rows.Add(r); return RowCount; }
			_rows.Rows.InsertAt(r, before - 1);
			return before;
		}

		public int DeleteRow(int row)
		{
			DataRow r = Row(row);
			if (r == null) return -1;
			_rows.Rows.Remove(r);
			return 1;
		}

		public int Reset()
		{
			_rows.Rows.Clear();
			return 1;
		}

		public int ScrollToRow(int row)
		{
			if (row < 1 || row > _grid.Rows.Count || _grid.Columns.Count == 0) return -1;
			DataGridViewColumn first = _grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
			if (first == null) return -1;
			try { _grid.CurrentCell = _grid.Rows[row - 1].Cells[first.Index]; } catch (InvalidOperationException) { return -1; }
			return 1;
		}

		static readonly Regex Condition = new Regex("^\\s*(\\w+)\\s*=\\s*('(.*)'|[-0-9.]+)\\s*$", RegexOptions.Singleline);

		/// <summary>The first row from start to end where every "column='value'" (joined by and) holds; 0 when none.</summary>
		public int FindRow(string expression, int start, int end)
		{
			var conditions = new List<KeyValuePair<string, string>>();
			foreach (string part in Regex.Split(expression ?? string.Empty, "\\s+and\\s+", RegexOptions.IgnoreCase))
			{
				Match m = Condition.Match(part);
				if (!m.Success) return -1;
				conditions.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[3].Success && m.Groups[2].Value.StartsWith("'") ? m.Groups[3].Value : m.Groups[2].Value));
			}
			for (int row = Math.Max(1, start); row <= Math.Min(end, RowCount); row++)
			{
				bool all = true;
				foreach (var c in conditions)
				{
					string v = GetItemString(row, c.Key) ?? string.Empty;
					if (v != c.Value && !(double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out double a)
						&& double.TryParse(c.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double b) && a == b)) { all = false; break; }
				}
				if (all) return row;
			}
			return 0;
		}

		/// <summary>Appends tab-separated rows (one a line) to the columns in order; the number of rows imported.</summary>
		public int ImportString(string text, FileSaveAsType type)
		{
			int n = 0;
			foreach (string line in (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
			{
				if (line.Length == 0) continue;
				string[] values = line.Split('\t');
				while (_rows.Columns.Count < values.Length) _rows.Columns.Add("column" + (_rows.Columns.Count + 1), typeof(object));
				DataRow r = _rows.NewRow();
				for (int i = 0; i < values.Length; i++) r[i] = values[i];
				_rows.Rows.Add(r);
				n++;
			}
			return n;
		}

		public bool AcceptText()
		{
			return _grid.EndEdit();
		}

		/// <summary>Both controls show the same rows from now on.</summary>
		public int ShareData(DataWindowControl other)
		{
			if (other == null) return -1;
			other.SetTable(_rows);
			return 1;
		}

		public int Print()
		{
			xlog.write("DataWindow stand-in: " + RowCount + " row(s) of " + _object + " not printed");
			return 1;
		}
	}
}
