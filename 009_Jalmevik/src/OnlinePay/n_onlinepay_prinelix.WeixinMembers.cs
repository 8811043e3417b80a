/*
 * Registers and binds WeChat members against a per-corporation database opened through
 * SQLDbConnection. RegisterWeixinVip first looks for an existing customer by openid, then by an
 * 11-character mobile. If it finds one, it returns that card, reactivating it when needed.
 * Otherwise it builds one SQL script that creates a book, its purses, the card, the customer and
 * any registration gifts, and runs the script as a single transaction. Every successful
 * registration path ends at the shared lb_go step, which calls up_auto_integral for the card.
 * BindWeixinVip attaches an openid to an existing card after checking the mobile or auth code.
 * SqlText escapes the values placed into the hand-built SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;

using g;
using Maxvip;
using Jalmevik.OnlinePay;
using System.IO;

namespace Jalmevik.OnlinePay
{
	
	/// <summary>
	/// Description of n_onlinepay_prinelix.
	/// </summary>
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
		
		#region WEIXINVIP(微信会员)
		
		/// <summary>
		/// 注册微信会员
		/// </summary>
		public override object RegisterWeixinVip(object obj, bool ab_multiple=false)
		{
			string ls_sql = string.Empty;
			string ls_name = string.Empty;
			
			string ls_card_id = string.Empty;
			string ls_openid = string.Empty;
			string ls_name2 = string.Empty;
			string ls_mobile = string.Empty;
			string ls_id_type = "03";
			string ls_customer_id = string.Empty;
			string ls_sex = string.Empty;
			string ls_id_card = string.Empty;
			
			string ls_book_id = string.Empty;
			string ls_ms = string.Empty;
			
			string ls_vip_type = string.Empty;
			string ls_extra = string.Empty;
			string ls_wkq_id = string.Empty;
			StringBuilder sb_sql = new StringBuilder();
			
			// The request must be an xdic. The mobile is lower-cased so that the client's
			// "undefined" placeholder is rejected whatever its casing.
			xdic dic = obj as xdic;
			if(dic == null) throw new ServerWarningException("传入数据解析失败!");
			ls_openid = ForestJson.GetItem(dic,"openid");
			ls_name2 = ForestJson.GetItem(dic,"name");
			ls_mobile = ForestJson.GetItem(dic,"mobile").ToLower();
			ls_id_card = ForestJson.GetItem(dic,"id_card");
			
			// An empty vip_type from the caller falls back first to the WeixinVip config row, then
			// to a per-organ override, and finally to "01".
			ls_vip_type = dic.GetString("vip_type");
			if(ls_mobile == "undefined" || ls_mobile == "?") throw new ServerWarningException("传入手机号有误!");

			try{
				File.WriteAllText(NoName.ApplicationPath+"\\temp\\RegisterWeixinVip_"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".txt",xjson.to_string(dic));
			}
			catch{}
			
			// extra holds "key=value" pairs joined by '&'. For example, "depart=D1&address=X" sets
			// dic["depart"]="D1" and dic["address"]="X". These merged keys later feed columns such
			// as address, depart and cs in the generated inserts.
			ls_extra = dic.GetString("extra");
			Console.WriteLine(ls_extra);
			if(ls_extra != string.Empty)
			{
				string[] substrs = ls_extra.Split(new char[]{'&'});
				foreach(string substr in substrs)
				{
					if(substr.Trim() == string.Empty) continue;
					string[] subkeys = substr.Split(new char[]{'='});
					// A pair with no '=' or with more than one '=' (such as "a=b=c") is skipped.
					// An empty key is also skipped. A matching key overwrites the value already in
					// the request.
					if(subkeys.Length != 2) continue;
					if(subkeys[0] == string.Empty) continue;
					dic[subkeys[0]] = subkeys[1];
				}	
			}
			
			using(var conn = new SQLDbConnection())
			{
				// Each corporation has its own database, named "db" followed by corpid. For
				// example, corpid 123 opens db123.
				conn.Database = "db"+corpid;
				conn.Certificate = AppSecrect;
				conn.Open();
				
				// message is the card-number prefix, AUTOMATISM_LEN is the full card-number
				// length, and TABLE_NAME is the default vip_type.
				ls_sql = string.Format("select message,AUTOMATISM_LEN,TABLE_NAME from system_config where code='WeixinVip'");
			    List<xdic> list = conn.GetSQLJSon(ls_sql);
				if(list == null||list.Count == 0) throw new ServerWarningException("未正确配置会员微信会员卡信息,不能使用该功能!");
				
				
				ls_ms = ForestJson.GetItem(list[0],"message");
				int len_match = list[0].GetInt32("AUTOMATISM_LEN");
				if(ls_vip_type == string.Empty) ls_vip_type =list[0].GetString("TABLE_NAME");
				
				if(dic.GetString("organ") != string.Empty)
				{
					// When the request names an organ that has an entry in wx_config, that entry
					// replaces the prefix, the length and the vip_type, including a vip_type the
					// caller supplied.
					xdic aa= wx_config?.FirstOrDefault(row=> row.GetString("organ") == dic.GetString("organ"));
					if(aa != null){
						ls_ms = ForestJson.GetItem(aa,"message");
						len_match = aa.GetInt32("AUTOMATISM_LEN");
						ls_vip_type = aa.GetString("TABLE_NAME");
					}
				}
				
				if(ls_vip_type == string.Empty) ls_vip_type ="01";
				
				// The extra '{0}'<>'' test keeps an empty openid from matching customers who have
				// no openid. The C# check beside it skips the query entirely in that case.
				ls_sql = string.Format("select 1 from vip_customers where openid='{0}' and  '{0}'<>''",SqlText(ls_openid));
				if(ls_openid != string.Empty && conn.Exists(ls_sql))
				{
					//客户已存在 则返回现有数据
					ls_sql=
						string.Format(@"select 
					vip_cards.book_id,
					vip_cards.customer_id,
					vip_cards.card_face,
					vip_customers.name,
					vip_customers.id_card,
					vip_customers.sex,
					vip_customers.mobile,
					vip_cards.card_id,
					vip_cards.state
				from vip_cards,vip_customers
				where vip_customers.openid='{0}' and vip_cards.customer_id=vip_customers.id 
						-- and vip_cards.state='正常'
					",SqlText(ls_openid)
					              );
					list = conn.GetSQLJSon(ls_sql);
				    // When the openid already has a card, no new rows are created. A card not in
				    // state 正常 is set back to 正常 and returned. An active card is returned only
				    // when ab_multiple allows it; otherwise registration is refused. If the openid
				    // has no card rows, the code falls through to the mobile lookup.
				    if(list.Count > 0){
				    	dic = list[0];
				    	ls_card_id = dic.GetString("card_id");
				    	if(dic.GetString("state") != "正常"){
				    		ls_sql = string.Format("update vip_cards set state='正常' where card_id='{0}'",ls_card_id);
				    		if(conn.ExecuteTransaction(ls_sql) < 0) throw new ServerWarningException("用户当前状态为"+dic.GetString("state"));
				    		goto lb_go;
				    	}else if(ab_multiple){
				    		goto lb_go;
				    	}else{
			    			throw new ServerWarningException("用户已注册有会员卡!");				    		
				    	}
				    }
				}
				// The mobile lookup takes the most recently recorded customer with that mobile.
				// The ids 自动新建 and 不记名 are excluded, so those shared customer records are never
				// reused.
				if(ls_mobile!=string.Empty && ls_mobile.Length == 11)
				{
					ls_sql = string.Format("select id from vip_customers where mobile='{0}' order by recdate desc limit 1",SqlText(ls_mobile));
					ls_customer_id = conn.GetString(ls_sql);
					if(ls_customer_id!=string.Empty && ls_customer_id!="自动新建" && ls_customer_id!="不记名")
				    {
				    	//通过手机号获取顾客代号 并把已有微信openid会员信息返回
						ls_sql = string.Format(@"select 
						vip_cards.book_id,
						vip_cards.customer_id,
						vip_cards.card_face,
						vip_customers.name,
						vip_customers.id_card,
						vip_customers.sex,
						vip_customers.mobile,
						vip_cards.card_id
					from vip_cards,vip_customers
					where vip_customers.id='{0}' and vip_cards.customer_id=vip_customers.id			
					           and vip_cards.card_type in ('01','03')
						 -- and vip_cards.state='正常'
					order by
						vip_cards.recdate desc",ls_customer_id);
						// The customer's cards are restricted to card_type 01 or 03, and the
						// newest card comes first. With ab_multiple set, that card is returned as
						// is; otherwise the state check below decides whether to reactivate it and
						// return, or to go on and create a new card.
						list = conn.GetSQLJSon(ls_sql);
						if(list.Count > 0){
					    	dic = list[0];
					    	ls_card_id = dic.GetString("card_id");
					    	//如果是允许多张会员卡也是直接返回
					    	if(ab_multiple){
								goto lb_go;
					    	}
					    	if(dic.GetString("state") != "正常"){
					    		ls_sql = string.Format("update vip_cards set state='正常' where card_id='{0}'",ls_card_id);
					    		if(conn.ExecuteTransaction(ls_sql) < 0) throw new ServerWarningException("用户已注册有会员卡!");
					    		goto lb_go;
					    	}
					    }
					    
				    }
				}
				
				// New-card creation needs a non-empty prefix and a card length from 5 to 10.
				if(ls_ms == string.Empty || len_match < 5 || len_match > 10) throw new ServerWarningException("未正确配置会员微信会员卡信息1,不能使用该功能!");
				
				ls_sql = "select max(id) from vip_customers where id like 'WK%'";
				ls_name = conn.GetString(ls_sql);
				if(ls_name.Length < 5) ls_name = "WK00000000";
				ls_name = ls_name.Substring(2);
				if(!base_function.IsNumber(ls_name)) throw new ServerWarningException("生成顾客编号失败!");
				ls_name = (decimal.Parse(ls_name)+1).ToString().PadLeft(8,'0');
				ls_name = "WK"+ls_name;
				// The customer id comes from the server bill sequence bill_405. An empty result
				// aborts registration before any SQL runs.
				ls_customer_id = conn.GetServerBillid(corpid,"bill_405");
				if(ls_customer_id == string.Empty) throw new ServerWarningException("生成顾客编号失败!");
				
				// The next card number is the highest existing card_face that has the prefix and
				// the configured length, plus one. For example, prefix "88" with length 8 and max
				// "88000041" gives "88000042". With no existing card it starts from "88000000" and
				// gives "88000001". decimal.Parse throws if the prefix is not numeric.
				ls_sql = string.Format("select max(card_face) from vip_cards where card_face like '{0}%' and length(card_face)={1}",ls_ms,len_match);
				ls_card_id = conn.GetString(ls_sql);
				if(ls_card_id == string.Empty) ls_card_id = ls_ms+ls_card_id.PadLeft(len_match-ls_ms.Length,'0');
				ls_card_id = (decimal.Parse(ls_card_id)+1).ToString().PadLeft(len_match,'0');
				
				
				ls_book_id = VipBook.NewBookNumber();
				
				
				
				ls_sql = string.Empty;
				
				// Every statement is collected in sb_sql and executed later in one transaction, so
				// a failure leaves no partial member. The book gets three zero-balance purses: 00
				// cash, 01 gift and 05 rebate. The gift and rebate rules below add to these
				// purses.
				ls_sql += string.Format(@"insert into vip_books(id,main_card,card_type,card_stat,vip_type,state,integral_state)
	values('{0}','{1}','01','Y','01','正常','Y');",ls_book_id,ls_card_id);

				ls_sql += string.Format(@"insert into vip_bags(book_id,nature,nature_name,unit,state,card_money,remark)
	select id,'00','现金','元','正常',0,'微信注册' from vip_books where id='{0}'
	union all
	select id,'01','赠送','元','正常',0,'微信注册' from vip_books where id='{0}'
	union all
	select id,'05','返利','元','正常',0,'微信注册' from vip_books where id='{0}'
	;",ls_book_id);
				sb_sql.AppendLine(ls_sql);
				
				// The request dictionary is reused as the row source. ForestJson.to_sql picks only
				// the listed column keys, so the same dic is filled in turn for vip_cards,
				// vip_customers and each gift row.
				dic["book_id"] = ls_book_id;
				dic["card_id"] = ls_card_id;
				dic["card_face"] = ls_card_id;
				dic["customer_id"] = ls_customer_id;
				dic["card_type"] = ls_id_type;
				dic["agent_type"] = "WX";
				dic["vip_type"] = ls_vip_type;
				dic["state"] = "正常";
				dic["integral_state"] = "Y";
				dic["recdate"] = DateTime.Now;
				dic["organ"] = dic.GetString("organ") != string.Empty?dic["organ"]:conn.GetString("select message from system_config where code='MS'");
				dic["remark"] = "微信在线申请";
				if(corpid == "501970") dic["stopdate"] = dic["stopdate"]??DateTime.Today.AddDays(-1);
				ls_sql = ForestJson.to_sql(dic,"vip_cards","",
				                            "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,state,integral_state,recdate,organ,remark,stopdate",
				                            "",";");
				sb_sql.AppendLine(ls_sql);
				
				// The organ is written again with an update keyed by card_face after the insert.
				if(dic.GetString("organ") != string.Empty)
				{
					ls_sql = string.Format("update vip_cards set organ='{1}' where card_face='{0}';",ls_card_id,SqlText(dic.GetString("organ")));
					sb_sql.AppendLine(ls_sql);
				}
				
				// These assignments overwrite card-row values such as recdate and card_face, which
				// is why the vip_cards SQL has to be generated before this point.
				dic["id"] = ls_customer_id;
				dic["name"] = ls_name2;
				dic["id_type"] = "身份证";
				dic["id_card"] = ls_id_card;
				dic["operator"] = "微信注册";
				dic["sex"] = ls_sex;
				dic["married"] = "0";
				dic["mobile"] = ls_mobile;
				dic["vip_card"] = ls_card_id;
				dic["openid"] = ls_openid;
				dic["recdate"] = DateTime.Now;
				dic["card_face"] = ls_card_id;
				ls_sql = ForestJson.to_sql(dic,"vip_customers","",
				                            "id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,openid,recdate",
				                            "",";");
				sb_sql.AppendLine(ls_sql);

				
				// Only registration-gift rules for this organ whose startdate to enddate range
				// covers today are applied. Each rule adds statements according to its type, and a
				// type not listed adds nothing.
				ls_sql = string.Format(@"select * from integral_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and bill_type='会员注册赠送规则设定' and organ='{0}'",SqlText(dic["organ"]));
				List<xdic> lst_gift_rules = conn.GetSQLJSon(ls_sql);
				Console.WriteLine(xjson.to_string(dic));
				Console.WriteLine(ls_sql);

				if(dic.GetString("mobile") == "13800000000"){
					Console.WriteLine(sb_sql.ToString());
					Console.WriteLine(ls_sql);
					throw new Exception("测试");
				}
				
				dic["busdate"] = DateTime.Now;
				foreach (var item in lst_gift_rules) 
				{
					dic["billid"] = item["billid"];
					dic["code"] = "";
					dic["resume"] = "赠送";
					dic["sum_price"] = 0;
					dic["posid"] = "";
					dic["receid"] = "";
					dic["receipt"] = item["billid"];
					dic["organ_code"] = dic["organ"];
					// kd ties the inserted ledger row to the update that follows it. For example,
					// billid "B1" and card_face "88000042" give "B1-88000042", and the join on
					// account_integral.kd finds exactly that row.
					dic["kd"] = item.GetString("billid")+"-"+dic.GetString("card_face");
					dic["sum_sell"] = 0;
					dic["orderid"] = item["billid"];
					dic["balance"] = 0;
					dic["acceptid"] = "";
					dic["statu"] = 0;
					dic["recdate"] = DateTime.Now;
					dic["startdate"] = DateTime.Today;
					dic["enddate"] = "2029-12-31";
					dic["money"] = item["amount"]??0;
					dic["integral"] = item["amount"]??0;
					switch(item.GetString("type"))
					{
						case "积分":
							dic["state"] = 1;
							ls_sql = ForestJson.to_sql(dic,"account_integral","",
							                           "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd",
							                           "",";");
							sb_sql.AppendLine(ls_sql);
							// The card's integral is set to its integral_all (treated as 0 when
							// null) plus the gift points from the row just inserted.
							ls_sql = string.Format(@"update vip_cards inner join account_integral on account_integral.kd='{1}' and account_integral.card_id=vip_cards.card_id
									set vip_cards.integral=ifnull(vip_cards.integral_all,0) + account_integral.integral
								where vip_cards.card_id='{0}';",dic.GetString("card_id"),dic.GetString("kd"));
							sb_sql.AppendLine(ls_sql);
							break;
						// A gift credit (nature 01) is written to both vip_card_jns and
						// account_card. Its amount is then added to the card's card_money and to
						// the matching 01 purse in vip_bags. Its kd, such as "B1-01-88000042",
						// differs from the points kd so that both kinds can coexist.
						case "赠送":
							dic["nature"] = "01";
							dic["state"] = 1;
							dic["kd"] = item.GetString("billid")+"-01-"+dic.GetString("card_face");
							ls_sql = ForestJson.to_sql(dic,"vip_card_jns","",
							                           "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd",
							                           "",";");
							sb_sql.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(dic,"account_card","",
							                            "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd",
							                            "",";");
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Format(@"update vip_cards inner join account_card on account_card.kd='{1}' and account_card.card_id=vip_cards.card_id
									set vip_cards.card_money=ifnull(vip_cards.card_money,0) + account_card.money
								where vip_cards.card_id='{0}';",dic.GetString("card_id"),dic.GetString("kd"));
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Format(@"update vip_bags inner join account_card on account_card.kd='{1}' and account_card.book_id=vip_bags.book_id and account_card.nature=vip_bags.nature
									set vip_bags.card_money=vip_bags.card_money + account_card.money
								where vip_bags.book_id='{0}' and vip_bags.nature='{2}';",
							                        dic.GetString("book_id"),dic.GetString("kd"),dic.GetString("nature"));
							sb_sql.AppendLine(ls_sql);
							break;
						// A rebate credit follows the same path as a gift, but with nature 05 and
						// kd "billid-05-card_face". It updates only the 05 purse, not
						// vip_cards.card_money.
						case "会员返利":
							dic["nature"] = "05";
							dic["state"] = 1;
							dic["kd"] = item.GetString("billid")+"-05-"+dic.GetString("card_face");
							ls_sql = ForestJson.to_sql(dic,"vip_card_jns","",
							                           "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd",
							                           "",";");
							sb_sql.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(dic,"account_card","",
							                            "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd",
							                            "",";");
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Format(@"update vip_bags inner join account_card on account_card.kd='{1}' and account_card.book_id=vip_bags.book_id and account_card.nature=vip_bags.nature
									set vip_bags.card_money=vip_bags.card_money + account_card.money
								where vip_bags.book_id='{0}' and vip_bags.nature='{2}';",
							                        dic.GetString("book_id"),dic.GetString("kd"),dic.GetString("nature"));
							sb_sql.AppendLine(ls_sql);
							break;
						case "微卡券":
							// The batch id is the time to the second plus a random 5-digit number.
							// When an earlier coupon rule already set card_num, a 50 ms pause
							// comes before the new id is generated.
							if(dic.GetString("card_num") != string.Empty) System.Threading.Thread.Sleep(50);
							ls_wkq_id = DateTime.Now.ToString("yyMMddHHmmss")+new Random().Next(10000,99999).ToString();
							
							// amount is the coupon count. For example, amount 3 with batch id X
							// gives coupon numbers X001, X002 and X003, and each coupon number
							// also serves as its kd.
							for(int i=0;i<item.GetDecimal("amount");i++){
								dic["card_num"] = ls_wkq_id +(i+1).ToString().PadLeft(3,'0');
								dic["kd"] =dic["card_num"];
								dic["card_type"] = item["depart"];
								dic["nature"] = "";
								// The stored money of 0.01 is immediately replaced by the
								// card_money of the wkq_type whose id is the rule's depart value.
								dic["money"] = 0.01;
								dic["state"] = 1;
								dic["depart"] = "";
								dic["card_money"] = 0;
								dic["reqid"] = item["billid"];
							    ls_sql = ForestJson.to_sql(dic,"account_wkq","",
							                               "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd",
							                               "",";");
								sb_sql.AppendLine(ls_sql);
								ls_sql =  string.Format(@"update account_wkq inner join wkq_type on wkq_type.id='{0}'
										set account_wkq.money=wkq_type.card_money
										where account_wkq.kd='{1}';",dic.GetString("card_type"),dic["kd"]);
								sb_sql.AppendLine(ls_sql);
							    dic["state"] = "正常";
							    // wkq_list uses replace, so a row with the same key is overwritten
							    // rather than duplicated. Its card_money and enddate then come
							    // from the coupon type rather than the fixed 2029-12-31 set on
							    // dic.
							    ls_sql = ForestJson.to_sql(dic,"wkq_list","replace",
							                               "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,reqid,remark",
							                               "",";");
								sb_sql.AppendLine(ls_sql);
								ls_sql =  string.Format(@"update wkq_list inner join wkq_type on wkq_type.id='{0}'
											set wkq_list.card_money=wkq_type.card_money,
												wkq_list.enddate=wkq_type.enddate
										where wkq_list.card_num='{1}';",dic.GetString("card_type"),dic["card_num"]);
								sb_sql.AppendLine(ls_sql);

							}
							break;
					}
				}			
				// The full script is saved under temp before it runs. If the transaction fails,
				// the connection's stored exception is rethrown.
				File.WriteAllText(NoName.ApplicationPath+"\\temp\\reg"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".sql",sb_sql.ToString());
				
				if(!conn.ExecuteSQLTransaction(sb_sql.ToString())) throw conn.ex;

				// These fields are set again on the returned dictionary because the gift loop
				// reused dic for other tables.
				dic["book_id"] = ls_book_id;
				dic["customer_id"] = ls_customer_id;
				dic["name"] = ls_name2;
				dic["id_card"] = ls_id_card;
				dic["sex"] = ls_sex;
				dic["mobile"] = ls_mobile;

				
				// Both new and existing members reach this step. A failure in up_auto_integral is
				// written to a file under logs and does not undo or fail the registration.
				lb_go:
				
				//注册会员后　自动送积分
				try{
					ls_sql = string.Format(@"call up_auto_integral('{0}','微信注册送积分',-1);",ls_card_id);
					conn.ExecuteSQL(ls_sql);
				}catch(Exception ex2){
					ls_ms = ls_card_id+"\r\n\r\n"+ex2.Message+"\r\n\r\n"+ex2.StackTrace+"\r\n\r\n"+ex2.GetBaseException().StackTrace;
					File.WriteAllText(NoName.ApplicationPath+"\\logs\\err_"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".txt",ls_ms);
					Console.WriteLine(ex2.Message); 
				}
				// The method returns either the existing card row or the newly built record.
				return dic;
			}
		}
		
		/// <summary>
		/// 绑定微信会员 (绑定微信)
		/// </summary>
		public override object BindWeixinVip(object obj)
		{
			
			// The card is matched by card_id or card_face. The ordering puts a card_id match
			// first, so an exact card id wins when both could match.
			xdic dic = obj as xdic;
			if(dic == null) throw new ServerWarningException("请求参数不正确!");
			string ls_sql = string.Format(@"select 
						vip_cards.customer_id,
						vip_cards.card_id,
						vip_cards.card_face,
						vip_customers.mobile,
						vip_cards.integral_all,
						vip_cards.authcode
					from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
					where vip_cards.card_id='{0}' or vip_cards.card_face='{1}' order by (case when vip_cards.card_id='{0}' then 0 else 1 end) limit 1 "
			                              ,SqlText(dic.GetString("card_id")),SqlText(dic.GetString("card_face")));
			using(var conn = new SQLDbConnection())
			{
				conn.Database = "db"+corpid;
				conn.Certificate = AppSecrect;
				conn.Open();
				
				List<xdic> list = conn.GetSQLJSon(ls_sql);
				if(list == null || list.Count == 0) throw new ServerWarningException("无效的会员卡号!");
				
				xdic ldic_card = list[0];
				
				// Binding requires the stored mobile to be non-empty and equal to the request's
				// mobile. Failing that, the stored authcode must be non-empty and equal to the
				// request's authcode.
				if(ldic_card.GetString("mobile") != dic.GetString("mobile") || ldic_card.GetString("mobile") == string.Empty)
				{
					if(ldic_card.GetString("authcode") == string.Empty || ldic_card.GetString("authcode") != dic.GetString("authcode"))
					{
						// The auth code is masked before the failed attempt is written to temp.
						ldic_card["authcode"] = "***";
						File.WriteAllText(NoName.ApplicationPath+@"\temp\"+DateTime.Now.Ticks.ToString()+".txt",xjson.to_string(dic)+"\r\n\r\n"+xjson.to_string(ldic_card));
						throw new ServerWarningException("手机号与会员手机号不匹配!");
					}
				}
				
				try{
					// The openid is set only where the customer has none yet, so an existing
					// binding is never replaced. Errors from the update or from up_auto_integral
					// are ignored, and the card row is still returned.
					ls_sql = string.Format(@"update vip_customers set openid='{1}' where id='{0}' and ifnull(openid,'')='';",SqlText(ldic_card.GetString("customer_id")),SqlText(dic.GetString("openid")));
					ls_sql += string.Format(@"call up_auto_integral('{0}','微信绑定送积分',-1);",SqlText(ldic_card.GetString("card_id")));
					conn.ExecuteSQL(ls_sql);
				}catch{}
				return ldic_card;
			}
		}
		
		#endregion
		
		/// <summary>
		/// 转义SQL字符串中的值
		/// </summary>
		private static string SqlText(object value)
		{
			// A null value becomes an empty string. Backslashes are doubled first and then single
			// quotes are doubled, so O'Brien becomes O''Brien inside a quoted SQL literal.
			string text = value == null ? string.Empty : value.ToString();
			return text.Replace("\\","\\\\").Replace("'","''");
		}
	}

}
