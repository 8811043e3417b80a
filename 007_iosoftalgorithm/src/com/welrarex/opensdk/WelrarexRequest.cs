using com.welrarex.opensdk.@internal;
using com.welrarex.opensdk.util;

namespace com.welrarex.opensdk
{
    /// <summary>A request to the open platform: a header and a body (a map, or its JSON text).</summary>
    public class WelrarexRequest
    {
        public RequestHeader Header { get; set; }
        public object Body { get; set; }

        public WelrarexRequest(object body) : this(body, null) { }

        public WelrarexRequest(object body, RequestHeader header)
        {
            Body = body;
            Header = header;
        }

        public virtual RequestHeader getHeader() => Header;
        public virtual void setHeader(RequestHeader header) => Header = header;
        public virtual object getBody() => Body;
        public virtual void setBody(object body) => Body = body;

        /// <summary>Sets the header field called name (any first-letter case) on request, making the header if there is none.</summary>
        public virtual void setRequestParam(WelrarexRequest request, string name, string value)
        {
            if (request.Header == null) request.Header = new RequestHeader();
            var property = typeof(RequestHeader).GetProperty(WelrarexUtil.toUpperCaseFirstOne(name));
            if (property == null) throw new exception.WelrarexApiException("OP00013001", "设置的request参数名不符合规范");
            property.SetValue(request.Header, value);
        }
    }
}
