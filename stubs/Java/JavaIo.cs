// Stand-in for the java.io, java.util, java.text and java.net pieces that 007 calls, over the
// .NET streams and collections. Compiled into Jalmevik.dll (see Jalmevik.csproj).
using System.Collections.Generic;
using System.IO;
using SysException = System.Exception;

namespace java.io
{
    /// <summary>IKVM's ghost type for java.io.Serializable.</summary>
    public struct Serializable
    {
        public object __n419d09ce27d40ccf8a2fb2a7;
        public interface __Interface { }
    }

    public class IOException : java.lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
        public IOException(string message, SysException cause) : base(message, cause) { }
        public IOException(SysException cause) : base(cause) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    public class File : java.lang.Object
    {
        private readonly string path;
        public File(string path) { this.path = path; }
        public bool exists() => System.IO.File.Exists(path) || Directory.Exists(path);
        public bool isFile() => System.IO.File.Exists(path);
        /// <summary>
        /// canRead and canWrite are false for directories, and canRead checks no permission, unlike
        /// Java, which also reports access to directories.
        /// </summary>
        public bool canRead() => isFile();
        public bool canWrite() => isFile() && !new FileInfo(path).IsReadOnly;
        public bool createNewFile()
        {
            if (exists()) return false;
            using (System.IO.File.Create(path)) { }
            return true;
        }
        public string getPath() => path;
        public override string toString() => path;
    }

    /// <summary>Java's InputStream over a .NET stream: read gives -1 at the end.</summary>
    public class InputStream : java.lang.Object
    {
        protected readonly Stream s;
        protected InputStream(Stream s) { this.s = s; }
        internal Stream Stream => s;
        public int read() => Wrap(() => s.ReadByte());
        public int read(byte[] b) => read(b, 0, b.Length);
        public int read(byte[] b, int off, int len)
        {
            if (len == 0) return 0;
            int n = Wrap(() => s.Read(b, off, len));
            return n == 0 ? -1 : n;
        }
        public void close() => s.Dispose();
        protected static T Wrap<T>(System.Func<T> f)
        {
            try { return f(); } catch (System.IO.IOException e) { throw new IOException(e.Message, e); }
        }
    }

    public class OutputStream : java.lang.Object
    {
        protected readonly Stream s;
        protected OutputStream(Stream s) { this.s = s; }
        internal Stream Stream => s;
        public void write(int b) => s.WriteByte((byte)b);
        public void write(byte[] b) => s.Write(b, 0, b.Length);
        public void write(byte[] b, int off, int len) => s.Write(b, off, len);
        public void flush() => s.Flush();
        public void close() => s.Dispose();
    }

    public class ByteArrayInputStream : InputStream
    {
        public ByteArrayInputStream(byte[] b) : base(new MemoryStream(b, false)) { }
    }

    public class ByteArrayOutputStream : OutputStream
    {
        public ByteArrayOutputStream() : base(new MemoryStream()) { }
        public int size() => (int)s.Length;
        public byte[] toByteArray() => ((MemoryStream)s).ToArray();
    }

    public class FileInputStream : InputStream
    {
        public FileInputStream(File f) : this(f.getPath()) { }
        public FileInputStream(string path) : base(Open(path)) { }
        private static Stream Open(string path)
        {
            if (!System.IO.File.Exists(path)) throw new FileNotFoundException(path + " (No such file or directory)");
            return System.IO.File.OpenRead(path);
        }
    }

    public class FileOutputStream : OutputStream
    {
        public FileOutputStream(File f) : this(f.getPath(), false) { }
        public FileOutputStream(string path) : this(path, false) { }
        public FileOutputStream(string path, bool append) : base(new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write)) { }
    }

    public class BufferedInputStream : InputStream
    {
        public BufferedInputStream(InputStream inner) : base(new BufferedStream(inner.Stream)) { }
    }

    public class BufferedOutputStream : OutputStream
    {
        public BufferedOutputStream(OutputStream inner) : base(new BufferedStream(inner.Stream)) { }
    }
}

namespace java.util
{
    public interface Enumeration
    {
        bool hasMoreElements();
        object nextElement();
    }

    public interface List
    {
        object get(int index);
        bool contains(object o);
        int size();
        bool add(object o);
    }

    public class ArrayList : List<object>, List
    {
        public ArrayList() { }
        public ArrayList(IEnumerable<object> items) : base(items) { }
        public object get(int index) => this[index];
        public bool contains(object o) => Contains(o);
        public int size() => Count;
        public virtual bool add(object o) { Add(o); return true; }
    }

    public static class Collections
    {
        /// <summary>
        /// The same list is returned and add still changes it, unlike Java, whose view throws
        /// UnsupportedOperationException on any change.
        /// </summary>
        public static List unmodifiableList(List l) => l;
    }

    public static class Arrays
    {
        /// <summary>
        /// The array is copied into a growable ArrayList, unlike Java, whose list has a fixed size
        /// and writes through to the array.
        /// </summary>
        public static List asList(object[] a) => new ArrayList(a);
    }

    public interface Map
    {
        object get(object key);
        object put(object key, object value);
    }

    /// <summary>Java's HashMap; a Dictionary, so that JSON writes it as an object.</summary>
    public class HashMap : Dictionary<object, object>, Map
    {
        /// <summary>
        /// A null key gives null from get and makes put throw, because Dictionary rejects null
        /// keys, unlike Java's HashMap, which stores a null key.
        /// </summary>
        public object get(object key) => key != null && TryGetValue(key, out var v) ? v : null;
        public object put(object key, object value)
        {
            var old = get(key);
            this[key] = value;
            return old;
        }
    }

    public class Date : java.lang.Object
    {
        public readonly System.DateTime Value = System.DateTime.Now;
    }
}

namespace java.text
{
    public class SimpleDateFormat : java.lang.Object
    {
        private readonly string pattern;
        /// <summary>
        /// Only SSS is translated, and other letters follow .NET's rules. The invariant culture is
        /// used, unlike Java, which formats with the default locale.
        /// </summary>
        public SimpleDateFormat(string pattern) { this.pattern = pattern.Replace("SSS", "fff"); }
        public string format(java.util.Date d) => d.Value.ToString(pattern, System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace java.net
{
    public class InetAddress : java.lang.Object
    {
        private readonly System.Net.IPAddress address;
        private readonly string host;
        private InetAddress(System.Net.IPAddress address, string host) { this.address = address; this.host = host; }
        public static InetAddress getLocalHost()
        {
            var host = System.Net.Dns.GetHostName();
            System.Net.IPAddress ip = System.Net.IPAddress.Loopback;
            try
            {
                foreach (var a in System.Net.Dns.GetHostAddresses(host))
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { ip = a; break; }
            }
            catch (System.Net.Sockets.SocketException) { }
            return new InetAddress(ip, host);
        }
        public string getHostAddress() => address.ToString();
        public string getHostName() => host;
        internal System.Net.IPAddress Address => address;
    }

    public class NetworkInterface : java.lang.Object
    {
        private readonly System.Net.NetworkInformation.NetworkInterface nic;
        private NetworkInterface(System.Net.NetworkInformation.NetworkInterface nic) { this.nic = nic; }
        public static NetworkInterface getByInetAddress(InetAddress ia)
        {
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var u in n.GetIPProperties().UnicastAddresses)
                    if (u.Address.Equals(ia.Address)) return new NetworkInterface(n);
            return null;
        }
        public byte[] getHardwareAddress() => nic.GetPhysicalAddress().GetAddressBytes();
    }
}
