using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
	/// <summary>
	/// The base of the bill exchange with the head office (one subclass per MisType:
	/// ShopExchange_&lt;type&gt;). Only its shape is here: the exchange itself is written with
	/// Puma's commands (issue 8), and until then its steps refuse and GetShopExchange finds no
	/// subclass in the build (ShopExchange_prinelix waits with it).
	/// </summary>
	public class ShopExchange
	{
		public string corpid = string.Empty;
		public string organ = string.Empty;
		public string centerid = string.Empty;
		public string Errmsg = string.Empty;
		public IForestConnection hc;

		/// <summary>The exchange of MisType ("" and "jalmevik" are prinelix), null if none is built.</summary>
		public static object GetShopExchange(string misType)
		{
			string name = string.IsNullOrEmpty(misType) || misType.Equals("jalmevik", StringComparison.OrdinalIgnoreCase) ? "prinelix" : misType;
			Type type = typeof(ShopExchange).Assembly.GetType(typeof(ShopExchange).FullName + "_" + name, false, true);
			return type == null ? null : Activator.CreateInstance(type);
		}

		private static NotSupportedException NotBuilt(string step)
		{
			return new NotSupportedException("ShopExchange." + step + ": the head-office exchange is not in the build yet");
		}

		public virtual void CreateExtTable(IForestConnection conn) { throw NotBuilt("CreateExtTable"); }
		public virtual string GetExchangeWhere(IForestConnection conn, string corpid, string item) { throw NotBuilt("GetExchangeWhere"); }
		public virtual string GetShopExchangeSyntax(IForestConnection conn, string corpid, string item, ref string lastdate, ref string sql, ref string where) { throw NotBuilt("GetShopExchangeSyntax"); }
		public virtual bool UpdataToServer(IForestConnection conn, string sql) { throw NotBuilt("UpdataToServer"); }
		public virtual bool UpdataToServer(IForestConnection conn, string item, object[] rows) { throw NotBuilt("UpdataToServer"); }
		public virtual bool UpdataToServer(IForestConnection conn, xdic row) { throw NotBuilt("UpdataToServer"); }
		public virtual bool UpdataToServer(IForestConnection conn, object[] rows) { throw NotBuilt("UpdataToServer"); }
		public virtual bool DataExchangeProcess(IForestConnection conn, string billid) { throw NotBuilt("DataExchangeProcess"); }
		public virtual object GetServerList(IForestConnection conn) { throw NotBuilt("GetServerList"); }
		public virtual List<xdic> GetSendSEObject(IForestConnection conn, string item, string lastdate) { throw NotBuilt("GetSendSEObject"); }
		public virtual xdic GetPushApplicationDataTime(IForestConnection conn, xdic rs) { throw NotBuilt("GetPushApplicationDataTime"); }
	}
}
