using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace g
{
	/// <summary>
	/// A string-to-object map as JSON objects are read into: keys are case-insensitive, enumeration
	/// keeps insertion order (also after Remove), and a missing key reads as null.
	/// </summary>
	public class xdic : IDictionary<string, object>
	{
		readonly Dictionary<string, object> _dic = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		readonly List<string> _keys = new List<string>();

		public xdic()
		{
		}

		/// <summary>
		/// Pairs of key and value: new xdic("a", 1, "b", "x").
		/// </summary>
		public xdic(params object[] kv)
		{
			for (int i = 0; i + 1 < kv.Length; i += 2)
				this[kv[i].ToString()] = kv[i + 1];
		}

		public object this[string key]
		{
			get
			{
				object v;
				return key != null && _dic.TryGetValue(key, out v) ? v : null;
			}
			set
			{
				if (!_dic.ContainsKey(key)) order.Add(key);
				_dic[key] = value;
			}
		}

		public ICollection<string> Keys => order.ToArray();

		public ICollection<object> Values => order.ConvertAll(k => _dic[k]);

		public int Count => order.Count;

		/// <summary>
		/// The items themselves, for code that reads and removes them as a Dictionary (OnlinePay
		/// casts an xdic so); keys removed there drop out of the order too.
		/// </summary>
		public static explicit operator Dictionary<string, object>(xdic x) => x._dic;

		List<string> order
		{
			get
			{
				if (_keys.Count != _dic.Count) _keys.RemoveAll(k => !_dic.ContainsKey(k));
				return _keys;
			}
		}

		public bool IsReadOnly => false;

		public void Add(string key, object value)
		{
			_dic.Add(key, value);
			_keys.Add(key);
		}

		public bool ContainsKey(string key) => _dic.ContainsKey(key);

		public bool Remove(string key)
		{
			if (!_dic.Remove(key)) return false;
			_keys.RemoveAt(index_of(key));
			return true;
		}

		public bool TryGetValue(string key, out object value) => _dic.TryGetValue(key, out value);

		public void Clear()
		{
			_dic.Clear();
			_keys.Clear();
		}

		int index_of(string key) => _keys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			foreach (var k in order.ToArray())
				yield return new KeyValuePair<string, object>(k, _dic[k]);
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

		bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_dic).Contains(item);

		void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int index)
		{
			foreach (var kv in this) array[index++] = kv;
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => Remove(item.Key);

		/// <summary>
		/// The value as text: "" when missing or null, JSON for nested objects and arrays.
		/// </summary>
		public string GetString(string key)
		{
			object v = this[key];
			if (v == null || v is DBNull) return string.Empty;
			if (v is string s) return s;
			if (v is bool b) return b ? "true" : "false";
			if (v is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss");
			if (v is IEnumerable) return xjson.to_string(v);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		/// <summary>GetString; a dotted key that is not one walks the nested objects, as query does ("data.expires_in").</summary>
		public string str(string key) => key.IndexOf('.') < 0 || ContainsKey(key) ? GetString(key) : new xdic("v", this.query(key)).GetString("v");

		/// <summary>
		/// The value as a number; missing or not a number gives 0.
		/// </summary>
		public decimal GetDecimal(string key)
		{
			object v = this[key];
			if (v is decimal d) return d;
			if (v is IConvertible && !(v is string) && !(v is DateTime))
			{
				try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
				catch (Exception) { return 0; }
			}
			decimal.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
			return d;
		}

		public double GetDouble(string key) => (double)GetDecimal(key);

		/// <summary>
		/// The whole part of the number; missing or not a number gives 0.
		/// </summary>
		public int GetInt32(string key)
		{
			decimal d = decimal.Truncate(GetDecimal(key));
			return d > int.MaxValue || d < int.MinValue ? 0 : (int)d;
		}

		public int int32(string key) => GetInt32(key);

		/// <summary>
		/// A DateTime value, or text parsed as one; anything else gives DateTime.MinValue.
		/// </summary>
		public DateTime GetDateTime(string key)
		{
			object v = this[key];
			if (v is DateTime dt) return dt;
			DateTime.TryParse(GetString(key), out dt);
			return dt;
		}

		/// <summary>
		/// Sets the key only when when is true; returns this, so calls chain.
		/// </summary>
		public xdic add(string key, object value, bool when)
		{
			if (when) this[key] = value;
			return this;
		}

		/// <summary>
		/// Renames a key in place, keeping its value and its position.
		/// </summary>
		public void ren(string oldkey, string newkey)
		{
			int i = index_of(oldkey);
			if (i < 0) return;
			object v = _dic[oldkey];
			_dic.Remove(oldkey);
			_keys.RemoveAt(i);
			Remove(newkey);
			_dic[newkey] = v;
			_keys.Insert(Math.Min(i, _keys.Count), newkey);
		}

		public string to_string() => xjson.to_string(this);

		/// <summary>
		/// A shallow copy: nested objects are shared.
		/// </summary>
		public xdic Clone()
		{
			var d = new xdic();
			foreach (var kv in this) d[kv.Key] = kv.Value;
			return d;
		}
	}

	public static class xdic_ext
	{
		/// <summary>
		/// Walks nested objects by a dotted path: d.query("data.payStatus"); null where a step is
		/// missing or not an object.
		/// </summary>
		/// <summary>The same for calls through "using static", which do not reach extensions.</summary>
		public static object query(object d, string path) => query(d as xdic, path);

		public static object query(this xdic d, string path)
		{
			object v = d;
			foreach (var part in path.Split('.'))
			{
				var x = v as xdic;
				if (x == null) return null;
				v = x[part];
			}
			return v;
		}
	}
}
