using System;
using System.Collections.Generic;
using System.Linq;
using g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
	/// <summary>
	/// The bill and data exchange between a store server and the head office (one subclass per
	/// MisType: ShopExchange_&lt;type&gt;). conn is the head office's database, reached directly
	/// or through its server (HttpConnection), as the caller opened it. The base writes bills to
	/// datachange_fath/datachange_chi, marks a posted bill in datachange_proclog and gives the
	/// SQL of the data a store's handhelds are sent.
	/// </summary>
	public class ShopExchange
	{
		public string corpid = string.Empty;
		public string organ = string.Empty;
		public string centerid = string.Empty;
		public string Errmsg = string.Empty;
		public IForestConnection hc;

		/// <summary>The table and columns each item of GenerateSmartData reads (items not listed have no table).</summary>
		private static readonly Dictionary<string, string> ItemTables = new Dictionary<string, string>
		{
			{ "门店信息", "sys_organ" }, { "部门信息", "sys_depart" }, { "供应商资料", "provider" }, { "商品类别", "comm_sort" },
			{ "批发客户", "batch_client" }, { "商品资料", "commodity" }, { "电子称条码", "sh_tld" }, { "PLU资料", "sh_tld" },
			{ "商品条码", "comm_barcode" }, { "商品特价", "pop_info" }, { "商品库存汇总", "shop_stock" }, { "库存汇总", "shop_stock" },
			{ "产品目录", "provider_price" }, { "操作员列表", "personnel" },
		};

		/// <summary>The exchange of MisType ("" and "jalmevik" are prinelix), null if none is built.</summary>
		public static object GetShopExchange(string misType)
		{
			string name = string.IsNullOrEmpty(misType) || misType.Equals("jalmevik", StringComparison.OrdinalIgnoreCase) ? "prinelix" : misType;
			Type type = typeof(ShopExchange).Assembly.GetType(typeof(ShopExchange).FullName + "_" + name, false, true);
			return type == null ? null : Activator.CreateInstance(type);
		}

		protected static string SqlValue(string value)
		{
			return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>The head office's tables come with its schema (hq-schema.sql): nothing to add.</summary>
		public virtual void CreateExtTable(IForestConnection conn)
		{
		}

		/// <summary>More conditions for an item's SQL: none.</summary>
		public virtual string GetExchangeWhere(IForestConnection conn, string corpid, string item)
		{
			return string.Empty;
		}

		/// <summary>
		/// The SQL of an item's rows changed since lastdate (also set in sql), "" for an item
		/// without a table; where is added to it.
		/// </summary>
		public virtual string GetShopExchangeSyntax(IForestConnection conn, string corpid, string item, ref string lastdate, ref string sql, ref string where)
		{
			string table;
			if (!ItemTables.TryGetValue(item ?? string.Empty, out table)) return sql = string.Empty;
			sql = string.Format("select {0}.* from {0} where {0}.moditime>='{1}'", table, SqlValue(lastdate));
			if (table == "personnel") sql += " and personnel.type='用户'";
			if (!string.IsNullOrEmpty(where)) sql = base_function.gf_add_where(sql, where);
			return sql;
		}

		/// <summary>Runs the SQL as one transaction; false with Errmsg when it fails.</summary>
		public virtual bool UpdataToServer(IForestConnection conn, string sql)
		{
			Errmsg = string.Empty;
			if (conn.ExecuteSQLTransaction(sql)) return true;
			Errmsg = conn.ErrorMessage;
			return false;
		}

		/// <summary>Rows of a table (the item) replaced on the head office.</summary>
		public virtual bool UpdataToServer(IForestConnection conn, string item, object[] rows)
		{
			if (rows == null || rows.Length == 0) return true;
			return UpdataToServer(conn, ForestJson.to_sql(rows, item, "replace", ""));
		}

		/// <summary>One bill (its detail in "detail").</summary>
		public virtual bool UpdataToServer(IForestConnection conn, xdic row)
		{
			return UpdataToServer(conn, new object[] { row });
		}

		/// <summary>Bills: each head row into datachange_fath, its "detail" rows into datachange_chi.</summary>
		public virtual bool UpdataToServer(IForestConnection conn, object[] rows)
		{
			var sql = new System.Text.StringBuilder();
			foreach (xdic fath in rows.OfType<xdic>().Where(r => r.GetString("id") != string.Empty))
			{
				sql.AppendLine(string.Format("delete from datachange_fath where id='{0}';delete from datachange_chi where id='{0}';", SqlValue(fath.GetString("id"))));
				sql.AppendLine(ForestJson.to_sql(fath, "datachange_fath", "replace", "", "detail,BillInfo"));
				var detail = fath["detail"] as object[];
				if (detail != null && detail.Length > 0) sql.AppendLine(ForestJson.to_sql(detail, "datachange_chi", "replace", "", "nd"));
			}
			return UpdataToServer(conn, sql.ToString());
		}

		/// <summary>
		/// Posts an uploaded bill: it must be in datachange_fath; it is marked processed in
		/// datachange_proclog (once). False with Errmsg when the bill is not there or the mark fails.
		/// </summary>
		public virtual bool DataExchangeProcess(IForestConnection conn, string billid)
		{
			Errmsg = string.Empty;
			string id = SqlValue(billid);
			if (string.IsNullOrEmpty(billid) || conn.GetString(string.Format("select 1 from datachange_fath where id='{0}'", id)) == string.Empty)
			{
				Errmsg = "单据不存在:" + billid;
				return false;
			}
			return UpdataToServer(conn, string.Format("insert into datachange_proclog(id,command,moditime) select id,command,now() from datachange_fath f where id='{0}' and not exists(select 1 from datachange_proclog p where p.id=f.id)", id));
		}

		/// <summary>The corp's store servers (poslist rows of type Puma in use).</summary>
		public virtual object GetServerList(IForestConnection conn)
		{
			return conn.GetSQLJSon(string.Format("select posid,code,ipaddress,serverid,dbname,area,remark from poslist where type='Puma' and statu='正常' and corpid='{0}' order by posid", SqlValue(corpid)));
		}

		/// <summary>Rows an item sends: none unless the MisType says.</summary>
		public virtual List<xdic> GetSendSEObject(IForestConnection conn, string item, string lastdate)
		{
			return null;
		}

		public virtual xdic GetPushApplicationDataTime(IForestConnection conn, xdic rs)
		{
			return null;
		}
	}
}
