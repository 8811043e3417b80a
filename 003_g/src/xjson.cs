using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace g
{
	/// <summary>
	/// JSON text to and from xdic. Objects read as xdic, arrays as object[], numbers as decimal
	/// (so "1.50" keeps its digits), true/false as bool, null as null.
	/// Output is fixed, since payment signatures are computed over it: compact, keys in insertion
	/// order, non-ASCII characters written as they are, numbers in invariant culture without
	/// exponent, DateTime as "yyyy-MM-dd HH:mm:ss", null as null.
	/// </summary>
	public static class xjson
	{
		/// <exception cref="JsonReaderException">The text is not JSON.</exception>
		public static object to_object(this string json)
		{
			using (var r = new JsonTextReader(new StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
			{
				if (!r.Read()) return null;
				object ret = read(r);
				while (r.Read())
					if (r.TokenType != JsonToken.Comment) throw new JsonReaderException("Additional text after the JSON value.");
				return ret;
			}
		}

		public static xdic to_dic(string json) => to_object(json) as xdic;

		public static xdic dictify(string json) => to_dic(json);

		static object read(JsonReader r)
		{
			while (r.TokenType == JsonToken.Comment) r.Read();
			switch (r.TokenType)
			{
				case JsonToken.StartObject:
					var d = new xdic();
					while (r.Read() && r.TokenType != JsonToken.EndObject)
					{
						if (r.TokenType == JsonToken.Comment) continue;
						string key = (string)r.Value;
						r.Read();
						d[key] = read(r);
					}
					return d;
				case JsonToken.StartArray:
					var a = new List<object>();
					while (r.Read() && r.TokenType != JsonToken.EndArray)
						if (r.TokenType != JsonToken.Comment) a.Add(read(r));
					return a.ToArray();
				case JsonToken.Integer:
					return decimal.Parse(Convert.ToString(r.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
				case JsonToken.Null:
				case JsonToken.Undefined:
					return null;
				case JsonToken.Float:
				case JsonToken.String:
				case JsonToken.Boolean:
					return r.Value;
				default:
					throw new JsonReaderException("Unexpected token " + r.TokenType + ".");
			}
		}

		public static string to_string(object obj)
		{
			var sw = new StringWriter(CultureInfo.InvariantCulture);
			using (var w = new JsonTextWriter(sw) { Formatting = Formatting.None })
				write(w, obj);
			return sw.ToString();
		}

		public static string stringify(object obj) => to_string(obj);

		/// <summary>
		/// The JSON escape of the text, without the enclosing quotes.
		/// </summary>
		public static string encode_string(string s)
		{
			string q = JsonConvert.ToString(s ?? string.Empty);
			return q.Substring(1, q.Length - 2);
		}

		static void write(JsonWriter w, object v)
		{
			switch (v)
			{
				case null:
				case DBNull _:
					w.WriteNull();
					break;
				case string s:
					w.WriteValue(s);
					break;
				case bool b:
					w.WriteValue(b);
					break;
				case DateTime dt:
					w.WriteValue(dt.ToString("yyyy-MM-dd HH:mm:ss"));
					break;
				case decimal m:
					w.WriteRawValue(m.ToString(CultureInfo.InvariantCulture));
					break;
				case double f:
					w.WriteRawValue(((decimal)f).ToString(CultureInfo.InvariantCulture));
					break;
				case float f:
					w.WriteRawValue(((decimal)f).ToString(CultureInfo.InvariantCulture));
					break;
				case Enum e:
					w.WriteValue(Convert.ToInt64(e));
					break;
				case IConvertible c when c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.UInt64:
					w.WriteRawValue(c.ToString(CultureInfo.InvariantCulture));
					break;
				case xdic d:
					w.WriteStartObject();
					foreach (var kv in d)
					{
						w.WritePropertyName(kv.Key);
						write(w, kv.Value);
					}
					w.WriteEndObject();
					break;
				case IDictionary d:
					w.WriteStartObject();
					foreach (DictionaryEntry kv in d)
					{
						w.WritePropertyName(Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
						write(w, kv.Value);
					}
					w.WriteEndObject();
					break;
				case IEnumerable e:
					w.WriteStartArray();
					foreach (var item in e) write(w, item);
					w.WriteEndArray();
					break;
				default:
					JToken.FromObject(v).WriteTo(w);
					break;
			}
		}
	}
}
