/*
 * Holds a gateway reply as a header object plus an untyped body, and turns that body into a Map, a
 * caller-given class or JSON text through fastjson. The header getters read through to the header,
 * and each body conversion failure is rethrown as a WelrarexApiException with its own error code.
 */
using com.alibaba.fastjson;
using com.alibaba.fastjson.annotation;
using com.alibaba.fastjson.serializer;
using com.welrarex.opensdk.exception;
using com.welrarex.opensdk.@internal;
using ikvm.@internal;
using java.lang;
using java.util;
namespace com.welrarex.opensdk
{
  public class WelrarexResponse : Object
  {
    /// <summary>
    /// Any exception from the parse or from the cast to Map is reported as OP00017001.
    /// </summary>
    public virtual Map getBody()
    {
      try
      {
        return (Map) JSON.parseObject(String.valueOf(this.body), ClassLiteral<Map>.Value);
      }
      catch (System.Exception)
      {
        string errorCode = "OP00017001";
        string errorMsg = "返回数据格式错误！";
        throw new WelrarexApiException(errorCode, errorMsg);
      }
    }

    public virtual object getBody(Class classz)
    {
      try
      {
        // Unlike getBody(), this calls ToString on the body directly, so a null body throws here
        // too and is reported as OP00010087, with the target class named in the message.
        return JSON.parseObject(this.body.ToString(), classz);
      }
      catch (System.Exception)
      {
        string errorCode = "OP00010087";
        string errorMsg = new StringBuilder("转换出错，请检查该类:").append((object) classz).toString();
        throw new WelrarexApiException(errorCode, errorMsg);
      }
    }

    public override string toString()
    {
      // A string body is spliced in unchanged, so it must already be JSON text; any other body is
      // inserted as the output of getBodyString.
      string bodyString = this.getBodyString();
      string str = this.body is string ? (string) this.body : bodyString;
      return new StringBuilder(String.valueOf((object) this.header)).append(", \"body\":").append(str).append("}").toString();
    }

    /// <summary>
    /// These getters dereference the header, so they throw when no header has been set.
    /// </summary>
    public virtual string getErrorMsg()
    {
      return this.getHeader().getErrorMsg();
    }

    public virtual string getErrorCode()
    {
      return this.getHeader().getErrorCode();
    }

    public virtual string getAccessToken()
    {
      return this.getHeader().getAccessToken();
    }

    public virtual string getAppId()
    {
      return this.getHeader().getAppId();
    }

    public virtual string getCallbackUrl()
    {
      return this.getHeader().getCallbackUrl();
    }

    public virtual string getCharset()
    {
      return this.getHeader().getCharset();
    }

    public virtual string getRequestId()
    {
      return this.getHeader().getRequestId();
    }

    public virtual string getResponseId()
    {
      return this.getHeader().getResponseId();
    }

    public virtual string getResponseTime()
    {
      return this.getHeader().getResponseTime();
    }

    public WelrarexResponse()
    {
    }

    [JSONField(jsonDirect = true)]
    private object body;
    private ResponseHeader header;

    public virtual string getBodyString()
    {
      // Non-string map keys are written as strings, so the output stays valid JSON object text.
      return JSON.toJSONString(this.body, new SerializerFeature[] { SerializerFeature.WriteNonStringKeyAsString });
    }

    public virtual ResponseHeader getHeader()
    {
      return this.header;
    }

    public virtual void setBody(object body)
    {
      this.body = body;
    }

    public virtual string getHeaderString()
    {
      return JSON.toJSONString((object) this.header, new SerializerFeature[] { SerializerFeature.WriteMapNullValue });
    }

    public virtual void setHeader(ResponseHeader header)
    {
      this.header = header;
    }
  }
}
