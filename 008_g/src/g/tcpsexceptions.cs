/*
 * Defines the exception types for the TCP client and server code: a base type plus server and
 * client subtypes. Each can be built from a message or from a tcpcs_error_code, whose message text
 * comes from xapi.get_title.
 */
namespace g
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    public class TcpcsException : Exception
    {
        public TcpcsException()
        { }

        public TcpcsException(string message)
            : base(message)
        { }

        public TcpcsException(string message, Exception inner)
            : base(message, inner)
        { }

        public TcpcsException(tcpcs_error_code code)
            : this(code, null)
        { }

        /// <summary>
        /// The message is the title followed by the numeric code, reading roughly "title (error
        /// code: N)"; the one-argument code constructor passes a null inner exception.
        /// </summary>
        public TcpcsException(tcpcs_error_code code, Exception inner)
            : base(xapi.get_title(code) + " (错误码: " + (int)code + ")", inner)
        { }
    }

    public class TcpcsServerException : TcpcsException
    {
        /// <summary>
        /// The default message means "server error."
        /// </summary>
        public TcpcsServerException()
            : base("服务器错误。")
        { }

        public TcpcsServerException(string message)
            : base(message)
        { }

        public TcpcsServerException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// The code constructors defer to the base, so their messages share the title-and-code
        /// format.
        /// </summary>
        public TcpcsServerException(tcpcs_error_code code)
            : base(code)
        { }

        public TcpcsServerException(tcpcs_error_code code, Exception inner)
            : base(code, inner)
        { }
    }

    public class TcpcsClientException : TcpcsException
    {
        /// <summary>
        /// The default message means "client error."
        /// </summary>
        public TcpcsClientException()
            : base("客户端错误。")
        { }

        public TcpcsClientException(string message)
            : base(message)
        { }

        public TcpcsClientException(string message, Exception inner)
            : base(message, inner)
        { }

        public TcpcsClientException(tcpcs_error_code code)
            : base(code)
        { }

        public TcpcsClientException(tcpcs_error_code code, Exception inner)
            : base(code, inner)
        { }
    }
}
