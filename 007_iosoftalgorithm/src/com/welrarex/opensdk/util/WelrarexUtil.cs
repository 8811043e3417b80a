/*
 * Prepares outgoing request envelopes, encrypts and signs them with SM2 (optionally carrying an
 * SM4 key), and on the way back verifies and decrypts response and callback envelopes; it also
 * offers timestamp, id and local-host helpers. A request is meant to pass through createRequest,
 * which fills the header, and then encrySign, where encry rewrites the request in place and sign
 * then signs and serializes that rewritten object. A response goes through decrVerity (verity,
 * then decr, both re-reading the raw string), and a callback goes through callBackDecrVerity in
 * the same order. The only shared state is the static logger, and failures inside the crypto steps
 * are reported as WelrarexApiException with their own error codes.
 */
namespace com.welrarex.opensdk.util
{
	using System;
	using ikvm.@internal;
	using HashMap = java.util.HashMap;
	using Properties = java.util.Properties;
	using Date = java.util.Date;
	using SimpleDateFormat = java.text.SimpleDateFormat;
	using InetAddress = java.net.InetAddress;
	using NetworkInterface = java.net.NetworkInterface;
	using StringBuilder = java.lang.StringBuilder;
	using StringBuffer = java.lang.StringBuffer;
	using Integer = java.lang.Integer;
	using Character = java.lang.Character;
	using JSON = com.alibaba.fastjson.JSON;
	using JSONObject = com.alibaba.fastjson.JSONObject;
	using SerializerFeature = com.alibaba.fastjson.serializer.SerializerFeature;
	using CallBackRequestHeader = com.welrarex.opensdk.@internal.CallBackRequestHeader;
	using RequestHeader = com.welrarex.opensdk.@internal.RequestHeader;
	using ResponseHeader = com.welrarex.opensdk.@internal.ResponseHeader;
	using WelrarexApiException = com.welrarex.opensdk.exception.WelrarexApiException;
	using Logger = org.slf4j.Logger;
	using LoggerFactory = org.slf4j.LoggerFactory;
	using Object = java.lang.Object;

	/*
	 * 
	 * @ClassName: WelrarexUtil
	 * @Description: 工具类
	 */
	public class WelrarexUtil : Object
	{

		//日志
		private static Logger logger;
		/*
		 * 
		 * @Title: toUpperCaseFirstOne
		 * @Description: 改为大写
		 * @param s
		 * @return
		 */
		public static string toUpperCaseFirstOne(string s)
		{
			// A null or empty name is rejected here because s[0] below needs at least one
			// character.
			if (s == null || s.Length == 0)
			{
				WelrarexUtil.logger.error("errorCode:OP00013001;errorMsg:设置的request参数名不符合规范");
				throw new WelrarexApiException("OP00013001", "设置的request参数名不符合规范");
			}
			string result;
			if (Character.isUpperCase(s[0]))
			{
				result = s;
			}
			else
			{
				// Only the first character changes, so "name" becomes "Name" and the rest of the
				// string is kept as it is.
				result = new StringBuilder().append(Character.toUpperCase(s[0])).append(s.Substring(1)).toString();
			}
			return result;
		}

		/*
		 * 
		 * @Title: createRequest
		 * @Description: 生成request
		 * @param request
		 * @param appSecret
		 * @param appId
		 * @param version
		 * @return
		 */
		public static WelrarexRequest createRequest(WelrarexRequest request, string appSecret, string appId, string version)
		{
			WelrarexRequest result;
			// The two outer branches differ only in whether a header exists yet; the null case
			// first installs a header of five empty strings so the same setters can run.
			if (request.getHeader() != null)
			{
				// Only appId is checked; appSecret is stored whatever it holds.
				if (appId == null || "".Equals(appId))
				{
					WelrarexUtil.logger.error("errorCode:OP00011002;errorMsg:设置参数错误，请检查");
					throw new WelrarexApiException("OP00011004", "设置参数错误，请检查！");
				}
				if (version == null || "".Equals(version))
				{
					// An empty or null version falls back to "1.0.0"; otherwise the caller's
					// version is used.
					request.getHeader().setVersion("1.0.0");
					request.getHeader().setAppId(appId);
					request.getHeader().setRequestTime(WelrarexUtil.requestTimeDate());
					// The request id joins the 17-digit millisecond timestamp, the appId and a
					// three-digit number from requestId, so "A1" gives a 17-digit time, then "A1",
					// then for example "550".
					request.getHeader().setRequestId(WelrarexUtil.requestTime() + appId + WelrarexUtil.requestId());
					request.getHeader().setAppSecret(appSecret);
					// The input request is also changed by the setters above, and the returned
					// request is built from that same body and header.
					result = new WelrarexRequest(request.getBody(), request.getHeader());
				}
				else
				{
					request.getHeader().setAppId(appId);
					request.getHeader().setVersion(version);
					request.getHeader().setRequestTime(WelrarexUtil.requestTimeDate());
					request.getHeader().setRequestId(WelrarexUtil.requestTime() + appId + WelrarexUtil.requestId());
					request.getHeader().setAppSecret(appSecret);
					result = new WelrarexRequest(request.getBody(), request.getHeader());
				}
			}
			else
			{
				request.setHeader(new RequestHeader("", "", "", "", ""));
				if (appId == null || "".Equals(appId))
				{
					WelrarexUtil.logger.error("errorCode:OP00011002;errorMsg:设置参数错误，请检查");
					throw new WelrarexApiException("OP00011004", "设置参数错误，请检查！");
				}
				if (version == null || "".Equals(version))
				{
					request.getHeader().setVersion("1.0.0");
					request.getHeader().setAppId(appId);
					request.getHeader().setRequestTime(WelrarexUtil.requestTimeDate());
					request.getHeader().setRequestId(WelrarexUtil.requestTime() + appId + WelrarexUtil.requestId());
					request.getHeader().setAppSecret(appSecret);
					result = new WelrarexRequest(request.getBody(), request.getHeader());
				}
				else
				{
					request.getHeader().setAppId(appId);
					request.getHeader().setVersion(version);
					request.getHeader().setRequestTime(WelrarexUtil.requestTimeDate());
					request.getHeader().setRequestId(WelrarexUtil.requestTime() + appId + WelrarexUtil.requestId());
					request.getHeader().setAppSecret(appSecret);
					result = new WelrarexRequest(request.getBody(), request.getHeader());
				}
			}
			return result;
		}

		/*
		 * 
		 * @Title: checkUrl
		 * @Description: 验证url
		 * @param url
		 * @return
		 */
		public static java.lang.Boolean checkUrl(string url)
		{
			if (url == null || "".Equals(url))
			{
				WelrarexUtil.logger.error("errorCode:OP00011001;errorMsg:url设置错误");
				throw new WelrarexApiException("OP00011001", "Url设置错误！");
			}
			// If the url has no '/', LastIndexOf gives -1 and the whole url is tested as the
			// service code.
			string serviceCode = url.Substring(url.LastIndexOf('/') + 1);
			// The last path segment must start with "OPC" and be exactly 24 characters, that is
			// "OPC" plus 21 more.
			if (serviceCode.StartsWith("OPC", StringComparison.Ordinal) && serviceCode.Length == 24)
			{
				return java.lang.Boolean.valueOf(true);
			}
			WelrarexUtil.logger.error("errorCode:OP00011002;errorMsg:url设置错误");
			throw new WelrarexApiException("OP00011001", "Url设置错误！");
		}

		/*
		 * 
		 * @Title: encrySign
		 * @Description: 请求时加密加签
		 * @param encrSm2
		 * @param signSm2
		 * @param request
		 * @param encrType
		 * @return
		 */
		public static string encrySign(io.soft.algorithm.api.SM2 encrSm2, io.soft.algorithm.api.SM2 signSm2, WelrarexRequest request, string encrType)
		{
			// The string returned by encry is not used; what matters is that encry replaces the
			// body with hex ciphertext and sets fmKey on the request, which sign then serializes.
			WelrarexUtil.encry(encrSm2, request, encrType);
			string result = WelrarexUtil.sign(signSm2, request);
			return result;
		}

		/*
		 * 
		 * @Title: decrVerity
		 * @Description: 响应时验密验签
		 * @param encrSm2
		 * @param signSm2
		 * @param respString
		 * @param encrType
		 * @return
		 */
		public static WelrarexResponse decrVerity(io.soft.algorithm.api.SM2 encrSm2, io.soft.algorithm.api.SM2 signSm2, string respString, string encrType)
		{
			// verity checks the signature or builds an error response; its body is not reused,
			// because decr parses respString again.
			WelrarexResponse verifiedResponse = WelrarexUtil.verity(signSm2, respString);
			// The "errorResponse" marker set by verity means the server reported a non-success
			// errorCode, so there is nothing to decrypt and the error response goes back as it is.
			if ("errorResponse".Equals(verifiedResponse.getHeader().getReserve()))
			{
				return verifiedResponse;
			}
			WelrarexResponse decryptedResponse = WelrarexUtil.decr(encrSm2, respString, encrType);
			return decryptedResponse;
		}

		/*
		 * 
		 * @Title: encry
		 * @Description: 加密
		 * @param encrSm2
		 * @param request
		 * @param encrType
		 * @return
		 */
		public static string encry(io.soft.algorithm.api.SM2 encrSm2, WelrarexRequest request, string encrType)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------正在进行加密------");
				// A body given as a JSON text is parsed into a map first so that the serialized
				// request holds it as a nested object rather than a quoted string.
				if (request.getBody() is string && request.getBody() != null && !"".Equals(request.getBody()))
				{
					HashMap bodyMap = (HashMap)JSON.parseObject(java.lang.String.valueOf(request.getBody()), ClassLiteral<HashMap>.Value);
					request.setBody(bodyMap);
				}
				// fmKey and signData are cleared before the first serialization so values left
				// from an earlier call do not travel with this request.
				request.getHeader().setFmKey("");
				request.getHeader().setSignData("");
				string requestJson = JSON.toJSONString(request);
				WelrarexUtil.logger.debug("发送的原始Json报文为:\n {}", requestJson);
				// Serializing and then reading back the "body" field yields the body as JSON text,
				// whatever object type it was.
				JSONObject requestObject = JSON.parseObject(requestJson);
				string body = requestObject.getString("body");
				byte[] encrypted = null;
				// With "0" the whole body is encrypted with SM2; with "1" a fresh SM4 key encrypts
				// the body and only that key goes through SM2.
				if ("0".Equals(encrType))
				{
					encrypted = encrSm2.encrypt(java.lang.String.instancehelper_getBytes(body));
				}
				else if ("1".Equals(encrType))
				{
					// A new 128-bit SM4 key is made on every call, so each request carries its own
					// key in fmKey.
					io.soft.algorithm.api.SymmetricKey symmetricKey = io.soft.algorithm.api.SymmetricKey.newInstance(io.soft.algorithm.api.SymmetricAlg.SM4, 128);
					byte[] keyValue = symmetricKey.getValue();
					// SM4 works in 16-byte blocks: a 32-byte body is encrypted as it is, while a
					// 20-byte body is zero-padded to 32 bytes.
					if (java.lang.String.instancehelper_getBytes(body).Length % 16 == 0)
					{
						encrypted = symmetricKey.encryptECB(java.lang.String.instancehelper_getBytes(body), io.soft.algorithm.api.Padding.NoPadding);
					}
					else
					{
						encrypted = symmetricKey.encryptECB(java.lang.String.instancehelper_getBytes(body), io.soft.algorithm.api.Padding.ZeroPadding);
					}
					// The SM4 key is encrypted with SM2 in C1C2C3 order and hex-encoded; the
					// receiver needs it from fmKey to decrypt the body.
					string encryptedKey = io.soft.algorithm.util.Hex.encode(encrSm2.encryptWithC1C2C3(keyValue));
					request.getHeader().setFmKey(encryptedKey);
				}
				// From here on the request body is the hex ciphertext, which sign later reads and
				// signs.
				request.setBody(io.soft.algorithm.util.Hex.encode(encrypted));
				string encryptedJson = JSON.toJSONString(request);
				return encryptedJson;
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010089;errorMsg:加密失败!");
				throw new WelrarexApiException("OP00010089", "加密失败！");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------加密结束！------");
			}
		}

		/*
		 * 
		 * @Title: decr
		 * @Description: 解密
		 * @param encrSm2
		 * @param respString
		 * @param encrType
		 * @return
		 */
		public static WelrarexResponse decr(io.soft.algorithm.api.SM2 encrSm2, string respString, string encrType)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------正在进行解密------");
				JSONObject responseObject = JSON.parseObject(respString);
				string body = responseObject.getString("body");
				string headerJson = responseObject.getString("header");
				// The header is parsed into a typed ResponseHeader, and signData is cleared
				// because it was already checked in verity.
				ResponseHeader responseHeader = (ResponseHeader)JSON.parseObject(headerJson, ClassLiteral<ResponseHeader>.Value);
				WelrarexResponse welrarexResponse = new WelrarexResponse();
				welrarexResponse.setHeader(responseHeader);
				welrarexResponse.getHeader().setSignData("");
				byte[] decrypted;
				// Any encrType other than "0" takes the SM4 path, which unwraps the key from the
				// header's fmKey with SM2 C1C2C3.
				if ("0".Equals(encrType))
				{
					decrypted = encrSm2.decrypt(io.soft.algorithm.util.Hex.decode(body));
				}
				else
				{
					byte[] encryptedKey = io.soft.algorithm.util.Hex.decode(welrarexResponse.getHeader().getFmKey());
					byte[] key = encrSm2.decryptWithC1C2C3(encryptedKey);
					io.soft.algorithm.api.SymmetricKey symmetricKey = io.soft.algorithm.api.SymmetricKey.newInstance(io.soft.algorithm.api.SymmetricAlg.SM4, key);
					byte[] encryptedBody = io.soft.algorithm.util.Hex.decode(body);
					// Zero padding is named on decrypt to match how encry pads bodies whose length
					// is not a multiple of 16.
					decrypted = symmetricKey.decryptECB(encryptedBody, io.soft.algorithm.api.Padding.ZeroPadding);
				}
				// Bytes are decoded with the platform default charset, the same charset getBytes
				// uses on the sending side.
				string plainBody = java.lang.String.newhelper(decrypted);
				welrarexResponse.setBody(plainBody);
				// fmKey is cleared once used so the wrapped key is not returned to the caller.
				welrarexResponse.getHeader().setFmKey("");
				WelrarexUtil.logger.debug("SDK------返回的验签解密后的Json报文是:\n {\"header\":{},\"body\":{}}", JSON.toJSONString(responseHeader, new SerializerFeature[]
				{
					SerializerFeature.WriteMapNullValue
				}), plainBody);
				return welrarexResponse;
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010088;errorMsg:解密失败！");
				throw new WelrarexApiException("OP00010088", "解密失败！");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------解密结束！------");
			}
		}

		/*
		 * 
		 * @Title: sign
		 * @Description: 加签
		 * @param signSm2
		 * @param request
		 * @return
		 */
		public static string sign(io.soft.algorithm.api.SM2 signSm2, WelrarexRequest request)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------正在进行加签------");
				// WriteMapNullValue keeps null fields in the JSON, so the body is read back with
				// the same shape it will be sent with.
				string requestJson = JSON.toJSONString(request, new SerializerFeature[]
				{
					SerializerFeature.WriteMapNullValue
				});
				JSONObject requestObject = JSON.parseObject(requestJson);
				string body = requestObject.getString("body");
				string requestId = request.getHeader().getRequestId();
				string appSecret = request.getHeader().getAppSecret();
				string requestTime = request.getHeader().getRequestTime();
				string accessToken = request.getHeader().getAccessToken();
				string appId = request.getHeader().getAppId();
				// The signed text is appId, requestId, appSecret, requestTime, accessToken and the
				// body JSON joined with no separator; with appId "A1" and requestId "R9" it starts
				// "A1R9". A null field joins as the text "null", and the peer must rebuild the
				// text in the same order.
				string signSource = new StringBuilder(java.lang.String.valueOf((object)appId)).append(requestId).append(appSecret).append(requestTime).append(accessToken).append(body).toString();
				byte[] javaBytes = WelrarexUtil.getJavaBytes(signSource);
				byte[] signature = signSm2.sign(javaBytes);
				// The hex signature is put into the header and the request is serialized again, so
				// the returned JSON carries signData.
				request.getHeader().setSignData(io.soft.algorithm.util.Hex.encode(signature));
				string signedJson = JSON.toJSONString(request, new SerializerFeature[]
				{
					SerializerFeature.WriteMapNullValue
				});
				WelrarexUtil.logger.debug("SDK------发送的加密加签后的报文是:\n {}", signedJson);
				return signedJson;
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010099;errorMsg:加签失败!");
				throw new WelrarexApiException("OP00010099", "加签失败！");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------加签结束！------");
			}
		}

		/*
		 * 
		 * @Title: verity
		 * @Description: 验签
		 * @param signSm2
		 * @param respString
		 * @return
		 */
		public static WelrarexResponse verity(io.soft.algorithm.api.SM2 signSm2, string respString)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------验签开始------");
				JSONObject responseObject = JSON.parseObject(respString);
				string body = responseObject.getString("body");
				string headerJson = responseObject.getString("header");
				JSONObject header = JSON.parseObject(headerJson);
				string signData = header.getString("signData");
				// String.valueOf turns a missing header field into the text "null", which then
				// becomes part of the signed text.
				string appId = java.lang.String.valueOf(header.get("appId"));
				string responseId = java.lang.String.valueOf(header.get("responseId"));
				string errorCode = java.lang.String.valueOf(header.get("errorCode"));
				string accessToken = java.lang.String.valueOf(header.get("accessToken"));
				string callbackUrl = java.lang.String.valueOf(header.get("callbackUrl"));
				// The response sign text is appId, responseId, errorCode, accessToken, callbackUrl
				// and body joined in this order, which differs from the request order used in
				// sign.
				body = new StringBuilder(appId).append(responseId).append(errorCode).append(accessToken).append(callbackUrl).append(body).toString();
				// Any errorCode other than "0000000000" skips signature checking and returns an
				// error response whose body is JSON with respCode and respMsg.
				if (!"0000000000".Equals(errorCode))
				{
					WelrarexUtil.logger.error("验证返回报文出错！errorCode:{},errorMsg: {}", errorCode, header.getString("errorMsg"));
					WelrarexResponse errorResponse = new WelrarexResponse();
					HashMap errorBody = new HashMap();
					errorBody.put("respCode", errorCode);
					errorBody.put("respMsg", header.getString("errorMsg"));
					string errorJson = JSON.toJSONString(errorBody);
					errorResponse.setBody(errorJson);
					errorResponse.setHeader(new ResponseHeader());
					errorResponse.getHeader().setCallbackUrl(callbackUrl);
					// The reserve value "errorResponse" is the marker decrVerity checks to stop
					// before decrypting.
					errorResponse.getHeader().setReserve("errorResponse");
					return errorResponse;
				}
				byte[] signature = io.soft.algorithm.util.Hex.decode(signData);
				byte[] javaBytes = WelrarexUtil.getJavaBytes(body);
				// Only when the signature matches is the header parsed into a ResponseHeader and
				// returned; a mismatch goes on to the exception below.
				if (signSm2.verify(signature, javaBytes))
				{
					ResponseHeader responseHeader = (ResponseHeader)JSON.parseObject(headerJson, ClassLiteral<ResponseHeader>.Value);
					WelrarexResponse verifiedResponse = new WelrarexResponse();
					verifiedResponse.setHeader(responseHeader);
					verifiedResponse.getHeader().setSignData("");
					verifiedResponse.setBody(body);
					return verifiedResponse;
				}
				WelrarexUtil.logger.error("验证返回报文出错！errorCode:{},errorMsg: {}", errorCode, header.getString("errorMsg"));
				string message = new StringBuilder("errorCode:").append(errorCode).append(";errorMsg:").append(header.getString("errorMsg")).toString();
				throw new WelrarexApiException(message);
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010098;errorMsg:验签失败!");
				throw new WelrarexApiException("OP00010098", "验签失败!");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------验签流程结束!------");
			}
		}

		/*
		 * 收到请求回调处理时验密验签
		 */
		public static string callBackDecrVerity(io.soft.algorithm.api.SM2 encrSm2, io.soft.algorithm.api.SM2 signSm2, string respString, string encrType, string appSecretString)
		{
			WelrarexUtil.callBackVerity(signSm2, respString, appSecretString);
			string result = WelrarexUtil.callBackDecr(encrSm2, respString, encrType);
			return result;
		}

		/*
		 * 
		 * @Title: requestTimeDate
		 * @Description: 生成请求时间
		 * @return
		 */
		public static string requestTimeDate()
		{
			// A new formatter is created on each call, so no formatter is shared between threads;
			// the result is a 14-digit local time without milliseconds.
			SimpleDateFormat simpleDateFormat = new SimpleDateFormat("yyyyMMddHHmmss");
			return simpleDateFormat.format(new Date());
		}

		/*
		 * 时间毫秒
		 */
		public static string requestTime()
		{
			// Same as requestTimeDate but with milliseconds, giving 17 digits; it is used as the
			// front of request ids.
			SimpleDateFormat simpleDateFormat = new SimpleDateFormat("yyyyMMddHHmmssSSS");
			return simpleDateFormat.format(new Date());
		}

		/*
		 * 
		 * @Title: requestId
		 * @Description: 生成请求流水号
		 * @return
		 */
		public static int requestId()
		{
			// random() is in [0,1), so the value is in [1,10) and then [100,1000), and the cast
			// gives 100 to 999; for example 0.5 gives 5.5 and then 550.
			return (int)((java.lang.Math.random() * 9.0 + 1.0) * 100.0);
		}

		/*
		 * 
		 * @Title: callBackVerity
		 * @Description: 回调时请求验签
		 * @param signSm2
		 * @param respString
		 * @param appSecret
		 * @return
		 */
		public static CallBackRequestHeader callBackVerity(io.soft.algorithm.api.SM2 signSm2, string respString, string appSecret)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------验签开始------");
				JSONObject requestObject = JSON.parseObject(respString);
				string body = requestObject.getString("body");
				string headerJson = requestObject.getString("header");
				JSONObject header = JSON.parseObject(headerJson);
				string signData = header.getString("signData");
				string appId = java.lang.String.valueOf(header.get("appId"));
				string requestId = java.lang.String.valueOf(header.get("requestId"));
				string requestTime = java.lang.String.valueOf(header.get("requestTime"));
				// Callback sign text is appId, requestId, appSecret and requestTime from the
				// header plus the body; the appSecret comes from the caller, not from the message.
				body = new StringBuilder(appId).append(requestId).append(appSecret).append(requestTime).append(body).toString();
				byte[] signature = io.soft.algorithm.util.Hex.decode(signData);
				byte[] javaBytes = WelrarexUtil.getJavaBytes(body);
				if (signSm2.verify(signature, javaBytes))
				{
					// The parsed header is returned only after a match; callBackDecrVerity ignores
					// it and relies only on this method throwing.
					CallBackRequestHeader callBackRequestHeader = (CallBackRequestHeader)JSON.parseObject(headerJson, ClassLiteral<CallBackRequestHeader>.Value);
					return callBackRequestHeader;
				}
				WelrarexUtil.logger.error("验证返回报文出错！errorCode:{},errorMsg: {}", "OP00011007", "回调报文验签失败！");
				throw new WelrarexApiException("errorCode:OP00011007;errorMsg:回调报文验签失败！");
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010098;errorMsg:验签失败!");
				throw new WelrarexApiException("OP00010098", "验签失败!");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------验签流程结束!------");
			}
		}

		/*
		 * 
		 * @Title: callBackDecr
		 * @Description: 解密
		 * @param encrSm2
		 * @param respString
		 * @param encrType
		 * @return
		 */
		public static string callBackDecr(io.soft.algorithm.api.SM2 encrSm2, string respString, string encrType)
		{
			try
			{
				WelrarexUtil.logger.info("SDK------正在进行解密------");
				JSONObject requestObject = JSON.parseObject(respString);
				string body = requestObject.getString("body");
				string headerJson = requestObject.getString("header");
				// The header is read as a plain map because the wrapped key here is under
				// "fmPwdKey", not "fmKey" as in decr.
				java.util.Map header = (java.util.Map)JSON.parseObject(headerJson, ClassLiteral<java.util.Map>.Value);
				byte[] decrypted;
				// As in decr, "0" means SM2 on the body and any other value means an SM4 body
				// whose key is wrapped with SM2 C1C2C3.
				if ("0".Equals(encrType))
				{
					decrypted = encrSm2.decrypt(io.soft.algorithm.util.Hex.decode(body));
				}
				else
				{
					byte[] encryptedKey = io.soft.algorithm.util.Hex.decode((string)header.get("fmPwdKey"));
					byte[] key = encrSm2.decryptWithC1C2C3(encryptedKey);
					io.soft.algorithm.api.SymmetricKey symmetricKey = io.soft.algorithm.api.SymmetricKey.newInstance(io.soft.algorithm.api.SymmetricAlg.SM4, key);
					byte[] encryptedBody = io.soft.algorithm.util.Hex.decode(body);
					decrypted = symmetricKey.decryptECB(encryptedBody, io.soft.algorithm.api.Padding.ZeroPadding);
				}
				// The decrypted bytes are returned as a string in the platform default charset,
				// with no header attached.
				string plainBody = java.lang.String.newhelper(decrypted);
				return plainBody;
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("errorCode:OP00010088;errorMsg:解密失败！");
				throw new WelrarexApiException("OP00010088", "解密失败！");
			}
			finally
			{
				WelrarexUtil.logger.info("SDK------解密结束！------");
			}
		}

		static WelrarexUtil()
		{
			// The logger is set once in the static constructor, before any static method here can
			// log.
			WelrarexUtil.logger = LoggerFactory.getLogger(ClassLiteral<WelrarexUtil>.Value);
		}

		/*
		 * 
		 * @Title: getJavaBytes
		 * @Description: 返回默认编码的字节数组
		 */
		public static byte[] getJavaBytes(string data)
		{
			// The data is encoded in the platform default charset, so both signer and verifier
			// must use the same charset for signatures to match.
			return java.lang.String.instancehelper_getBytes(data);
		}

		/*
		 * 
		 * @Title: getJavaString
		 * @Description: 返回字符串值
		 */
		public static string getJavaString(byte[] data)
		{
			return java.lang.String.newhelper(data);
		}

		/*
		 * 
		 * @Title: getLocalHostAddress
		 * @Description: 获取发送交易的设备节点的地址信息
		 * @return
		 */
		public virtual InetAddress getLocalHostAddress()
		{
			try
			{
				// Unlike the other helpers this one is an instance method, so a WelrarexUtil
				// object is needed; its result feeds getMACAddress, getIpAddress and
				// getComputerName.
				InetAddress inetAddress = InetAddress.getLocalHost();
				return inetAddress;
			}
			catch (Exception)
			{
				WelrarexUtil.logger.error("获取本机信息失败！");
				throw new WelrarexApiException("获取本机信息失败!");
			}
		}

		/*
		 * 
		 * @Title: getMACAddress
		 * @Description: 获取发送交易的设备节点的MAC地址
		 * @return
		 */
		public static string getMACAddress(InetAddress ia)
		{
			try
			{
				// getByInetAddress gives null when no interface has the address, and the failure
				// then surfaces as the exception below.
				byte[] hardwareAddress = NetworkInterface.getByInetAddress(ia).getHardwareAddress();
				StringBuffer stringBuffer = new StringBuffer();
				for (int i = 0; i < hardwareAddress.Length; i++)
				{
					if (i != 0)
					{
						stringBuffer.append("-");
					}
					string hex = Integer.toHexString(hardwareAddress[i]);
					// Each byte becomes two hex digits, with a leading zero added when needed, so
					// 10 gives "0a" and 171 gives "ab", and bytes are joined with "-".
					stringBuffer.append((hex.Length == 1) ? ("0" + hex) : hex);
				}
				// The result is upper-cased, so the example above reads "0A-AB".
				return stringBuffer.toString().ToUpperInvariant();
			}
			catch (Exception)
			{
				throw new WelrarexApiException("获取本机mac地址失败！");
			}
		}

		/*
		 * 
		 * @Title: getIpAddress
		 * @Description: 获取发送交易的设备节点的IP地址
		 * @return
		 */
		public static string getIpAddress(InetAddress ia)
		{
			try
			{
				// The address is returned as text in the usual dotted or colon form for its
				// address family.
				string hostAddress = ia.getHostAddress();
				return hostAddress;
			}
			catch (Exception)
			{
				throw new WelrarexApiException("获取本机ip地址失败！");
			}
		}

		/*
		 * 
		 * @Title: getComputerName
		 * @Description: 获取发送交易的设备节点的名称
		 * @return
		 */
		public static string getComputerName(InetAddress ia)
		{
			try
			{
				// getHostName may do a reverse lookup, so this call can be slow.
				string hostName = ia.getHostName();
				return hostName;
			}
			catch (Exception)
			{
				throw new WelrarexApiException("获取本机计算机名称失败！");
			}
		}

		/*
		 * 
		 * @Title: getdevDataOsVersion
		 * @Description: 获取发送交易的设备节点的接入操作系统和操作系统版本号
		 * @return
		 */
		public static string getdevDataOsVersion()
		{
			try
			{
				Properties properties = java.lang.System.getProperties();
				// The result joins the os.name and os.version system properties with Chinese
				// labels and a "||" separator.
				string osVersion = new StringBuilder("操作系统的名称：").append(properties.getProperty("os.name")).append("||操作系统的版本：").append(properties.getProperty("os.version")).toString();
				return osVersion;
			}
			catch (Exception)
			{
				throw new WelrarexApiException("获取本机操作系统和操作系统版本失败！");
			}
		}
	}
}
