namespace com.welrarex.opensdk.@internal
{
    /// <summary>The request header the open platform expects; scnx fills the device and channel fields.</summary>
    public class RequestHeader
    {
        public string AppId { get; set; }
        public string Version { get; set; }
        public string Charset { get; set; }
        public string RequestId { get; set; }
        public string AppSecret { get; set; }
        public string RequestTime { get; set; }
        public string FmKey { get; set; }
        public string SignData { get; set; }
        public string AccessToken { get; set; }
        public string DevFpId { get; set; }
        public string UserId { get; set; }
        public string UserDevIp { get; set; }
        public string SrcSysIp { get; set; }
        public string Reserve { get; set; }
        public string ReqChanType { get; set; }
        public string ReqChan { get; set; }
        public string SrcSysId { get; set; }
        public string SrcSysDevId { get; set; }
        public string DevDataId { get; set; }
        public string DevDataAppVersion { get; set; }
        public string DevDataDevType { get; set; }
        public string DevDataOsVersion { get; set; }
        public string DevDataIsCrack { get; set; }
        public string DevDataPosX { get; set; }
        public string DevDataPosY { get; set; }
        public string DevDataPhoneNo { get; set; }
        public string DevDataIsWifi { get; set; }
        public string DevDataBrand { get; set; }
        public string DevDataClientInfo { get; set; }

        public RequestHeader() { }

        /// <summary>
        /// Sets only the identity and timing fields. Every other field, SignData and FmKey
        /// included, stays null until its setter runs.
        /// </summary>
        public RequestHeader(string appId, string version, string requestTime, string requestId, string appSecret)
        {
            AppId = appId;
            Version = version;
            RequestTime = requestTime;
            RequestId = requestId;
            AppSecret = appSecret;
        }

        /// <summary>
        /// These Java-style accessors mirror the properties for callers written against get/set
        /// names. Only some properties have them, and any of them may return null.
        /// </summary>
        public string getAppId() => AppId;
        public void setAppId(string v) => AppId = v;
        public void setVersion(string v) => Version = v;
        public string getRequestTime() => RequestTime;
        public void setRequestTime(string v) => RequestTime = v;
        public string getRequestId() => RequestId;
        public void setRequestId(string v) => RequestId = v;
        public string getAppSecret() => AppSecret;
        public void setAppSecret(string v) => AppSecret = v;
        public void setFmKey(string v) => FmKey = v;
        public void setSignData(string v) => SignData = v;
        public string getAccessToken() => AccessToken;
    }
}
