// Stand-in for the parts of the Java runtime's java.lang that 007 calls (it is Java converted to
// C#): Object, Class, Enum, the String helpers, StringBuilder, boxes and the exception classes.
// The Java default charset is taken as UTF-8. Compiled into Jalmevik.dll (see Jalmevik.csproj).
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SysException = System.Exception;

namespace java.lang
{
    public class Object
    {
        /// <summary>
        /// Gives the .NET type name, not Java's class name with '@' and hex hash code.
        /// </summary>
        public virtual string toString() => base.ToString();
        public override string ToString() => toString();
    }

    public sealed class Class
    {
        public readonly global::System.Type Type;
        public Class(global::System.Type type) { Type = type; }
        public string getName() => Type.FullName;
    }

    public abstract class Enum : Object
    {
        private readonly string _name;
        private readonly int _ordinal;
        protected Enum(string name, int ordinal) { _name = name; _ordinal = ordinal; }
        public string name() => _name;
        public int ordinal() => _ordinal;
        public override string toString() => _name;

        public static Enum valueOf(global::System.Type type, string name) => valueOf(new Class(type), name);

        public static Enum valueOf(Class type, string name)
        {
            var values = (global::System.Array)type.Type.GetMethod("values").Invoke(null, null);
            foreach (Enum e in values) if (e._name == name) return e;
            throw new IllegalArgumentException("No enum constant " + type.getName() + "." + name);
        }
    }

    public static class String
    {
        public static byte[] instancehelper_getBytes(string s) => Encoding.UTF8.GetBytes(s);
        public static byte[] instancehelper_getBytes(string s, string charset) => Encoding.GetEncoding(charset).GetBytes(s);
        public static string newhelper(byte[] b) => Encoding.UTF8.GetString(b);
        public static string newhelper(byte[] b, string charset) => Encoding.GetEncoding(charset).GetString(b);
        public static string instancehelper_substring(string s, int begin, int end) => s.Substring(begin, end - begin);
        public static bool instancehelper_startsWith(string s, string prefix) => s.StartsWith(prefix, global::System.StringComparison.Ordinal);
        public static int instancehelper_length(string s) => s.Length;
        public static bool instancehelper_equalsIgnoreCase(string s, string other) => other != null && string.Equals(s, other, global::System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Java's String.split: a regex, trailing empty strings dropped.</summary>
        public static string[] instancehelper_split(string s, string regex)
        {
            // Uses .NET regex syntax and keeps captured groups, which Java drops; input of only
            // separators keeps one empty element where Java returns none.
            var parts = global::System.Text.RegularExpressions.Regex.Split(s, regex).ToList();
            while (parts.Count > 1 && parts[parts.Count - 1].Length == 0) parts.RemoveAt(parts.Count - 1);
            return parts.ToArray();
        }

        /// <summary>Java's String.format for the %s and %d the code uses.</summary>
        public static string format(string format, params object[] args)
        {
            int i = 0;
            // Java throws on a missing argument or a null format; here a surplus placeholder stays
            // as written, null gives an empty string, and %% is not collapsed.
            return global::System.Text.RegularExpressions.Regex.Replace(format ?? "", "%[sd]", m => i < args.Length ? valueOf(args[i++]) : m.Value);
        }

        public static string valueOf(object o) => o == null ? "null" : o is bool b ? (b ? "true" : "false") : o.ToString();
        public static string valueOf(int i) => i.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        public static string valueOf(char[] c) => new string(c);
    }

    public sealed class StringBuilder : Object
    {
        private readonly global::System.Text.StringBuilder sb;
        public StringBuilder() { sb = new global::System.Text.StringBuilder(); }
        public StringBuilder(string s) { sb = new global::System.Text.StringBuilder(s); }
        public StringBuilder append(object o) { sb.Append(String.valueOf(o)); return this; }
        public StringBuilder append(string s) { sb.Append(s ?? "null"); return this; }
        public StringBuilder append(char c) { sb.Append(c); return this; }
        public StringBuilder append(int i) { sb.Append(String.valueOf(i)); return this; }
        public StringBuilder append(long l) { sb.Append(l); return this; }
        public StringBuilder append(bool b) { sb.Append(b ? "true" : "false"); return this; }
        public int length() => sb.Length;
        public override string toString() => sb.ToString();
    }

    public sealed class StringBuffer : Object
    {
        private readonly StringBuilder sb = new StringBuilder();
        public StringBuffer append(object o) { sb.append(o); return this; }
        public StringBuffer append(string s) { sb.append(s); return this; }
        public override string toString() => sb.toString();
    }

    public static class System
    {
        public static readonly PrintStream @out = new PrintStream();
        public static void arraycopy(object src, int srcPos, object dest, int destPos, int length)
            => global::System.Array.Copy((global::System.Array)src, srcPos, (global::System.Array)dest, destPos, length);
        /// <summary>
        /// Returns environment variables, not Java's system properties.
        /// </summary>
        public static java.util.Properties getProperties() => new java.util.Properties();
    }

    public sealed class PrintStream
    {
        public void println(object o) => global::System.Console.WriteLine(String.valueOf(o));
    }

    public sealed class Integer : Object
    {
        private readonly int value;
        public Integer(int v) { value = v; }
        public static Integer valueOf(int v) => new Integer(v);
        public int intValue() => value;
        public static string toHexString(int v) => v.ToString("x");
        /// <summary>
        /// Convert.ToInt32 takes only radix 2, 8, 10 or 16 and reads "ffffffff" as -1; Java takes
        /// radix 2 to 36 and throws there.
        /// </summary>
        public static int parseInt(string s, int radix) => global::System.Convert.ToInt32(s, radix);
        public static int parseInt(string s) => int.Parse(s, global::System.Globalization.CultureInfo.InvariantCulture);
        public override string toString() => String.valueOf(value);
        public override bool Equals(object o) => o is Integer i && i.value == value;
        public override int GetHashCode() => value;
    }

    public sealed class Boolean : Object
    {
        private readonly bool value;
        public Boolean(bool v) { value = v; }
        /// <summary>
        /// A new box each call and no Equals override, so two true boxes are unequal; Java returns
        /// shared constants and compares values.
        /// </summary>
        public static Boolean valueOf(bool v) => new Boolean(v);
        public bool booleanValue() => value;
        public override string toString() => value ? "true" : "false";
    }

    public static class Character
    {
        public static bool isUpperCase(char c) => char.IsUpper(c);
        public static char toUpperCase(char c) => char.ToUpperInvariant(c);
    }

    public static class Math
    {
        private static readonly global::System.Random rnd = new global::System.Random();
        public static double random() { lock (rnd) return rnd.NextDouble(); }
    }

    /// <summary>Java's Throwable; it is a System.Exception so that catch blocks and (message, cause) constructors bind as in Java.</summary>
    public class Throwable : SysException
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, SysException cause) : base(message, cause) { }
        public Throwable(SysException cause) : base(cause?.ToString(), cause) { }
        protected Throwable(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public SysException getCause() => InnerException;
        /// <summary>
        /// Never null: with no message .NET supplies a default text where Java returns null.
        /// </summary>
        public string getMessage() => Message;
    }

    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
        public Exception(string message, SysException cause) : base(message, cause) { }
        public Exception(SysException cause) : base(cause) { }
        protected Exception(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, SysException cause) : base(message, cause) { }
        public RuntimeException(SysException cause) : base(cause) { }
        protected RuntimeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
        public IllegalArgumentException(string message, SysException cause) : base(message, cause) { }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
        public IllegalStateException(SysException cause) : base(cause) { }
    }

    public class Error : Throwable
    {
        public Error() { }
        public Error(string message) : base(message) { }
    }

    public class AssertionError : Error
    {
        /// <summary>
        /// Unlike Java, a Throwable detail is not set as the cause.
        /// </summary>
        public AssertionError(object detail) : base(String.valueOf(detail)) { }
    }

    public class NoSuchFieldError : Error { }
}

namespace java.util
{
    public sealed class Properties : System.Collections.Generic.Dictionary<string, string>
    {
        public Properties() { foreach (System.Collections.DictionaryEntry e in System.Environment.GetEnvironmentVariables()) this[(string)e.Key] = (string)e.Value; }
        public string getProperty(string key) => TryGetValue(key, out var v) ? v : null;
    }
}
