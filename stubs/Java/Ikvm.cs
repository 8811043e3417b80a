// Stand-in for the IKVM runtime pieces that 007 (Java converted to C# by IKVM) names: the
// metadata attributes (they carry nothing here), array copy, class literals and serialization hooks.
// Compiled into Jalmevik.dll through Jalmevik.csproj, since 007 needs it at compile time.
using System;
using System.Runtime.Serialization;

namespace IKVM.Attributes
{
    [Flags]
    public enum Modifiers : ushort
    {
        Public = 1, Private = 2, Protected = 4, Static = 8, Final = 16, Super = 32, Synchronized = 32,
        Volatile = 64, Transient = 128, Native = 256, Interface = 512, Abstract = 1024, Strict = 2048,
        Synthetic = 4096, Annotation = 8192, Enum = 16384
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class IkvmAttribute : Attribute { }
    public sealed class ModifiersAttribute : IkvmAttribute { public ModifiersAttribute(Modifiers m) { } public ModifiersAttribute(Modifiers m, bool b) { } }
    public sealed class LineNumberTableAttribute : IkvmAttribute
    {
        public LineNumberTableAttribute(byte[] table) { }
        public LineNumberTableAttribute(ushort line) { }
    }
    public sealed class ThrowsAttribute : IkvmAttribute { public ThrowsAttribute(params string[] classes) { } }
    public sealed class SourceFileAttribute : IkvmAttribute { public SourceFileAttribute(string file) { } }
    public sealed class InnerClassAttribute : IkvmAttribute { public InnerClassAttribute(string name, Modifiers m) { } }
    public sealed class EnclosingMethodAttribute : IkvmAttribute { public EnclosingMethodAttribute(string c, string m, string s) { } }
    public sealed class HideFromJavaAttribute : IkvmAttribute { }
    public sealed class ImplementsAttribute : IkvmAttribute { public ImplementsAttribute(string[] interfaces) { } }
    public sealed class ConstantValueAttribute : IkvmAttribute { public ConstantValueAttribute(object value) { } }
    public sealed class SignatureAttribute : IkvmAttribute { public SignatureAttribute(string signature) { } }
}

namespace IKVM.Runtime
{
    public static class ByteCodeHelper
    {
        public static void arraycopy_primitive_1(Array src, int srcPos, Array dest, int destPos, int length)
        {
            Array.Copy(src, srcPos, dest, destPos, length);
        }
    }
}

namespace ikvm.runtime
{
    public static class Util
    {
        public static object[] getEmptyObjectArray() => new object[0];
    }
}

namespace ikvm.@internal
{
    public static class ClassLiteral<T>
    {
        public static java.lang.Class Value => new java.lang.Class(typeof(T));
    }

    public static class Serialization
    {
        /// <summary>
        /// Both hooks have empty bodies, so nothing is written to or read from the
        /// SerializationInfo, unlike IKVM's runtime, which carries the object's fields through it.
        /// </summary>
        public static void writeObject(object o, SerializationInfo info) { }
        public static void readObject(object o, SerializationInfo info) { }
    }
}
