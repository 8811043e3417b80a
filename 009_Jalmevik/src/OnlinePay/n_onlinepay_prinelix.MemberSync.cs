/*
 * Synchronises member data between a local store and a remote card server, and handles quick card
 * issue, customer updates, stored-value card refunds and coupon records. VipInfoTraffic pushes
 * account tables up and pulls member tables down, using per-direction watermarks kept in
 * ms_updown. The other methods take an xdic request. They build one batch of SQL text, run it as a
 * single transaction, and in some cases then call a verification procedure. Where no connection is
 * passed in, each method opens its own, choosing by module name or ini file. SqlLiteral escapes
 * the few caller-supplied values that get quoted separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;
namespace Jalmevik.OnlinePay
{
	
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
		
		/// <summary>
		/// Copies rows whose moditime is at or after the "up" watermark from the local connection s
		/// to the remote connection t, then copies remote member tables newer than the "down"
		/// watermark back to s. Each direction moves its own watermark forward only after all of
		/// its files have loaded. Errors are logged and swallowed, so the return value is null
		/// whether the sync worked or not.
		/// </summary>
		public override object VipInfoTraffic(object s, object t = null, string ls_lastdate = "")
		{									
			string sql = string.Empty;
			string counter = string.Empty;
			string corpid = string.Empty;
			string out_date = string.Empty;
			
			// Set only when this method opens the remote connection itself, so that the finally
			// block closes just that connection and never one the caller owns.
			bool bareconnect = false;
			
			string __iniFilePath = NoName.ApplicationPath+"\\prinelix.ini";
			
			string sys_depart = string.Empty; 
            string sys_corpid = string.Empty;
			string ls_dir = NoName.ApplicationPath + "\\Result\\";
			
			IForestConnection sqlca = s as IForestConnection;
			IForestConnection sqlca1 = t as IForestConnection;
			if(!System.IO.Directory.Exists(ls_dir)) System.IO.Directory.CreateDirectory(ls_dir);
			
			if(sqlca1 == null)
			{
				// With no remote connection given, one is opened from the RemoteCardServer section
				// of prinelix.ini. Its database is then switched to "db" plus the corpid read from
				// the unpointx schema.
				sqlca1 = new VeldavioConnection(); 
				sqlca1.iniFile = __iniFilePath;
				sqlca1.Certificate = AppSecrect;
				sqlca1.Open(__iniFilePath,"RemoteCardServer");

				sql = "select message from unpointx.system_config where code='corpid'";
				corpid = sqlca1.GetString (sql);
				if(corpid == string.Empty) throw new Exception("VipInfoTraffic系统配置错误!");
				sqlca1.Database = "db" + corpid;
								
				bareconnect = true;
			}
			
			try{	

				sql = "select message from system_config where code='MS'";
				// Line breaks are stripped from the MS code because it becomes the depart key
				// quoted into every ms_updown statement below.
				sys_corpid = sqlca.GetSQLResult(sql).Replace("\r\n","").Replace("\n","");
				
				/// 上行		
				{
					// Seeds the watermark row with the date 2000-01-01 the first time this depart
					// syncs. The later max() query then finds exactly one row.
					sql = string.Format(@"insert into ms_updown(type,depart,tbname,moditime)
						select 'up','{0}','会员资料','2000-01-01' from system_config 
							where code='MS' and not exists(select 1 from ms_updown where type='up' and depart='{0}' and tbname='会员资料');", sys_corpid);
					if(!sqlca.ExecuteSQLTransaction(sql)) throw sqlca.ex;

					// Reads the watermark and the database server's current time in one query. The
					// server time becomes the next watermark, so rows changed while the copy runs
					// are picked up by the next run.
					sql = string.Format("select date_format(max(moditime),'%Y-%m-%d %H:%i:%s') as moditime,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from ms_updown where type='up' and depart='{0}' and tbname='会员资料';", sys_corpid);
					List<xdic> vip_info = sqlca.GetSQLJSon(sql);

					if (vip_info.Count != 1) throw new Exception("读取系统时间错误");
					xdic d_info = vip_info[0];
					
					ls_lastdate = ForestJson.GetItem (d_info,"moditime");
					out_date = ForestJson.GetItem (d_info,"nowdate");
					// The watermark is moved to midnight today when it is before today, after
					// 2000-01-02, and the local hour is 4 or later. Example: a mark from three
					// days ago, read at 05:00, becomes today 00:00. The seeded 2000-01-01 value is
					// not after 2000-01-02, so a first run still copies everything.
					if(DateTime.Parse(ls_lastdate) < DateTime.Today && DateTime.Parse(ls_lastdate) > new DateTime(2000,1,2) && DateTime.Now.Hour > 3 ) ls_lastdate = DateTime.Today.ToString("yyyy-MM-dd");
				}

				counter = "account_card,account_integral";
				string[] device_info = counter.Split(',');
				foreach(string tablename in device_info)
				{
					if(tablename==string.Empty) continue;
						
				    // The upward filter uses >=, so rows stamped exactly at the watermark are sent
				    // again. Because the files use "replace", repeating them does no harm.
				    sql = string.Format("select * from {0} where moditime>='{1}'",tablename,ls_lastdate);	
						
					// Writes the selected local rows as "replace" insert files under
					// Result\<table>, aimed at the same table in the remote database. Each
					// returned file is then executed on the remote and deleted. A failed delete is
					// ignored.
					List<string> file = sqlca.SQLBuildMariaDBInsertFile(sql,sqlca1.Database+"."+tablename,NoName.ApplicationPath + "\\Result\\"+tablename,"replace",20000);
						
					foreach(string fi in file )
					{
						sql = base_function.ReadAllFormatText(fi);
							
						// Files shorter than 10 characters cannot hold an insert statement and are
						// skipped.
						if(sql.Length<10)	continue;	
						if(!sqlca1.ExecuteSQLTransaction(sql)) throw new Exception(sqlca1.ErrorMessage);	
						try
						{
							System.IO.File.Delete(fi);
						}catch{}
					}
							
				}
				// Tells the remote service that new data has arrived. Any failure here is ignored,
				// so it cannot stop the watermark update.
				try
				{
					sqlca1.ServiceInvoke("VipInfoTraffic",null);
				}catch{}
				
				// Stored before the download starts. A failure in the download phase therefore
				// leaves upload progress recorded.
				sql = string.Format("update ms_updown set moditime='{1}' where type='up' and depart='{0}' and tbname='会员资料';", sys_corpid,out_date);
				if(!sqlca.ExecuteSQLTransaction(sql)) throw sqlca.ex;								

						
				///  下行
				{
					// Does the same seeding and watermark read as the upload phase, but against
					// the remote database, qualified by name, with type 'down'.
					sql = string.Format(@"insert into {0}.ms_updown(type,depart,tbname,moditime)
						select 'down','{1}','会员资料','2000-01-01' from {0}.system_config 
							where code='MS' and not exists(select 1 from {0}.ms_updown where type='down' and depart='{1}' and tbname='会员资料');", sqlca1.Database, sys_corpid);
					if(!sqlca1.ExecuteSQLTransaction(sql)) throw sqlca1.ex??new Exception("SQL执行失败!");

					sql = string.Format("select date_format(max(moditime),'%Y-%m-%d %H:%i:%s') as moditime,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from {0}.ms_updown where type='down' and depart='{1}' and tbname='会员资料';", sqlca1.Database, sys_corpid);
					List<xdic> vip_info = sqlca1.GetSQLJSon(sql);

					if (vip_info.Count != 1) throw new Exception("读取系统时间错误");
					xdic d_info = vip_info[0];
					
					ls_lastdate = ForestJson.GetItem (d_info,"moditime");
					out_date = ForestJson.GetItem (d_info,"nowdate");
					if(DateTime.Parse(ls_lastdate) < DateTime.Today && DateTime.Parse(ls_lastdate) > new DateTime(2000,1,2) && DateTime.Now.Hour > 3 ) ls_lastdate = DateTime.Today.ToString("yyyy-MM-dd");
				}
						
				Console.WriteLine("Read vip_info lastdate:"+ls_lastdate);
				counter = "vip_type,vip_cards,vip_integral_set,vip_customers,vip_books,vip_bags";
				device_info= counter.Split(',');
				foreach(string tablename in device_info)
				{
					if(tablename==string.Empty) continue;
					
					// The download uses a strict > on moditime. For vip_cards, rows whose
					// card_face is shorter than 5 characters are not downloaded.
					switch (tablename) {
					case "vip_cards":
						sql = string.Format("select * from {1}.{0} where moditime>'{2}' and length(card_face)>=5;",tablename,sqlca1.Database,ls_lastdate);	
						break;
						default:
						sql = string.Format("select * from {1}.{0} where moditime>'{2}';",tablename,sqlca1.Database,ls_lastdate);	
						break;
					}

					// Target table names are left unqualified, so the generated files load into
					// whatever database the local connection currently uses.
					List<string> file = sqlca1.SQLBuildMariaDBInsertFile(sql,tablename,NoName.ApplicationPath + "\\Result\\"+tablename,"replace",20000,"moditime","YES");
						
					foreach(string fi in file )
					{
						string content = base_function.ReadAllFormatText(fi);	
						if(content.Length<10)	continue;	
						try {
							if(!sqlca.ExecuteSQLTransaction(content)) throw  sqlca.ex ?? new Exception(sqlca.ErrorMessage);
						} catch (Exception ex) {
							// Before rethrowing, dumps the failing file content, its path, the
							// error and the source query to logs\err\viperr_<ticks>.txt, so the
							// batch can be inspected after the file is gone.
							System.IO.File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\viperr_"+DateTime.Now.Ticks.ToString()+".txt",content+"\r\n\r\n"+fi+"\r\n\r\n"+ex.Message+"\r\n\r\n"+ex.StackTrace+"\r\n\r\n"+sql);
							throw ;
						}
						try
						{
							System.IO.File.Delete(fi);
						}catch{}
					}
							
				}
						
				// Reached only if every downloaded file loaded, so a partial failure leaves the
				// mark unchanged and the next run retries the same window.
				sql = string.Format("update {0}.ms_updown set moditime='{2}' where type='down' and depart='{1}' and tbname='会员资料';", sqlca1.Database,sys_corpid,out_date);
				if(!sqlca1.ExecuteSQLTransaction(sql)) throw sqlca1.ex;
 				
			}catch(Exception e){
				
				// The exception is recorded and printed but not rethrown; callers cannot tell
				// success from failure.
				xerr.save_exception(e);
				
				Console.WriteLine(e.Message+"\r\n\r\n"+e.StackTrace );
			}finally{
				if(bareconnect) sqlca1.Close();					
			}
			
			return null;
		}
		
		/// <summary>
		/// Creates a quick card-issue bill (vip_issue_ifo header plus vip_issue_dts rows) from
		/// d["list"], runs up_sendout_verify on it, and returns the reloaded bill, its cards and
		/// its customers as a JSON string. With Func "AddtiveVipCardInfo", card faces and ids are
		/// generated first.
		/// </summary>
		public override object UpdateOrAddCustomerInfo(object objconn, object as_parm)
		{	
			xdic d = null;
			var func = string.Empty;		
  			var sql = string.Empty;
            var werks = string.Empty;
            var maxface = string.Empty;
			var vip_type = string.Empty;
			var ls_card_id = string.Empty;		
            var ls_card_type = string.Empty;
            var ls_book_id = string.Empty;
			var ls_id = string.Empty;
            var organ = string.Empty;
            var depart = string.Empty;
            var operator_or = string.Empty;
			var cardface_setlen = string.Empty;
			
			int card_len = 0;
            int cc = 100;
            		

			object[] objdts = null;
			
			IForestConnection sqlca = null;		
			System.Text.StringBuilder tsql = new System.Text.StringBuilder();
				
			string tk = string.Empty;
			d = as_parm as xdic;
			if(d == null)	throw new ServerWarningException("无会员信息传入!");
			objdts =  d["list"] as object[];
			if (objdts == null || objdts.Length == 0) throw new ServerWarningException("无会员信息传入!");
			func = ForestJson.GetItem (d,"Func");
			
			// Without a connection, the "puma" module opens the CardServerInfo section of iniFile.
			// Any other module opens a SQLDbConnection on "db" plus corpid. The using block below
			// disposes sqlca in both cases, including a connection passed in by the caller.
			if(objconn == null ){
				if(NoName.ModuleFileName.ToLower() == "puma"){	
					sqlca = new VeldavioConnection();//默认读取配置文件sqlca连接
					sqlca.Certificate = AppSecrect;
					sqlca.Open(iniFile,"CardServerInfo");
				}else {
					sqlca = new SQLDbConnection();					
					sqlca.Database = "db"+corpid;
					sqlca.Certificate = AppSecrect;
					sqlca.Open();
				}			
			} else {
				sqlca = objconn as IForestConnection;
			}
			
			using(sqlca) {
				
				if(func=="AddtiveVipCardInfo") {
					
					// werks (the default agent) is filled only in this branch. For other Func
					// values, agent_type is written empty.
					sql = string.Format("select message from {0}.system_config where code='def_agent'",sqlca.Database);
					werks = sqlca.GetString(sql);
					if(werks == string.Empty) {
						sql = String.Format("select message from {0}.window_config where window='w_auth_issue' and code='defaultagent' and operator='SYSTEM'",sqlca.Database);
						werks = sqlca.GetString(sql).ToUpper();
					}
					
					// Wraps the configured lengths in commas so whole entries can be matched. For
					// example, "8,10" becomes ",8,10,". With no setting, ",8," is used.
					sql = string.Format ("select concat(',',message,',') from {0}.window_config where `window`='w_bill_make' and code='face_len'", sqlca.Database);

					cardface_setlen = sqlca.GetString (sql);
					if (cardface_setlen == string.Empty || cardface_setlen == ",,")
						cardface_setlen = ",8,";

					// The first numeric entry sets the length for generated faces. For ",8,10,",
					// card_len is 8.
					var lenRow = cardface_setlen.Split (new char[]{ ',' }).FirstOrDefault (row => row.Length > 0 && base_function.IsNumber (row));
					
					card_len = int.Parse (lenRow);
					var face_pattern = "".PadRight (card_len, '_');
					// A LIKE pattern of card_len underscores matches faces of exactly that length.
					// The REGEXP drops faces with any non-digit. Because all the faces compared
					// have the same length and only digits, the string max equals the numeric max.
					sql = string.Format (@"select max(card_face) as card_face from {0}.vip_cards where card_face like '{1}' and not (card_face REGEXP '[^0-9]')
union all
select max(card_face) as card_face from {0}.vip_issue_dts where card_face like '{1}' and not (card_face REGEXP '[^0-9]')
", sqlca.Database, face_pattern);
					var maxrows = sqlca.GetSQLJSon (sql);
					maxface = maxrows.Max (row => row.GetString ("card_face"));
					// With no existing numeric face of that length, counting starts from all
					// zeros, so the first generated face is "00000001" for length 8.
					if (maxface == string.Empty)
						maxface = "".PadRight (card_len, '0');
				
					foreach(xdic row in objdts) {
											
						var ls_card_face = ForestJson.GetItem (row, "card_face");					
						row["type"] = "";
						if (ls_card_face == string.Empty) 
						{
							// Generated faces need a configured length of at least 5, matching the
							// down-sync filter on card_face length.
							if(card_len<5) throw new ServerWarningException("未正确配置会员卡面长度,暂不能使用此功能!");
							
							// Increments the running maximum and left-pads it back to card_len.
							// For example, "00000041" becomes "00000042". Later rows in the same
							// batch continue from this value.
							maxface = (long.Parse(maxface)+1).ToString().PadLeft(card_len,'0');
							row["card_face"] = maxface;
							ls_card_face = maxface;
							
							row["type"]="自动虚拟";
						}else{
							// An 11-character face starting with "1" is rejected as a mobile
							// number. Any other supplied face must have a length listed in
							// cardface_setlen. For example, a 10-character face passes ",8,10,"
							// because ",10," is found.
							if(ls_card_face.StartsWith("1") && ls_card_face.Length == 11) {
								throw new ServerWarningException("手机号不能作为卡号使用!");
							}
							if(cardface_setlen.IndexOf(","+ls_card_face.Length+",") <0) {
								throw new ServerWarningException("卡号长度与系统配置不符!");
							}						
						}				
											
						// 生成卡ID
						cc = 100;
						// cc starts at 100 so the loop runs at least once. New card and book ids
						// are drawn until neither one appears on any row of this batch, with a 20
						// ms pause between attempts. The check is against the batch only, not the
						// database.
						while(cc>0)
						{						
							ls_card_id = Maxvip.VipCard.NewCardId();
							ls_book_id = Maxvip.VipBook.NewBookNumber();
								
							var cdic = from xdic row2 in objdts
								where row2.GetString("card_id") == ls_card_id || row2.GetString("book_id") == ls_book_id
									select row2;
								
							cc = cdic.Count();
							
							if(cc>0)
							{
								System.Threading.Thread.Sleep(20);
							}
						}
						
						row["card_id"] = ls_card_id;
						row["book_id"] = ls_book_id;
					}
				}
							
				// With no vip_type given, the first type in ascending order from vip_type is used.
				// If that table is empty, the request fails below.
				vip_type = d.GetString("vip_type");
				
				ls_card_type = "03";
				
				if(vip_type == string.Empty) {
					sql = string.Format("select type from {0}.vip_type order by type asc limit 1",sqlca.Database);
					vip_type = sqlca.GetString(sql);
				}
				
				ls_id = sqlca.GetServerBillid(corpid,"bill_305");
				operator_or = (ForestJson.GetItem (d,"name") == string.Empty  ? "SYSTEM" : ForestJson.GetItem (d,"name"));
						
				if(ls_id == string.Empty) throw new ServerWarningException("获取票据号失败!");
				
				if(vip_type == string.Empty) throw new ServerWarningException("无有效的会员卡类型!");					
				
				// Header values are written into the request dictionary itself. Only the columns
				// listed in the to_sql call reach vip_issue_ifo.
				d["id"] = ls_id;
				d["busdate"] = DateTime.Today;
				d["customer_id"]="自动新建";
				d["card_type"] = ls_card_type;
				d["agent_type"] = werks;
				d["organ"] = sys_config["organ"];
				d["operator"] = operator_or;
				d["recdate"] = DateTime.Now;
				d["integral_state"] = "Y";
				d["vip_type"] = vip_type;
				d["type"] = func;
				d["bill_type"] = "快速开卡单";
				d["organ_code"] = "";
				d["billid"] = "";
				d["face_start"] = "";
				d["face_end"] = "";
				
				sql = ForestJson.to_sql(d,sqlca.Database+".vip_issue_ifo","","id,busdate,customer_id,card_type,agent_type,operator,recdate,integral_state,vip_type,organ,type,bill_type,organ_code,billid,face_start,face_end","",";",0);
				tsql.AppendLine(sql);
				
				// organ_code is written as empty, then set from the MS config inside the same
				// batch.
				sql  = string.Format("update {0}.vip_issue_ifo set organ_code=(select message from {0}.system_config where code='MS') where id='{1}';", sqlca.Database, ls_id);
				tsql.AppendLine(sql);
				
				foreach(xdic row in objdts) {
				
					row["id"] = ls_id;
					row["card_type"] = ls_card_type;
					// Each detail row gets the shared bill id, card type "03" and a lowercase GUID
					// in kd. A null type is stored as an empty string.
					row["kd"] = base_function.GenerateGUID().ToLower();
					row["type"] = (row["type"] ?? "");
				}
				
				sql = ForestJson.to_sql(objdts,sqlca.Database+".vip_issue_dts","","id,book_id,card_id,card_face,name,sex,mobile,id_card,card_type,type,kd","",";",0);
				tsql.AppendLine(sql);
				
				// Header, organ_code update and details commit together, so a failure leaves no
				// partial bill.
				if(!sqlca.ExecuteSQLTransaction(tsql.ToString())) throw sqlca.ex??new Exception(sqlca.ErrorMessage);	
				
				// Run after the commit. If the procedure fails, the bill rows stay in place.
				sql = string.Format("call {0}.up_sendout_verify ('{1}','{2}','{3}')",sqlca.Database,corpid,ls_id,SqlLiteral(operator_or));
				if(sqlca.ExecuteSQL(sql)<0) throw sqlca.ex??new Exception(sqlca.ErrorMessage);

				// Overwrites d with the stored header, then replaces list with the stored details.
				// vip_customers is added only when the verified bill links to any customers.
				sql = string.Format("select * from {0}.vip_issue_ifo where id='{1}'",sqlca.Database,ls_id);
				var tds = sqlca.GetSQLJSon(sql);			
				foreach(var kv_item in tds[0]) d[kv_item.Key] = kv_item.Value;
				
				sql = string.Format("select * from {0}.vip_issue_dts where id='{1}'",sqlca.Database,ls_id);
				d["list"] = sqlca.GetSQLJSon(sql);
				
				sql = string.Format("select * from {0}.vip_cards where card_id in (select card_id from {0}.vip_issue_dts where id='{1}')",sqlca.Database,ls_id);
				d["vip_cards"] = sqlca.GetSQLJSon(sql);
				
				sql = string.Format("select * from {0}.vip_customers where id in (select customer_id from {0}.vip_issue_dts where id='{1}')",sqlca.Database,ls_id);
				tds = sqlca.GetSQLJSon(sql);
				if(tds!=null && tds.Count > 0) d["vip_customers"] = tds;
								
				return xjson.to_string(d);
			}
		}
		
		/// <summary>
		/// For each row of pd["list"], finds the card by card_face, then either creates a customer
		/// or updates the linked one, and reassigns the card. With region "会员办卡", it also adds a
		/// renewal bill. Everything commits in one transaction.
		/// </summary>
		public override object UpdateCustomerInfo(object objconn, object as_parm)
		{
			
			xdic pd = null;
  			string sql = string.Empty;	
			
			string vipcustomer_id = string.Empty;
            		
			object[] objdts = null;
			
			IForestConnection sqlca = null;		
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
				
			pd = as_parm as xdic;
			if(pd == null)	throw new ServerWarningException("无会员信息传入!");
			objdts =  pd["list"] as object[];
			if (objdts == null || objdts.Length == 0) throw new ServerWarningException("无会员信息传入!");

			string str = string.Empty, werks = string.Empty;
			
			if(objconn == null ){
				if(NoName.ModuleFileName.ToLower() == "puma"){	
					sqlca = new VeldavioConnection();//默认读取配置文件sqlca连接
					sqlca.Certificate = AppSecrect;
					sqlca.Open(iniFile,"CardServerInfo");
					
					// In the "puma" case, the database name comes from the CORPID setting in the
					// unpointx schema rather than from corpid.
					str = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
					werks = sqlca.GetString (str);
					sqlca.Database = "db"+werks;
				}else {
					sqlca = new SQLDbConnection();					
					sqlca.Database = "db"+corpid;
					sqlca.Certificate = AppSecrect;
					sqlca.Open();
				}			
			} else {
				sqlca = objconn as IForestConnection;
			}
			
			using(sqlca) {
				
				foreach(xdic row in objdts) {
					// The card lookup is unqualified, so it uses the connection's current
					// database. An unknown card_face aborts the whole batch before anything is
					// executed.
					sql = string.Format("select * from vip_cards where card_face='{0}'",SqlLiteral(Convert.ToString(row["card_face"])));
					
					var tds = sqlca.GetSQLJSon(sql);
					var dic = tds.FirstOrDefault();
					if(dic == null) throw new Exception("会员卡无效!");
					
					vipcustomer_id = dic.GetString("customer_id");
					row["book_id"] = dic["book_id"];
                    row["card_id"] = dic["card_id"];
					row["card_type"] = dic["card_type"];
					row["AGENT_TYPE"] = dic["AGENT_TYPE"];
					row["state"]=dic["state"];
					row["organ"]=dic["organ"];
					
					// Cards whose customer_id is one of these placeholders get a new customer
					// under a bill_405 number with prefix "QF". Other cards update only name,
					// mobile and sex on their existing customer.
					if(vipcustomer_id == "不记名" || vipcustomer_id == string.Empty || vipcustomer_id=="自动新建")
					{
						sql = sqlca.GetServerBillid(corpid,"bill_405","QF");
						row["id"] = sql;
						row["customer_id"] = sql;					
						
						sql = ForestJson.to_sql(row,"vip_customers","insert","id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,recdate","",";",0);
						sb.AppendLine(sql);
					} else {
						row["id"] = vipcustomer_id;
						row["customer_id"] = vipcustomer_id;

						sql = ForestJson.to_updatesql(row,"vip_customers","id","name,mobile,sex","",";");
						sb.AppendLine(sql);
					}

					// Values in startdate, enddate or stopdate that are not valid dates are
					// removed from the row before the vip_cards update keyed on card_face is
					// built.
					if(!base_function.IsDateTime (row.GetString("startdate")))
						row.Remove("startdate");
					if(!base_function.IsDateTime (row.GetString("enddate")))
						row.Remove("enddate");
					if(!base_function.IsDateTime (row.GetString("stopdate")))
						row.Remove("stopdate");
					sql = ForestJson.to_updatesql(row,"vip_cards","card_face","customer_id,vip_type,startdate,enddate,stopdate","",";");
					sb.AppendLine(sql);
					
					if(pd.GetString("region") == "会员办卡") {
						var ls_id = sqlca.GetServerBillid (corpid, "bill_182", xapi.right (organ, 2) + "HX");
						if (ls_id == string.Empty)
							throw new ServerWarningException ("单据号生成失败");
						
						row["corpid"] = pd["corpid"];
						// Overwriting row["id"] here is harmless because the vip_customers SQL for
						// this row was already turned into text above.
						row["id"] = ls_id;
						sql = ForestJson.to_sql(row,"vip_modify_chi","","corpid,id,card_id,card_face,face_new,card_type,agent_type,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,job,income,manager,recdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick,stopdate,integral_state,sum_sell","",";",0);
						sb.AppendLine(sql);
						
						xdic fath = new xdic();
						fath["id"] = ls_id;
						fath["busdate"] = DateTime.Today;
						fath["organ"] = pd["organ"];
						fath["money"] = 0;
						fath["money_pre"] = 0;
						fath["payment"] = (pd.GetString("payment") == string.Empty ? "现金" : pd.GetString("payment"));
						// operator falls back to receid when it is empty. verifier takes
						// pd["operator"] as it is.
						fath["operator"] = (pd.GetString("operator") == string.Empty ? pd["receid"] : pd["operator"]);
						fath["verifier"] = pd["operator"];
						fath["recdate"] = DateTime.Now;
						fath["ver_date"] = DateTime.Now;
						fath["organ_code"] = pd["organ"];
						fath["remark"] = pd.GetString("receipt") + "收银机售卡生成";
						fath["bill_type"] = "付费会员续期单";
						fath["corpid"] = corpid;
						fath["vip_type"] = row["vip_type"];
						sql = ForestJson.to_sql(fath,"vip_modify_fath","","","",";",0);
						sb.AppendLine(sql);
					}					
				}

				// Runs the batch only when it holds more than 10 characters, meaning at least one
				// statement was built.
				if(sb.Length>10)
				if(!sqlca.ExecuteSQLTransaction(sb.ToString())) throw sqlca.ex??new Exception(sqlca.ErrorMessage);
				pd["ReturnCode"] = "OK";
				return xjson.to_string(pd);
			}
		}		
		
		/// <summary>
		/// 充值卡 消退
		/// </summary>
		public override object VipcardRefundment(object __sqlca,object as_parm)
		{					
			xdic pd = null;
			string f_id3 = string.Empty;
			// Only a SQLDbConnection is accepted. Any other connection type, or none, is rejected.
			SQLDbConnection sqlca = __sqlca as SQLDbConnection;
			string etc = string.Empty,sql=string.Empty;
			string werks = string.Empty;
			System.Text.StringBuilder tsql = new System.Text.StringBuilder();
			object[] objdts = null;
			if(sqlca == null){
				throw new ServerWarningException("数据库连接");
			}
			// The request may arrive as an xdic or as JSON text.
			if(as_parm is xdic) {
				pd = as_parm as xdic;
			} else if(as_parm is string) {
				pd = xjson.to_object(as_parm as string) as xdic;
			}
			if(pd == null) throw new ServerWarningException("无效的请求参数");
			etc = "bill_334";

			// The bill_334 number keys the cardinput_fath header and every cardinput_chi row.
			werks = sqlca.GetServerBillid(corpid,etc);
			if(werks == string.Empty) throw new ServerWarningException("获取票据号失败!");
			f_id3=werks;
			pd["id"] = f_id3;
			pd["organ_code"] = sys_config["organ"];
			sql = ForestJson.to_sql(pd,"cardinput_fath","","ID,BUSDATE,ORGAN,TYPE,OPERATOR,RECDATE,REMARK,ORGAN_CODE,BILL_TYPE","",";",0);
			tsql.AppendLine(sql);

			// BillInfo may be a single xdic, a List<object> or an object[]. Each element must be
			// an xdic.
			var rs_object = pd["BillInfo"];
			if(rs_object is xdic) {
				objdts = new object[]{rs_object};
			} else if(rs_object is List<object>) {
				objdts = (rs_object as List<object>).ToArray();
			} else if(rs_object is object[]) {
				objdts = rs_object as object[];
			}

			foreach (object row in objdts) 
			{
				var dic = row as xdic;
				if(dic==null) throw new ServerWarningException("无效的请求参数");
				dic["id"] = f_id3;
			}
			
			sql = ForestJson.to_sql(objdts,"cardinput_chi","","ID,CARD_ID,NATURE,UNIT,OP_MONEY,OP_MONEY_PRE,MONEY_OLD,VIPCASH_OLD,MONEY_PREOLD,ORDERID,REMARK","",";",0);
			tsql.AppendLine(sql);

			if(!sqlca.ExecuteSQLTransaction(tsql.ToString())) throw sqlca.ex;	
				
			// Uses the execute syntax with the operator escaped. It runs after the header and
			// detail insert has committed.
			sql = string.Format ("execute up_refundment_verify '{0}','{1}','{2}'", corpid, f_id3, SqlLiteral(pd.GetString("OPERATOR")));
			if(sqlca.ExecuteProc(sql)<0) throw sqlca.ex;
				
			// Unlike the other methods, this one returns the dictionary itself rather than a JSON
			// string.
			pd.Remove("BillInfo");
			pd["ReturnCode"] = "true";
			return pd;
		}
		
		/// <summary>
		/// Records coupon rows from pd["data"] in account_wkq. Rows with state 1 are also issued
		/// into wkq_list, and rows with state -1 mark existing coupons as "已核销". It then returns pd
		/// without its data entry.
		/// </summary>
		public override object WkqProcess(object __sqlca, object as_parm)
		{			
			string sql = string.Empty;
			string data = string.Empty;
			xdic pd = null;
			IForestConnection sqlca = __sqlca as IForestConnection;
			object[] objdts = null;
			
			System.Text.StringBuilder tsql = new System.Text.StringBuilder();
			string ModulePath = NoName.ApplicationPath +"\\"+NoName.ModuleFileName+".ini";

			// Coupon validity in days. It defaults to 30 and is replaced by ZJQ_ValiDays when that
			// setting is numeric.
			int valday = 30;

			pd = as_parm as xdic;
			// data may be an object[] or a List<object>.
			if(pd["data"] is object[])
			{
				objdts = pd["data"] as object[];
			} else if(pd["data"] is List<object>) {
				objdts = (pd["data"] as List<object>).ToArray();
			}
			
			
			if(sqlca == null){
				if(NoName.ModuleFileName.ToLower() == "puma"){	
					sqlca = new VeldavioConnection();//默认读取配置文件sqlca连接
					sqlca.Certificate = AppSecrect;
					sqlca.Open(ModulePath,"CardServerInfo");
				}else {
					sqlca = hc??new SQLDbConnection();					
					sqlca.Certificate = AppSecrect;
					sqlca.Open();					
				}	
			}			
			
			using(sqlca) {
				
				sql = String.Format("select message from {0}.window_config where `window`='w_bill_zjcx' and code='ZJQ_ValiDays'",sqlca.Database);
				data = sqlca.GetString(sql);
				if(base_function.IsNumber(data)) valday = int.Parse(data);

				foreach(xdic row in objdts) {
					// Every row is given today through today plus valday. For example, with valday
					// 30, enddate is 30 days after today.
					row["card_money"] = row["money"];  //-为了存入数据库
					row["recdate"] = DateTime.Now;  //-为了存入数据库
					row["startdate"] = DateTime.Today;  //-为了存入数据库
					row["enddate"] = DateTime.Today.AddDays (valday);  //-为了存入数据库
				}
				
				// Makes sure the system coupon type WKQ9999 exists before any list rows refer to
				// it.
				sql = string.Format ("insert into {0}.wkq_type(id,name,nature,amount,sum_sell,card_money,rule,startdate,enddate,ver_date,type,state)\r\n\t\t\t\t\tselect '{1}','消费中奖券','代金券',999999,0.01,0,'通用',date_format(now(),'%Y-%m-%d'),'2099-12-31',now(),'系统卡券','正常'\r\n\t\t\t\t\t\twhere not exists(select 1 from {0}.wkq_type wkq_type where id='{1}');",sqlca.Database,"WKQ9999");
				tsql.AppendLine (sql);
				
				sql = ForestJson.to_sql (objdts,sqlca.Database+".account_wkq","replace","busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd","",";",0);
				tsql.AppendLine(sql);
				
				// state is read as an integer here. The wkq_list rows are then stored and their
				// state text set to "正常" in the same batch.
				var las = objdts.Where(row=>((row as xdic).GetInt32("state")==1));
				if (las != null && las.Count() > 0) {
					sql = ForestJson.to_sql (las,sqlca.Database+".wkq_list","replace","organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,remark","",";",0);
					tsql.AppendLine (sql);
					
					data = "'" + string.Join ("','", las.Select (row => SqlLiteral((row as xdic).GetString ("card_num")))) + "'";					
					sql = string.Format ("update {0}.wkq_list set state='正常' where card_num in ({1});", sqlca.Database, data);
					tsql.AppendLine (sql);
					// Coupons of any type other than WKQ9999 take their dates from their wkq_type.
					// WKQ9999 coupons keep the valday window set above.
					sql = string.Format ("update {0}.wkq_list inner join {0}.wkq_type wkq_type on wkq_type.id=wkq_list.card_type\r\n\t\t\t\t\t\tset {0}.wkq_list.startdate=wkq_type.startdate,wkq_list.enddate=wkq_type.enddate\r\n\t\t\t\t\t\twhere {0}.wkq_list.card_num in ({1}) and {0}.wkq_list.card_type<>'WKQ9999';", sqlca.Database, data);
					tsql.AppendLine (sql);
				}
				
				var lbs = objdts.Where(row=>((row as xdic).GetInt32("state")==-1));
				if (lbs != null && lbs.Count() > 0) {
					data = "'" + string.Join("','",lbs.Select(row=>SqlLiteral((row as xdic).GetString("card_num")))) + "'";
					sql = string.Format ("update {0}.wkq_list set state='已核销' where card_num in ({1});", sqlca.Database, data);
					tsql.AppendLine (sql);
				}

				// The type seeding, the account_wkq replace and all wkq_list changes commit or
				// fail together.
				if(!sqlca.ExecuteSQLTransaction(tsql.ToString())) throw sqlca.ex;
			}
			
			pd.Remove("data");
			pd["ReturnCode"]="OK";
			return pd;
		}
		
		/// <summary>
		/// Doubles backslashes first, then single quotes, for values quoted into MariaDB text. For
		/// example, O'Neil\x becomes O''Neil\\x. A null value is returned as null.
		/// </summary>
		private static string SqlLiteral(string value)
		{
			if(value == null) return value;
			return value.Replace("\\","\\\\").Replace("'","''");
		}
	}
}
