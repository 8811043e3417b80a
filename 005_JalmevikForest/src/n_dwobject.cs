using System;
using System.Collections.Generic;
using Sybase.DataWindow;
using g;

namespace Jalmevik
{
	/// <summary>
	/// The project's DataWindow: is_sql is the SELECT of its object unless set, rows come out
	/// as xdic, and the navigation columns and current row are kept for the dialogs.
	/// </summary>
	public class n_dwobject : DataWindowControl
	{
		private string _sql = null;
		public string is_FirstColumn = string.Empty;
		public string is_LastColumn = string.Empty;
		public bool ib_showonly = false;

		public string is_sql
		{
			get { return _sql ?? Describe("DataWindow.Table.Select"); }
			set { _sql = value; }
		}

		public int il_CurrentRow => CurrentRow;

		public void SetRedrawOff() { SuspendLayout(); }
		public void SetRedrawOn() { ResumeLayout(); }

		public int GetDataWindowWidth() { return Width; }

		public bool DataWindowColumnExists(string column)
		{
			return Describe(column + ".type") == "column";
		}

		/// <summary>The row (0: every row) as xdic of its columns.</summary>
		public List<xdic> GetJson(int row)
		{
			var list = new List<xdic>();
			string[] columns = Describe("DataWindow.Objects").Split('\t');
			for (int r = row > 0 ? row : 1; r <= (row > 0 ? Math.Min(row, RowCount) : RowCount); r++)
			{
				var dic = new xdic();
				foreach (string c in columns)
					if (c.Length > 0 && Describe(c + ".type") == "column") dic[c] = GetItemString(r, c);
				list.Add(dic);
			}
			return list;
		}
	}

	/// <summary>What a choosing window does on its DataWindow's events.</summary>
	public interface OpInterface
	{
		void CreateRightMenu(object obj);
		void QuickFindRow(object obj);
		void DataWindowOnItemChanged(object obj);
		void SetBillidChoose();
		void SetNextControl(object obj);
		void ue_Enter(object obj);
		void ue_HotKey(object obj);
		void ue_SetMenu(object obj);
	}
}
