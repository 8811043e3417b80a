using System;
using System.IO;

namespace g
{
	/// <summary>
	/// Program settings from xcfg.json beside the program, read by dotted keys:
	/// "mysql.host" is {"mysql":{"host":...}}. A missing file or key gives the default.
	/// </summary>
	public class xcfg
	{
		static xcfg _default;

		public static xcfg Default
		{
			get
			{
				if (_default == null)
				{
					string path = Path.Combine(xapi.application_path, "xcfg.json");
					_default = new xcfg(File.Exists(path) ? xjson.to_dic(File.ReadAllText(path)) : new xdic());
				}
				return _default;
			}
		}

		readonly xdic _data;

		public xcfg(xdic data)
		{
			_data = data ?? new xdic();
		}

		public string GetString(string key, string def)
		{
			object v = _data.query(key);
			return v == null ? def : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
		}

		public bool GetBoolean(string key, bool def)
		{
			object v = _data.query(key);
			if (v is bool b) return b;
			return v == null ? def : xapi.sbool(v.ToString(), def);
		}
	}
}
