// Stand-in for the Alibaba fastjson and slf4j pieces that 007's welrarex SDK calls (Java
// libraries no package serves for .NET). JSON is handed on to Newtonsoft.Json; Java beans are
// read and written through their getX()/setX() methods, as fastjson does, fields in name order.
// Logging goes to System.Diagnostics.Trace. Compiled into Jalmevik.dll (see Jalmevik.csproj).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace com.alibaba.fastjson.serializer
{
    public enum SerializerFeature { WriteMapNullValue, WriteNonStringKeyAsString }
}

namespace com.alibaba.fastjson.annotation
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public sealed class JSONFieldAttribute : Attribute
    {
        /// <summary>
        /// Nothing in this stub reads jsonDirect when writing, so a marked string comes out as a
        /// quoted JSON string, unlike fastjson, which writes its text as raw JSON.
        /// </summary>
        public bool jsonDirect { get; set; }
    }
}

namespace com.alibaba.fastjson
{
    using com.alibaba.fastjson.serializer;

    public static class JSON
    {
        private static JsonSerializerSettings Settings(bool writeNulls) => new JsonSerializerSettings
        {
            ContractResolver = BeanResolver.Instance,
            NullValueHandling = writeNulls ? NullValueHandling.Include : NullValueHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Decimal,
        };

        public static string toJSONString(object o) => toJSONString(o, new SerializerFeature[0]);

        public static string toJSONString(object o, SerializerFeature[] features)
            => JsonConvert.SerializeObject(o, Formatting.None, Settings(features.Contains(SerializerFeature.WriteMapNullValue)));

        public static JSONObject parseObject(string text) => new JSONObject(JObject.Parse(text));

        /// <summary>Reads text into the class: a java.util.Map gives a HashMap of plain values.</summary>
        public static object parseObject(string text, java.lang.Class type)
        {
            if (text == null || text == "null") return null;
            if (typeof(java.util.Map).IsAssignableFrom(type.Type) || type.Type == typeof(java.util.Map))
                return ToMap(JObject.Parse(text));
            return JsonConvert.DeserializeObject(text, type.Type, Settings(true));
        }

        private static java.util.HashMap ToMap(JObject o)
        {
            var map = new java.util.HashMap();
            foreach (var p in o.Properties()) map.put(p.Name, Plain(p.Value));
            return map;
        }

        /// <summary>
        /// Nested objects come back as HashMap and arrays as their JSON text, unlike fastjson,
        /// which gives JSONObject and JSONArray.
        /// </summary>
        internal static object Plain(JToken t) => t is JObject o ? ToMap(o) : t is JValue v ? v.Value : (object)t.ToString(Formatting.None);
    }

    public sealed class JSONObject
    {
        private readonly JObject o;
        internal JSONObject(JObject o) { this.o = o; }
        public object get(string key) => o.TryGetValue(key, out var t) ? JSON.Plain(t) : null;

        /// <summary>A string value as it is; any other value as its JSON text.</summary>
        public string getString(string key)
        {
            if (!o.TryGetValue(key, out var t) || t.Type == JTokenType.Null) return null;
            return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
        }
    }

    /// <summary>Java beans by their get/set methods; a [JSONField(jsonDirect)] field is written as it stands.</summary>
    internal sealed class BeanResolver : DefaultContractResolver
    {
        public static readonly BeanResolver Instance = new BeanResolver { NamingStrategy = new CamelCaseNamingStrategy() };

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            if (!typeof(java.lang.Object).IsAssignableFrom(type)) return base.CreateProperties(type, memberSerialization);
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            var props = new List<JsonProperty>();
            foreach (var getter in methods.Where(m => m.Name.Length > 3 && m.Name.StartsWith("get") && char.IsUpper(m.Name[3])
                         && m.GetParameters().Length == 0 && m.ReturnType != typeof(void) && !m.Name.EndsWith("String")))
            {
                var name = char.ToLowerInvariant(getter.Name[3]) + getter.Name.Substring(4);
                if (props.Any(p => p.PropertyName == name)) continue;
                var setter = methods.FirstOrDefault(m => m.Name == "set" + getter.Name.Substring(3) && m.GetParameters().Length == 1);
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                var propType = setter?.GetParameters()[0].ParameterType ?? getter.ReturnType;
                if (field != null && (propType == typeof(object) || getter.ReturnType.IsInterface)) propType = field.FieldType;
                props.Add(new JsonProperty
                {
                    PropertyName = name,
                    PropertyType = propType,
                    DeclaringType = type,
                    Readable = true,
                    Writable = setter != null,
                    ValueProvider = new BeanValue(getter, setter, field),
                });
            }
            return props.OrderBy(p => p.PropertyName, StringComparer.Ordinal).ToList();
        }

        private sealed class BeanValue : IValueProvider
        {
            private readonly MethodInfo getter, setter;
            private readonly FieldInfo field;
            public BeanValue(MethodInfo getter, MethodInfo setter, FieldInfo field) { this.getter = getter; this.setter = setter; this.field = field; }
            public object GetValue(object target) => field != null && (getter.ReturnType.IsInterface || field.FieldType == typeof(object)) ? field.GetValue(target) : getter.Invoke(target, null);
            public void SetValue(object target, object value) => setter.Invoke(target, new[] { value is JToken t ? t.ToString(Formatting.None) : value });
        }
    }
}

namespace org.slf4j
{
    public interface Logger
    {
        void error(string format, params object[] args);
        void info(string format, params object[] args);
        void debug(string format, params object[] args);
    }

    public static class LoggerFactory
    {
        public static Logger getLogger(java.lang.Class type) => new TraceLogger(type.getName());

        private sealed class TraceLogger : Logger
        {
            private readonly string name;
            public TraceLogger(string name) { this.name = name; }
            public void error(string format, params object[] args) => Write("ERROR", format, args);
            public void info(string format, params object[] args) => Write("INFO", format, args);
            public void debug(string format, params object[] args) => Write("DEBUG", format, args);
            private void Write(string level, string format, object[] args)
            {
                int i = 0;
                // Only {} placeholders are filled, in order, and a leftover exception argument is
                // dropped, unlike slf4j, which prints the trailing exception's stack trace.
                var text = System.Text.RegularExpressions.Regex.Replace(format, @"\{\}", m => i < args.Length ? java.lang.String.valueOf(args[i++]) : m.Value);
                System.Diagnostics.Trace.WriteLine(level + " " + name + " " + text);
            }
        }
    }
}
