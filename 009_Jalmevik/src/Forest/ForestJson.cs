using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// JSON rows (xdic) as the suite handles them: item access as text, copies, and the SQL
	/// statements that store rows in a table.
	/// </summary>
	public static class ForestJson
	{
		/// <summary>
		/// The item as text: "" when missing, JSON for objects and lists, dates as
		/// yyyy-MM-dd HH:mm:ss, numbers in invariant culture.
		/// </summary>
		public static string GetItem(this xdic js, string key)
		{
			if (js == null) return string.Empty;
			return ToText(js[key]);
		}

		public static double GetItemDouble(this xdic js, string key)
		{
			double value;
			return double.TryParse(GetItem(js, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
		}

		public static void SetItem(this xdic js, string key, object value)
		{
			js[key] = value;
		}

		/// <summary>
		/// Copies every item of source into target (later items replace earlier ones).
		/// </summary>
		public static void Add(xdic target, xdic source)
		{
			if (source == null) return;
			foreach (var kv in source) target[kv.Key] = kv.Value;
		}

		public static xdic Clone(xdic js)
		{
			return js == null ? null : js.Clone();
		}

		/// <summary>
		/// Rows from JSON text, an xdic, or a list of rows; anything that is not a row is skipped.
		/// </summary>
		public static List<xdic> to_xdiclist(this object data)
		{
			if (data is string) data = xjson.to_object((string)data);
			if (data is xdic) return new List<xdic> { (xdic)data };
			var list = new List<xdic>();
			if (data is IEnumerable)
				foreach (object row in (IEnumerable)data)
					if (row is xdic) list.Add((xdic)row);
			return list;
		}

		/// <summary>
		/// "a=1&amp;b=x" as an xdic, values URL-decoded.
		/// </summary>
		public static xdic FromQueryString(string query)
		{
			var js = new xdic();
			if (string.IsNullOrEmpty(query)) return js;
			foreach (string pair in query.TrimStart('?').Split('&'))
			{
				if (pair.Length == 0) continue;
				int eq = pair.IndexOf('=');
				string key = eq < 0 ? pair : pair.Substring(0, eq);
				string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
				js[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
			}
			return js;
		}

		/// <summary>
		/// An XML element as an xdic: attributes and child elements become items, an element
		/// holding only text becomes that text, repeated child names become lists.
		/// </summary>
		public static xdic ConvertXmlToJson(XmlNode node)
		{
			var js = new xdic();
			if (node == null) return js;
			if (node.Attributes != null)
				foreach (XmlAttribute a in node.Attributes) js[a.Name] = a.Value;
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element) continue;
				object value = child.ChildNodes.Cast<XmlNode>().Any(n => n.NodeType == XmlNodeType.Element) || (child.Attributes != null && child.Attributes.Count > 0)
					? (object)ConvertXmlToJson(child) : child.InnerText;
				object old = js[child.Name];
				if (old == null) js[child.Name] = value;
				else if (old is List<object>) ((List<object>)old).Add(value);
				else js[child.Name] = new List<object> { old, value };
			}
			return js;
		}

		/// <summary>
		/// Signs a form: the non-empty items except "sign", sorted by key, as k=v joined by
		/// "&amp;", then "&amp;key=" and the secret, MD5 in upper case; stored as form["sign"].
		/// </summary>
		public static string GenerateSign(xdic form, string key)
		{
			var text = new StringBuilder();
			foreach (string k in form.Keys.OrderBy(k => k, StringComparer.Ordinal))
			{
				string v = GetItem(form, k);
				if (v == string.Empty || string.Equals(k, "sign", StringComparison.OrdinalIgnoreCase)) continue;
				text.Append(k).Append('=').Append(v).Append('&');
			}
			text.Append("key=").Append(key);
			using (var md5 = MD5.Create())
			{
				string sign = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
				form["sign"] = sign;
				return sign;
			}
		}

		public static string to_sql(this IEnumerable<object> rows, string table, string mode, string columns, string dropColumns)
		{
			return to_sql((object)rows, table, mode, columns, dropColumns);
		}

		/// <summary>
		/// One statement per row, each ended by separator. mode: "" or "insert" (insert into),
		/// "replace" (replace into), "insert or replace" (SQLite), "insertfs=replace" (the verb
		/// after '='), "update" (update ... where the first column equals the row's value).
		/// columns: the columns to write ("" = every item of the row); items named in dropColumns
		/// are left out; columns the row lacks are left out of its statement.
		/// </summary>
		public static string to_sql(object rowOrRows, string table, string mode, string columns, string dropColumns = "", string separator = ";", int flag = 0)
		{
			string verb = (mode ?? string.Empty).Trim().ToLower();
			if (verb.IndexOf('=') >= 0) verb = verb.Substring(verb.IndexOf('=') + 1).Trim();
			bool sqlite = verb == "insert or replace";
			var sql = new StringBuilder();
			foreach (xdic row in to_xdiclist(rowOrRows))
			{
				List<string> cols = Columns(row, columns, dropColumns);
				if (cols.Count == 0) continue;
				if (verb == "update")
				{
					sql.Append(BuildUpdate(row, table, cols[0], cols.Skip(1), sqlite));
				}
				else
				{
					sql.Append(verb == "replace" ? "replace into " : verb == "insert or replace" ? "insert or replace into " : "insert into ");
					sql.Append(table).Append('(').Append(string.Join(",", cols)).Append(") values(");
					sql.Append(string.Join(",", cols.Select(c => Literal(row[c], sqlite)))).Append(')');
				}
				sql.Append(separator).Append("\r\n");
			}
			return sql.ToString();
		}

		/// <summary>
		/// Update statements keyed by keyColumns (comma-separated); the other columns as in to_sql.
		/// </summary>
		public static string to_updatesql(object rowOrRows, string table, string keyColumns, string columns, string dropColumns = "", string separator = ";")
		{
			var sql = new StringBuilder();
			string[] keys = keyColumns.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToArray();
			foreach (xdic row in to_xdiclist(rowOrRows))
			{
				List<string> cols = Columns(row, columns, dropColumns + "," + keyColumns);
				if (cols.Count == 0) continue;
				sql.Append("update ").Append(table).Append(" set ");
				sql.Append(string.Join(",", cols.Select(c => c + "=" + Literal(row[c], false))));
				sql.Append(" where ").Append(string.Join(" and ", keys.Select(k => k + "=" + Literal(row[k], false))));
				sql.Append(separator).Append("\r\n");
			}
			return sql.ToString();
		}

		private static string BuildUpdate(xdic row, string table, string key, IEnumerable<string> cols, bool sqlite)
		{
			return "update " + table + " set " + string.Join(",", cols.Select(c => c + "=" + Literal(row[c], sqlite)))
				+ " where " + key + "=" + Literal(row[key], sqlite);
		}

		private static List<string> Columns(xdic row, string columns, string dropColumns)
		{
			var drop = new HashSet<string>((dropColumns ?? string.Empty).Split(',').Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
			IEnumerable<string> cols = string.IsNullOrEmpty(columns)
				? row.Keys
				: columns.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0 && row.ContainsKey(c));
			return cols.Where(c => !drop.Contains(c)).ToList();
		}

		/// <summary>
		/// A value as an SQL literal: NULL, a number, or quoted text (quotes doubled; backslashes
		/// doubled too except for SQLite, which does not treat them as escapes).
		/// </summary>
		internal static string Literal(object value, bool sqlite)
		{
			if (value == null || value is DBNull) return "NULL";
			if (value is bool) return (bool)value ? "1" : "0";
			if (value is byte[]) return "X'" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
			if (value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte)
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			string text = ToText(value).Replace("'", "''");
			if (!sqlite) text = text.Replace("\\", "\\\\");
			return "'" + text + "'";
		}

		internal static string ToText(object value)
		{
			if (value == null || value is DBNull) return string.Empty;
			if (value is string) return (string)value;
			if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
			if (value is xdic || (value is IEnumerable && !(value is byte[]))) return xjson.to_string(value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
