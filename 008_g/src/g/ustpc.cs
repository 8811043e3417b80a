/*
 * Client side of a small framed protocol over a TCP connection, where each request begins with a
 * header built by ustpcs carrying an operation code: 0 for keep-alive, 1 for direct mode and 2 for
 * a resource request. getstringres serializes either the Request object or a method name with its
 * arguments, compresses and frames the payload, and sends it with optional reconnect retries. It
 * then reads the response header, a flag byte and the decoded body. Reader and Writer are
 * reassigned by use_direct and by each resource request, so later reads use whichever stream the
 * last of these calls set. Each public operation reports its outcome through the return value of
 * set_error.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace g
{
  // 服务端通讯器。
  public class ustpc : TcpClientConnection
  {
    // 服务端请求的资源信息。
    private ustprequest _request;

    // 服务端响应的资源信息。
    private ustpresponse _response;

    // 尝试 GET 资源的次数。
    public int try_getres_times
    {
      get
      {
        return _try_getres_times;
      }
      set
      {
        // Must be at least 1. The default of 1 means a single send attempt with no reconnect.
        if (value < 1)
          throw new ArgumentOutOfRangeException();
        _try_getres_times = value;
      }
    }

    public ustprequest Request
    {
      get
      {
        return _request;
      }
      private set
      {
        _request = value;
      }
    }

    public ustpresponse Response
    {
      get
      {
        return _response;
      }
      private set
      {
        _response = value;
      }
    }

    // 初始化服务端通讯器。
    public ustpc()
      : this(string.Empty, 0)
    {
    }

    private int _try_getres_times = 1;

    // 初始化服务端通讯器。
    public ustpc(string host, int port)
      : base(host, port)
    {
      Request = new ustprequest();
      Response = new ustpresponse();
    }

    // 保持连接。
    public bool keepalive()
    {
      var s = this.check_connect();
      if (s != SocketError.Success)
        return this.set_error(s, "无法连接服务器, 请检查网络设置。");
      // KeepAlive(5(5 "exchng?") 2(2byte))
      xlog.write(xloglevel.info, "<*KeepAlive>");
      // Operation code 0 is keep-alive. The reply must be exactly two bytes: version 5 followed by
      // 0.
      ustpcs.build_request_header(ref _memory_send, 0);
      try
      {
        xapi.write(BaseStream, _memory_send);
        xapi.read(BaseStream, _buffer, 0, 2);
      }
      catch (SocketException ex)
      {
        xerr.save_exception(ex);
        return this.set_error(ex.NativeErrorCode);
      }
      // <ver:byte><null:byte>
      if (_buffer[0] != 5)
        return set_error(tcpcs_error_code.invalid_version);
      if (_buffer[1] != 0)
        return set_error(tcpcs_error_code.general);
      return set_error();
    }

    // 切换直连模式。
    public bool use_direct()
    {
      var s = this.check_connect();
      if (s != SocketError.Success)
        return this.set_error(s, "无法连接服务器, 请检查网络设置。");
      // UseDirect(5(5 "exchng?") 2(2byte))
      xlog.write(xloglevel.notice, "<*Direct>");
      // Operation code 1 asks the server to switch to direct mode before the local streams are
      // changed.
      ustpcs.build_request_header(ref _memory_send, 1);
      try
      {
        xapi.write(BaseStream, _memory_send);
        xapi.read(BaseStream, _buffer, 0, 2);
      }
      catch (SocketException ex)
      {
        xerr.save_exception(ex);
        return this.set_error(ex.NativeErrorCode);
      }
      // 切换为直连模式
      this.Reader = BaseStream;
      this.Writer = BaseStream;
      return set_error();
    }

    // 获取字符串响应。
    public bool getstringres()
    {
      try
      {
        // Any exception from the shared overload becomes a general error carrying the exception
        // text.
        return getstringres(true, null, null);
      }
      catch (Exception ex)
      {
        xerr.save_exception(ex);
        return set_error(tcpcs_error_code.general, xerr.get_ex_text(ex));
      }
    }

    // 获取字符串响应。
    public bool getstringres(string method, params object[] args)
    {
      try
      {
        return getstringres(false, method, args);
      }
      catch (Exception ex)
      {
        xerr.save_exception(ex);
        return set_error(tcpcs_error_code.general, xerr.get_ex_text(ex));
      }
    }

    /// <summary>
    /// With useheaders, Request serializes itself and its Method replaces the method argument for
    /// logging. Otherwise, the method name is written first, then a one-byte argument count, then
    /// each argument's ToString text.
    /// </summary>
    private bool getstringres(bool useheaders, string method, object[] args)
    {
      xlog.write("+ ustp.get >{0}<", method);
      var r = System.DateTime.Now.Ticks;
      // 模拟 tcp 连接状态。
      var s = this.check_connect();
      if (s != SocketError.Success)
        return this.set_error(s, "无法连接服务器, 请检查网络设置。");
      // 放入缓存。
      use_stream(ref _memory_output);
      // 请求内容。
      var opts = BufferFrameFlag.compress;
      if (useheaders)
      {
        this.Request.Write(_memory_output);
        opts |= BufferFrameFlag.hasheaders;
        // 如果传入了具体的资源路径, 则以传入的资源路径为主。
        method = this.Request.Method;
      }
      else
      {
        // 以前的调用方式将废弃。
        xapi.write_string_x1(_memory_output, method);
        // 参数数量(8 bit)。
        _memory_output.WriteByte((byte)args.Length);
        // 参数列表。
        foreach (var arg in args)
          xapi.write_string_x4(_memory_output, arg.ToString());
      }
      // GetRequest("controller/method"[":"])
      xlog.write(xloglevel.debug, ">{0}{1}<", method, useheaders ? ":" : string.Empty);
      // 准备数据流。
      var data = ustpcs.build_buffer_stream(opts, _memory_output, ref _memory_compress, ref _memory_encrypt);
      // 准备请求。
      ustpcs.build_request_header(ref _memory_send, 2);
      // Frame layout: header, flag byte, int32 payload length, then the compressed payload.
      _memory_send.WriteByte((byte)opts);
      xapi.write(_memory_send, (int)data.Length);
      xapi.write(_memory_send, data);
      // 发送请求。
      for (int i = 0; i < this.try_getres_times; ++i)
        try
        {
          xapi.write(BaseStream, _memory_send);
          break;
        }
        catch (SocketException ex)
        {
          xerr.save_exception(ex);
          // With try_getres_times set to 3, failures on attempts 0 and 1 drop the socket and
          // reconnect. A failure on attempt 2 returns the native error code.
          if (i == this.try_getres_times - 1)
            return this.set_error(ex.NativeErrorCode);
          // 释放当前连接。
          set_socket(null);
          // 重新建立连接。
          s = this.try_connect();
          if (s != SocketError.Success)
            return this.set_error(s);
        }
      // <header-and-body>
      // 读取响应头。
      byte r_code;
      // r_code reports failure or success, and _buffer serves as scratch space for parsing.
      if (!ustpcs.parse_response_header(BaseStream, out r_code, _buffer))
        return this.set_error(1, "网络读取错误1。");
      // 读取标记位。
      var r_opts = BaseStream.ReadByte();
      if (r_opts == -1)
        return this.set_error(1, "网络读取错误2。");
      // 准备数据流。
      var stream = this.Reader = ustpcs.parse_buffer_stream(_buffer, (BufferFrameFlag)(byte)r_opts, BaseStream, ref _memory_input, ref _memory_encrypt, ref _memory_compress);
      if (this.Reader == null)
        return this.set_error(1, "网络读取错误3。");
      // <fail:byte==not(0)>
      if (r_code != 0)
      {
        // <status:int32><text:stringx4> : <response-buffer[UTF-8]>
        int r_status;
        string r_text;
        // A nonzero r_code means the body carries a status and a text, which become the error code
        // and message.
        ustpcs.parse_fail_stream(stream, out r_status, out r_text);
        return set_error(r_status, r_text);
      }
      // <success:byte==0>
      // 预处理扩展响应。
      this.Response.Read(stream);
      xlog.write("- ustp.get >{0}<", method);
      return set_error();
    }

    // 设置错误状态。
    protected bool set_error(tcpcs_error_code code)
    {
      // The message is the title that xapi supplies for the code.
      return base.set_error((int)code, xapi.get_title(code));
    }

    // 设置错误状态。
    protected bool set_error(tcpcs_error_code code, string message)
    {
      // The enum name is appended, so message "x" with code general gives "x (general)".
      return base.set_error((int)code, message + " (" + code + ")");
    }
  }
}
