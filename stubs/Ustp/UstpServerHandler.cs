// Stand-in for the ustp v5 server, which is not part of the project: it speaks the framing of
// g.ustpcs (the same helpers, so the same compression password) and answers each request with a
// method registered in Methods. Run it through g.tcpslistener<UstpServerHandler>.
using System;
using System.Collections.Concurrent;
using g;

namespace Stubs.Ustp
{
	public class UstpServerHandler : TcpConnectionHandler
	{
		/// <summary>
		/// The served methods by name. A request without headers carries its arguments as the
		/// parameters "0", "1", ...
		/// </summary>
		public static readonly ConcurrentDictionary<string, Func<ustprequest, string>> Methods = new ConcurrentDictionary<string, Func<ustprequest, string>>();

		protected override void HandleRequest()
		{
			byte method;
			while (ustpcs.parse_request_header(BaseStream, out method, _buffer))
			{
				if (method == ustpcs._stringmethod)
				{
					answer();
					continue;
				}
				// Keep-alive and direct mode: a success header.
				ustpcs.build_response_header(ref _memory_send, true);
				xapi.write(BaseStream, _memory_send);
			}
		}

		void answer()
		{
			var flags = (BufferFrameFlag)(byte)BaseStream.ReadByte();
			var input = ustpcs.parse_buffer_stream(_buffer, flags, BaseStream, ref _memory_input, ref _memory_encrypt, ref _memory_compress);
			var request = new ustprequest();
			if (xapi.HasFlag(flags, BufferFrameFlag.hasheaders))
			{
				request.Read(input);
			}
			else
			{
				request.Method = xapi.read_string_x1(input);
				int count = input.ReadByte();
				for (int i = 0; i < count; ++i)
					request.Set(i.ToString(), xapi.read_string_x4(input));
			}

			bool ok = false;
			Func<ustprequest, string> f;
			if (!Methods.TryGetValue(request.Method, out f))
			{
				ustpcs.build_fail_stream(ref _memory_output, tcpcs_error_code.not_support);
			}
			else
			{
				try
				{
					var response = new ustpresponse { Result = f(request) };
					use_stream(ref _memory_output);
					response.Write(_memory_output);
					ok = true;
				}
				catch (Exception e)
				{
					ustpcs.build_fail_stream(ref _memory_output, tcpcs_error_code.general, e.Message);
				}
			}

			var data = ustpcs.build_buffer_stream(BufferFrameFlag.compress, _memory_output, ref _memory_compress, ref _memory_encrypt);
			ustpcs.build_response_header(ref _memory_send, ok);
			_memory_send.WriteByte((byte)BufferFrameFlag.compress);
			xapi.write(_memory_send, (int)data.Length);
			xapi.write(_memory_send, data);
			xapi.write(BaseStream, _memory_send);
		}
	}
}
