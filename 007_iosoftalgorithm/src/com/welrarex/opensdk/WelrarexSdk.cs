/*
 * Holds process-wide gateway credentials and keys in static fields, and sends each request through
 * an encrypt and sign pipeline chosen by which keys were loaded. One of four getInstance overloads
 * must run first: it validates appId and a 36-character appSecret, hex-decodes whichever key pairs
 * it receives, and sets ENCRY_SATE and SIGN_SATE to match. call then builds the request, prefixes
 * the configured domain, and picks one of four paths from those two flags before posting over
 * HTTPS and parsing the reply. The clean methods and the domain setters change the same static
 * state, so they affect every later call made through the instance.
 */
using io.soft.algorithm.api;
using com.welrarex.opensdk.exception;
using io.soft.algorithm.util;
using com.welrarex.opensdk.@internal;
using com.welrarex.opensdk.util;
using com.alibaba.fastjson;
using com.alibaba.fastjson.serializer;
using org.slf4j;
using ikvm.@internal;
using java.lang;
namespace com.welrarex.opensdk
{
  public class WelrarexSdk : Object
  {
    private static Logger logger;
    private static volatile WelrarexSdk instance;
    /// <summary>
    /// Hex-decoded key bytes. The encryption pair (appDPriK, openEPubK) and the signing pair
    /// (appSPriK, openVPubK) are loaded and cleared together with their matching flag.
    /// </summary>
    private static byte[] appDPriK;
    private static byte[] openEPubK;
    private static byte[] appSPriK;
    private static byte[] openVPubK;
    /// <summary>
    /// When both flags are true, call encrypts and signs; when both are false, it posts plain JSON.
    /// </summary>
    private static Boolean ENCRY_SATE;
    private static Boolean SIGN_SATE;
    private static string DomainName;
    private static string appId;
    private static string appSecret;

    private WelrarexSdk()
    {
    }

    static WelrarexSdk()
    {
      WelrarexSdk.logger = LoggerFactory.getLogger(ClassLiteral<WelrarexSdk>.Value);
      WelrarexSdk.appDPriK = null;
      WelrarexSdk.openEPubK = null;
      WelrarexSdk.appSPriK = null;
      WelrarexSdk.openVPubK = null;
      WelrarexSdk.ENCRY_SATE = Boolean.valueOf(false);
      WelrarexSdk.SIGN_SATE = Boolean.valueOf(false);
      // Default gateway root. setDomainName replaces it and resetDomainName restores this value.
      WelrarexSdk.DomainName = "https://open.gateway.example/open-gate";
      WelrarexSdk.instance = null;
    }

    public virtual void resetDomainName()
    {
      WelrarexSdk.DomainName = "https://open.gateway.example/open-gate";
    }

    public virtual void setDomainName(string domainName)
    {
      WelrarexSdk.DomainName = domainName;
    }

    public static WelrarexSdk getInstance(string appId, string appSecret)
    {
      // Double-checked lock: once an instance exists, every overload returns it at once and
      // ignores its arguments, keys included. After a clean method runs, getInstance therefore
      // cannot load keys again, because instance stays non-null.
      if (WelrarexSdk.instance == null)
      {
        lock (ClassLiteral<WelrarexSdk>.Value)
        {
          if (WelrarexSdk.instance == null)
          {
            // appSecret must be exactly 36 characters. A null still reaches the later null tests,
            // because "".Equals(null) is false.
            if ("".Equals(appId) || appId == null || appSecret == null || "".Equals(appSecret) || appSecret.Length != 36)
            {
              WelrarexSdk.logger.error("errorCode:OP00011005;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
              throw new WelrarexApiException("OP00011005", "SDK初始化失败！请检查传入的参数是否正确！");
            }
            WelrarexSdk.appId = appId;
            WelrarexSdk.appSecret = appSecret;
            WelrarexSdk.instance = new WelrarexSdk();
          }
        }
      }
      return WelrarexSdk.instance;
    }

    public static WelrarexSdk getInstance(string appId, string appSecret, string openEPubK, string appDPriK)
    {
      if (WelrarexSdk.instance == null)
      {
        lock (ClassLiteral<WelrarexSdk>.Value)
        {
          if (WelrarexSdk.instance == null)
          {
            try
            {
              // This check runs inside the try, so its OP00011005 exception is caught below.
              // Callers receive OP00011003 after both codes are logged.
              if ("".Equals(appId) || appId == null || "".Equals(appDPriK) || appDPriK == null || "".Equals(openEPubK) || openEPubK == null || appSecret == null || "".Equals(appSecret) || appSecret.Length != 36)
              {
                WelrarexSdk.logger.error("errorCode:OP00011005;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
                throw new WelrarexApiException("OP00011005", "SDK初始化失败！请检查传入的参数是否正确！");
              }
              WelrarexSdk.appId = appId;
              WelrarexSdk.openEPubK = Hex.decode(openEPubK);
              WelrarexSdk.appDPriK = Hex.decode(appDPriK);
              WelrarexSdk.appSecret = appSecret;
              // Only the encryption pair is loaded here, so call takes the encrypt-only path.
              WelrarexSdk.ENCRY_SATE = Boolean.valueOf(true);
              WelrarexSdk.instance = new WelrarexSdk();
            }
            catch (System.Exception)
            {
              WelrarexSdk.logger.error("errorCode:OP00011003;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
              throw new WelrarexApiException("OP00011003", "SDK初始化失败！请检查传入的参数是否正确！");
            }
          }
        }
      }
      return WelrarexSdk.instance;
    }

    public static WelrarexSdk getInstance(string appId, string appSecret, string openEPubK, string appDPriK, string openVPubK, string appSPriK)
    {
      if (WelrarexSdk.instance == null)
      {
        lock (ClassLiteral<WelrarexSdk>.Value)
        {
          if (WelrarexSdk.instance == null)
          {
            try
            {
              if ("".Equals(appId) || appId == null || "".Equals(appSPriK) || appSPriK == null || "".Equals(appDPriK) || appDPriK == null || "".Equals(openEPubK) || openEPubK == null || appSecret == null || "".Equals(appSecret) || appSecret.Length != 36)
              {
                WelrarexSdk.logger.error("errorCode:OP00011005;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
                throw new WelrarexApiException("OP00011005", "SDK初始化失败！请检查传入的参数是否正确！");
              }
              WelrarexSdk.appId = appId;
              WelrarexSdk.appSecret = appSecret;
              WelrarexSdk.openEPubK = Hex.decode(openEPubK);
              WelrarexSdk.appDPriK = Hex.decode(appDPriK);
              WelrarexSdk.openVPubK = Hex.decode(openVPubK);
              WelrarexSdk.appSPriK = Hex.decode(appSPriK);
              WelrarexSdk.instance = new WelrarexSdk();
              // Loading both pairs sets both flags, which selects the encrypt-and-sign path in
              // call.
              WelrarexSdk.ENCRY_SATE = Boolean.valueOf(true);
              WelrarexSdk.SIGN_SATE = Boolean.valueOf(true);
            }
            catch (System.Exception)
            {
              WelrarexSdk.logger.error("errorCode:OP00011003;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
              throw new WelrarexApiException("OP00011003", "SDK初始化失败！请检查传入的参数是否正确！");
            }
          }
        }
      }
      return WelrarexSdk.instance;
    }

    public static WelrarexSdk getInstance(string appId, string appSecret, StringBuilder openVPubK, StringBuilder appSPriK)
    {
      if (WelrarexSdk.instance == null)
      {
        lock (ClassLiteral<WelrarexSdk>.Value)
        {
          if (WelrarexSdk.instance == null)
          {
            try
            {
              if ("".Equals(appId) || appId == null || appSPriK == null || appSPriK.length() == 0 || openVPubK == null || openVPubK.length() == 0 || appSecret == null || "".Equals(appSecret) || appSecret.Length != 36)
              {
                WelrarexSdk.logger.error("errorCode:OP00011005;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
                throw new WelrarexApiException("OP00011005", "SDK初始化失败！请检查传入的参数是否正确！");
              }
              WelrarexSdk.appId = appId;
              WelrarexSdk.appSecret = appSecret;
              // Only the signing pair is loaded here, so call takes the sign-only path. The
              // builders are turned into strings before hex decoding.
              string verifyKey = openVPubK.toString();
              string signKey = appSPriK.toString();
              WelrarexSdk.openVPubK = Hex.decode(verifyKey);
              WelrarexSdk.appSPriK = Hex.decode(signKey);
              WelrarexSdk.SIGN_SATE = Boolean.valueOf(true);
              WelrarexSdk.instance = new WelrarexSdk();
            }
            catch (System.Exception)
            {
              WelrarexSdk.logger.error("errorCode:OP00011003;errorMsg:SDK初始化失败！请检查传入的参数是否正确！");
              throw new WelrarexApiException("OP00011003", "SDK初始化失败！请检查传入的参数是否正确！");
            }
          }
        }
      }
      return WelrarexSdk.instance;
    }

    public virtual void cleanAllKeys()
    {
      // Clearing keys also drops their flags, so the next call takes the path for whichever flags
      // remain; with both cleared, it posts plain JSON.
      WelrarexSdk.appDPriK = null;
      WelrarexSdk.openEPubK = null;
      WelrarexSdk.appSPriK = null;
      WelrarexSdk.openVPubK = null;
      WelrarexSdk.ENCRY_SATE = Boolean.valueOf(false);
      WelrarexSdk.SIGN_SATE = Boolean.valueOf(false);
    }

    public virtual void cleanEncrKeys()
    {
      WelrarexSdk.appDPriK = null;
      WelrarexSdk.openEPubK = null;
      WelrarexSdk.ENCRY_SATE = Boolean.valueOf(false);
    }

    public virtual void cleanSignKeys()
    {
      WelrarexSdk.appSPriK = null;
      WelrarexSdk.openVPubK = null;
      WelrarexSdk.SIGN_SATE = Boolean.valueOf(false);
    }

    public virtual WelrarexResponse call(string url, WelrarexRequest welrarexRequest, string version)
    {
      // createRequest runs before checkUrl and takes the static appSecret and appId, so each
      // request carries the credentials from the first successful getInstance.
      WelrarexRequest request = WelrarexUtil.createRequest(welrarexRequest, WelrarexSdk.appSecret, WelrarexSdk.appId, version);
      WelrarexUtil.checkUrl(url);
      url = new StringBuilder(String.valueOf((object) WelrarexSdk.DomainName)).append(url).toString();
      if (WelrarexSdk.ENCRY_SATE.booleanValue() && WelrarexSdk.SIGN_SATE.booleanValue())
      {
        SM2 encryptor = SM2.newInstance(WelrarexSdk.openEPubK, WelrarexSdk.appDPriK);
        SM2 signer = SM2.newInstance(WelrarexSdk.openVPubK, WelrarexSdk.appSPriK);
        // The same encryptor and signer objects both protect the outgoing message and check the
        // reply, with the same "1" argument passed on each side.
        string message = WelrarexUtil.encrySign(encryptor, signer, request, "1");
        string reply = HttpUtil.doPostSSL(url, message);
        return WelrarexUtil.decrVerity(encryptor, signer, reply, "1");
      }
      if (WelrarexSdk.ENCRY_SATE.booleanValue() && !WelrarexSdk.SIGN_SATE.booleanValue())
      {
        SM2 encryptor = SM2.newInstance(WelrarexSdk.openEPubK, WelrarexSdk.appDPriK);
        // Encrypt-only path: the reply is decrypted with the same SM2 instance built from
        // openEPubK and appDPriK.
        string message = WelrarexUtil.encry(encryptor, request, "1");
        string reply = HttpUtil.doPostSSL(url, message);
        return WelrarexUtil.decr(encryptor, reply, "1");
      }
      if (!WelrarexSdk.ENCRY_SATE.booleanValue() && WelrarexSdk.SIGN_SATE.booleanValue())
      {
        SM2 signer = SM2.newInstance(WelrarexSdk.openVPubK, WelrarexSdk.appSPriK);
        // Sign-only path: one SM2 instance built from openVPubK and appSPriK signs the request and
        // verifies the reply.
        string message = WelrarexUtil.sign(signer, request);
        string reply = HttpUtil.doPostSSL(url, message);
        return WelrarexUtil.verity(signer, reply);
      }
      WelrarexSdk.logger.info("未传密钥，不进行加密加签处理......");
      WelrarexSdk.logger.info("发送的Json报文： {}", (object) JSON.toJSONString((object) request, new SerializerFeature[] { SerializerFeature.WriteMapNullValue }));
      // No keys are loaded, so the request is serialized with null fields kept (the same text just
      // logged). The reply is parsed straight into WelrarexResponse.
      string response = HttpUtil.doPostSSL(url, JSON.toJSONString((object) request, new SerializerFeature[] { SerializerFeature.WriteMapNullValue }));
      return (WelrarexResponse) JSON.parseObject(response, ClassLiteral<WelrarexResponse>.Value);
    }

    public virtual string getCallBackJson(string callBackData)
    {
      // Callback parsing needs both key pairs, appId and a 36-character appSecret, whatever the
      // flags say. An SDK built with only one pair, or after a clean method, fails here with
      // OP00011006.
      if (WelrarexSdk.appDPriK == null || WelrarexSdk.appId == null || WelrarexSdk.openEPubK == null || WelrarexSdk.openVPubK == null || WelrarexSdk.appSPriK == null || WelrarexSdk.appSecret == null || WelrarexSdk.appSecret.Length != 36)
      {
        WelrarexSdk.logger.error("errorCode:OP00011006;errorMsg:验证启动回调报文解析失败！请确认密钥,appId,appSecret是否正确！");
        throw new WelrarexApiException("OP00011006", "errorCode:OP00011006;errorMsg:验证启动回调报文解析失败！请确认密钥,appId,appSecret是否正确！");
      }
      SM2 encryptor = SM2.newInstance(WelrarexSdk.openEPubK, WelrarexSdk.appDPriK);
      SM2 signer = SM2.newInstance(WelrarexSdk.openVPubK, WelrarexSdk.appSPriK);
      // appSecret is passed along with both SM2 instances, and the result of callBackDecrVerity is
      // returned as a string.
      return WelrarexUtil.callBackDecrVerity(encryptor, signer, callBackData, "1", WelrarexSdk.appSecret);
    }
  }
}
