/*
 * Alipay variant of the base payment class; its ExecFunction hands the input unchanged to the
 * inherited DllExecuteAlipay and returns that text. AppID and Subject are static, so a value a
 * caller sets is shared by every instance.
 */
namespace Jalmevik.OnlinePay {
    using System.Text;
    using Jalmevik.Forest;
    using g;

    public class n_onlinepay_alipay : n_onlinepay_zfb
    {
		/// <summary>
		/// 设置获取应用编号
		/// </summary>
		public static string AppID { get; set; }			// 只有调用方设置

        public static string Subject { get; set; }

		/// <summary>
		/// 请求创建并支付
		/// </summary>
		/// <param name="js">Json集合请求参数</param>
		/// <returns>返回Json集合对象</returns>
        public override object OnlinePay(xdic js)
        {
            // Subject falls back in order: the static Subject, then the subject entry of the
            // AliPay options section, then a fixed default text.
            string ls_subject = Subject == null ? string.Empty : Subject;
			if (ls_subject == string.Empty)
				ls_subject = Options.GetString("AliPay", "subject");
			if (ls_subject == string.Empty)
				ls_subject = "支付宝当面付";

            return null;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            return null;
        }
        
        public override object OnlinePayCancel(xdic js)
        {
            return null;
        }


        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteAlipay(ls_input);
        }
    }
}
