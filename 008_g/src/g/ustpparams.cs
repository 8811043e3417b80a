/*
 * Holds string name/value parameters and serializes them as a sequence of pairs ended by an empty
 * name. Requests and responses extend it by writing their Method or Result string before the
 * pairs, and their Read methods read it back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace g
{
	public class ustpparams
	{
		#region 公共
		public virtual void Clear()
		{
			_dic.Clear();
		}
		public virtual string Get(string name)
		{
			// Names over 255 characters are refused; an absent name gives an empty string rather
			// than an error.
			if (name.Length > 255) throw new ArgumentOutOfRangeException("name");
			if (_dic.ContainsKey(name))
				return _dic[name];
			else
				return string.Empty;
		}
		public virtual int GetInt32(string name)
		{
			// An absent name parses the empty string, which int.Parse rejects with a
			// FormatException.
			return int.Parse(Get(name));
		}
		public virtual void Set(string name, string value)
		{
			if (name == null) throw new ArgumentNullException("name");
			if (name.Length > 255) throw new ArgumentOutOfRangeException("name");
			if (value == null) throw new ArgumentNullException("value");
			// Setting an existing name overwrites it, so duplicate names in a read stream keep the
			// last value.
			if (_dic.ContainsKey(name))
			{
				_dic[name] = value;
			}
			else
			{
				_dic.Add(name, value);
			}
		}
		public virtual void Set(string name, int value)
		{
			Set(name, value.ToString());
		}
		public virtual void Read(Stream s)
		{
			// Read replaces all current pairs and stops at the first empty name.
			Clear();
			for (; ; )
			{
				string name = xapi.read_string_x1(s);
				if (name.Length == 0)
				{
					break;
				}
				else
				{
					string value = xapi.read_string_x4(s);
					Set(name, value);
				}
			}
		}
		public virtual void Write(Stream s)
		{
			foreach (KeyValuePair<string, string> kvp in _dic)
			{
				xapi.write_string_x1(s, kvp.Key);
				xapi.write_string_x4(s, kvp.Value);
			}
			// The empty name marks the end of the list for Read.
			xapi.write_string_x1(s, string.Empty);
		}
		private IDictionary<string, string> _dic = new Dictionary<string, string>();
		#endregion
	}
	public class ustpresponse : ustpparams
	{
		#region 公共
		public string Result { get; set; }
		public ustpresponse()
		{
			Result = string.Empty;
		}
		public override void Read(Stream s)
		{
			Result = xapi.read_string_x4(s);
			base.Read(s);
		}
		public override void Write(Stream s)
		{
			xapi.write_string_x4(s, Result);
			base.Write(s);
		}
		#endregion
	}
	public class ustprequest : ustpparams
	{
		#region 公共
		public string Method { get; set; }
		public ustprequest()
		{
			Method = string.Empty;
		}
		public override void Read(Stream s)
		{
			Method = xapi.read_string_x4(s);
			base.Read(s);
		}
		public override void Write(Stream s)
		{
			xapi.write_string_x4(s, Method);
			base.Write(s);
		}
		#endregion
	}
}
