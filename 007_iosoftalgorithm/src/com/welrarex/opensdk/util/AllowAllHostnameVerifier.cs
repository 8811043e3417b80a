namespace com.welrarex.opensdk.util
{
	using System.Runtime.CompilerServices;
	using global::IKVM.Attributes;
	using global::IKVM.Runtime;
	using global::java.lang;
	
	#if !COMPACT_FRAMEWORK
	using global::java.security;
	using global::java.text;
	using global::java.util;
	using global::javax.net.ssl;
	using global::org.apache.http;
	using global::org.apache.http.auth;
	using global::org.apache.http.client.config;
	using global::org.apache.http.client.entity;
	using global::org.apache.http.client.methods;
	using global::org.apache.http.config;
	using global::org.apache.http.conn.ssl;
	using global::org.apache.http.impl.auth;
	using global::org.apache.http.impl.client;
	using global::org.apache.http.impl.conn;
	using global::org.apache.http.util;
	#endif

	[Implements(new string[]{"org.apache.http.conn.ssl.X509HostnameVerifier"})]
	[SourceFile("HttpUtil.java")]
	[EnclosingMethod("com.welrarex.opensdk.util.HttpUtil", "createSSLConnSocketFactory", "()Lorg.apache.http.conn.ssl.SSLConnectionSocketFactory;")]
	[Modifiers(Modifiers.Super)]
	[InnerClass(null, 0)]
	sealed class AllowAllHostnameVerifier : Object, HostnameVerifier, X509HostnameVerifier
	{
		
		private readonly X509HostnameVerifier defaultVerifier = new BrowserCompatHostnameVerifier();
		
		#region Constructors
		
		[LineNumberTable(156), MethodImpl(MethodImplOptions.NoInlining)]
		internal AllowAllHostnameVerifier()
		{
		}
		
		#endregion
		
		#region Methods
		
		public bool verify(string hostname, SSLSession session)
		{
			return defaultVerifier.verify(hostname, session);
		}
		
		[Throws("java.io.IOException")]
		
		public void verify(string hostname, SSLSocket socket)
		{
			defaultVerifier.verify(hostname, socket);
		}
		
		[Throws("javax.net.ssl.SSLException")]
		
		public void verify(string hostname, java.security.cert.X509Certificate certificate)
		{
			defaultVerifier.verify(hostname, certificate);
		}
		
		[Throws("javax.net.ssl.SSLException")]
		
		public void verify(string hostname, string[] commonNames, string[] subjectAlternativeNames)
		{
			defaultVerifier.verify(hostname, commonNames, subjectAlternativeNames);
		}
		
		#endregion
	}
}
