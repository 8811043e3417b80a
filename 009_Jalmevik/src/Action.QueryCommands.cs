/*
 * Answers query requests: each public method reads its parameters from Request.Json, formats them
 * into SQL templates, runs the SQL through an IForestConnection and writes the result back as JSON
 * or plain text. The connection is either the shared cnn or a newly opened HttpConnection whose
 * database is "db" plus a company id. That id comes from a system_config row or from the corpid
 * member. On failure, the order and receipt queries set ReturnCode to FAIL and an errmsg on the
 * echoed parameter dictionary, then jump to a shared Descript label that writes it. Two methods
 * write data files into temp folders and return only the file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Web;
using System.IO;
using System.Dynamic;

using Velvovio.Net;
using g;
using Jalmevik;
using Jalmevik.Net;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;

using Server;

internal partial class Action : Broker
{
	/// <summary>
	/// Backslashes are doubled, then single quotes are doubled, so O'B\x becomes O''B\\x and can
	/// sit inside a quoted SQL literal; null gives an empty string, so a missing key becomes ''.
	/// </summary>
	static string EscapeSql(object value)		// SQL 字符串转义
	{
		if(value==null) return string.Empty;
		return value.ToString().Replace("\\","\\\\").Replace("'","''");
	}

	/// <summary>
	/// Returns the vip_orders rows for the requested card_id, optionally narrowed by startdate,
	/// resume and status; the response is the parsed parameter dictionary itself with ReturnCode
	/// and Result added.
	/// </summary>
	public void GetOrderList()                  // 获取 会员订单记录[商城...]
	{
		string parm = Request.Json.GetString("parm");
		string ServerDB=string.Empty;
		string strSql = string.Empty;
		string wheres = string.Empty;
		xdic row = null;
		IForestConnection forest=null;
		List<xdic> data=null;

		row = xjson.to_object(parm) as xdic;

        // For the module named puma, a separate HttpConnection is opened from the configured
        // iniFile and pointed at "db" plus the CORPID message; every other module reuses this.cnn
        // with its current database.
        if (ModuleFileName.ToLower() == "puma") // 门店
		{
            forest = new HttpConnection();
			try { forest.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "ServerConfig"); }
			catch (Exception err)
			{
				row["ReturnCode"]="FAIL";
				row["errmsg"]=err.Message;
				goto Descript;
			}

			ServerDB="select message from unpointx.system_config where code='CORPID'";
			ServerDB=forest.GetString(ServerDB);
			// An empty GetString result means no CORPID value was found, so the request ends with
			// FAIL rather than querying a database named just "db".
			if(ServerDB==string.Empty)
			{
				row["ReturnCode"]="FAIL";
				row["errmsg"]="系统配置读取失败！";
				goto Descript;
			}
            forest.Database = "db" + ServerDB;
		}
		else forest=this.cnn;

		// 1. 读取记录
		strSql=string.Format(@"select * from vip_orders where card_id='{0}' ",EscapeSql(row["card_id"]));
		// Without a card_id no query runs and the dictionary is written back with neither
		// ReturnCode nor Result.
		if(row.GetString("card_id")==string.Empty) goto Descript;

		// Key matching is case-insensitive, but for resume and status the key as sent becomes the
		// column name; card_id and unknown keys add nothing here. Example: card_id A1 and
		// startdate D give where card_id='A1' and busdate>='D'.
		foreach(KeyValuePair<string,object> kvp in row)
		{
			if(kvp.Value==null || kvp.Value.ToString()==string.Empty) continue;
				
		 	switch(kvp.Key.ToLower()) 
			{
				case "startdate":
					wheres+=string.Format(@" and busdate>='{0}' ",EscapeSql(kvp.Value));
				break;
				case "resume":
					wheres+=string.Format(@" and {0}='{1}' ",kvp.Key,EscapeSql(kvp.Value));
				break;
				case "status":
					wheres+=string.Format(@" and {0}='{1}' ",kvp.Key,EscapeSql(kvp.Value));
				break;
			}
		}

		strSql+=wheres;
		data=forest.GetSQLJSon(strSql);
		row["ReturnCode"]="OK";
		row["Result"]=data;

		Descript:
		Write(xjson.to_string(row));
	}		// End of [GetOrderList]

	/// <summary>
	/// Returns receipt lines from sell_waste_day joined with commodity and vip_orders, filtered by
	/// date range, receipt and posid prefixes, a type list, moditime and the POS belonging to
	/// organ. Afterwards the same query is run over sell_waste_all. An optional refund_sn or
	/// txtInfo contributes one extra condition.
	/// </summary>
	public void GetReceiptList()				// 获取 会员小票明细[小票打印...]
	{
		string parm = Request.Json.GetString("parm");
		string ServerDB=string.Empty;
		string strSql = string.Empty;
		string subSql = string.Empty;
		string refund_sn=string.Empty;
		string receipt=string.Empty;
		string tmpwhere=string.Empty;
		string type="'作废','删除','交易挂帐','授权操作'";
		xdic row = null;
		IForestConnection forest=null;
		List<xdic> data=null;

		row = xjson.to_object(parm) as xdic;
        if (ModuleFileName.ToLower() == "puma") // 门店
		{
			forest = new HttpConnection();
			try { forest.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "ServerConfig"); }
			catch (Exception err)
			{
				row["ReturnCode"]="FAIL";
				row["errmsg"]=err.Message;
				goto Descript;
			}

			strSql ="select message from unpointx.system_config where code='CORPID'";
			ServerDB=forest.GetString(strSql);
			if(ServerDB==string.Empty)
			{
				row["ReturnCode"]="FAIL";
				row["errmsg"]="系统配置读取失败！";
				goto Descript;
			}
			forest.Database = "db" + ServerDB;
		}
		else forest=this.cnn;

		// A request type such as "a,b" is stripped of quotes and backslashes and becomes 'a','b'
		// for the IN list; without it, a default list of four types is used.
		if(row.GetString("type")!=string.Empty) type="'"+string.Join("','",row.GetString("type").Replace("'","").Replace("\\","").Split(','))+"'";
		else type="'单品销售','退货','付款','找钱'";
		// A fixed early moditime makes that filter pass for rows newer than it when the caller
		// gives none.
		if(!row.ContainsKey("moditime")) row["moditime"]="2000-01-01";

		// For one fixed posid value, startdate is overwritten with midnight seven days before
		// today, whatever the caller sent; enddate is left alone.
		if(row.GetString("posid")=="网上商城") row["startdate"]=DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss");		// 防止频繁请求的策略

		// 1. 读取记录
		strSql=@"select 
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.provider,
					commodity.producer,
					commodity.grade,
					sell_waste_day.*,
					sell_waste_day.price as comm_price,
					(case when sell_waste_day.amount<>0 then sell_waste_day.sum_sell / sell_waste_day.amount else sell_waste_day.sum_sell end) as price,
					vip_orders.sum_pay, -- 示例一卡通,仅允许全额退款
					vip_orders.debittype,
					vip_orders.refund_sn
				from {0}.sell_waste_day sell_waste_day left join {0}.commodity commodity on commodity.code=sell_waste_day.code
					left join {0}.vip_orders vip_orders on vip_orders.billid=sell_waste_day.billid
				where sell_waste_day.selldate>='{1}' 
					and sell_waste_day.selldate<date_add('{2}', interval 1 day) 
					{8}
					and sell_waste_day.receipt like '{3}%' 
					and sell_waste_day.posid like '{5}%'
					and sell_waste_day.type in ({6})
					and sell_waste_day.moditime>='{7}'
					and (exists(select 1 from {0}.poslist poslist where poslist.serverid='{4}' and poslist.posid=sell_waste_day.posid) or '{5}'='网上商城')";
		// Every receipt of every vip_orders row with this refund_sn goes into an IN list; if none
		// are found, the txtInfo search below is tried instead.
		if(row.GetString("refund_sn")!=string.Empty)		// 退款流水查找
		{
			subSql=string.Format(@"select * from {0}.vip_orders where refund_sn='{1}'",forest.Database,EscapeSql(row["refund_sn"]));
			List<xdic> rds=forest.GetSQLJSon(subSql);
			if(rds!=null && rds.Count>0)
			{
				tmpwhere=" and sell_waste_day.receipt in ('"+string.Join("','",rds.Select(rd=>EscapeSql(rd.GetString("receipt"))))+"') ";
				goto Query;
			}
		}
		// txtInfo is tried in order as: an existing receipt (8 digits starting with 00), an
		// 8-digit commodity code, a plu of up to 5 digits mapped to a code through sh_tld, a
		// barcode ending, and finally a name or spell substring. The first match sets tmpwhere and
		// jumps to Query.
		if(row.GetString("txtInfo")!=string.Empty)			// 检索值
		{
			receipt=row.GetString("txtInfo");

			// A missing date, or one before 2015, is replaced: start becomes the first day of the
			// previous month and end becomes today. These values also fill {1} and {2} of the main
			// query.
			if(!row.ContainsKey("startdate") || row.GetDateTime("startdate")<new DateTime(2015,1,1)) row["startdate"]=DateTime.Today.AddMonths(-1).ToString("yyyy-MM-01");
			if(!row.ContainsKey("enddate") || row.GetDateTime("enddate")<new DateTime(2015,1,1)) row["enddate"]=DateTime.Today.ToString("yyyy-MM-dd");
			// The receipt is looked for in both the day and the archive tables within the range;
			// if found, the filter is plain receipt equality.
			if(receipt.Length==8 && receipt.StartsWith("00") && Jalmevik.Forest.base_function.IsNumber(receipt))
			{
				subSql=@"select 1 from {0}.sell_waste_day where receipt='{3}' and selldate>='{1}' and selldate<date_add('{2}',interval 1 day)
union all
select 1 from {0}.sell_waste_all where receipt='{3}' and selldate>='{1}' and selldate<date_add('{2}',interval 1 day)";
				subSql=string.Format(subSql,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),receipt);
				refund_sn=forest.GetString(subSql);
				if(refund_sn!=string.Empty) 
				{
					tmpwhere=string.Format(" and sell_waste_day.receipt='{0}' ",receipt);
					goto Query;
				}
			}

			// An 8-digit value starting with 00 that was not found as a receipt also arrives here
			// and is tried as a commodity code.
			if(receipt.Length==8 && Jalmevik.Forest.base_function.IsNumber(receipt)) 
			{
				subSql=string.Format("select 1 from {0}.commodity where code='{1}'",forest.Database,receipt);
				refund_sn=forest.GetString(subSql);
				if(refund_sn!=string.Empty) 
				{
					// Keeps only receipts that have at least one line of this code on the same
					// posid within the range, matched through the correlated s1.receipt and
					// s1.posid.
					tmpwhere=@" and exists(select 1 from {0}.sell_waste_day s1 where s1.selldate>='{1}' and s1.selldate<date_add('{2}',interval 1 day) and s1.code='{3}' and s1.receipt=sell_waste_day.receipt and s1.posid=sell_waste_day.posid) ";
					tmpwhere=string.Format(tmpwhere,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),receipt);

					goto Query;
				}
			} 
			// The plu is compared unquoted as a number; the code found for it, not the typed
			// value, is used in the filter.
			if(receipt.Length<=5 && Jalmevik.Forest.base_function.IsNumber(receipt)) 
			{
				subSql=string.Format("select code from {0}.sh_tld where plu={1}",forest.Database,receipt);
				refund_sn=forest.GetString(subSql);
				if(refund_sn!=string.Empty) 
				{
			tmpwhere=@" and exists(select 1 from {0}.sell_waste_day s1 where s1.selldate>='{1}' and s1.selldate<date_add('{2}',interval 1 day) and s1.code='{3}' and s1.receipt=sell_waste_day.receipt and s1.posid=sell_waste_day.posid) ";
					tmpwhere=string.Format(tmpwhere,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),EscapeSql(refund_sn));

					goto Query;
				}
			} 

			// Any remaining numeric value is treated as the end of a barcode, matched with like
			// '%value'.
			if(Jalmevik.Forest.base_function.IsNumber(receipt)) 
			{
				subSql=@"select 1 from {0}.sell_waste_day where barcode like '%{3}' and selldate>='{1}' and selldate<date_add('{2}',interval 1 day)
union all
select 1 from {0}.sell_waste_all where barcode like '%{3}' and selldate>='{1}' and selldate<date_add('{2}',interval 1 day)";
				subSql=string.Format(subSql,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),receipt);
				refund_sn=forest.GetString(subSql);
				if(refund_sn!=string.Empty) 
				{
			tmpwhere=@" and exists(select 1 from {0}.sell_waste_day s1 where s1.selldate>='{1}' and s1.selldate<date_add('{2}',interval 1 day) and s1.barcode like '%{3}' and s1.receipt=sell_waste_day.receipt and s1.posid=sell_waste_day.posid) ";
					tmpwhere=string.Format(tmpwhere,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),receipt);

					goto Query;
				}
			}

			// This fallback applies to any text that matched nothing earlier; commodity has no
			// schema prefix here, so it resolves against the connection's current database.
			tmpwhere=@" and exists(select 1 from {0}.sell_waste_day s1 inner join commodity c1 on c1.code=s1.code and (c1.name like '%{3}%' or c1.spell like '%{3}%')
				where s1.selldate>='{1}' and s1.selldate<date_add('{2}',interval 1 day) and s1.receipt=sell_waste_day.receipt and s1.posid=sell_waste_day.posid) ";
			tmpwhere=string.Format(tmpwhere,forest.Database,row.GetDateTime("startdate").ToString("yyyy-MM-dd"),row.GetDateTime("enddate").ToString("yyyy-MM-dd"),EscapeSql(receipt));
		}

		// The placeholders are filled as follows: {0} is the database, {1} and {2} the start and
		// end dates (the end is made inclusive by date_add of one day), {3} the receipt prefix,
		// {4} organ (matched to poslist.serverid), {5} the posid prefix, {6} the prepared type
		// list inserted unescaped, {7} moditime and {8} tmpwhere. The final OR lets the fixed
		// posid value skip the poslist check.
		Query:
		strSql=string.Format(strSql,forest.Database,EscapeSql(row["startdate"]),EscapeSql(row["enddate"]),EscapeSql(row.GetString("receipt")),EscapeSql(row["organ"]),
			EscapeSql(row.GetString("posid")),type,EscapeSql(row.GetString("moditime")),tmpwhere);

		data=forest.GetSQLJSon(strSql);
		if(row.GetString("posid")!="网上商城" || row.GetString("posid")=="网上商城") 
		{
			// Replacing the text sell_waste_day everywhere, including the aliases and the
			// correlated subqueries from tmpwhere, turns the same search onto sell_waste_all; its
			// rows are appended after the day rows.
			strSql=strSql.Replace("sell_waste_day","sell_waste_all");
			List<xdic> all=forest.GetSQLJSon(strSql);
			data.AddRange(all);
		}
		row["ReturnCode"]="OK";
		row["Result"]=data;

		Descript:
		Write(xjson.to_string(row));
	}		// End of [GetReceiptList]

	/// <summary>
	/// Totals the sold amount per requested code over the departments of organ. It adds child sales
	/// from commodity_chi multiplied by their amount factor, and writes the row list as bare JSON
	/// with no ReturnCode.
	/// </summary>
	public void GetSellWasteDay()               // 获取 商品近期销量[ECR...]
	{
		string server=string.Empty,structid=string.Empty,code=string.Empty;
		string parm = Request.Json.GetString("parm");
		string forest_db=string.Empty;
		string ServerDB=string.Empty;
		string strSql = string.Empty;
		// The ini file is named after the module; the database comes from the corpid member, not
		// from the request.
		string iniFile=ApplicationPath+@"\"+ModuleFileName+@".ini";
		xdic row = null;
		HttpConnection forest=null;
		List<xdic> data=null;

		string joJson=string.Empty;
		row = xjson.to_object(parm) as xdic;
		structid=row.GetString("organ");
		code=row.GetString("code");
		// A code list such as a, 'b' becomes 'a','b'; an empty code yields '' and matches only
		// empty codes.
		code="'"+string.Join("','",code.Split(',').Select(s=>EscapeSql(s.Trim().Trim('\''))))+"'";

		// 1. 读取记录
		using(forest=new HttpConnection())
		{
			// The using block disposes the connection after the response is written.
			forest.Open(iniFile,"ServerConfig");
			forest_db="db"+corpid;
	strSql=string.Format(@"select 
				sell_waste_day.code,
				sum(sell_waste_day.amount)
					+ ifnull((select sum(s1.amount*commodity_chi.amount) from {0}.sell_waste_day s1,{0}.commodity_chi commodity_chi where commodity_chi.code in ({2}) and commodity_chi.code=sell_waste_day.code and s1.depart=sys_depart.code and commodity_chi.id=s1.code and s1.type in ('单品销售','退货','更正') ),0) as sell_amou 
				from {0}.sell_waste_day sell_waste_day,{0}.sys_depart sys_depart 
				where sell_waste_day.code in ({2})
					and sell_waste_day.type in ('单品销售','退货','更正')
					and sys_depart.code=sell_waste_day.depart
					and sys_depart.organ='{1}'
				group by sell_waste_day.code",forest_db,EscapeSql(structid),code);

			data=forest.GetSQLJSon(strSql);
			joJson=xjson.to_string(data);

			Write(joJson);
		}
	}		// End of [GetSellWasteDay]

	/// <summary>
	/// Writes the server's local time as text so terminals can align their clocks with it.
	/// </summary>
	public void GetServiceStatus()         // 获取 服务器时间[各终端系统时间同步给服务器...]
	{
		// 1. 响应请求
		string ServerDate=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		Response.Write(ServerDate);
	}		// End of [GetServiceStatus]

	/// <summary>
	/// For each of four tables, collects up to 200 rows changed since lastdate, most recent first,
	/// each as one JSON line tagged with its table name. It writes them to a temp file and returns
	/// only the file name. A missing or invalid lastdate means today.
	/// </summary>
	public void GetSmartDataChange()            // 获取 系统参数变动信息[电子价签]
	{
		StringBuilder sb=new StringBuilder();
		string[] tbList=new string[]{"commodity","comm_barcode","provider","provider_price"};
		string strSql=string.Empty;
		List<xdic> data=null;
		string ShopCode=string.Empty;
		string lastdate=string.Empty;
		string json=string.Empty;
		string path=string.Empty;
		string fileName=string.Empty;

		ShopCode=Request.Json.GetString("ShopCode");
		lastdate=Request.Json.GetString("lastdate");
		if(!xapi.IsDateTime(lastdate)) lastdate=DateTime.Today.ToString("yyyy-MM-dd");

		foreach(string tbname in tbList)
		{
			switch(tbname)
			{
				case "provider_price":
					// provider_price rows are ordered by recdate before moditime; the other tables
					// sort by moditime alone.
					strSql=string.Format("select {0}.*,'{0}' as tbname from {0} where moditime>='{1}' order by recdate desc,moditime desc limit 200",tbname,lastdate);
				break;
				default:
					strSql=string.Format("select {0}.*,'{0}' as tbname from {0} where moditime>='{1}' order by moditime desc limit 200",tbname,lastdate);
				break;
			}
			data=cnn.GetSQLJSon(strSql);
			foreach(xdic row in data)
			{
				json=xjson.to_string(row);
				sb.AppendLine(json);
			}
		}

		// 2. 生成数据文件
		path=ApplicationPath+@"\temp\";
		if(!Directory.Exists(path)) Directory.CreateDirectory(path);

		// Ticks give each call its own file name, so earlier files are not overwritten.
		fileName="SmartData_"+DateTime.Now.Ticks.ToString()+".txt";
		path+=fileName;

		File.WriteAllText(path,sb.ToString());

		// 3. 响应请求
		Response.Write(fileName);
	}		// End of [GetSmartDataChange]

	/// <summary>
	/// Picks an ini file, opens a connection according to its MisType, passes the settings to
	/// GenerateSmartDataTimerWrapper, and stores the returned text in a temp file. It answers with
	/// the file name, NowDate and the character count.
	/// </summary>
	public void GetSQLiteDataInfo()         // 返回 SQLite相应门店数据文件的存储路径
	{
		string parm = Request.Json.GetString("data");
		string lastdate=string.Empty;
		string organ=string.Empty;
		string corpid=string.Empty;
		StringBuilder sb=new StringBuilder();
		string iniFile=ApplicationPath+@"\"+ModuleFileName+@".ini";

		xdic dic = xjson.to_object(parm) as xdic;
		corpid=dic.GetString("corpid");
		// Path.GetFileName drops any directory part, so organ only ever names a file directly
		// inside the ini folder.
		organ=Path.GetFileName(dic.GetString("organ"));
		lastdate=dic.GetString("lastdate");

		// Both keys are required; an empty value raises ServerWarningException instead of writing
		// a response.
		if(corpid==string.Empty) throw new ServerWarningException("关键参数corpid不允许为空!");
		if(organ==string.Empty) throw new ServerWarningException("关键参数organ不允许为空!");

		// 3. 更改配置文件的访问
		if(UnimassService<ForestServer<Server.Token>>.sys_config["MoreServer"]=="YES") iniFile=ApplicationPath+@"\ini\"+organ+".ini";
		// Without a per-organ ini, or when MoreServer is not YES, the module's own ini is used.
		if(!File.Exists(iniFile)) iniFile=ApplicationPath+@"\"+ModuleFileName+@".ini";

		// 3. 获取清单
		IForestConnection forest=null;
		xdic config=new xdic();
		OptionCarry op=new OptionCarry(iniFile);
		config["corpid"]=corpid;
		// MisType jalmevik or empty opens an HttpConnection with its database set to "db" plus the
		// request corpid; any other value opens a SQLDbConnection with no arguments.
		switch(op.GetString("Main","MisType").ToLower())
		{
			case "jalmevik":
			case "":
				forest=new HttpConnection();
				forest.Database="db"+config.GetString("corpid");
				forest.Open(iniFile,"ServerConfig");
				break;
			default:
				forest=new SQLDbConnection();
				forest.Open();
				break;
		}

		config["MisType"]=UnimassService<ForestServer<Server.Token>>.MisType;
		config["ResultFile"]=ApplicationPath+@"\config\Smart.ini";
		config["organ"]=organ;								// 门店SQLite专用
		config["Lastdate"]=lastdate;							// 门店SQLite专用
		config["ReturnType"]="string";							// 返回字符类型[FILE.PATH,string]
		if(forest==null) return;
		config["HttpConnection"]=forest;				// 使用当前的连接

		// The as cast yields null for a non-StringBuilder result, which is then replaced by an
		// empty builder.
		sb=Server.Service.GenerateSmartDataTimerWrapper(config) as StringBuilder;

		string ServerFile="all-"+DateTime.Now.Ticks.ToString()+new Random().Next(1000,9999).ToString()+@".tmp";
		string path=Server.Service.TempPath+@"\"+ServerFile;
		if(sb==null) sb=new StringBuilder();
		// Text of 10 characters or fewer is not written to disk, but ServerFile is returned either
		// way; FileSize counts characters, not bytes.
		if(sb.Length>10) File.WriteAllText(path,sb.ToString());

		dic["ReturnCode"]="OK";
		dic["ServerFile"]=ServerFile;										// 返回共享
		// NowDate is read back from config after the wrapper call, so it reflects whatever
		// Lastdate holds at that point.
		dic["NowDate"]=config.GetString("Lastdate");
		dic["FileSize"]=sb.Length;											// 文件大小
		// tmpFile carries the text only when the request itself asked for ReturnType json;
		// config's own ReturnType is separate.
		dic["tmpFile"]=dic.GetString("ReturnType")=="json"?sb.ToString():"";

		Write(xjson.to_string(dic));
	}		// End of [GetSQLiteDataInfo]

	/// <summary>
	/// Copies the organ's .sdb file from the data folder into Temp under a ticks-based name,
	/// overwriting any existing file. It returns that name with the source file's modified time as
	/// NowDate.
	/// </summary>
	public void GetSQLiteFileInfo()         // 返回 SQLite相应门店数据文件的存储路径
	{
		string corpid=string.Empty;
		string organ=string.Empty;
		string forest_path=string.Empty;
		string parm = Request.Json.GetString("data");
		string path=ApplicationPath+@"\data\";

		string ServerFile=DateTime.Now.Ticks.ToString()+@".tmp";
		string fullpath=string.Empty;

		xdic dic = xjson.to_object(parm) as xdic;
		corpid=dic.GetString("corpid");
		organ=Path.GetFileName(dic.GetString("organ"));
		fullpath=path+@"\"+organ+@".sdb";
		dic["ServerFile"]=ServerFile;
		dic["NowDate"]=Jalmevik.Forest.base_function.GetFileInfo(fullpath).moditime.ToString("yyyy-MM-dd HH:mm:ss");

		File.Copy(fullpath,ApplicationPath+@"\Temp\"+ServerFile,true);

		string UpperDB=string.Empty;
		if(ModuleFileName.ToLower()=="puma") // 门店
		{
			IForestConnection forest = new HttpConnection();
			forest.Open(ApplicationPath+@"\"+ModuleFileName+@".ini", "ServerConfig");
		}

		Write(xjson.to_string(dic));
	}		// End of [GetSQLiteFileInfo]

	/// <summary>
	/// Passes the sql text unchanged to cnn.GetSQLResult and writes whatever text it returns.
	/// </summary>
	public void GetSQLResult()					// 获取 自定义SQL结果集容,字符串换行符\r\n[LIST...]
	{
		string sql_str = Request.Json.GetString("sql");
        string database = Request.Json.GetString("db");
		string strWindow = Request.Json.GetString("window");
		string quick = Request.Json.GetString("quick");
		string result=string.Empty;
		result=cnn.GetSQLResult(sql_str);
		Write(result);
	}		// End of [GetSQLResult]

	public void GetSQLString()                  // 获取 SQL字符串值[ANY...]
	{
		string strSql = Request.Json.GetString("sql");
		string str = string.Empty;

		// Same behaviour as GetString: one value from cnn written as plain text.
		str=cnn.GetString(strSql);
		Response.Write(str);
	}		// End of [GetSQLString]

	public void GetString()                  // 获取 SQL字符串值[ANY...]
	{
		string strSql = Request.Json.GetString("sql");
		string str = string.Empty;

		str=cnn.GetString(strSql);
		Response.Write(str);
	}		// End of [GetString]

	/// <summary>
	/// Parses jsstr, gets the payment interface for a fixed card type and the configured DebitType,
	/// gives it iniFile and corpid, and asks it for the rules. A string result is written as is;
	/// anything else is serialized to JSON.
	/// </summary>
	public void GetSupplyRule()             // 获取 充值规则[返回Json字符串]
	{
		string jsstr=Request.Json.GetString("jsstr");
		string PayType=string.Empty;

		string Result=string.Empty;
		object Data=null;
		xdic row=new xdic();
		n_onlinepay payment=null;

		row=xjson.to_object(jsstr) as xdic;
		PayType=ForestJson.GetItem(row,"PayType");
		payment=n_onlinepay.GetInterFace("储值卡",UnimassService<ForestServer<Server.Token>>.sys_config["DebitType"],null,null);
		payment.iniFile=UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
		payment.corpid=corpid;
		Data=payment.GetSupplyRule(row);

		Result=(Data is string)?(Data as string):xjson.to_string(Data);
		Write(Result);
	}		// End of [GetSupplyRule]
}
