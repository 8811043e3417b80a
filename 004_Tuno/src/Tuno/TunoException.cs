/*
 * Exception type that carries only a message.
 */
using System;
using System.Net.Sockets;

namespace Tuno {
	public class TunoException : Exception {
		public TunoException(string message)
			: base(message) {
		}
	}
}
