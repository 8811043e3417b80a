/*
 * Request side of a message. Its head starts with the action string, which the dispatcher
 * lower-cases to pick a handler. BodyZip is read-only here.
 */
using Velvovio;
using Velvovio.Logging;

using System;
using System.Net.Sockets;
using System.IO.Compression;

namespace Veldavio {
	public class VeldavioRequest : VeldavioCommon {

		public string Action { get; set; }

		public bool BodyZip {
			get { return _body_zip; }
		}

		protected override void onreadhead(BufferStream bs) {
			Action = bs.ReadString();

			Logger.Verbose("action: " + Action);
		}

		protected override void onsendhead(BufferStream bs) {
			bs.Write(Action);
		}
	}
}
