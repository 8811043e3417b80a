using System.Web.Script.Serialization;
using Jalmevik.Forest;
using System.Data.SqlClient;
using xdic = g.xdic;

namespace Jalmevik.OnlinePay
{
	/////////////////////////////////<summary>
	///农信网联融合聚合支付
	////</summary>
	public class n_onlinepay_scnx3 : n_onlinepay_scnx
	{
		///////////////////<summary>
		///配置记录
		///</summary>
		internal static xdic __config
		{
			get;
			set;
		}
		///////////////////<summary>
		///构造对象
		///</summary>
		public n_onlinepay_scnx3()
		{
			//解: 读取配置记录
			sys_config = __config;
		}
	}
}
