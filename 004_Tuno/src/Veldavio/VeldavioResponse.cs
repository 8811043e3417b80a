/*
 * Response side of a message, used to build replies on the server and to read them on the client.
 * A handler either appends text with Write, which flush sends as one uncompressed UTF-8 body, or
 * calls WriteFile, which sends the head and the file at once. After WriteFile, _end tells flush to
 * send nothing more, and mixing the two throws. On the client, CheckStatus turns a non-success
 * status into an exception carrying the body text; Read and ReadFile call it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Velvovio;
using Velvovio.Logging;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace Veldavio {
	public class VeldavioResponse : VeldavioCommon {

		/// <summary>
		/// Lower-cased application directory. WriteFile serves only paths that start with it, and
		/// the fallback applies when the base directory is null.
		/// </summary>
		private static readonly string __base_path = AppDomain.CurrentDomain.BaseDirectory?.ToLower()??"Z:\\NotExists";
		/// <summary>
		/// Extensions that WriteFile refuses, compared lower-cased.
		/// </summary>
		private static readonly string[] __no_ext_list = new string[] { ".exe", ".dll", ".pdb", ".ini", ".cfg", ".config" };

		public enum ProgressStage {
			Start,
			Progress,
			Completed,
		}

		public VeldavioStatusCode StatusCode { get; set; } = VeldavioStatusCode.Success;

		StringBuilder _sb;
		/// <summary>
		/// Set once WriteFile has sent the head and body, so flush does not send them again.
		/// </summary>
		bool _end;

		public bool BodyZip {
			get { return _body_zip; }
			set { _body_zip = value; }
		}

		StringBuilder Writer {
			get {
				if (_sb == null) {
					_sb = new StringBuilder();
				}
				return _sb;
			}
		}

		protected override void onreadhead(BufferStream bs) {
			// The status travels as a 16-bit value at the start of the head.
			StatusCode = (VeldavioStatusCode)bs.ReadInt16();

			Logger.Verbose($"status code: {StatusCode}");
		}

		protected override void onsendhead(BufferStream bs) {
			bs.Write((short)StatusCode);
		}

		public string Read() {
			CheckStatus();
			// Reads the raw body straight from the socket, without inflating, and decodes it as
			// UTF-8.
			if (BodyLength == 0) return string.Empty;
			byte[] temp = new byte[BodyLength];
			if (!BaseSocket.Read(temp)) throw new Exception("读取数据失败");
			return Encoding.UTF8.GetString(temp);
		}

		public void ReadFile(string outfilename) => ReadFile(outfilename, null);

		public void ReadFile(string outfilename, Action<ProgressStage, long> progress) {
			CheckStatus();

			Logger.Debug("GetFile", "saving to file " + outfilename + "...");

			// A compressed body lands in a temp file first and is then inflated into outfilename.
			// A plain body goes straight to outfilename.
			var tempname = BodyZip ? Path.GetTempFileName() : outfilename;

			Logger.Debug("GetFile", "downloading to " + tempname + "...");
			progress?.Invoke(ProgressStage.Start, BodyLength);

			using (FileStream fs = File.Create(tempname)) {
				byte[] buf = new byte[4096];
				int remainning = 0;
				while (remainning < BodyLength) {
					int c = BaseSocket.Receive(buf, 0, Math.Min(buf.Length, BodyLength - remainning), SocketFlags.None);
					if (c == 0) {
						break;
					}

					fs.Write(buf, 0, c);
					// Reports the bytes received before this chunk. For a 10000-byte body read in
					// 4096-byte chunks, the calls pass 0, 4096 and 8192, then Completed passes
					// 10000.
					progress?.Invoke(ProgressStage.Progress, remainning);

					remainning += c;
				}

				// If the peer closes before BodyLength bytes arrive, the loop ends early and this
				// check throws.
				if (remainning == BodyLength) {
					Logger.Debug("GetFile", "download OK");
				} else {
					throw new Exception("uncompleted");
				}
			}
			progress?.Invoke(ProgressStage.Completed, BodyLength);

			if (BodyZip) {
				Logger.Debug("GetFile", "decompressing...");
				using (FileStream w = File.Create(outfilename))
				using (FileStream r = File.OpenRead(tempname))
				using (DeflateStream zip = new DeflateStream(r, CompressionMode.Decompress)) {
					zip.CopyTo(w);
				}

				Logger.Debug("GetFile", "deleting temp file...");

				try {
					File.Delete(tempname);
				} catch {
					Logger.Debug("GetFile", "delete failed");
				}
			}

			Logger.Debug("GetFile", "ok");
		}

		public void Write(string text) {
			Writer.Append(text);
		}

		public void WriteFile(string filename) => WriteFile(filename, true);

		public void WriteFile(string filename, bool usezip) {
			Logger.Debug("WriteFile", $"Filename: {filename}, usezip: {usezip}");

			// Text already appended through Write cannot be combined with a file body.
			if (_sb != null) throw new InvalidOperationException("124510819");

			FileInfo file = new FileInfo(filename);
			string filepath = file.FullName;

			// check existance
			if(!File.Exists(filepath)) throw new Exception("文件不存在(" + filename + ")");

			// prevent message from file out of basepath
			if (!filepath.ToLower().StartsWith(__base_path)) throw new FileNotFoundException();
			// A listed extension such as .exe or .config also raises FileNotFoundException, as if
			// the file were absent.
			if (__no_ext_list.Contains(Path.GetExtension(filepath).ToLower())) throw new FileNotFoundException();

			BodyZip = usezip;

			string sizefile;

			if (BodyZip) {
				string zfile = Path.GetTempFileName();
				Logger.Debug("WriteFile", "compressing to " + zfile + "...");
				using (FileStream w = File.OpenWrite(zfile))
				using (FileStream r = File.OpenRead(filepath))
				using (DeflateStream zip = new DeflateStream(w, CompressionMode.Compress)) {
					r.CopyTo(zip);
				}

				int bodylength = (int)file.Length;
				// Measured after the using block has disposed the DeflateStream and flushed its
				// last bytes, so BodyLength matches the temp file that is sent.
				int zipbodylength = (int)new FileInfo(zfile).Length;
				BodyLength = zipbodylength;

				Logger.Verbose($"length: {bodylength:#,0}, zipped: {zipbodylength:#,0}");

				sizefile = zfile;
			} else {
				int bodylength = (int)file.Length;
				BodyLength = bodylength;

				Logger.Verbose($"length: {bodylength:#,0}");

				sizefile = filepath;
			}

			// The head goes out first with the final BodyLength, then the file bytes follow with
			// no further framing.
			sendhead(false);

			Logger.Debug("WriteFile", "sending file...");

			using(var fs = File.OpenRead(sizefile)){
				byte[] buf = new byte[81920];
				while(true){
					int c = fs.Read(buf, 0, buf.Length);
					if (c == 0) {
						break;
					}
					BaseSocket.Send(buf, 0, c);
				}
			}

			if (BodyZip) {
				Logger.Debug("WriteFile", "deleting temp file...");

				try {
					File.Delete(sizefile);
				} catch (Exception ex){
					Exception ex2 = ex.GetBaseException();
					Logger.Debug("WriteFile", "delete temp zip file failed: " + ex2.Message);
				}
			}

			_end = true;

			Logger.Verbose("WriteFile", "OK");
		}

		/// <summary>
		/// With a non-success status, the body holds the error text and becomes the exception
		/// message. An empty body gives the status name instead.
		/// </summary>
		public void CheckStatus() {
			if (StatusCode == VeldavioStatusCode.Success) return;
			if (BodyLength == 0) throw new Exception(StatusCode.ToString());
			byte[] temp = new byte[BodyLength];
			if(!BaseSocket.Read(temp))throw new Exception("无法获取错误信息 160410816");
			throw new Exception(Encoding.UTF8.GetString(temp));
		}

		internal void flush() {
			if (_end) {
				// After WriteFile, any later Write is rejected because the body has already been
				// sent.
				if (_sb != null) throw new InvalidOperationException("124710819");
				return;
			}

			byte[] buffer;

			if (_sb == null) {
				// With no Write calls, the head is still sent with a zero-length body.
				BodyLength = 0;
				buffer = null;
			} else {
				buffer = Encoding.UTF8.GetBytes(_sb.ToString());
				BodyLength = buffer.Length;
			}

			// Text is always sent uncompressed, so the zip flag is cleared in case a handler set
			// it.
			BodyZip = false;

			Logger.Verbose($"string {BodyLength}-byte");

			sendhead(false);

			if (buffer != null) {
				BaseSocket.Send(buffer);
			}
		}
	}
}
