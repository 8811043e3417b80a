using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalmevik.Forest
{
	/// <summary>
	/// An ini file held in memory: sections and keys match without regard to case, comments and
	/// order stay, and Save writes it back in the encoding it was read in (UTF-8, else GBK).
	/// </summary>
	public class OptionCarry
	{
		private readonly string _file;
		private readonly List<string> _lines = new List<string>();
		private Encoding _encoding = new UTF8Encoding(false);

		public OptionCarry(string file)
		{
			_file = file;
			if (!File.Exists(file)) return;
			byte[] data = File.ReadAllBytes(file);
			string text;
			try
			{
				text = new UTF8Encoding(false, true).GetString(data);
				if (text.Length > 0 && text[0] == '\uFEFF')
				{
					text = text.Substring(1);
					_encoding = new UTF8Encoding(true);
				}
			}
			catch (DecoderFallbackException)
			{
				_encoding = Encoding.GetEncoding(936);
				text = _encoding.GetString(data);
			}
			_lines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
			if (_lines.Count > 0 && _lines[_lines.Count - 1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
		}

		private static string SectionName(string line)
		{
			string s = line.Trim();
			return s.StartsWith("[") && s.IndexOf(']') > 0 ? s.Substring(1, s.IndexOf(']') - 1).Trim() : null;
		}

		/// <summary>
		/// The line of the key in the section (-1 if absent) and the last line of the section
		/// (-1 if the section is absent).
		/// </summary>
		private int Find(string section, string key, out int sectionEnd)
		{
			sectionEnd = -1;
			bool inside = false;
			for (int i = 0; i < _lines.Count; i++)
			{
				string name = SectionName(_lines[i]);
				if (name != null)
				{
					inside = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
					if (inside) sectionEnd = i;
					continue;
				}
				if (!inside) continue;
				if (_lines[i].Trim().Length > 0) sectionEnd = i;
				int eq = _lines[i].IndexOf('=');
				string line = _lines[i].TrimStart();
				if (eq < 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
				if (string.Equals(_lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
			}
			return -1;
		}

		public string GetString(string section, string key)
		{
			return GetString(section, key, string.Empty);
		}

		public string GetString(string section, string key, string defaultValue)
		{
			int end;
			int i = Find(section, key, out end);
			if (i < 0) return defaultValue;
			return _lines[i].Substring(_lines[i].IndexOf('=') + 1).Trim();
		}

		public int GetInt32(string section, string key, int defaultValue)
		{
			int value;
			return int.TryParse(GetString(section, key), out value) ? value : defaultValue;
		}

		public void SetString(string section, string key, string value)
		{
			int end;
			int i = Find(section, key, out end);
			string line = key + "=" + value;
			if (i >= 0) _lines[i] = line;
			else if (end >= 0) _lines.Insert(end + 1, line);
			else
			{
				_lines.Add("[" + section + "]");
				_lines.Add(line);
			}
		}

		public void Save()
		{
			File.WriteAllText(_file, string.Join("\r\n", _lines) + "\r\n", _encoding);
		}
	}
}
