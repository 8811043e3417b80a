/*
 * Chooses, creates and configures a payment-channel object for a payment type and provider, and
 * serves as the base class of such channels. GetInterFace may swap the provider using the token
 * rows, maps type and provider to a class name through GetInterClass, creates that class by name,
 * assigns its row through sys_config, whose setter runs Init to copy columns into subclass fields,
 * then calls Authen. Many operations are virtual stubs; DllExecuteAlipay and DllExecuteOnlinePay
 * turn cash-register text into a row, dispatch it and render a text reply. Static maps share
 * pending orders and decoded RSA keys across instances.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay {
    /// <summary>
    /// GetInterFace creates subclasses through Activator by their type name in this namespace, so
    /// each channel class needs a public parameterless constructor. The sorted string map this
    /// class extends gives every instance its own ordered key set, kept separate from the xdic rows
    /// the methods below pass around.
    /// </summary>
    public class n_onlinepay:SortedDictionary<string,string> {
		#region 变量
		/// <summary>
		/// Row last given to sys_config, or stored again by Init's default branch. The store_config
		/// setter writes a store_id entry into it, which only takes effect when this row was
		/// assigned first.
		/// </summary>
		private g.xdic __sys_config = null;//系统配置
		private g.xdic __store_config = null;//门店支付设置
		/// <summary>
		/// Static and get-only: one table is created at type initialisation and shared by every
		/// instance and thread in the process; callers can change its contents but can never
		/// replace the table itself.
		/// </summary>
		public static g.xdic OnlinePayTaskList {//任务表
            get;
        } = new g.xdic();
        /// <summary>
        /// Pending orders for the whole process. DllExecuteOnlinePay stores each request row here
        /// before calling OnlinePay, under a key built from organ, machine, receipt, payment name
        /// and sale money, and removes it after a SUCCESS create or after any other request; failed
        /// creates stay behind with their CreateTime entry. Two calls that build the same key
        /// overwrite each other's entry.
        /// </summary>
        public static ConcurrentDictionary<string, object> __online_orders = new ConcurrentDictionary<string, object>();//在线订单
		/// <summary>
		/// Fallback platform type for GetApbNonce and GenerateSign whenever their as_type argument
		/// is left empty.
		/// </summary>
		public string InterFaceType = string.Empty;//终端类型
		public OptionCarry Options = null;//服务器全局变量
		/// <summary>
		/// GetInterFace prints this text and appends it to a fixed prefix in the exception it
		/// throws when Authen returns false, so an Authen override's reason reaches the caller only
		/// through this field.
		/// </summary>
		public string ErrorMessage = string.Empty;//错误返回
		public string iniFile = string.Empty;//配置文件名
		public string Token = string.Empty;//token
		/// <summary>
		/// Init reads corpid and organ for two providers to build device identifiers, so both must
		/// be assigned before sys_config for those identifiers to include them.
		/// </summary>
		public string corpid = string.Empty;//账套
		public string organ = string.Empty;//门店
        public string wxid = string.Empty;//会员ID
        public string wkq_list = string.Empty;//微卡券列表
		/// <summary>
		/// Shared by every instance and keyed by the exact base64 private-key text.
		/// DecodePemPrivateKey fills it, so each distinct key text is parsed once per process and
		/// the same provider object is handed to every later caller using that text.
		/// </summary>
		protected static ConcurrentDictionary<string, RSACryptoServiceProvider> _rsaCryptoServiceProvider = new ConcurrentDictionary<string, RSACryptoServiceProvider>();//签名结构, one per key
        public IForestConnection hc = null;//交易数据库
        /// <summary>
        /// Provider name chosen by GetInterFace when it replaced the requested one; the factory
        /// uses it to find this instance's row among the token rows, falling back to the requested
        /// provider when it is empty.
        /// </summary>
        public string sProvider = string.Empty;//支付类型
        #endregion
        #region 系统配置
        /// <summary>
        /// 获取当前账套当前门店的配置文件
        /// </summary>
        /// <returns>系统配置</returns>
        public g.xdic sys_config { 
			get { return __sys_config; }
			// Stores the row before calling the virtual Init, so the row stays assigned even when
			// Init throws, for example when a type's branch casts this instance to a class it is
			// not.
			set { __sys_config = value;
				Init(value);
			} 
		}
		/// <summary>
		/// 门店配置参数
		/// </summary>
        public g.xdic store_config
        {
			get { return __store_config; }
            set { __store_config = value;
                // Copies the store row's AgentID entry into the system row as store_id. With no
                // system row yet the value is dropped, and assigning a null store row writes null
                // there through the null-conditional call.
                if(__sys_config!=null) __sys_config["store_id"] = __store_config?.GetString("AgentID");
			}
        }
        #endregion
        #region 功能组件
        #region 参数列表
        /// <summary>
        /// Returns the provider held in the cfg column that matches a payment name. Stored-value,
        /// pickup-card, instalment and points payments, like any unlisted name, return an empty
        /// string, so callers must treat empty as "no online provider".
        /// </summary>
        public static string GetInterProvider( g.xdicstring cfg, string payment ) {
            string lsRet = "";
            switch( payment ) {
                case "储值卡":
                case "提货卡":
                case "分期到帐":
                    break;

                case "积分":
                    break;
                case "支付宝": lsRet = cfg[ "Alipay" ]; break;

                case "微信":
                case "微支付": lsRet = cfg[ "Weixin" ]; break;

                case "翼支付": lsRet = cfg[ "yzf" ];; break;
                case "邮政支付": lsRet = cfg[ "yzzf" ]; break;
                case "QQ钱包":
                    // This payment falls back to the Weixin column only when its own qqpay entry
                    // equals an empty string; a non-empty qqpay entry always wins.
                    if( cfg[ "qqpay" ] == string.Empty ) {
                        lsRet = cfg[ "Weixin" ];
                    }
                    else {
                        lsRet = cfg[ "qqpay" ];
                    }
                    break;
                case "微卡券": lsRet = cfg[ "wkq" ]; break;
                case "银联云闪付": lsRet = cfg[ "ysf" ]; break;
                // This card payment returns its own name instead of a column value, and
                // GetInterFace maps that same type straight to n_onlinepay_zhsk without consulting
                // any table.
                case "正禾刷卡": lsRet = "正禾刷卡"; break;
            }
            return lsRet;
        }
        #endregion
        #region 获取接口类型
        /// <summary>
        /// 获取接口类
        /// </summary>
        /// <param name="as_type">接口类型</param>
        /// <returns></returns>
        public static n_onlinepay GetInterFace( string as_type, string as_provider, object[] sys_token = null, List<g.xdic> system_config = null ) {
            // Works in four stages: optionally replace the provider from sys_token, map type and
            // provider to a class name, create that class by name, then load its row and
            // authenticate. Any exception before authentication is swallowed and yields null; an
            // authentication failure is printed and rethrown as ServerWarningException.
            n_onlinepay lnv_OnlinePay = null;
            string ls_class = string.Empty;
            string ls_classname = string.Empty;
            string ls_type = string.Empty;
            string ls_provider = string.Empty;
            int li_rs = 0;
            g.xdic js;
            try {
                // Entered only for the bank-channel provider literal with at least one token row.
                // For the payment types listed next, the provider is replaced by the type of one
                // row chosen from sys_token; rows whose type starts with either of two excluded
                // prefixes, equals either of two excluded names, or contains a further excluded
                // word are dropped before choosing.
                if( as_provider == "银行通道" && sys_token != null && sys_token.Length > 0) {
                    switch(as_type) {
                        case "支付宝": case "微支付": case "微信": case "云闪付": case "银联云闪付": case"数币": case "数字货币":
                            // Each OrderBy is a stable full re-sort, so the last call is the
                            // primary key and earlier ones only break ties: a type containing the
                            // payment word after its first character wins first, then a remark
                            // equal to the bank-channel literal, then the two AgentID tests.
                            // Example: row A, typed X plus that word with AgentID the literal,
                            // beats row B, typed Y with remark the literal, because the type key
                            // decides first.
                            ls_provider = (sys_token.Where( row => !  (row as g.xdic).GetString("type").StartsWith( "生活圈" ) 
                            && !(row as g.xdic).GetString( "type" ).StartsWith( "付呗" ) 
                            && (row as g.xdic).GetString( "type" ) != "正禾云平台" && (row as g.xdic).GetString("type").IndexOf("海信")<0 && (row as g.xdic).GetString("type") != "正禾支付")
                                .OrderBy( row=> (row as g.xdic).GetString("AgentID")== "银行通道(微信)" ? 0 : 1)
                                .OrderBy( row => (row as g.xdic).GetString( "AgentID" ) == "银行通道" ? 0 : 1)
                                .OrderBy( row => (row as g.xdic).GetString( "remark" ) == "银行通道" ? 0 : 1)
                                .OrderBy( row => (row as g.xdic).GetString( "type" ).IndexOf("支付") > 0 ? 0 : 1)
                                .FirstOrDefault() as g.xdic)?.GetString("type");
                            break;
                    }
                    // Pauses 100 to 799 milliseconds, since Random.Next excludes its upper bound;
                    // the pause runs for every payment type that entered this branch, including
                    // types that did not replace the provider.
                    li_rs = new Random().Next(100,800);
                    Thread.Sleep( li_rs );
                }
                // For this type the provider is the type of the row whose AgentID equals the type
                // text. sys_token must be non-null here, because Where on a null source throws
                // ArgumentNullException, which the empty catch turns into a null result.
                if( as_type == "和信通" ) {
                    js = sys_token.Where( row => ( row as g.xdic ).GetString( "AgentID" ) == "和信通" ).FirstOrDefault() as g.xdic;
                    ls_provider = js?.GetString( "type");
                }
                // ls_provider stays empty unless a row was chosen above. If a lookup above ran but
                // found no row, it holds null, which also passes this test; as_provider then
                // becomes null, GetInterClass throws on ToUpper, and the method returns null
                // without authenticating.
                if( ls_provider != string.Empty ) as_provider = ls_provider;
				// These two card types bypass the lookup tables and always use n_onlinepay_zhsk.
				if(as_type == "正禾刷卡" || as_type=="异地刷卡" ) {
					ls_class = "n_onlinepay_zhsk";
				}
				else {
					// Every other type goes through GetInterClass's provider-first switch and then
					// its per-type tables.
					ls_class = GetInterClass( as_type, as_provider );
				}
				// An empty mapping makes the provider name itself the class name, so a class named
				// exactly after a provider needs no table entry at all.
				if( ls_class== string.Empty) ls_class =as_provider;
				// With a null assembly name Activator searches the assembly that makes the call;
				// an unknown type name, or a class without a public parameterless constructor,
				// throws, and the catch below leaves the result null.
				System.Runtime.Remoting.ObjectHandle ln_obj = System.Activator.CreateInstance( (string)null, "Jalmevik.OnlinePay." + ls_class);
                // The cast throws InvalidCastException when the created class does not derive from
                // n_onlinepay; that failure also ends in the catch below.
                lnv_OnlinePay = (n_onlinepay)ln_obj.Unwrap();
                // The new instance keeps its own sProvider value unless a replacement provider was
                // chosen above.
                lnv_OnlinePay.sProvider = ( ls_provider == string.Empty ? lnv_OnlinePay.sProvider : ls_provider );
            }
            catch { }
            if( lnv_OnlinePay != null ) {
                // The provider's row (and the corp's configuration) arrive before Authen, which may need them.
                if( sys_token != null ) lnv_OnlinePay.sys_config = sys_token.FirstOrDefault( row => ( row as g.xdic )?.GetString( "type" ) == ( lnv_OnlinePay.sProvider == string.Empty ? as_provider : lnv_OnlinePay.sProvider ) ) as g.xdic ?? new g.xdic();
                // Runs after the single-row Init, so an override of the list form can rely on the
                // provider row already being loaded; the base version does nothing.
                if( system_config != null ) lnv_OnlinePay.Init( system_config );
            }
            // Authen in this class returns true, so only subclasses that override it can fail at
            // this point.
            if( lnv_OnlinePay != null && ! lnv_OnlinePay.Authen() ) {
                // Printing before throwing keeps the message visible even where the caller catches
                // and drops the exception.
                Console.WriteLine(lnv_OnlinePay.ErrorMessage);
                throw new ServerWarningException( "服务器登录失败：" + lnv_OnlinePay.ErrorMessage );
            }
            // A non-null result has always passed Authen; null means creation failed in one of the
            // swallowed stages.
            return lnv_OnlinePay;
        }
        /// <summary>
        /// 根据类型和链接方式确定支付平台类
        /// </summary>
        /// <param name="as_type">支付方式</param>
        /// <param name="as_provider">链接方式</param>
        /// <returns></returns>
        public static string GetInterClass(string as_type, string as_provider) {
            string ls_class = string.Empty;
            // Upper-casing means a provider written with a lowercase v still matches these
            // entries. Providers in this first switch get their class whatever the payment type,
            // and the per-type tables below are then never consulted for them.
            switch (as_provider.ToUpper()) {
                case "建行支付V2":
                case "建行支付V21":
                case "建行支付V22":
                case "建行支付V23":
                case "建行支付V24":
                case "建行支付V25":
                    ls_class = "n_onlinepay_ccbv2";break;
                // All ten numbered names here come out as the single n_onlinepay_ltfu class, even
                // where a per-type table names a numbered class for the same provider.
                case "联拓富": case "联拓富1": case "联拓富2": case "联拓富3":case "联拓富4": case "联拓富5": case "联拓富6": case "联拓富7": case "联拓富8": case "联拓富9":
                    ls_class = "n_onlinepay_ltfu"; break;
                case "千帆科技": case "千帆科技1":
                    ls_class = "n_onlinepay_qfkj";break;
                case "富必达":ls_class = "n_onlinepay_fbd"; break;
                case "古彝公司":ls_class = "n_onlinepay_ghkgy"; break;
            }
            if (ls_class != string.Empty) return ls_class;
            // A payment type with no case here, or a provider its table does not list, gives an
            // empty string, which GetInterFace turns into using the provider name as the class
            // name. Tables that have a default branch never return empty.
            switch (as_type) {
                case "支付宝":
                    ls_class = GetInterAlipayClass(as_provider);
                    break;
                case "微支付":
                case "微信":
                    ls_class = GetInterWeixinClass(as_provider);
                    break;
                case "电子钱包":
                    ls_class = GetInterWalletClass(as_provider);
                    break;
                case "翼支付":
                    ls_class = GetInterYzfClass(as_provider);
                    break;
                case "邮政支付":
                    ls_class = GetInterYzzfClass(as_provider);
                    break;
                case "QQ钱包":
                    ls_class = GetInterQQpayClass(as_provider);
                    break;
                case "储值卡":
                case "提货卡":
                case "分期到帐":
                case "积分":
                case "平台支付":
                    // Five card-like types, platform payment among them, share one table whose
                    // default class covers every provider it does not list.
                    ls_class = GetInterCardPayClass(as_provider);
                    break;
                case "代金券":
                case "微卡券":
                    ls_class = GetInterWkqPayClass(as_provider);
                    break;
                case "银联云闪付":
                    ls_class = GetInterYsfPayClass(as_provider);
                    break;
                case "数币":
                    ls_class = GetInterSbPayClass(as_provider);
                    break;
                // This type is resolved by a table with a default branch, so it never yields an
                // empty class name.
                case "和信通":
                    ls_class = GetInterHxtClass(as_provider);
                    break;
            }
            return ls_class;
        }
        /// <summary>
        /// 取微信类(和信通)
        /// </summary>
        /// <param name="as_provider"></param>
        /// <returns></returns>
        public static string GetInterHxtClass(string as_provider) {
            // Two named providers select n_onlinepay_ykt and every other provider n_onlinepay_hxt,
            // so this table never returns empty; unlike the other tables it applies no case
            // conversion before matching.
            string ls_class = string.Empty;
            switch (as_provider) {
                case "海狸宜卡通": case "三江汇海": ls_class = "n_onlinepay_ykt"; break;
                default: ls_class = "n_onlinepay_hxt"; break;
            }
            return ls_class;
        }
        /// <summary>
        /// 取支付宝类型
        /// </summary>
        /// <param name="as_provider">服务商名称</param>
        /// <returns></returns>
        public static string GetInterAlipayClass(string as_provider) {
            // Exact match on the upper-cased provider; aliases share classes and unknown providers
            // give an empty string. Numbered suffixes work two ways: some families get one class
            // per suffix, so suffix 3 picks the class ending in 3, while others send every suffix
            // to one class.
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                case "支付宝":
                    ls_class = "n_onlinepay_alipay";
                    break;
                case "杭州首展":
                case "首展支付宝":
                    ls_class = "n_onlinepay_szzfb";
                    break;
                case "河南立讯":
                case "立讯支付宝":
                    ls_class = "n_onlinepay_lxzfb";
                    break;
                // Init loads these names through the n_onlinepay_lxhf cast, so n_onlinepay_lxhzf
                // and n_onlinepay_lxhwf must derive from that class; GenerateSign signs all three
                // classes the same way.
                case "立讯嗨付":
                case "立讯嗨支付":
                    ls_class = "n_onlinepay_lxhzf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通支付宝":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "移领支付":
                    ls_class = "n_onlinepay_ylzf";
                    break;
                // Init casts every name of this family, bracketed variants included, to
                // n_onlinepay_sz, so every class chosen for it here must derive from that class.
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                // The two account-type variants appear only in this table. GetInterFace never
                // picks rows of this family when choosing a bank-channel provider, because it
                // drops types starting with this prefix.
                case "生活圈(对公)":
                    ls_class = "n_onlinepay_shqdg";
                    break;
                case "生活圈(对私)":
                    ls_class = "n_onlinepay_shqds";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                // Only this table sends the unnumbered name to n_onlinepay_tlzfb; the other tables
                // that list it use n_onlinepay_tlzf. Init casts all these names to
                // n_onlinepay_tlzf, so n_onlinepay_tlzfb and the numbered classes must derive from
                // it.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzfb";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
				case "优友宝聚合支付":
					ls_class = "n_onlinepay_yybjh";
					break;
				// The two merchant aliases select n_onlinepay_ysh. Init has no branch for them, so
				// their row is simply kept by its default branch, and GenerateSign signs
				// n_onlinepay_ysh with the appsecret suffix.
				case "好码齐": case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                // Init loads these names, their four numbered variants and one more provider below
                // through the n_onlinepay_dx cast, so n_onlinepay_hmq, its numbered classes and
                // n_onlinepay_scdx must derive from n_onlinepay_dx.
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "联拓富":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "联拓富1":
                    ls_class = "n_onlinepay_ltfu1";
                    break;
                case "联拓富2":
                    ls_class = "n_onlinepay_ltfu2";
                    break;
                case "联拓富3":
                    ls_class = "n_onlinepay_ltfu3";
                    break;
                case "联拓富4":
                    ls_class = "n_onlinepay_ltfu4";
                    break;
                case "联拓富5":
                    ls_class = "n_onlinepay_ltfu5";
                    break;
                case "联拓富6":
                    ls_class = "n_onlinepay_ltfu6";
                    break;
                case "联拓富7":
                    ls_class = "n_onlinepay_ltfu7";
                    break;
                case "联拓富8":
                    ls_class = "n_onlinepay_ltfu8";
                    break;
                case "联拓富9":
                    ls_class = "n_onlinepay_ltfu9";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                // Init fills this provider through the n_onlinepay_dlb cast, so n_onlinepay_jd
                // must derive from n_onlinepay_dlb.
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                // Init handles this variant with the n_onlinepay_icbc cast, so n_onlinepay_icbcv2
                // must derive from it; the third and fourth variants have branches of their own
                // that store the whole row.
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                // The numbered classes share the n_onlinepay_ccb field set in Init, so each must
                // derive from it; the V2 spelling is already taken by GetInterClass's first switch
                // before this table is reached.
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                // All four numbered SDK variants are cast to n_onlinepay_scnx in Init, which also
                // sets their RequestType from the type text.
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                // The numbered classes again rely on the base class's fields: Init casts all five
                // names to n_onlinepay_cdns.
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                // Init treats all five names alike through n_onlinepay_ycyh, so the numbered
                // classes must derive from it.
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                // Same rule for this family: Init casts all five names to n_onlinepay_sbpay.
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
            return ls_class;
        }
        public static string GetInterWeixinClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                // The payment type's own names select n_onlinepay_weixin, which Init loads with
                // app id, merchant id, agent and secret columns and a cleared Subject;
                // GenerateSign appends its secret as a key parameter.
                case "微信":
                case "微支付":
                    ls_class = "n_onlinepay_weixin";
                    break;
                // GetApbNonce returns a nonce only for the first name of this pair, and
                // GenerateSign cuts these classes' text at the apb_nonce marker before hashing.
                case "杭州首展":
                case "首展微支付":
                    ls_class = "n_onlinepay_szwzf";
                    break;
                case "立讯微支付":
                    ls_class = "n_onlinepay_lxwzf";
                    break;
                case "立讯嗨付":
                case "立讯嗨微付":
                    ls_class = "n_onlinepay_lxhwf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "移领支付":
                    ls_class = "n_onlinepay_ylzf";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                // Here the unnumbered name maps to n_onlinepay_tlzf, which GenerateSign signs by
                // upper-casing the digest of the text alone.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
				case "优友宝聚合支付":
					ls_class="n_onlinepay_yybjh";
					break;
				case "好码齐": case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
				case "联拓富":
					ls_class = "n_onlinepay_ltfu";
					break;
				case "联拓富1":
					ls_class = "n_onlinepay_ltfu1";
					break;
				case "联拓富2":
					ls_class = "n_onlinepay_ltfu2";
					break;
				case "联拓富3":
					ls_class = "n_onlinepay_ltfu3";
					break;
				case "联拓富4":
					ls_class = "n_onlinepay_ltfu4";
					break;
				case "联拓富5":
					ls_class = "n_onlinepay_ltfu5";
					break;
				case "联拓富6":
					ls_class = "n_onlinepay_ltfu6";
					break;
				case "联拓富7":
					ls_class = "n_onlinepay_ltfu7";
					break;
				case "联拓富8":
					ls_class = "n_onlinepay_ltfu8";
					break;
				case "联拓富9":
					ls_class = "n_onlinepay_ltfu9";
					break;
				case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
					break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
			return ls_class;
        }
        /// <summary>
        /// Wallet table: same shape as the one above, with its own alias class for one provider and
        /// numbered families only as far as listed here; an unlisted provider, including a higher
        /// suffix, gives an empty string.
        /// </summary>
        public static string GetInterWalletClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                case "立讯嗨付":
                case "立讯嗨微付":
                    ls_class = "n_onlinepay_lxhwf";
                    break;
                // This table alone maps this provider to n_onlinepay_ylwf; the other tables map it
                // to n_onlinepay_ylzf. Init casts the name to n_onlinepay_ylzf, so
                // n_onlinepay_ylwf must derive from it for Init to succeed.
                case "移领支付":
                    ls_class = "n_onlinepay_ylwf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
				case "优友宝聚合支付":
					ls_class = "n_onlinepay_yybjh";
					break;
				case "好码齐": case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "联拓富":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "联拓富1":
                    ls_class = "n_onlinepay_ltfu1";
                    break;
                case "联拓富2":
                    ls_class = "n_onlinepay_ltfu2";
                    break;
                case "联拓富3":
                    ls_class = "n_onlinepay_ltfu3";
                    break;
                case "联拓富4":
                    ls_class = "n_onlinepay_ltfu4";
                    break;
                case "联拓富5":
                    ls_class = "n_onlinepay_ltfu5";
                    break;
                case "联拓富6":
                    ls_class = "n_onlinepay_ltfu6";
                    break;
                case "联拓富7":
                    ls_class = "n_onlinepay_ltfu7";
                    break;
                case "联拓富8":
                    ls_class = "n_onlinepay_ltfu8";
					break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
					break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
			return ls_class;
		}
        public static string GetInterYzfClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                // Its own provider name maps to n_onlinepay_yzf, which Init loads from merchant,
                // sub-merchant, key and password columns and GenerateSign signs with a plain
                // upper-case digest.
                case "电信翼支付":
                    ls_class = "n_onlinepay_yzf";
                    break;
				case "好码齐": case "翼商户":
					ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
					break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
            return ls_class;
        }
        public static string GetInterYzzfClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                // Two entries open this table: n_onlinepay_yyb also appears in the cloud-card and
                // digital-currency tables, n_onlinepay_yybjh in several. Init reads them
                // differently: the aggregate class takes its AppID from PartnerID.
                case "优友宝":
                    ls_class = "n_onlinepay_yyb";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
					break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
            return ls_class;
        }
        public static string GetInterQQpayClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                // Unlisted providers give an empty string, after which GetInterFace tries the
                // provider name itself as the class name.
                case "优友宝聚合支付":
                    ls_class ="n_onlinepay_yybjh";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
					break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
					break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
					break;
                case "上海富友":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
					break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
					break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
					break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
					break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
					break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
			return ls_class;
		}
		/// <summary>
		/// 取储值卡支付类型
		/// </summary>
		/// <param name="as_provider">类型</param>
		/// <returns></returns>
		public static string GetInterCardPayClass(string as_provider) {
			string ls_class = string.Empty;
            // Lower-casing lets the one Latin-lettered provider match in any letter case; every
            // unlisted provider falls to n_onlinepay_prinelix.
            switch (as_provider.ToLower()) {
                case "每乐购": ls_class = "n_onlinepay_mlg"; break;
                case "新时代": ls_class = "n_onlinepay_xsd"; break;
                case "wusoft": ls_class = "n_onlinepay_wusoft"; break;
                default: ls_class = "n_onlinepay_prinelix"; break;
            }
			return ls_class;
		}
		/// <summary>
		/// 取微卡券支付类型
		/// </summary>
		/// <param name="as_provider">类型</param>
		/// <returns></returns>
		public static string GetInterWkqPayClass(string as_provider) {
			string ls_class = string.Empty;
			switch(as_provider.ToLower()) {
				// Coupon payments share this table: two spellings select one class, and every
				// unlisted provider falls to n_onlinepay_prinelix, the card table's default too.
				case "莱米支付": case "莱米":
					ls_class = "n_onlinepay_lamic";
					break;
				case
					"微信":
					ls_class = "n_onlinepay_weixin";
					break;
				case "联科快付":
					ls_class = "n_onlinepay_lkkf";
					break;
				default:
					ls_class = "n_onlinepay_prinelix";
					break;
			}
			return ls_class;
		}
		/// <summary>
		/// 取银联云闪付
		/// </summary>
		/// <param name="as_provider">类型</param>
		/// <returns></returns>
		public static string GetInterYsfPayClass(string as_provider) {
			string ls_class = string.Empty;
			switch(as_provider.ToUpper()) {
                // Broadest of the type tables: it lists both yyb classes, the aggregator aliases
                // and the numbered families; an unlisted provider still gives an empty string.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "优友宝聚合支付":
					ls_class = "n_onlinepay_yybjh";
					break;
				case "优友宝":
					ls_class = "n_onlinepay_yyb";
					break;
				case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
					break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
				case "好码齐": case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
					break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
					break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
					break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
					break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
					ls_class = "n_onlinepay_wlk";
					break;
				case "口袋零钱":
					ls_class = "n_onlinepay_kdlq";
					break;
				case "台州银行":
					ls_class = "n_onlinepay_tzyh";
					break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
            return ls_class;
        }
        /// <summary>
        /// 获取收宝付全部数数币的支持服务商
        /// </summary>
        /// <param name="as_provider"></param>
        /// <returns></returns>
        public static string GetInterSbPayClass(string as_provider) {
            string ls_class = string.Empty;
            switch (as_provider.ToUpper()) {
                // Same entries as the table above. GetInterFace may already have chosen this
                // type's provider from the bank-channel rows before this lookup runs.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "优友宝":
                    ls_class = "n_onlinepay_yyb";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "好码齐": case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_evlara";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_bjjl";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "掌银支付":
                    ls_class = "n_onlinepay_zyzf";
                    break;
                case "天府支付":
                case "天府支付1":
                case "天府支付2":
                case "天府支付3":
                case "天府支付4":
                case "天府支付5":
                case "天府支付6":
                case "天府支付7":
                    ls_class = "n_onlinepay_tfzf";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }
            return ls_class;
        }
        #endregion
        #region 初始化对象
        /// <summary>
        /// Copies row columns into fields of the concrete subclass, chosen by the row's type with
        /// exact, case-sensitive matching. Each branch casts this with as, so the instance must be,
        /// or derive from, the class named there; otherwise the cast gives null and the first
        /// assignment throws NullReferenceException. Columns carry different meanings per provider:
        /// PartnerID is a merchant number in one branch and a device id in another.
        /// </summary>
        public virtual void Init(g.xdic ji) {
            // A null row is ignored, so assigning null to sys_config clears the stored row without
            // touching subclass fields.
            if (ji == null) return;
            switch (ji.GetString("type")) {
                case "农行支付": case "农行金网":
                    (this as n_onlinepay_abc).MerchantID = ji.GetString("PartnerID");
					(this as n_onlinepay_abc).AppSecret = ji.GetString("PRIVATE_KEY");
					(this as n_onlinepay_abc).pfxFile = ji.GetString("LogID");
					(this as n_onlinepay_abc).TerminalNo = ji.GetString("OpenID");
					(this as n_onlinepay_abc).MerchantCertPassword = ji.GetString("LogPass");
                    break;
                // For all five names the PUBLIC_KEY column lands in AppSecret and SecretKey in
                // MD5Key.
                case "建行支付": case "建行支付1": case "建行支付2": case "建行支付3": case "建行支付4":
                    (this as n_onlinepay_ccb).MERCHANTID = ji.GetString("PartnerID");
                    (this as n_onlinepay_ccb).BRANCHID = ji.GetString("AppID");
                    (this as n_onlinepay_ccb).POSID = ji.GetString("AgentID");
                    (this as n_onlinepay_ccb).AppSecret = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_ccb).MD5Key = ji.GetString("SecretKey");
                    break;
                // Matched case-sensitively, so a type with a lowercase v reaches the mapping in
                // GetInterClass through ToUpper but falls to the default branch here. ExpireDate
                // takes LogPass when it reads as a date and a fixed early date otherwise; the parm
                // column becomes AddressInfo.
                case "建行支付V2": case "建行支付V21": case "建行支付V22": case "建行支付V23": case "建行支付V24": case "建行支付V25":
                    (this as n_onlinepay_ccbv2).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_ccbv2).termNo = ji.GetString("OpenID");
                    (this as n_onlinepay_ccbv2).BRANCHID = ji.GetString("appid");
                    (this as n_onlinepay_ccbv2).public_key = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_ccbv2).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_ccbv2).MD5Key = ji.GetString("SecretKey");
                    (this as n_onlinepay_ccbv2).authCode = ji.GetString("LogID");
                    (this as n_onlinepay_ccbv2).ExpireDate = (ji.GetString("LogPass")).IsDateTime() ? ji.GetDateTime("LogPass") : new DateTime(2000, 1, 1);
                    (this as n_onlinepay_ccbv2).AddressInfo = ji.GetString("parm");
                    break;
                // Two names load the same four fields; AgentID becomes feeUnitCd and PartnerID
                // becomes loctnNo.
                case "重庆农信": case "重庆农商":
                    (this as n_onlinepay_cqns).appId = ji.GetString("AppID");
                    (this as n_onlinepay_cqns).loctnNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_cqns).private_Key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_cqns).feeUnitCd = ji.GetString("AgentID");
                    break;
                // All five names fill n_onlinepay_cdns; client_cert is read from SecretKey and
                // AddressInfo from LogPass.
                case "成都农商":
                case "成都农商1":
                case "成都农商2":
                case "成都农商3":
                case "成都农商4":
                    (this as n_onlinepay_cdns).appId = ji.GetString("AppID");
                    (this as n_onlinepay_cdns).MrchNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_cdns).public_Key = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_cdns).private_Key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_cdns).client_cert = ji.GetString("SecretKey");
                    (this as n_onlinepay_cdns).AddressInfo = ji.GetString("LogPass");
                    break;
                // Both names go through the n_onlinepay_dlb cast; the customer and machine numbers
                // are always overwritten from AppID and Openid.
                case "哆啦宝":
				case "京东支付":
                    (this as n_onlinepay_dlb).CustomerNum = ji.GetItem("AppID");//系统配置
					(this as n_onlinepay_dlb).MachineNum = ji.GetItem("Openid");//门店机号配置
					// The agent, access-key and secret fields are replaced only when the row's
					// column is non-empty, so values a subclass already holds survive a row that
					// leaves them blank.
					if(ji.GetString("AgentID") != string.Empty ) (this as n_onlinepay_dlb).agentNum = ji.GetItem("AgentID");//系统配置，为了扩展多级
					if(ji.GetString("PartnerID") != string.Empty ) (this as n_onlinepay_dlb).AccessKey = ji.GetItem("PartnerID");//系统配置
					if(ji.GetString("SecretKey") != string.Empty ) (this as n_onlinepay_dlb).SecretKey = ji.GetItem("SecretKey");//系统配置
                    break;
                // Seven type names share the n_onlinepay_dx cast and the same three fields: app
                // id, secret and OpenID.
                case "中国电信":
                case "电信好码齐":
                case "中国电信1":
                case "中国电信2":
                case "中国电信3":
                case "中国电信4":
                case "四川电信":
                    (this as n_onlinepay_dx).AppID = (ji.GetItem("AppID"));
                    (this as n_onlinepay_dx).AppSecret= (ji.GetItem("SecretKey"));
					(this as n_onlinepay_dx).OpenID = (ji.GetItem("OpenID"));
                    break;
				// mch_id comes from AppID and the secret from the PRIVATE_KEY column.
				case "广电运通":
					(this as n_onlinepay_gdyt).mch_id = (ji.GetItem("AppID"));
					(this as n_onlinepay_gdyt).AppSecret = (ji.GetItem("PRIVATE_KEY"));
                    break;
                // open_id and sub_mercode are read crosswise, open_id from appid and sub_mercode
                // from openid; the PFX path and password come from LogID and LogPass, and a second
                // public key from parm.
                case "贵州农信":
                    (this as n_onlinepay_gznx).mercode = ji.GetString("PartnerID");
                    (this as n_onlinepay_gznx).sub_mercode = ji.GetString("openid");
                    (this as n_onlinepay_gznx).open_id = ji.GetString("appid");
                    (this as n_onlinepay_gznx).appPublicKey = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_gznx).appPrivateKey = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_gznx).siipPublicKey = ji.GetString("parm");
                    (this as n_onlinepay_gznx).PfxPass = ji.GetString("LogPass");
                    (this as n_onlinepay_gznx).PfxFile = ji.GetString("LogID");
                    break;
                // Eight fields, with the PFX path and password in LogID and LogPass and area data
                // in Parm; only the secret is read with GetString, the rest with GetItem.
                case "河南农信":
                    (this as n_onlinepay_hnnx).appCode = ji.GetItem("AgentID");
                    (this as n_onlinepay_hnnx).branchId = ji.GetItem("OpenID");
                    (this as n_onlinepay_hnnx).MchtNo = ji.GetItem("AppID");
                    (this as n_onlinepay_hnnx).AppSecret = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_hnnx).SubMerchantId = ji.GetItem("PartnerID");
                    (this as n_onlinepay_hnnx).PfxFile = ji.GetItem("LogID");
                    (this as n_onlinepay_hnnx).Password = ji.GetItem("LogPass");
                    (this as n_onlinepay_hnnx).AreaInfo = ji.GetItem("Parm");
                    break;
                case "汇旺财":
                    (this as n_onlinepay_hwc).mch_id = ji.GetString("appid");
                    (this as n_onlinepay_hwc).AppSecret = ji.GetString("SecretKey");
                    break;
                // The V2 name shares this branch and the n_onlinepay_icbc cast, loading app id,
                // private key, merchant id and secret.
                case "工行支付":
                case "工行支付V2":
                    (this as n_onlinepay_icbc).AppID =  (ji.GetItem("AppID") );
					(this as n_onlinepay_icbc).private_key = (ji.GetItem("PRIVATE_KEY"));
					(this as n_onlinepay_icbc).mer_id = (ji.GetItem("PartnerID") );
					(this as n_onlinepay_icbc).AppSecret = (ji.GetItem("SecretKey") );
                    break;
                // For the third and fourth variants the whole row goes to the subclass instead of
                // single fields, as in the n_onlinepay_wlk branch near the end.
                case "工行支付3":
					(this as n_onlinepay_icbc3).__sys_config = ji;
					break;
                case "工行支付4":
					(this as n_onlinepay_icbc4).__sys_config = ji;
					break;
                // device_id comes from PartnerID, merchant_id from openid and store_id from AppID.
                case "金抖付":
                    (this as n_onlinepay_jdf).store_id = ji.GetString("AppID");
                    (this as n_onlinepay_jdf).merchant_id = ji.GetString("openid");
                    (this as n_onlinepay_jdf).device_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_jdf).key = ji.GetString("SecretKey");
                    break;
                case "交行新一代":
                    (this as n_onlinepay_jhxyd).MerPtcId = ji.GetString("PartnerID");
                    (this as n_onlinepay_jhxyd).app_id = ji.GetString("appid");
                    (this as n_onlinepay_jhxyd).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_jhxyd).private_key = ji.GetString("private_Key");
                    break;
                // PfxID is LogID with every occurrence of the .pfx text removed, e.g. 'shop01.pfx'
                // becomes 'shop01'.
                case "交行支付":
                case "交通银行":
                    (this as n_onlinepay_jhzf).MerPtcId = (ji.GetItem("AppID") );
					(this as n_onlinepay_jhzf).PfxID = (ji.GetItem("LogID") ).Replace(".pfx", "");
                    break;
                // Two providers load the same open_id and open_key pair from AppID and SecretKey
                // into separate classes.
                case "江西农信":
                    (this as n_onlinepay_jxnx).open_id = ji.GetString("AppID");
                    (this as n_onlinepay_jxnx).open_key = ji.GetString("SecretKey");
                    break;
                // Both spellings, the same pair the coupon table accepts, fill n_onlinepay_lamic
                // with the PRIVATE_KEY column as its secret.
                case "莱米支付": case "莱米":
                    (this as n_onlinepay_lamic).AppSecret = (ji.GetItem("PRIVATE_KEY"));
                    (this as n_onlinepay_lamic).LogID = (ji.GetItem("LogID"));
                    break;
                case "联科快付":
                    (this as n_onlinepay_lkkf).Store_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_lkkf).ShoppingBagCode = ji.GetString("parm");
                    break;
				// All ten names, which GetInterClass routes to n_onlinepay_ltfu, fill its app id,
				// secret and merchant code from AppID, SecretKey and PartnerID.
				case "联拓富":
				case "联拓富1":
				case "联拓富2":
				case "联拓富3":
				case "联拓富4":
				case "联拓富5":
				case "联拓富6":
				case "联拓富7":
				case "联拓富8":
				case "联拓富9":
					(this as n_onlinepay_ltfu).AppID = (ji.GetItem("AppID"));
					(this as n_onlinepay_ltfu).AppSecret = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_ltfu).MerchantCode = (ji.GetItem("PartnerID"));
					break;
                // The two aggregator variants load LogID, LogPass and a POS code from AgentID,
                // each into its own class.
                case "立讯微支付":
                    (this as n_onlinepay_lxwzf).LogID = (ji.GetItem("LogID"));
                    (this as n_onlinepay_lxwzf).LogPass = (ji.GetItem("LogPass"));
                    (this as n_onlinepay_lxwzf).PosCode = (ji.GetItem("AgentID"));
                    break;
                case "立讯支付宝": case "河南立讯":
                    (this as n_onlinepay_lxzfb).LogID = (ji.GetItem("LogID"));
                    (this as n_onlinepay_lxzfb).LogPass = (ji.GetItem("LogPass"));
                    (this as n_onlinepay_lxzfb).PosCode = (ji.GetItem("AgentID"));
                    break;
                case "立讯嗨支付": case "立讯嗨微付": case "立讯嗨付":
                    (this as n_onlinepay_lxhf).AppID = (ji.GetItem("AppID"));
                    (this as n_onlinepay_lxhf).AppSecret = (ji.GetItem("SecretKey"));
                    (this as n_onlinepay_lxhf).OpenId = (ji.GetItem("OpenID"));
                    break;
                // RequestType is 'sdk' when the lower-cased type starts with the SDK-suffixed
                // name, so the SDK name and its numbered variants get it while the bare name gets
                // an empty string.
                case "四川农信":
                case "四川农信SDK":
                case "四川农信SDK1":
                case "四川农信SDK2":
                case "四川农信SDK3":
                case "四川农信SDK4":
                    (this as n_onlinepay_scnx).AppID = ji.GetString("AppID");
                    (this as n_onlinepay_scnx).MchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_scnx).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_scnx).userId = ji.GetString("Agentid");
                    (this as n_onlinepay_scnx).pub_key_str = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_scnx).pri_key_str = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_scnx).pub_key_sign_str = ji.GetString("parm");
                    (this as n_onlinepay_scnx).pri_key_sign_str = ji.GetString("openid");
                    (this as n_onlinepay_scnx).RequestType = ji.GetItem("type").ToLower().StartsWith("四川农信sdk") ? "sdk" : "";
                    break;
				// deviceNo is corpid and organ joined by a comma at the moment Init runs, e.g.
				// 'A1,07'. Because GetInterFace assigns sys_config right after creation, it keeps
				// their initial values unless sys_config is assigned again after they are set.
				case "四川易生":
                    (this as n_onlinepay_scys).mer_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_scys).mer_code = ji.GetString("Appid");
                    (this as n_onlinepay_scys).term_code = ji.GetString("openid");
                    (this as n_onlinepay_scys).organiz_no = ji.GetString("agentid");
                    (this as n_onlinepay_scys).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_scys).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_scys).AppSecret = ji.GetString("parm");
					(this as n_onlinepay_scys).deviceNo = corpid + "," + organ;
                    break;
                // These classes only take a login id and password; their nonce comes from
                // GetApbNonce and their signature from GenerateSign's marker branch.
                case "首展支付宝":
                    (this as n_onlinepay_szzfb).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_szzfb).LogPass = ji.GetItem("LogPass");
                    break;
                case "首展微支付":
                    (this as n_onlinepay_szwzf).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_szwzf).LogPass = ji.GetItem("LogPass");
                    break;
                // The plain, numbered and bracketed names of this family all fill n_onlinepay_sz,
                // with the store id read from OpenID.
                case "生活圈": case "生活圈(微信)": case "生活圈(支付宝)": case "生活圈(对公)": case "生活圈(对私)":
				case "生活圈1":case "生活圈2": case "生活圈3": case "生活圈4": case "生活圈5": case "生活圈6": case "生活圈7": case "生活圈8": case "生活圈9":
					(this as n_onlinepay_sz).AppID = ji.GetItem("AppID");
					(this as n_onlinepay_sz).AppSecret = ji.GetItem("SecretKey");
					(this as n_onlinepay_sz).Store_ID = ji.GetItem("OpenID");
					break;
                // Same three fields as the family above, loaded into n_onlinepay_fbpay.
                case "付呗支付":
                    (this as n_onlinepay_fbpay).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_fbpay).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_fbpay).Store_ID = ji.GetItem("OpenID");
                    break;
                // Lists a lower-case alias because this switch, unlike the lookup tables, does not
                // normalise case.
                case "蜀信E":case "蜀信e":
                    (this as n_onlinepay_sxe).MchtNo = (ji.GetItem("AppID"));
					(this as n_onlinepay_sxe).AppSecret = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_sxe).ClientId = (ji.GetItem("PartnerID"));
					(this as n_onlinepay_sxe).PfxFile = ji.GetString("LogID");
					(this as n_onlinepay_sxe).Password = ji.GetString("LogPass");
                    break;
                case "陕西信合":
                    (this as n_onlinepay_sxxh).open_id = ji.GetString("AppID");
                    (this as n_onlinepay_sxxh).open_key = ji.GetString("SecretKey");
                    break;
                // The second name shares the n_onlinepay_sxyz cast and its three fields.
                case "陕西邮政":
                case "498科技":
                    (this as n_onlinepay_sxyz).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_sxyz).LogID = ji.GetString("LogID");
                    (this as n_onlinepay_sxyz).LogPass = ji.GetString("LogPass");
                    break;
				case "通联支付":
				case "通联支付1": case "通联支付2": case "通联支付3": case "通联支付4":
					(this as n_onlinepay_tlzf).AppID = ji.GetItem("AppID");
					(this as n_onlinepay_tlzf).AppSecret = ji.GetItem("SecretKey");
					(this as n_onlinepay_tlzf).cusid = ji.GetItem("PartnerID");
                    break;
                // Subject is reset to an empty string on every load; the secret goes to
                // AppSecrect, spelt as the field is.
                case "微信": case "微支付":
                    (this as n_onlinepay_weixin).AppID = (ji.GetItem("AppID"));
                    (this as n_onlinepay_weixin).mch_id = (ji.GetItem("OpenID"));
                    (this as n_onlinepay_weixin).AgentID = (ji.GetItem("AgentID"));
                    (this as n_onlinepay_weixin).AppSecrect = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_weixin).Subject = ("");
                    break;
				// Covers every alias the lookup tables map to n_onlinepay_wft, payment-specific
				// ones included.
				case "威富通":
				case "微付通":
                case "微付通微信": case "微付通微支付":
                case "微付通支付宝":
                    (this as n_onlinepay_wft).mch_id = (ji.GetItem("AppID"));
					(this as n_onlinepay_wft).AppSecret = (ji.GetItem("PRIVATE_KEY"));
					(this as n_onlinepay_wft).SecretKey = (ji.GetItem("SecretKey"));
                    break;
                // url is read from AgentID and deviceSn from agentid, while the two public-key
                // parts x and y come from PUBLIC_KEY and parm.
                case "赣州银行":
                case "杭州信雅达":
                    (this as n_onlinepay_xyd).mchntCd = ji.GetString("PartnerID");
                    (this as n_onlinepay_xyd).keyId = ji.GetString("SecretKey");
                    (this as n_onlinepay_xyd).verificationCode = ji.GetString("Openid");
                    (this as n_onlinepay_xyd).deviceId = ji.GetString("appid");
                    (this as n_onlinepay_xyd).deviceSn = ji.GetString("agentid");
                    (this as n_onlinepay_xyd).pub_key_str_x = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_xyd).pub_key_str_y = ji.GetString("parm");
                    (this as n_onlinepay_xyd).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_xyd).url = ji.GetString("AgentID");
                    break;
                // devicedId is organ left-padded with zeros to eight characters at the moment Init
                // runs, e.g. '123' becomes '00000123'; a longer organ is kept whole. The two
                // public-key parts come from public_key and parm.
                case "邮储银行": case "邮储银行1": case "邮储银行2": case "邮储银行3": case "邮储银行4":
                    (this as n_onlinepay_ycyh).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_ycyh).platformID = ji.GetString("AppID");
                    (this as n_onlinepay_ycyh).certNum = ji.GetString("LogID");
                    (this as n_onlinepay_ycyh).AddressInfo = ji.GetString("LogPass");
                    (this as n_onlinepay_ycyh).reqSysId = ji.GetString("AgentID");
                    (this as n_onlinepay_ycyh).termID = ji.GetString("OpenID");
                    (this as n_onlinepay_ycyh).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_ycyh).public_key_x = ji.GetString("public_key");
                    (this as n_onlinepay_ycyh).public_key_y = ji.GetString("parm");
                    (this as n_onlinepay_ycyh).devicedId = organ.PadLeft(8, '0');
                    break;
                // LogPass is loaded alongside cusid and the secret.
                case "赢商通":
                    (this as n_onlinepay_yst).cusid = ji.GetString("PartnerID");
                    (this as n_onlinepay_yst).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_yst).LogPass = ji.GetString("LogPass");
                    break;
                // terminal_location comes from LogPass and sub_appid from AppID for all five
                // names.
                case "扫呗支付":
                case "扫呗支付1":
                case "扫呗支付2":
                case "扫呗支付3":
                case "扫呗支付4":
                    (this as n_onlinepay_sbpay).merchant_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_sbpay).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_sbpay).terminal_id = ji.GetString("OpenID");
                    (this as n_onlinepay_sbpay).terminal_location = ji.GetString("LogPass");
                    (this as n_onlinepay_sbpay).sub_appid = ji.GetString("AppID");
                    break;
                // TerminalCode is read from LogID and MerchantCode from PartnerID.
                case "银联商务":
                    (this as n_onlinepay_ylsw).AppID = (ji.GetItem("AppID"));
					(this as n_onlinepay_ylsw).AppSecret = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_ylsw).MerchantCode = (ji.GetItem("PartnerID"));
					(this as n_onlinepay_ylsw).TerminalCode = (ji.GetItem("LogID"));
                    break;
                case "移领支付":
                    (this as n_onlinepay_ylzf).merchant_num = (ji.GetItem("AgentID"));
                    (this as n_onlinepay_ylzf).AppSecret = (ji.GetItem("SecretKey"));
                    break;
                // client_cert comes from parm and verify_key from SecretKey.
                case "云南农信":
                    (this as n_onlinepay_evlara).merId = ji.GetString("PartnerID");
                    (this as n_onlinepay_evlara).termNo = ji.GetString("OpenID");
                    (this as n_onlinepay_evlara).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_evlara).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_evlara).verify_key = ji.GetString("SecretKey");
                    (this as n_onlinepay_evlara).client_cert = ji.GetString("parm");
                    break;
                // partner_id comes from appid, seller_id from PartnerID and business_code from
                // agentid; the PFX file and password come from LogID and LogPass.
                case "银盛支付":
                    (this as n_onlinepay_yszf).partner_id = ji.GetString("appid");
                    (this as n_onlinepay_yszf).seller_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_yszf).business_code = ji.GetString("agentid");
                    (this as n_onlinepay_yszf).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_yszf).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_yszf).pfxFile = ji.GetString("LogID");
                    (this as n_onlinepay_yszf).LogPass = ji.GetString("LogPass");
                    break;
				// This provider's AppID is read from PartnerID, whereas the n_onlinepay_yyb branch
				// below reads AppID from its own column and Merno from PartnerID.
				case "优友宝聚合支付":
					(this as n_onlinepay_yybjh).AppID = (ji.GetItem("PartnerID"));
					(this as n_onlinepay_yybjh).AppSecret = (ji.GetItem("SecretKey"));
					break;
				case "优友宝":
					(this as n_onlinepay_yyb).AppID = (ji.GetItem("AppID"));
					(this as n_onlinepay_yyb).AppSecret = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_yyb).Merno = (ji.GetItem("PartnerID"));
					break;
				case "电信翼支付":
                    (this as n_onlinepay_yzf).MerchantId = ji.GetItem("PartnerID");
                    (this as n_onlinepay_yzf).subMerchantId = ji.GetItem("AppID");
                    (this as n_onlinepay_yzf).AppKey = ji.GetItem("SecretKey");
                    (this as n_onlinepay_yzf).MerchantPwd = ji.GetItem("LogPass");
                    break;
                // Subject is cleared here as in the n_onlinepay_weixin branch.
                case "正禾支付":
                    (this as n_onlinepay_zg).AppID = (ji.GetItem("AppID"));
                    (this as n_onlinepay_zg).AppSecret = (ji.GetItem("SecretKey"));
					(this as n_onlinepay_zg).Subject = ("");
                    break;
                // Only mch_id and SecretKey are loaded.
                case "中国银联":
                    (this as n_onlinepay_zgyl).mch_id = (ji.GetItem("AppID"));
					(this as n_onlinepay_zgyl).SecretKey = (ji.GetItem("SecretKey"));
                    break;
                // ins_cd comes from appid and term_id from OpenID.
                case "上海富友": case "富友支付":
                    (this as n_onlinepay_shfy).ins_cd = ji.GetString("appid");
                    (this as n_onlinepay_shfy).mchnt_cd = ji.GetString("PartnerID");
                    (this as n_onlinepay_shfy).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_shfy).term_id = ji.GetString("OpenID");
                    break;
                // appConfigId is read from agentid and terminalCode from OpenID.
                case "上海杉昊":
                case "慧徕店":
                    (this as n_onlinepay_shzf).merchantCode = ji.GetString("PartnerID");
                    (this as n_onlinepay_shzf).appId = ji.GetString("appId");
                    (this as n_onlinepay_shzf).terminalCode = ji.GetString("OpenID");
                    (this as n_onlinepay_shzf).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_shzf).appConfigId = ji.GetString("agentid");
                    break;
                // The private_key column is stored as AppSecret, LogPass as AddressInfo, parm as
                // url and appid as mch_emp_id.
                case "农行BMP":
                    (this as n_onlinepay_bmp).mch_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_bmp).mch_emp_id = ji.GetString("appid");
                    (this as n_onlinepay_bmp).terminal_id = ji.GetString("OpenID");
                    (this as n_onlinepay_bmp).AppSecret = ji.GetString("private_key");
                    (this as n_onlinepay_bmp).AddressInfo = ji.GetString("LogPass");
                    (this as n_onlinepay_bmp).url = ji.GetString("parm");
                    break;
                // tid is read from agentID, url from parm and AppSecret from private_key.
                case "北京嘉利":
                    (this as n_onlinepay_bjjl).mid = ji.GetString("PartnerID");
                    (this as n_onlinepay_bjjl).tid = ji.GetString("agentID");
                    (this as n_onlinepay_bjjl).AppSecret = ji.GetString("private_key");
                    (this as n_onlinepay_bjjl).url = ji.GetString("parm");
					break;
                // clientId comes from AppID and merchantId from PartnerID.
                case "掌优支付":
                    (this as n_onlinepay_zyoo).merchantId = ji.GetString("PartnerID");
                    (this as n_onlinepay_zyoo).clientId = ji.GetString("AppID");
                    (this as n_onlinepay_zyoo).AppSecret = ji.GetString("SecretKey");
                    break;
                // These four names hand the whole row to n_onlinepay_wlk.
                case "网联客":
                case "易宝通":
				case "网联客支付":
				case "易宝通支付":
                    (this as n_onlinepay_wlk).__sys_config = ji;
                    break;
                default:
                    // Types with no branch just keep the row; reached through the sys_config
                    // setter, this stores the same reference again.
                    __sys_config = ji;
                    break;
            }
        }
        /// <summary>
        /// Empty here; GetInterFace calls it after the single-row Init only when the caller passes
        /// a configuration list.
        /// </summary>
        public virtual void Init(List<g.xdic> __system_config) {
        }
        #endregion
        #region 通用功能
        /// <summary>
        /// 统一执行功能的函数
        /// </summary>
        /// <param name="ls_input">执行参数列表</param>
        /// <returns></returns>
        public virtual string ExecFunction(object ls_input) {
            return string.Empty;
        }
        /// <summary>
        /// 接口验证函数
        /// </summary>
        /// <returns>返回验证结果</returns>
        public virtual bool Authen() {
            // Returning true lets GetInterFace accept any subclass that does not override this
            // check.
            return true;
        }
        /// <summary>
        /// 系统登录验证
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm">输出验证结果,如果没有，为输入的内容</param>
        /// <returns></returns>
        public virtual object Authen(IForestConnection sqlca, object as_parm) {
            return null;
        }
        /// <summary>
        /// 拉取明细表
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="parm"></param>
        /// <returns></returns>
        public virtual object BrowserData(IForestConnection sqlca, object parm) {
            return null;
        }
        /// <summary>
        /// 消费记录
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="parm"></param>
        /// <returns></returns>
        public virtual object BrowserVipReceiptList(IForestConnection sqlca, object parm) {
            return null;
        }
        #endregion

        #endregion
        #region 在线支付
        /// <summary>
        /// 在线支付功能
        /// </summary>
        /// <param name="js">field  type char(50),外部编号;money double,消费金额;sys_no char(50),生成系统流水</param>
        /// <returns></returns>
        public virtual object OnlinePay( g.xdic js ) {
            // DllExecuteOnlinePay sends creates, queries and cancels alike through this method and
            // casts the result to xdic, so an override used there must return a non-null xdic; its
            // code entry decides whether a create leaves the pending map and retcode decides
            // printing.
            return null;
        }
        /// <summary>
        /// 条码支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object IntegralPay(g.xdic js) {
            return null;
        }
        /// <summary>
        /// 在线补录
        /// </summary>
        /// <param name="js">在线支付执行方式:补录、积分补录、状态查询、结果推送  订单号,message字段是原来外部订单号;access_token,部分代码</param>
        /// <returns></returns>
        public virtual object OnlineSupply( g.xdic js ) {
            return null;
        }
        /// <summary>
        /// 获取在线支付结果
        /// </summary>
        /// <param name="js">order_sn:订单编号</param>
        /// <returns></returns>
        public virtual object GetOnlinePayResult( g.xdic js ) {
            // DllExecuteAlipay calls this for its query function, and GetOnlineSupplyResult
            // delegates here unless overridden.
            return null;
        }
        /// <summary>
        /// 调用接口推送结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object PushReceiptInfo(g.xdic js) {
            return null;
        }
        /// <summary>
        /// 积分支付噢啊执行查询
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object GetIntegralPayPay(g.xdic js) {
            return null;
        }
        /// <summary>
        /// 微卡券查询组件
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object GetWkqOnlinePayResult(g.xdic js) {
            return null;
        }
        /// <summary>
        /// 条码支付查询结果
        /// </summary>
        /// <param name="sqlcn">数据库连接,为后期要改造程条码支付查询所有业务查询专用,目前只是至查询七大业务</param>
        /// <param name="js"></param>
        /// <returns>返回查询的结果,数据结果为</returns>
        public virtual object GetIntegralPayResult(IForestConnection sqlcn,g.xdic js) {
            return null;
        }
        /// <summary>
        /// 在线补录查询订单结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object GetOnlineSupplyResult(g.xdic js) {
            // Supplementary-entry queries fall back to the ordinary result query.
            return GetOnlinePayResult(js);
        }
        /// <summary>
        /// 订单撤销
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object OnlinePayCancel(g.xdic js) {
            // DllExecuteAlipay calls this for its cancel function.
            return null;
        }
        /// <summary>
        /// 根据错误代码确定错误中文提示信息
        /// </summary>
        /// <param name="ex">异常信息</param>
        /// <returns>中文错误提示</returns>
        public virtual string GetErrorReturnMessage(Exception ex) {
            return string.Empty;
        }
        #endregion
        #region 特殊参数定义等
        /// <summary>
        /// 获取认证参数
        /// </summary>
        /// <param name="ls_str">加密字符串</param>
        /// <param name="as_type">接口类型</param>
        /// <returns></returns>
        public virtual string GetApbNonce(string ls_str, string as_type="") {
            string ls_ret = string.Empty;
            // An empty as_type falls back to InterFaceType.
            if ( as_type == string.Empty ) as_type = InterFaceType;
            switch (as_type) {
                case "杭州首展":
                    // Only this one platform type gets a nonce: the GUID text lower-cased, hyphens
                    // removed and the first 32 characters kept; Substring throws if fewer remain.
                    // Every other type returns an empty string.
                    ls_ret = base_function.GenerateGUID().ToLower().Replace("-", "").Substring(0,32);
                    break;
            }
            return ls_ret;
        }
        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="ls_str">原始字符串</param>
        /// <param name="as_apb_nonce">安全码</param>
        /// <param name="as_type">平台类型</param>
        /// <param name="as_keepword">保留关键字</param>
        /// <returns></returns>
        public virtual string GenerateSign(string ls_str, string as_apb_nonce, string as_type="",string as_keepword ="") {
            string ls_ret = string.Empty;
            int li_start = 0;
            string lsKeepWord = string.Empty;
            string lsClassName = string.Empty;
            if( as_type == string.Empty ) as_type = InterFaceType;
            // The algorithm is chosen by the runtime class name rather than by as_type, so an
            // unlisted subclass gets an empty signature and renaming a class changes how it signs.
            lsClassName = this.GetType().Name;
            switch(lsClassName) {
                case "n_onlinepay_lxhf":
                case "n_onlinepay_lxhzf":
                case "n_onlinepay_lxhwf":
                    // Removes the sign placeholder before appending the secret: 'a=1&sign={sign}'
                    // with secret s hashes 'a=1&appsecret=s' and upper-cases the digest.
                    ls_str = ls_str.Replace("&sign={sign}", "");
                    ls_str = ls_str + "&appsecret=" + as_apb_nonce;
					ls_ret = g.xapi.md5(ls_str).ToUpper();
					break;
                case "n_onlinepay_shq":
                case "n_onlinepay_shqzfb":
                case "n_onlinepay_shqwx":
                    // Appends the secret directly, with no separator, before hashing.
                    ls_ret = g.xapi.md5(ls_str + as_apb_nonce).ToUpper();
                    break;
                case "n_onlinepay_szzfb":
                case "n_onlinepay_szwzf":
                    // Everything from the apb_nonce marker on is dropped; a missing marker gives
                    // IndexOf -1 and Substring throws. Example: 'A=1&b=2&apb_nonce=n' keeps
                    // 'A=1&b=2&', loses its ampersands and lower-cases to 'a=1b=2'.
                    li_start = ls_str.IndexOf("apb_nonce=");
                    ls_ret = ls_str.Substring(0, li_start).Replace("&", "").ToLower();
                    // Appends the nonce and then the caller's keep-word, or a fixed default suffix
                    // when none is given; this branch leaves the digest's case as md5 returns it.
                    ls_ret = ls_ret + as_apb_nonce +(as_keepword == string.Empty ? "&wechat58.com" : as_keepword);
					ls_ret = g.xapi.md5(ls_ret);
					break;
                case "n_onlinepay_tlzf":
                case "n_onlinepay_tlzfb":
                case "n_onlinepay_tlwf":
                    // The nonce is not part of the hash here, so the caller's text must already
                    // carry any secret.
                    ls_ret = g.xapi.md5(ls_str).ToUpper();
                    break;
                case "n_onlinepay_yyb":
				case "n_onlinepay_yybjh":
					ls_ret = g.xapi.md5(ls_str + as_apb_nonce);
					break;
				case "n_onlinepay_yzf":
					ls_ret = g.xapi.md5(ls_str).ToUpper();
                    break;
                case "n_onlinepay_weixin":
                    // Appends the secret as a key parameter: 'a=1' with secret s hashes
                    // 'a=1&key=s', then upper-cases the digest.
                    ls_ret = g.xapi.md5(ls_str + "&key=" + as_apb_nonce).ToUpper();
                    break;
                case "n_onlinepay_hmq":
                case "n_onlinepay_dx":
                case "n_onlinepay_ysh":
                    // Same appsecret suffix as the first branch, without removing a sign
                    // placeholder first.
                    ls_str = ls_str + "&appsecret=" + as_apb_nonce;
					ls_ret = g.xapi.md5(ls_str).ToUpper();
					break;
                default:
                    break;
            }
            return ls_ret;
        }
        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="rq"></param>
        /// <param name="as_apb_nonce"></param>
        /// <returns></returns>
        public virtual string GenerateSign(g.xdic rq,string as_apb_nonce) {
            // Returns null here, unlike the string overload, which returns an empty string for
            // unlisted classes.
            return null;
        }
        /// <summary>
        /// 重载一个函数，第一个字符串为账套,用于数据隔离
        /// </summary>
        /// <param name="rq"></param>
        /// <param name="as_apb_nonce"></param>
        /// <param name="as_password"></param>
        /// <returns></returns>
        public virtual string GenerateSign(g.xdic rq, string as_apb_nonce, string as_password) {
            return null;
        }
        /// <summary>
        /// sdk执行支付宝
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual string DllExecuteAlipay(object obj1) {
            string ls_in = string.Empty;
            string[] laryIn = null;
            int li_pos = 0;
            string lsBillId = string.Empty;
            string lsOut = string.Empty;
            string lsJson = string.Empty;
            string lsJsonOut = string.Empty;
            string lsFunc = string.Empty;
            string lsCode = string.Empty;
            string lsBuyer_logon_id = string.Empty;
            string lsSubMsg = string.Empty;
            string lsBuyer_pay_amount = string.Empty;
            string lsTradeStatus = string.Empty;
            object lrb_ret = null;
            string lsExtendParams = string.Empty;
            string lsFileName = string.Empty;
            g.xdic jsExtendParams = null;
            ls_in = (string)obj1;
            // Requests are line-feed separated: the first line names the function, later lines are
            // key=value pairs, and carriage returns are stripped from values.
            laryIn = ls_in.Split('\n');
            //保存结果文件
            lsFileName = NoName.ApplicationPath + "\\ResultFile\\Alipay\\";
            // Creates the result folder, together with any parents, on first use.
            if( ! System.IO.Directory.Exists(lsFileName) ) System.IO.Directory.CreateDirectory( lsFileName );
            // The function line is scanned by the loop too, but adds an entry only if it contains
            // '='.
            string ls_func = laryIn[0].Replace("\r", "").ToLower();
            g.xdic js = new g.xdic();
            foreach(string pstr in laryIn) {
                li_pos = pstr.IndexOf("=");
                // Lines without '=' or starting with it are skipped; only the first '=' splits, so
                // 'attach=a=b' stores 'a=b' under attach.
                if( li_pos < 1 ) continue;
                js.SetItem(pstr.Substring(0, li_pos), pstr.Substring(li_pos + 1).Replace("\r", ""));
            }
            lsBillId = js.GetItem("out_trade_no");
            // Duplicates the amount and bill number under alias keys and records the function as
            // PayType, so the one row can go unchanged to OnlinePay, GetOnlinePayResult or
            // OnlinePayCancel.
            js.SetItem("sum_pay", js.GetItem("total_fee"));
            js.SetItem("billid", lsBillId);
            js.SetItem("order_sn", lsBillId);
            js.SetItem("orderid", lsBillId);
            js.SetItem("PayType", ls_func);
            js.SetItem("Total", js.GetItem("total_fee"));
            lsExtendParams = js.GetItem("extend_params");
            // Only a brace-wrapped value is parsed as JSON; its STORE_ID and MACHINE_ID become
            // organ and posid on the request row.
            if(lsExtendParams.StartsWith("{") && lsExtendParams.EndsWith("}")) {
                g.xdic jgpExtendParams = g.xjson.to_object(lsExtendParams) as g.xdic;
                js.SetItem("organ", jgpExtendParams.GetItem("STORE_ID"));
                js.SetItem("posid", jgpExtendParams.GetItem("MACHINE_ID"));
            }
            // Only the three lower-cased function names dispatch; any other leaves the result null
            // before serialisation.
            switch( ls_func ) {
                case "createandpay":
                    lrb_ret = OnlinePay(js);
                    break;
                case "query":
                    lrb_ret = GetOnlinePayResult(js);
                    break;
                case "cancel":
                    lrb_ret = OnlinePayCancel(js);
                    break;
            }
            lsJsonOut = g.xjson.to_string(lrb_ret);
            //保存结果到文件
            if( IsPathInFolder( lsFileName + "\\" + lsBillId + ".txt", lsFileName ) ) base_function.ue_writeFile(lsFileName + "\\" + lsBillId + ".txt", lsJsonOut);
            // Parses the written text back, so the reply uses exactly the values saved to file.
            g.xdic jgp = g.xjson.to_object(lsJsonOut) as g.xdic;
            lsCode = jgp.GetString("code");
            lsSubMsg = jgp.GetString("sub_msg");
            // buyer_user_id from the result is what the reply reports as buyer_logon_id.
            lsBuyer_logon_id = jgp.GetString("buyer_user_id");
            lsBuyer_pay_amount = jgp.GetString("buyer_pay_amount");
            switch ( lsCode ) {
                case "SUCCESS":
                case "10000":
                    lsTradeStatus = jgp.GetItem("trade_status");
                    // A success code with a waiting status jumps to the waiting branch and a
                    // closed status to the failure branch; only other statuses give the SUCCESS
                    // reply.
                    if ( lsTradeStatus.ToUpper() == "WAIT_BUYER_PAY") goto case "WAIT_BUYER_PAY";//结果返回
                    if ( lsTradeStatus.ToUpper() == "TRADE_CLOSED") goto default;
                    // The SUCCESS reply lists buyer_logon_id, extend_info_list 0000, send_pay_date
                    // as local time now, total_fee from buyer_pay_amount, trade_no as the caller's
                    // own bill number and trade_status TRADE_SUCCESS, each line ending CR LF.
                    lsOut = "SUCCESS\r\n";
                    lsOut += string.Format( "buyer_logon_id={0}\r\n", lsBuyer_logon_id );
                    lsOut += string.Format( "extend_info_list={0}\r\n", "0000" );
                    lsOut += string.Format( "send_pay_date={0}\r\n", DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) );
                    lsOut += string.Format( "total_fee={0}\r\n", lsBuyer_pay_amount );
                    lsOut += string.Format( "trade_no={0}\r\n", lsBillId );
                    lsOut += string.Format( "trade_status=TRADE_SUCCESS\r\n" );
                    break;
                case "10003"://结果返回
                case "WAIT_BUYER_PAY":
					// A pending payment still reports TRADE_SUCCESS on its first line; callers
					// tell it from a paid order only by the WAIT_BUYER_PAY status line.
					lsOut = "TRADE_SUCCESS\r\n";
                    lsOut += string.Format( "trade_status=WAIT_BUYER_PAY\r\n" );
                    break;
                case "40004":
                default:
                    // Creates fail with ORDER_FAIL, queries and cancels with FAIL; retmsg carries
                    // sub_msg, or the code itself when sub_msg is empty.
                    lsOut = ( ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL" ) + "\r\n";
                    lsOut += string.Format( "retmsg={0}\r\n", lsSubMsg == string.Empty ? lsCode : lsSubMsg );
                    lsOut += string.Format( "trade_status=FAIL\r\n" );
                    break;
            }
            return lsOut;
        }
        /// <summary>
        /// sdk执行支付
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual string DllExecuteOnlinePay(object obj1) {
            string ls_in = string.Empty;
            string lsOut = string.Empty;
            string lsJson = string.Empty;
            string lsJsonOut = string.Empty;
            string lsFunc = string.Empty;
            string lsCode = string.Empty;
            string lsBuyer_logon_id = string.Empty;
            string lsSubMsg = string.Empty;
            string lsBuyer_pay_amount = string.Empty;
            string lsTradeStatus = string.Empty;
            string lsOrderSn = string.Empty;
            string lsWord = string.Empty;
            string lPayMent = string.Empty;
            g.xdic js = null, lrb_ret;
            int li_pos = 0;
            int li_jhbz = 0;
            string lsPaytype = string.Empty;
            string lsReceipt = string.Empty;
            string lsJsonFile = string.Empty;
            string lsOrganMachineReceipt = string.Empty;
            // Keys never copied to the reply. A key is excluded only when ',key,' occurs in this
            // text, compared case-insensitively, so each name is matched only where it has a comma
            // on both sides; repeated names are harmless.
            string lsNoKeyName = "merchantId,send_pay_date,extend_info_list,buyer_logon_id,merchantId,orderNo,orderReqNo,orderDate,transStatus,transAmt,ourTransNo,encodeType,sign,payerAccount,payeeAccount,payChannel,productDesc,refundFlag,customerId,coupon,scValue,mchntTmNum,deviceTmNum,attach,respCode,respDesc,fund_bill_list,pay_time,open_sign,open_appid,";
            lsNoKeyName += ",trans_type,code,order_status,trade_status,merchant_name,trans_time,merchant_num,trans_amount,discount_fee,discount_var,pay_direct,result_msg,totalAmount,input_fee,dynamic_type,check_code,total_fee,trans_card_num,trade_no,result_code,external_num,trace_num,terminal_num,trans_type,";
            lsNoKeyName += ",errInfo,transactionTime,transactionDate,settlementDate,transactionDateWithYear,settlementDateWithYear,retrievalRefNum,transactionAmount,amount,orderId,thirdPartyDiscountInstrution,thirdPartyDiscountInstruction,thirdPartyName,userId,thirdPartyBuyerId,thirdPartyOrderId,thirdPartyPayInformation,cardAttr,";
            lsNoKeyName += ",bussinessType,completeTime,customerName,openId,orderAmount,orderNum,payWayEnum,refundTime,requestNum,source,order_status,tradeFee,type,";
            lsNoKeyName += ",activity_url,discountable_amount,";//银联SDK返回
            lsNoKeyName += ",body,user_id,platform_order_no,trade_no,merchant_order_sn,user_logon_id,coupon_fee,no_cash_coupon_fee,cash_coupon_fee,device_no,discount_money,buyer_pay_amount,net_money";//通联支付SDK 支付宝条码支付
            lsNoKeyName += ",payment_list,finish_time,user_id,channel_order_sn,alipay_extend_params,cashier_id,attach,device_no,promotion_detail,sub_code,channel_tag,remark,finish_date_time,alipay_extend_params,sub_code,is_can_part_refund,channel_tag,remark,rate_fee,promotion_detail,finish_time,store_id,";
			// String input is comma-separated key:value text; commas become line breaks and every
			// space is removed, spaces inside values included.
			if( obj1 is string) {//处理收银机传过来的字符串
				ls_in = (string)obj1;
				ls_in = ls_in.Replace(",", "\n").Replace(" ","");
				string[] laryIn = ls_in.Split('\n');
				ls_in = string.Empty;
				foreach(string pstr in laryIn) {
					// Fragments with no colon are dropped.
					if(pstr.IndexOf(":") < 0) {
						continue;
					}
					if(pstr.StartsWith(",")) {
						ls_in += pstr;
					}
					else if( pstr.StartsWith( "\"" ) ) {
						ls_in += pstr;
					}
					else {
						lsSubMsg = pstr.Replace( "\r\n", "" ).Replace( "\r", "" ).Replace( "\n", "" ).Replace( ",", "" );
						li_pos = pstr.IndexOf(":");
						if( li_pos < 1 ) continue;
						// Splits at the first colon only, so later colons stay in the value:
						// 'order_sn:A1' becomes "order_sn":"A1" followed by a comma and line feed.
						lsCode = "\"" + pstr.Substring( 0, li_pos ) + "\":\"" + pstr.Substring( li_pos+1 ) + "\",\n";
						ls_in += lsCode;
					}
				}
                js = new g.xdic();
				// Trims the last pair's comma and line feed before wrapping in braces, so
				// 'order_sn:A1,posid:3' yields {"order_sn":"A1","posid":"3"}; with no surviving
				// pair Substring gets length -2 and throws.
				lsJson = "{" + ls_in.Substring(0, ls_in.Length - 2) + "}";
				lsJson = lsJson.Replace( "\r\n", "" ).Replace( "\n", "" );
				js = g.xjson.to_object(lsJson) as g.xdic;
                // String input always starts with one fixed payment name; a scan code below can
                // replace it.
                js.SetItem( "payment", "微信" );
            }
            else if( obj1 is g.xdic) {
                // Input that is neither a string nor an xdic leaves js null, and the first GetItem
                // call below throws.
                js = obj1 as g.xdic;
            }
            // Despite its name, lsBuyer_pay_amount carries the order number; it names the print
            // file and fills the order-number placeholder.
            lsBuyer_pay_amount = js.GetItem("order_sn");
            lsJsonFile = lsBuyer_pay_amount + ".txt";
            lrb_ret = null;
            // posid and receipt feed both the pending-map key and the print template.
            string lsPosid = js.GetItem( "posid" );
            lsReceipt = js.GetItem( "receipt" );
            string lsScanPayNo = js.GetItem("ScanPayNo");//支付码
            if( lsScanPayNo != string.Empty ) {
                // The first two characters of the scan code pick the payment name, and an unlisted
                // prefix gets the same name as prefix 13; a code shorter than two characters makes
                // Substring throw.
                switch( lsScanPayNo.Substring( 0,2 ) ) {
                    case "28": lPayMent  = "支付宝";break;
                    case "13": lPayMent = "微信";break;
                    case "51": lPayMent = "翼支付";break;
                    case "01": lPayMent = "数币";break;
                    default: lPayMent = "微信";break;
                }
                js.SetItem( "payment", lPayMent );
            }
            // Pending-map key: organ, machine, receipt and payment name joined by commas, with
            // sale money appended straight after the payment name. With organ 01, machine 3,
            // receipt 88, no scan code and SaleMoney 12.50 it is '01,3,88,12.50'.
            lsOrganMachineReceipt = js.GetItem("organ") + "," + lsPosid + "," + lsReceipt + "," + lPayMent + js.GetItem("SaleMoney");
            if( js.GetItem("PayType").ToLower() == "createandpay"  ) {
                object rb_FirstHand = null;
                js["CreateTime"] = DateTime.Now;
                // The row is stored before the channel call, carrying the CreateTime set just
                // above.
                __online_orders[ lsOrganMachineReceipt ] = js;
                // Removal follows only when the result's code is SUCCESS, so failed or pending
                // creates remain in the map; a null or non-xdic result makes the code check throw
                // and also leaves the entry.
                lrb_ret = OnlinePay(js) as g.xdic;
                //删除
                if ( lrb_ret.GetItem( "code" ) == "SUCCESS" ) __online_orders.TryRemove( lsOrganMachineReceipt, out rb_FirstHand );
                
            }
            else {//撤销或结果查询
				object rb_FirstHandRemove = new object();
				// Queries and cancels also go through OnlinePay, which has to branch on PayType
				// itself; their map entry is removed whatever the outcome.
				lrb_ret = OnlinePay(js) as g.xdic;
				__online_orders.TryRemove( lsOrganMachineReceipt, out rb_FirstHandRemove );
            }
			// The as string cast turns a non-string retcode into null; only the exact text OK
			// later enables the print step.
			lsCode = lrb_ret["retcode"] as string;
            lPayMent = lrb_ret.GetItem("PayMent");
            // Removes the entry keyed payment and writes PayMent back with the value just read,
            // leaving the name under PayMent for the reply.
            lrb_ret.Remove("payment");
			lrb_ret["PayMent"]=lPayMent;
            StringBuilder lsbOut = new StringBuilder();
			// The reply's first line carries retcode alone; all other entries follow on the second
			// line.
			lsbOut.Append( lrb_ret.GetString( "retcode" ) );
			lsbOut.Append( '\n' );
            bool lbFirstHand = true;
            // One alias of the payment name is rewritten to its plain form before output.
            if( lrb_ret.GetString( "PayMent" ) == "微支付" ) lrb_ret["PayMent"] = "微信";
            foreach( KeyValuePair<string, object> si in lrb_ret) {
                if(si.Key == "discount" || si.Key=="msg" || si.Key == "errorcode" || si.Key=="transaction_id" || si.Key=="store_name" || si.Key == "pay_time" || si.Key=="order_sn") {
                    continue;
                }
                if(si.Key == "detail") {
                    continue;
                }
                if(si.Value is g.xdic || si.Value is object[])  {
                    continue;
                }
                if( lsNoKeyName.ToLower().IndexOf( ("," + si.Key + ",").ToLower() ) >= 0 ) {
                    continue;
                }
                if( lbFirstHand ) lbFirstHand = false; else lsbOut.Append(',');
                lsbOut.Append('"');
                lsbOut.Append( g.xjson.encode_string(si.Key) );
				lsbOut.Append( "\":\"" );
				try {
					lsbOut.Append( g.xjson.encode_string(si.Value.ToString().Replace(",","")) );
				} catch { 
					lsbOut.Append( string.Empty );
				}
                lsbOut.Append('"');
            }
            lsOut = lsbOut.ToString().Replace("\"", "");
			g.xlog.write( lsOut );
			string lsPrintFile = NoName.ApplicationPath + "\\PrintFile\\PrintFile.txt";
			if( System.IO.File.Exists(lsPrintFile) && lsCode == "OK" ) {
				string lsPrintConet = base_function.readFile(lsPrintFile);
				//门店设备
				lsPrintConet = Regex.Replace( lsPrintConet, "{收银机号}", js.GetItem("posid"), RegexOptions.IgnoreCase );
				lsPrintConet = Regex.Replace( lsPrintConet, "{收银员号}", js.GetItem("receid"), RegexOptions.IgnoreCase );
				lsPrintConet = Regex.Replace( lsPrintConet, "{收银流水}", js.GetItem("receipt"), RegexOptions.IgnoreCase );
				//交易金额
				lsPrintConet = Regex.Replace( lsPrintConet, "{订单号}", lsBuyer_pay_amount, RegexOptions.IgnoreCase );
				lsPrintConet = Regex.Replace( lsPrintConet, "{付款方式}", lPayMent, RegexOptions.IgnoreCase );
				lsPrintConet = Regex.Replace( lsPrintConet, "{刷卡金额}", lrb_ret.GetItem( "SaleMoney" ), RegexOptions.IgnoreCase );
				lsPrintConet = Regex.Replace( lsPrintConet, "{刷卡时间}", DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ), RegexOptions.IgnoreCase );
				lsOut  =lsOut + ",PrintFile:" + lsJsonFile + "\n" + lsJsonFile + "\n" + lsPrintConet;
			}
			return lsOut;
        }
        /// <summary>
        /// sdk执行支付
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual string DllExecuteWeiPay(object obj1) {
            return DllExecuteOnlinePay(obj1);
        }
        /// <summary>
        /// 判断文件路径是否位于指定目录内
        /// </summary>
        /// <param name="as_path">文件路径</param>
        /// <param name="as_folder">目录</param>
        /// <returns></returns>
        private static bool IsPathInFolder(string as_path, string as_folder) {
            try {
                string lsBase = Path.GetFullPath(as_folder);
                if( ! lsBase.EndsWith("\\") ) lsBase += "\\";
                return Path.GetFullPath(as_path).StartsWith(lsBase, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return false;
            }
        }

        #endregion
        #region 储值卡刷卡
        /// <summary>
        /// 获取储值卡金额
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object GetCardMoney(object obj) {
            return null;
        }
        /// <summary>
        /// 获取补录条件的序查询
        /// </summary>
        /// <param name="obj">卡号</param>
        /// <returns></returns>
        public virtual object GetSupplyRule(object obj) {
            return null;
        }
        /// <summary>
        /// 结果转成表格
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ResultToTable(object obj) {
            return null;
        }
        /// <summary>
        /// 注册微信会员
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ab_multiple">是否是储值卡支付调用</param>
        /// <returns></returns>
        public virtual object RegisterWeixinVip(object obj,bool ab_multiple=true) {
            return null;
        }
        /// <summary>
        /// 绑定微信会员号
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object BindWeixinVip(object obj) {
            return null;
        }
        /// <summary>
        /// 激活微信会员
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ActiveWeixinVip(object obj) {
            return null;
        }
        /// <summary>
        /// 微信卡券充值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object RechargeFromCoupon(object obj) {
            return null;
        }
        /// <summary>
        /// 根据手机号查询会员卡列表
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object GetCardListByMobile(object obj) {
            return null;
        }
        /// <summary>
        /// 根据手机号(为空吧身份证)查询下级的会员卡资料
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object GetCardListByAny(object obj) {
            return null;
        }
        /// <summary>
        /// 积分明细
        /// </summary>
        /// <param name="sqlconn"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object PointDetail(SQLDbConnection sqlconn,object obj) {
            return null;
        }
        /// <summary>
        /// 设备换卡
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ReplaceCard(object obj) {
            return null;
        }
        /// <summary>
        /// 会员流量信息
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="sqlra"></param>
        /// <param name="as_start"></param>
        /// <returns></returns>
        public virtual object VipInfoTraffic(object sqlca,object sqlra,string as_start="") {
            return null;
        }
        /// <summary>
        /// 会员信息处理(维护化+修改)
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object UpdateOrAddCustomerInfo(object sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 修改会员信息
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object UpdateCustomerInfo(object sqlca,object as_parm) {
            return null;
        }
        #endregion
        #region 微卡券支持方法
        /// <summary>
        /// 支付完后立即查询余额
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object VipcardRefundment(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 微卡券处理
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object WkqProcess(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 微卡券刷卡,微支付刷卡
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object PaymentProcess(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 获取可使用该代金券兑换的兑换信息
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetExchangeRules(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 获取兑换券规则
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetExchangeRuleInfo(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 代金券兑换功能
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object ExchangeCoupon(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 获取卡券列表
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetCouponList(object __sqlca,object as_parm,string as_type="") {
            return null;
        }
        /// <summary>
        /// 获取微卡券类型
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetWkqTypeInfo(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 获取卡券帐户信息
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetCouponInfo(object __sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 卡券登录
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object Logon(object sqlca,object as_parm) {
            return null;
        }
        /// <summary>
        /// 微卡券扫码支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object WkqOnlinePay(g.xdic js) {
            return null;
        }
        /// <summary>
        /// 创建微卡券(类型)
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object CreateWkqType(g.xdic rs) {
            return null;
        }
        /// <summary>
        /// 获取微卡券模板列表
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object GetWkqTypeList(g.xdic rs) {
            return null;
        }
        /// <summary>
        /// 微信会员卡开通
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object WeixinVipKT(g.xdic rs) {
            return null;
        }
        #endregion
        #region 微卡券
        /// <summary>
        /// 微信会员卡开通
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object CreateWeixinVip(g.xdic rs) {
            return null;
        }
        /// <summary>
        /// 分期付款
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object ExecuteFQ(g.xdic rs) {
            return null;
        }
        /// <summary>
        /// 模拟刷卡交易
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object AccountCardCalculate(object rs) {
            return null;
        }
        /// <summary>
        /// 会员卡修改密码
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object VipCardChangePwd(object obj1) {
            return null;
        }
        /// <summary>
        /// 修改会员积分
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipCardIntegral(object obj1) {
            return null;
        }
        /// <summary>
        /// 修改会员手机号，和身份证号
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipInfo(object obj1) {
            return null;
        }
        /// <summary>
        /// 修改会员手机号
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipMobile(object obj1) {
            return null;
        }
        /// <summary>
        /// 会员卡支付
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object VipCardPay(object obj1) {
            return null;
        }
        /// <summary>
        /// 会员卡开卡
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object CardinfoSure(g.xdic js) {
            return null;
        }
        #endregion
        #region 安全参数及方法
        /// <summary>
        /// 解析公钥
        /// </summary>
        /// <param name="pemstr"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePemPublicKey(String pemstr) {
            byte[] pkcs8publickkey = Convert.FromBase64String(pemstr);
            if (pkcs8publickkey != null) {
                RSACryptoServiceProvider rsa = DecodeRSAPublicKey(pkcs8publickkey);
                return rsa;
            }
            else
                return null;
        }
        /// <summary>
        /// 解析公钥
        /// </summary>
        /// <param name="publickey"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodeRSAPublicKey(byte[] publickey) {
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 }; 
            byte[] seqdata = new byte[15];

            MemoryStream mem = new MemoryStream(publickey);
            BinaryReader binr = new BinaryReader(mem);    //wrap Memory Stream with BinaryReader for easy reading
            byte bt = 0;
            ushort twobytes = 0;
            try {

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return null;

                seqdata = binr.ReadBytes(15);
                if (!CompareBytearrays(seqdata, SeqOID))    //make sure Sequence for OID is correct
                    return null;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8103) //data read as little endian order (actual data order for Bit String is 03 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8203)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return null;

                bt = binr.ReadByte();
                if (bt != 0x00)     //expect null byte next
                    return null;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return null;

                twobytes = binr.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                if (twobytes == 0x8102) //data read as little endian order (actual data order for Integer is 02 81)
                    lowbyte = binr.ReadByte();	// read next bytes which is bytes in modulus
                else if (twobytes == 0x8202) {
                    highbyte = binr.ReadByte();	//advance 2 bytes
                    lowbyte = binr.ReadByte();
                }
                else
                    return null;
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
                int modsize = BitConverter.ToInt32(modint, 0);

                byte firstbyte = binr.ReadByte();
                binr.BaseStream.Seek(-1, SeekOrigin.Current);

                if (firstbyte == 0x00) {    //if first byte (highest order) of modulus is zero, don't include it
                    binr.ReadByte();    //skip this null byte
                    modsize -= 1;   //reduce modulus buffer size by 1
                }

                byte[] modulus = binr.ReadBytes(modsize);   //read the modulus bytes

                if (binr.ReadByte() != 0x02)            //expect an Integer for the exponent data
                    return null;
                int expbytes = (int)binr.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
                byte[] exponent = binr.ReadBytes(expbytes);

                // ------- create RSACryptoServiceProvider instance and intialize with public key -----
                RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
                RSAParameters RSAKeyInfo = new RSAParameters();
                RSAKeyInfo.Modulus = modulus;
                RSAKeyInfo.Exponent = exponent;
                RSA.ImportParameters(RSAKeyInfo);

                return RSA;
            }

            catch (Exception) {
                return null;
            }

            finally { binr.Close(); }

        }
        /// <summary>
        /// 比较两个数组
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        protected virtual bool CompareBytearrays(byte[] a, byte[] b) {
            if (a.Length != b.Length)
                return false;
            int i = 0;
            foreach (byte c in a) {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }
        /// <summary>
        /// 解析私钥(缓存)
        /// </summary>
        /// <param name="privateKeyPem"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePemPrivateKey(string privateKeyPem) {
			return _rsaCryptoServiceProvider.GetOrAdd(privateKeyPem, pem => DecodePrivateKeyInfo(Convert.FromBase64String(pem)));
		}
        /// <summary>
        /// 解析PKCS8私钥
        /// </summary>
        /// <param name="pkcs8"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePrivateKeyInfo(byte[] pkcs8) {
            //--------  Set up stream to decode the asn.1 encoded RSA private key  ------
            byte[] seqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            MemoryStream mem = new MemoryStream(pkcs8);
            int lenstream = (int)mem.Length;
            BinaryReader binr = new BinaryReader(mem);    //wrap Memory Stream with BinaryReader for easy reading

            try {
                ushort twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return null;

                byte bt = binr.ReadByte();
                if (bt != 0x02)
                    return null;

                twobytes = binr.ReadUInt16();
                if (twobytes != 0x0001) {
                    return null;
                }

                byte[] seq = binr.ReadBytes(15);        //read the Sequence OID
                if (!CompareBytearrays(seq, seqOID))    //make sure Sequence for OID is correct
                    return null;

                bt = binr.ReadByte();
                if (bt != 0x04) //expect an Octet string 
                    return null;

                bt = binr.ReadByte();       //read next byte, or next 2 bytes is 0x81 or 0x82; otherwise bt is the byte count
                if (bt == 0x81)
                    binr.ReadByte();
                else
                if (bt == 0x82)
                    binr.ReadUInt16();
                //------ at this stage, the remaining sequence should be the RSA private key

                byte[] rsaprivkey = binr.ReadBytes((int)(lenstream - mem.Position));
                RSACryptoServiceProvider RSA = DecodeRsaPrivateKey(rsaprivkey);
                return RSA;
            }

            finally { binr.Close(); }

        }
        /// <summary>
        /// 比较两个字节集合
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        protected virtual bool CompareBytearrays(ICollection<byte> a1, IList<byte> a2) {
            if (a1.Count != a2.Count)
                return false;
            int i = 0;
            foreach (byte c in a1) {
                if (c != a2[i])
                    return false;
                i++;
            }
            return true;
        }
        /// <summary>
        /// 解析RSA私钥
        /// </summary>
        /// <param name="privkey"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodeRsaPrivateKey(byte[] privkey) {
            byte[] MODULUS, E, D, P, Q, DP, DQ, IQ;
            // ---------  Set up stream to read the asn.1 encoded SubjectPublicKeyInfo blob  ------
            MemoryStream mem = new MemoryStream(privkey);
            BinaryReader binr = new BinaryReader(mem);    //wrap Memory Stream with BinaryReader for easy reading
            try
            {
                ushort twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return null;

                twobytes = binr.ReadUInt16();
                if (twobytes != 0x0102) //version number
                    return null;
                byte bt = binr.ReadByte();
                if (bt != 0x00)
                    return null;


                //------  all private key components are Integer sequences ----
                int elems = GetIntegerSize(binr);
                MODULUS = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                E = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                D = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                P = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                Q = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                DP = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                DQ = binr.ReadBytes(elems);

                elems = GetIntegerSize(binr);
                IQ = binr.ReadBytes(elems);

                // ------- create RSACryptoServiceProvider instance and intialize with public key -----
                RSACryptoServiceProvider rsacryptoserviceprovider = new RSACryptoServiceProvider();
                RSAParameters rsaparameters = new RSAParameters() {
                    Modulus = MODULUS,
                    Exponent = E,
                    D = D,
                    P = P,
                    Q = Q,
                    DP = DP,
                    DQ = DQ,
                    InverseQ = IQ
                };
                rsacryptoserviceprovider.ImportParameters(rsaparameters);
                return rsacryptoserviceprovider;
            }
            catch (Exception) {
                return null;
            }
            finally {
                binr.Close();
            }
        }
        /// <summary>
        /// RSA加密
        /// </summary>
        /// <param name="content"></param>
        /// <param name="pemKey"></param>
        /// <param name="isPrivateKey"></param>
        /// <returns></returns>
        public virtual string RSAEncrypt(String content, string pemKey,bool isPrivateKey)
        {
            byte[] originalData = Encoding.UTF8.GetBytes(content);
            return RSAEncrypt(originalData, pemKey, isPrivateKey);
        }
        /// <summary>
        /// RSA分段加密
        /// </summary>
        /// <param name="content">原始数据</param>
        /// <param name="pemKey">密钥值</param>
        /// <param name="isPrivateKey">是否私钥</param>
        /// <returns></returns>
        public virtual string RSAEncrypt(byte[] content, string pemKey, bool isPrivateKey) {
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            int bufferSize = 0;
            int bufferSizeT = 117;
            string encryptedResult = string.Empty;
            List<byte[]> crossArray = new List<byte[]>();
            if (!pemKey.StartsWith("<RSA"))
            {
				if(isPrivateKey)
				{
					rsa = DecodePemPrivateKey(pemKey);
				}
				else
				{
					rsa = DecodePemPublicKey(pemKey);
				}
			}
			else
			{
				rsa.FromXmlString(pemKey);
			}

            while (bufferSize < content.Length)
            {
               // 每次处理117个字节
                    bufferSizeT = Math.Min(bufferSizeT, content.Length - bufferSize);
                    byte[] temp = new byte[bufferSizeT];
                    Array.Copy(content, bufferSize, temp, 0, bufferSizeT);
                    byte[] encryptedBuffer = rsa.Encrypt(temp, false);
                    encryptedResult += Convert.ToBase64String(encryptedBuffer);
                    bufferSize += bufferSizeT;
            }
            return encryptedResult;
        }
        /// <summary>
        /// RSA解密
        /// </summary>
        /// <param name="privatekey">私钥</param>
        /// <param name="content">解密字符</param>
        /// <returns></returns>
        public string RSADecrypt(string privatekey, string content) {
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			if(!privatekey.StartsWith("<RSA")) {
				rsa = DecodePemPrivateKey(privatekey);
			}
			else {
				rsa.FromXmlString(privatekey);
			}
            byte[] outputData = rsa.Decrypt(Convert.FromBase64String(content), false);
            return Encoding.UTF8.GetString(outputData);
        }
        /// <summary>
        /// RSA加签方法
        /// </summary>
        /// <param name="ls_str"></param>
        /// <param name="as_apb_nonce">私钥</param>
        /// <returns></returns>
        public virtual string RSASign(string ls_str, string as_apb_nonce, string as_type="",string as_keepword="") {
            string ls_ret = string.Empty;
            RSACryptoServiceProvider rsa = DecodePemPrivateKey(as_apb_nonce);
            ls_ret = RSASign(rsa, ls_str, as_type, as_keepword);
            return ls_ret;
        }
		/// <summary>
		/// RSA加签方法重载,去除了转换私钥的时间
		/// </summary>
		/// <param name="rsa"></param>
		/// <param name="ls_str"></param>
		/// <param name="as_type"></param>
		/// <param name="as_keepword"></param>
		/// <returns></returns>
		public virtual string RSASign(RSACryptoServiceProvider rsa,string ls_str, string as_type="", string as_keepword="") {
			string ls_ret = string.Empty;
			byte[] bs = Encoding.GetEncoding("UTF-8").GetBytes(ls_str);
            switch (as_type) {
                case "RSA":
                    byte[] signBytes = rsa.SignData(bs,"SHA256");
                    ls_ret = Convert.ToBase64String(signBytes);
                    break;
            }
            return ls_ret;
		}
        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual string AesEncrypt(string str, string key) {
            return AesEncrypt(str, Encoding.UTF8.GetBytes(key));
        }
        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual string AesEncrypt(string str, byte[] key) {
            if (string.IsNullOrEmpty(str)) return null;
			Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);
			RijndaelManaged rm = new RijndaelManaged {
				Key = key,
				Mode = CipherMode.ECB,
				Padding = PaddingMode.PKCS7
			};
			ICryptoTransform cTransform = rm.CreateEncryptor();
			Byte[] resultArray = cTransform.TransformFinalBlock( toEncryptArray, 0, toEncryptArray.Length );
			return Convert.ToBase64String( resultArray, 0, resultArray.Length );
		}
        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual string AesDecrypt(string str, string key) {
            if (string.IsNullOrEmpty(str)) return null;
			Byte[] toEncryptArray = Convert.FromBase64String(str);
			RijndaelManaged rm = new RijndaelManaged {
				Key = Encoding.UTF8.GetBytes(key),
				Mode = CipherMode.ECB,
				Padding = PaddingMode.PKCS7
			};
			ICryptoTransform cTransform = rm.CreateDecryptor();
			Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
			return Encoding.UTF8.GetString(resultArray);
		}
        /// <summary>
        /// 读取ASN.1整数长度
        /// </summary>
        /// <param name="binr"></param>
        /// <returns></returns>
        protected virtual int GetIntegerSize(BinaryReader binr) {
            byte bt = 0;
            int count = 0;
            bt = binr.ReadByte();
            if (bt != 0x02)     //expect integer
                return 0;
            bt = binr.ReadByte();

            if (bt == 0x81)
                count = binr.ReadByte();    // data size in next byte
            else
            if (bt == 0x82) {
                byte highbyte = binr.ReadByte();    // data size in next 2 bytes
                byte lowbyte = binr.ReadByte();
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };
                count = BitConverter.ToInt32(modint, 0);
            } else {
                count = bt;     // we already have the data size
            }

            while (binr.ReadByte() == 0x00) {   //remove high order zeros in data
                count -= 1;
            }
            binr.BaseStream.Seek(-1, SeekOrigin.Current);       //last ReadByte wasn't a removed zero, so back up a byte
            return count;
        }
        /// <summary>
        /// 16进制转数据
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public byte[] hex2byte(string str) {
            int len = str.Length;
            byte[] bytes = new byte[len / 2];
            for(int i = 0; i < len; i += 2) {
                bytes[i / 2] = (byte)((HexCharToInt(str[i])<<4)+HexCharToInt(str[i+1]));
            }
            return bytes;
        }
        /// <summary>
        /// 16进制字符转数值
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        internal static int HexCharToInt(char c) {
            return (c >= '0' && c <= '9') ? c - '0' : c - 'A' + 10;
        }
        /// <summary>
        /// 字节转成16进制字符
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public string byte2hex(byte[] bytes) { 
            return string.Join("", bytes.Select(x=>x.ToString( "X02" )));
        }
        /// <summary>
        /// 从Pfx文件里面取公私钥到字符串
        /// </summary>
        /// <param name="path">作证证书文件路径，密码，公钥，私钥</param>
        /// <returns></returns>
        public string ConvertPfxToString( string path, string as_pwd ) {
            X509Certificate2 x509 = new X509Certificate2( path, as_pwd, X509KeyStorageFlags.Exportable );
            RSACryptoServiceProvider provider = (RSACryptoServiceProvider)x509.PrivateKey;
            RSAParameters param = provider.ExportParameters( true );
            return null ;
        }
        /// <summary>
        /// 3des加密CBC
        /// </summary>
        /// <param name="aStrString"></param>
        /// <param name="aStrKey"></param>
        /// <param name="mode"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public string Encrypt3Des( string aStrString, string aStrKey,System.Security.Cryptography.CipherMode mode = System.Security.Cryptography.CipherMode.ECB,string iv="" ) {
            try {
                if( aStrKey.Length > 24 ) aStrKey = aStrKey.Substring( 0, 24 );
                System.Security.Cryptography.TripleDESCryptoServiceProvider DES = new System.Security.Cryptography.TripleDESCryptoServiceProvider {
                    Key = System.Text.Encoding.UTF8.GetBytes( aStrKey ),
                    Mode = mode
                };

                if( mode == System.Security.Cryptography.CipherMode.CBC && ! string.IsNullOrEmpty( iv ) ) {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes( iv );
                }

                System.Security.Cryptography.ICryptoTransform DESEncrypt = DES.CreateEncryptor();
                byte[] Buffer = System.Text.Encoding.UTF8.GetBytes( aStrString );

                return Convert.ToBase64String( DESEncrypt.TransformFinalBlock( Buffer, 0, Buffer.Length ) );
            }
            catch( Exception ex ) {
                Console.WriteLine( ex.Message );
                return string.Empty;
            }
        }
        /// <summary>
        /// 3des解密
        /// </summary>
        /// <param name="aStrString"></param>
        /// <param name="aStrKey"></param>
        /// <param name="mode"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public string Decrypt3Des( string aStrString, string aStrKey, System.Security.Cryptography.CipherMode mode = System.Security.Cryptography.CipherMode.ECB,string iv="") {
            try {
                if( aStrKey.Length > 24 ) aStrKey = aStrKey.Substring( 0, 24 );
                System.Security.Cryptography.TripleDESCryptoServiceProvider DES = new System.Security.Cryptography.TripleDESCryptoServiceProvider {
                    Key = System.Text.Encoding.UTF8.GetBytes( aStrKey ),
                    Mode = mode,
                    Padding = System.Security.Cryptography.PaddingMode.PKCS7,
                };
                if( mode == System.Security.Cryptography.CipherMode.CBC && ! string.IsNullOrEmpty( iv ) ) {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes( iv );
                }
                System.Security.Cryptography.ICryptoTransform DESDecrypt = DES.CreateDecryptor();
                string result = "";
                byte[] Buffer = Convert.FromBase64String( aStrString );
                result = System.Text.Encoding.UTF8.GetString( DESDecrypt.TransformFinalBlock( Buffer, 0, Buffer.Length ) );
                return result;
            }
            catch( Exception ex ) {
                Console.WriteLine( ex.Message );
                return string.Empty;
            }
        }
        public byte[] DESEncrypt(string dataCharset, string data, string keyCharset, string key) {
            byte[] encryptBytes;
            try {
                var encrypKey = System.Text.Encoding.GetEncoding(keyCharset).GetBytes(key);
                byte[] rgbIV = encrypKey;
                byte[] inputByteArray = System.Text.Encoding.GetEncoding(dataCharset).GetBytes(data);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                dCSP.Mode = System.Security.Cryptography.CipherMode.ECB;
                dCSP.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(encrypKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                encryptBytes =mStream.ToArray();
            }
            catch {
                encryptBytes = null;
            }
            return encryptBytes;
        }

        public string DESDecrypt(string dataCharset, string data, string keyCoding, string key) {
            string decryptStr;
            try {
                var encrypKey = System.Text.Encoding.GetEncoding(keyCoding).GetBytes(key);
                byte[] rgbIV = encrypKey;
                byte[] inputByteArray = Convert.FromBase64String(data);
                DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                DCSP.Mode = System.Security.Cryptography.CipherMode.ECB;
                DCSP.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, DCSP.CreateDecryptor(encrypKey, rgbIV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                decryptStr = Encoding.GetEncoding(dataCharset).GetString(mStream.ToArray());
            }
            catch {
                decryptStr = null;
            }
            return decryptStr;
        }
		#endregion
	}
}
