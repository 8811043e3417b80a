using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.n_eShop
{
	/// <summary>
	/// The base of the online-mall adapters (n_eShop_&lt;type&gt;): the mall's settings
	/// (sys_token, config), the store it serves and its database connection, and the steps
	/// each adapter overrides. The steps here do what a mall without its own rule does: take
	/// the rows as they are, ask nothing more, check no signature.
	/// </summary>
	public class n_eShop
	{
		public string ActionList = string.Empty;
		public string SendItems = string.Empty;
		public string ReceiveItems = string.Empty;
		public string appSecret = string.Empty;
		public string corpid = string.Empty;
		public string organ = string.Empty;
		public string eShopPriceMode = string.Empty;
		public IForestConnection sqlconn;
		public xdic sys_token = new xdic();
		public xdic config = new xdic();

		/// <summary>The adapter of a mall type ("xsk" or "n_eShop_xsk"), null if none is built.</summary>
		public static n_eShop CreateInterFace(string type, string appid)
		{
			Type t = typeof(n_eShop).Assembly.GetType(typeof(n_eShop).Namespace + "." + type, false, true)
				?? typeof(n_eShop).Assembly.GetType(typeof(n_eShop).Namespace + ".n_eShop_" + type, false, true);
			return t == null || !t.IsSubclassOf(typeof(n_eShop)) ? null : Activator.CreateInstance(t, true) as n_eShop;
		}

		/// <summary>Takes the mall's secret from its settings.</summary>
		public virtual void Init()
		{
			appSecret = sys_token.GetString("SecretKey");
		}

		public virtual void BeforDataPost()
		{
		}

		public virtual string GetActionList()
		{
			return ActionList;
		}

		/// <summary>The SQL of a send item, as it is.</summary>
		public virtual string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
		{
			return as_sql;
		}

		public virtual string GetOtherCondition(string as_item)
		{
			return string.Empty;
		}

		public virtual object StartProcess(string as_item, object obj)
		{
			return obj;
		}

		public virtual object StartReceive(string as_item, object obj1)
		{
			return obj1;
		}

		/// <summary>The rows a receive item brought, as they are.</summary>
		public virtual object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
		{
			return obj1;
		}

		public virtual object CreateResponseSign(object obj, string as_appsecret = "", string as_parm = "")
		{
			return obj;
		}

		public virtual void CheckSign(xdic rq, string as_appsecret, string as_sign)
		{
		}

		/// <summary>The SQL that finishes a receive item: none.</summary>
		public virtual string GetReceiveOtherResult(string as_item)
		{
			return string.Empty;
		}

		public virtual object PushReceiptInfo(object obj1)
		{
			return obj1;
		}

		/// <summary>The orders, with the status the mall gives them: unchanged here.</summary>
		public virtual List<xdic> UpdateOrderStatus(List<xdic> list)
		{
			return list;
		}
	}
}
