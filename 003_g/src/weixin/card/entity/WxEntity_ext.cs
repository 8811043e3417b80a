/*
 * Converts card entity objects to and from JSON by reflection. json() walks the public properties
 * marked with WxEntityAttribute, checks Required and MaxLength, and writes them through obj2str,
 * val2str and list2str. Those three recurse into nested objects and collections, and the result is
 * also printed to the console. json(xdic) works the other way: dic2prop assigns each entry to the
 * property of the same name, recursing into nested dictionaries and handing arrays and lists to
 * xxx.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Collections;
using g.weixin.card.entity;

namespace g.weixin.card.entity
{
    public static class WxEntity_ext
    {
        public static string json(this object obj)
        {
            StringBuilder sb = new StringBuilder();
            obj2str(sb, obj);
            string res = sb.ToString();
            Console.WriteLine(res);
            return res;
        }
        public static void json(this object obj, xdic dic)
        {
            dic2prop(obj, dic);
        }
        private static void obj2str(StringBuilder sb, object obj)
        {
            sb.Append('{');
            Type type = obj.GetType();
            PropertyInfo[] props = type.GetProperties();
            bool first = true;
            foreach (PropertyInfo prop in props)
            {
                Object[] r = prop.GetCustomAttributes(typeof(WxEntityAttribute), false);
                // Only properties carrying WxEntityAttribute are written; unmarked ones are
                // skipped entirely.
                if (r.Length == 0) continue;
                WxEntityAttribute attr = r[0] as WxEntityAttribute;

                object value = prop.GetValue(obj, null);
                if (value == null)
                {
                    if (attr.Required) throw new ArgumentNullException(prop.Name);
                    else continue;
                }
                // A MaxLength of 0 or less means no limit; the length counts UTF-16 characters,
                // not bytes.
                if (value is string && attr.MaxLength > 0)
                {
                    string s = value as string;
                    if (s.Length > attr.MaxLength) throw new ArgumentOutOfRangeException(prop.Name);
                }

                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(',');
                }
                sb.Append("\"" + prop.Name + "\":");
                val2str(sb, value);
            }
            sb.Append('}');
        }
        private static void val2str(StringBuilder sb, object obj)
        {
            if (obj == null) return;
            // String is tested before IEnumerable because a string is enumerable and would
            // otherwise be written as an array of characters.
            if (obj is string)
            {
                sb.Append('\"').Append(xjson.encode_string(obj as string)).Append('\"');
            }
            else if (obj is bool)
            {
                sb.Append((bool)obj ? "true" : "false");
            }
            else if (obj is Enum)
            {
                // Enums are tested before ValueType because they are value types too; here the
                // member name is quoted, such as "CODE_TYPE_QRCODE".
                sb.Append('\"').Append(obj).Append('\"');
            }
            else if (obj is ValueType)
            {
                sb.Append(obj);
            }
            else if (obj is System.Collections.IEnumerable)
            {
                list2str(sb, obj as System.Collections.IEnumerable);
            }
            else
            {
                obj2str(sb, obj);
            }
        }
        private static void list2str(StringBuilder sb, System.Collections.IEnumerable obj)
        {
            sb.Append('[');
            bool first = true;
            foreach (object o in obj)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(',');
                }
                val2str(sb, o);
            }
            sb.Append(']');
        }
        /// <summary>
        /// Keys must match property names exactly, case included, and keys with no matching
        /// property are ignored. String and bool values are assigned without conversion, so they
        /// must already have those types. Enums are parsed case-sensitively from the member name.
        /// Other value types go through Convert.ChangeType, so a long 3 can fill an int property.
        /// </summary>
        private static void dic2prop(object obj, xdic dic)
        {
            Type type = obj.GetType();
            foreach (KeyValuePair<string, object> m in dic)
            {
                PropertyInfo prop = type.GetProperty(m.Key);
                if (prop == null) continue;
                if (prop.PropertyType == typeof(string))
                {
                    prop.SetValue(obj, m.Value, null);
                    continue;
                }
                if (prop.PropertyType == typeof(bool))
                {
                    prop.SetValue(obj, m.Value, null);
                    continue;
                }
                if (prop.PropertyType.IsEnum)
                {
                    prop.SetValue(obj, Enum.Parse(prop.PropertyType, m.Value as string,false), null);
                    continue;
                }
                if (prop.PropertyType.IsValueType)
                {
                    prop.SetValue(obj, Convert.ChangeType(m.Value, prop.PropertyType), null);
                    continue;
                }
                if (prop.PropertyType.IsArray)
                {
                    xxx(obj, prop, m.Value);
                    continue;
                }


                object subobj = prop.GetValue(obj, null);
                if (subobj == null)
                {
                    // An existing nested instance is filled in place; otherwise one is created,
                    // which needs a parameterless constructor.
                    subobj = Activator.CreateInstance(prop.PropertyType);
                    prop.SetValue(obj, subobj, null);
                }
                if (m.Value is xdic)
                {
                    dic2prop(subobj, m.Value as xdic);
                    continue;
                }
                else if (m.Value is System.Collections.IEnumerable)
                {
                    // A non-dictionary enumerable, such as an array for a List<T> property,
                    // replaces the property through xxx and must be an object[].
                    xxx(obj, prop, m.Value);
                    continue;
                }
                throw new Exception("(1626181207)");
            }
        }
        /// <summary>
        /// Builds a new array or list of the property's element type, one entry per source item, then
        /// replaces the whole property.
        /// </summary>
        private static void xxx(object obj, PropertyInfo prop, object value)
        {
            // For an array property, dest is a new T[n]; for a list, the int argument is only the
            // initial capacity.
            object[] sour = value as object[];
            object dest = Activator.CreateInstance(prop.PropertyType, sour.Length);
            // Arrays expose SetValue(object, int) and are filled by index; lists don't, so method
            // stays null and items are appended through IList.Add.
            MethodInfo method = prop.PropertyType.GetMethod("SetValue", new Type[] { typeof(object), typeof(int) });
            Type subtype = prop.PropertyType.IsArray ? Type.GetType(prop.PropertyType.FullName.Replace("[]", "")) : prop.PropertyType.GetGenericArguments()[0];
            int n = 0;
            foreach (object o in sour)
            {
                object val;
                // Dictionary items become new elements filled recursively; scalars are converted,
                // so a long 2 becomes an int element.
                if (o is xdic)
                {
                    val = Activator.CreateInstance(subtype);
                    dic2prop(val, o as xdic);
                }
                else
                {
                    val = Convert.ChangeType(o, subtype);
                }
                if (method != null) method.Invoke(dest, new object[] { val, n++ });
                else ((IList)dest).Add(val);
            }
            prop.SetValue(obj, dest, null);
        }
    }
}
