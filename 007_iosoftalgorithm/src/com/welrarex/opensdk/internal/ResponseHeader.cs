using com.alibaba.fastjson;
using com.alibaba.fastjson.serializer;

namespace com.welrarex.opensdk.@internal
{
    /// <summary>The response header of the open platform.</summary>
    public class ResponseHeader
    {
        public string AppId { get; set; }
        public string ResponseId { get; set; }
        public string ResponseTime { get; set; }
        public string RequestId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public string AccessToken { get; set; }
        public string CallbackUrl { get; set; }
        public string Charset { get; set; }
        public string FmKey { get; set; }
        public string SignData { get; set; }
        public string Reserve { get; set; }

        public string getAppId() => AppId;
        public string getResponseId() => ResponseId;
        public string getResponseTime() => ResponseTime;
        public string getRequestId() => RequestId;
        public string getErrorCode() => ErrorCode;
        public string getErrorMsg() => ErrorMsg;
        public string getAccessToken() => AccessToken;
        public string getCallbackUrl() => CallbackUrl;
        public void setCallbackUrl(string v) => CallbackUrl = v;
        public string getCharset() => Charset;
        public string getFmKey() => FmKey;
        public void setFmKey(string v) => FmKey = v;
        public void setSignData(string v) => SignData = v;
        public string getReserve() => Reserve;
        public void setReserve(string v) => Reserve = v;

        /// <summary>The opening of the response JSON, which WelrarexResponse.toString closes with the body.</summary>
        public override string ToString() => "{\"header\":" + JSON.toJSONString(this, new[] { SerializerFeature.WriteMapNullValue });
    }

    /// <summary>The header of a call-back request from the open platform.</summary>
    public class CallBackRequestHeader
    {
        /// <summary>
        /// A call-back header carries FmPwdKey where a response header carries FmKey.
        /// </summary>
        public string AppId { get; set; }
        public string RequestId { get; set; }
        public string RequestTime { get; set; }
        public string SignData { get; set; }
        public string FmPwdKey { get; set; }
    }
}
