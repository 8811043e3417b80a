/*
 * Builds one text script that refreshes local tables with server rows changed since a given time.
 * DownloadDataSQL walks the table names in DataList and skips those that item does not select. For
 * each remaining table it asks MakeDataSQL for a SELECT, then passes that SELECT to the
 * connection, which exports the rows as files. Their text is appended in table order and each file
 * is deleted once read. MakeDataSQL escapes the caller's values, picks a query by lower-cased
 * table name and inlines the values with string.Format; a name it does not know yields an empty
 * string, which the loop skips.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Open.Usual;
using Velvovio;
using Velvovio.Reflection;

namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// Returns the concatenated export text for every selected table. lastdate must parse as a
        /// DateTime unless the only selected table is d_datadel, because every other table
        /// reformats it. cnntor does the actual export, so the connection must be able to run the
        /// generated SELECTs.
        /// </summary>
        public string DownloadDataSQL(IForestConnection cnntor, string corpid, string organ, string posid, string item, string lastdate, string nowdate)
        {
            // The order of DataList fixes the order of the tables inside the returned script.
            List<string> dataList = DataList;
            string SQL = string.Empty;
            string nowDate = string.Empty;
            // One builder collects the text of every table so the caller receives a single script.
            StringBuilder SQLBuilder = new StringBuilder(20480000);
            string lastDate1 = string.Empty;
            foreach (string tb in dataList)
            {
                // item "%" selects all tables; otherwise a table is kept when it equals item
                // exactly or appears in item wrapped in commas, e.g. item ",sell_data,commodity,"
                // keeps "commodity". Both tests are case-sensitive, unlike the lower-cased switch
                // in MakeDataSQL, so a table whose case differs in item is skipped.
                if (item != "%" && tb != item)
                {
                    if (item.IndexOf("," + tb + ",") < 0) continue;
                }
                // lastDate1 is reset on every pass so a reformatted value from an earlier table
                // never leaks into the next one.
                lastDate1 = lastdate;
                // Every table except d_datadel gets lastdate normalised to "yyyy-MM-dd HH:mm:ss",
                // e.g. "2/3/2024 7:05" becomes "2024-02-03 07:05:00" under a culture that reads
                // day-first or month-first accordingly. DateTime.Parse uses the current culture
                // and throws FormatException on text it cannot read, which aborts the whole
                // download. d_datadel receives lastdate exactly as given.
                if (tb.ToLower() != "d_datadel") lastDate1 = DateTime.Parse(lastdate).ToString("yyyy-MM-dd HH:mm:ss");
                // nowdate is handed through unchanged and is not reformatted like lastDate1.
                SQL = MakeDataSQL(corpid, organ, posid, tb , lastDate1, nowdate);
                // An empty SQL means MakeDataSQL has no case for this table name, so nothing is
                // exported for it.
                if (SQL == string.Empty)
                {
                    continue;
                }
                // The SELECT reads the server's tables: the server writes its rows as replace
                // statements into files, which come here and make up the local script.
                foreach (string file in cnntor.SQLBuildMariaDBInsertFile(SQL, tb, "", "replace", 10000))
                {
                    // Files are read as UTF-8 and appended in the order the connection returns
                    // them, so rows of one table stay together.
                    SQLBuilder.Append(File.ReadAllText(file, Encoding.UTF8));
                    // Each file is deleted right after reading. If ReadAllText throws, that file
                    // and any later ones for the table are left on disk and the exception ends the
                    // method.
                    File.Delete(file);
                }
                
            }
            // The result is an empty string when no table was selected or none produced a query.
            return SQLBuilder.ToString();
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling each backslash and each
        /// single quote. For example, O'Neil\x becomes O''Neil\\x. A null input is returned as
        /// null, and string.Format then inserts it as empty text.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns the SELECT that fetches one table's rows for corpid and organ that changed since
        /// lastdate, or an empty string for an unknown tbname. Placeholder numbers do not mean the
        /// same thing in every case. Most cases pass corpid, organ, lastdate, nowdate as {0} to
        /// {3}, but several pass only lastdate as {0}, vip_integral_set uses {0}=organ and
        /// {1}=lastdate, and vip_bags uses {1}=lastdate. Check each case's argument list before
        /// editing its text.
        /// </summary>
        public string MakeDataSQL(string corpid, string organ, string posid, string tbname, string lastdate, string nowdate)
        {
            string SQL = string.Empty;
            // corpid, organ, posid and lastdate are escaped before use; nowdate is not escaped.
            // Because posid and organ are escaped the same way, the later posid == organ tests
            // compare like with like.
            corpid = EscapeSql(corpid);
            organ = EscapeSql(organ);
            posid = EscapeSql(posid);
            lastdate = EscapeSql(lastdate);
            // Matching is on the lower-cased name, so "SELL_DATA" and "sell_data" pick the same
            // query.
            switch (tbname.ToLower())
            {
                case "sys_depart":
                    // Uses a strict moditime > lastdate here, so rows stamped exactly at lastdate
                    // are not returned again. Many other cases use >=.
                    SQL = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(ORGAN) AS ORGAN,RTRIM(CODE) AS CODE,NAME,GRADE,NATURE,ACREAGE,SELLERS,STATE,BRANCH_ID,PERIOD,IFPROCESS,ORGAN_CODE
							from SYS_DEPART WHERE CORPID='{0}' AND organ='{1}' and moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "sys_organ":
                    // Filters on corpid and moditime only, so every organ of the company is
                    // returned. organ is passed but not referenced.
                    SQL = string.Format(@"select CORPID,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN,ifnull(branch_id,'') as branch_id 
                            from SYS_ORGAN where corpid='{0}' and moditime>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "sys_token":
                    SQL = string.Format(@"select * from SYS_TOKEN where corpid='{0}' and organ='{1}' and moditime>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "code_list":
                    SQL = string.Format(@"select 
	CODE_LIST.CORPID,
	CODE_LIST.CLASS,
	CODE_LIST.CODE,
	CODE_LIST.NAME,
	CODE_LIST.UNIT,
	CODE_LIST.OPTION1,
	CODE_LIST.OPTION2,
	CODE_LIST.OPTION1_C,
	CODE_LIST.OPTION2_C,
	CODE_LIST.OPTION3_C,
	CODE_LIST.OPTION4_C,
	CODE_LIST.OPTION5_C,
	CODE_LIST.STATE,
	CODE_LIST.NOTES
from code_list 
where code_list.moditime>='{2}' 
AND code_list.corpid='{0}'", corpid, organ, lastdate);
                    break;
                case "runninginfo":
                    // Rows must match corpid, organ and the moditime bound together.
                    SQL = string.Format(@"select
	RUNNINGINFO.CORPID,
	RUNNINGINFO.ORGAN,
	RUNNINGINFO.CLASS,
	RUNNINGINFO.CODE,
	RUNNINGINFO.NAME,
	RUNNINGINFO.UNIT,
	RUNNINGINFO.OPTION1,
	RUNNINGINFO.OPTION2,
	RUNNINGINFO.OPTION1_C,
	RUNNINGINFO.OPTION2_C,
	RUNNINGINFO.OPTION3_C,
	RUNNINGINFO.OPTION4_C,
	RUNNINGINFO.OPTION5_C,
	RUNNINGINFO.STATE,
	RUNNINGINFO.NOTES
from RUNNINGINFO
where RUNNINGINFO.moditime>='{2}'
and RUNNINGINFO.organ='{1}'
and RUNNINGINFO.CORPID='{0}'", corpid, organ, lastdate);
                    break;
                case "comm_sort":
                    SQL = string.Format(@"select CORPID,CODE,NAME,SALE_TAX,REMARK,JDL_DK,JDL_SJ,JKV_HYJ,DISCOUNT,PIVOTS,DAYOUT from comm_sort where corpid='{0}' and moditime>='{2}' ", corpid, organ, lastdate); ;
                    break;
                case "commodity":
                    // Returns each commodity once per department of this organ whose nature is M1,
                    // M2 or M4 and that has a sell_data row for it. A row counts as changed when
                    // either the commodity or the sell_data row was modified after lastdate. Each
                    // price prefers the sell_data value and falls back to the commodity value when
                    // that value is null or not positive. For example, a sell_data price of 0 with
                    // a commodity price of 5.00 yields 5.00. The STATE CASE is evaluated top-down
                    // and the first matching branch wins, so the style and nature checks override
                    // any stored state.
                    SQL = string.Format(@"select
	RTRIM(COMMODITY.CORPID) AS CORPID,
	RTRIM(COMMODITY.CODE) AS CODE,
	RTRIM(SELL_DATA.DEPART) as DEPART,
	ifnull(COMMODITY.NAME,'') as NAME,
	COMMODITY.SPEC,
	COMMODITY.SORT,
	COMMODITY.UNIT,
	(case when sell_data.costprice<=0 or sell_data.costprice is null then COMMODITY.COSTPRICE else sell_data.costprice end) AS COSTPRICE,
	(case when sell_data.price<=0 or sell_data.price is null then COMMODITY.PRICE else sell_data.price end) as PRICE,
	(case when sell_data.memprice<=0 or sell_data.memprice is null then COMMODITY.MEMPRICE else sell_data.memprice end) as MEMPRICE,
	(CASE WHEN SELL_DATA.BATCHPRICE<=0 or sell_data.batchprice is null THEN COMMODITY.BATCHPRICE ELSE SELL_DATA.BATCHPRICE END) AS BATCHPRICE,
	COMMODITY.TRADEPRICE,
	COMMODITY.PROVIDER,
	-- (case when ifnull(sell_data.PRODUCER,'')='' then commodity.PRODUCER else sell_data.PRODUCER end) as PRODUCER,/*收银机上没有这个字段*/
	COMMODITY.NATURE,
	IFNULL(COMMODITY.SPELL,'') as SPELL,
	COMMODITY.STYLE,
	(case when commodity.style in (4,8,9) or sell_data.style in (4,8,9) then '禁用' 
		  when commodity.nature='散货进货码' then '禁用'
		  when commodity.state in ('删除','禁用') then commodity.state
		  when ifnull(sell_data.state,'') in ('撤柜') then sell_data.state 
		  when ifnull(commodity.state,'') not in ('正常','禁用','撤柜','删除','撤场') then '正常'
		  when commodity.nature like '联营%' and exists(select 1 from contract_organ,contract where contract.provider=commodity.provider and contract_organ.id=contract.id and contract_organ.organ='{1}' and contract_organ.state='禁用') then '撤场'
		  else COMMODITY.STATE 
		end) AS STATE,
	COMMODITY.IFSALE,
	COMMODITY.JJFS,
	COMMODITY.MARK,
	SELL_DATA.SALEADD,
	IFNULL(SELL_DATA.SFLAG,1) AS SFLAG
from commodity,sell_data,sys_depart
where 
	(commodity.moditime>'{2}' or sell_data.moditime>'{2}')
	and commodity.code=sell_data.code
	and sys_depart.organ='{1}'
	and sell_data.depart=sys_depart.code
	and sys_depart.nature in ('M1','M2','M4')
	and commodity.corpid='{0}'
	and sell_data.corpid='{0}'
	and sys_depart.corpid='{0}'
", corpid, organ, lastdate, nowdate);
                    break;
                case "commodity_chi":
                    // This and the next few cases bind only lastdate as {0} and filter by moditime
                    // alone, with no corpid or organ condition.
                    SQL = string.Format(@"select corpid,id,code,amount,present_amou from commodity_chi where moditime>'{0}'", lastdate);
                    break;
                case "commodity_size":
                    SQL = string.Format(@"select corpid,code,bar_no,bar_spec,size,color,costprice,price,memprice,batch_price,remark,state from commodity_size where moditime>='{0}'", lastdate);
                    break;
                case "commodity_acc":
                    SQL = string.Format(@"select corpid,billid,code,no,item,message,spec,doseage,storage,eating,producer,provider,operator,verifier,state,type,bill_type,recdate from commodity_acc where moditime>='{0}'", lastdate);
                    break;
                case "commodity_spec":
                    SQL = string.Format(@"select CORPID,CODE,AMOUNT,PRICE,MEMPRICE,STATE,REMARK,KD from commodity_spec where moditime>='{0}'", lastdate);
                    break;
                case "comm_barcode":
                    // Filtered by corpid and a strict moditime > lastdate; organ is passed but not
                    // referenced.
                    SQL = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(BARCODE) AS BARCODE,RTRIM(CODE) AS CODE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_BARCODE
where comm_barcode.corpid='{0}' and comm_barcode.moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "comm_uncode":
                    SQL = string.Format(@"select rtrim(CORPID) AS CORPID,RTRIM(UNCODE) AS UNCODE,RTRIM(CODE) AS CODE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_UNCODE
where comm_uncode.corpid='{0}' and comm_uncode.moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "shop_stock":
                    // Filtered by organ and moditime only; corpid is passed but not referenced.
                    SQL = string.Format(@"select corpid,organ,depart,code,accdate,amount,sum_cost,sum_price,nums,validate,min_accdate,max_accdate,min_validate,max_validate,provider,jyfs,state,kd from shop_stock
where shop_stock.moditime>='{2}' and organ='{1}'", corpid, organ, lastdate, nowdate);
                    break;
                case "pop_info":
                    // STARTTIME and ENDTIME are normalised: an empty value or a length outside 5
                    // to 8 becomes '00:00' or '23:59', and a full-width colon is replaced with
                    // ':'. For example, '8：30' has length 4 and becomes '00:00', while '08：30'
                    // becomes '08:30'. Only rows whose enddate or moditime falls within the last
                    // three months are kept. A row also needs one of these: it belongs to this
                    // organ, its depart is one of the organ's departments, it has one of the
                    // listed card bill types with depart equal to organ, or it has one of the two
                    // listed bill types.
                    SQL = string.Format(@"select 
	POP_INFO.KD as ID,
	CORPID,
	BILLID,
	VIP_TYPE,
	ORGAN,
	DEPART,
	CODE,
	SPEC_PRICE,
	AGIO,
	STARTDATE,
	(case when ifnull(pop_info.starttime,'')='' or length(pop_info.starttime)<5 or length(pop_info.starttime)>8 then '00:00' else replace(pop_info.starttime,'：',':') end) as STARTTIME,
	ENDDATE,
	(case when ifnull(pop_info.endtime,'')='' or length(pop_info.endtime)<5 or length(pop_info.endtime)>8 then '23:59' else replace(pop_info.endtime,'：',':') end) as ENDTIME,
	MINAMOU_BUY,
	MAXAMOU_BUY,
	AMOUNT,
	LOW_AGIO,
	SUM_SELL,
	SPFW,
	(case when bill_type='刷卡优惠促销' and ifnull(type,'')='' then '商品折扣' else type end)  as TYPE,
	STATE,
	BILL_TYPE,
	KD,
	REMARK
from pop_info 
where 
	moditime>='{2}'
	and corpid='{0}'
	and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month))
	and (pop_info.organ='{1}'
			or exists(select 1 from sys_depart depart where depart.corpid='{0}' and depart.organ='{1}' and depart.code=pop_info.depart)
			or (pop_info.bill_type in ('会员卡类折扣促销','刷卡优惠促销','会员卡类返利') and pop_info.depart='{1}') or pop_info.bill_type='收银机商品设置' or pop_info.bill_type='商品捆绑促销单xxxx')", corpid, organ, lastdate, nowdate);
                    break;
                case "integral_info":
                    // Same organ or department rule as pop_info, but the enddate window is one
                    // month and there is no moditime alternative.
                    SQL = string.Format(@"select CORPID,BILLID,VIP_TYPE,ORGAN,DEPART,CODE,SPEC_PRICE,AGIO,STARTDATE,STARTTIME,ENDDATE,ENDTIME,MINAMOU_BUY,MAXAMOU_BUY,AMOUNT,LOW_AGIO,SUM_SELL,SPFW,TYPE,BILL_TYPE,REMARK,KD from integral_info
						where moditime>='{2}' and enddate>=date_add(now(),interval -1 month) and corpid='{0}' and (organ='{1}' or depart in (select code from sys_depart where sys_depart.organ='{1}'))", corpid, organ, lastdate);
                    break;
                case "getfree_info":
                    // Keeps rows for this organ or its departments that are changed since
                    // lastdate. They must also have an enddate or moditime within the last three
                    // months.
                    SQL = string.Format(@"select corpid,billid,organ,depart,code,vip_type,unit,type,startdate,enddate,amount,sum_sell,max_amou,send_code,send_amou,send_price,parm,remark,bill_type,kd,tick from getfree_info
						where corpid='{0}' and (organ='{1}' or depart in (select code from sys_depart where sys_depart.organ='{1}')) 
							and moditime>='{2}' and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month)) ", corpid, organ, lastdate);
                    break;
                case "framecomm_info":
                    SQL = string.Format(@"select corpid,organ,billid,code,frame,num_row,num_column,no,startdate,enddate,manager,bill_type,kd,remark from framecomm_info
						where moditime>='{2}' and organ='{1}' ", corpid, organ, lastdate);
                    break;
                case "salefq_info":
                    SQL = string.Format(@"select corpid,id,billid,ifnull(organ,'') as organ,depart,code,vip_type,stype,ttype,unit,sum_sell,money_pre,max_amou,startdate,starttime,enddate,endtime,parm,state,type,spfw,bill_type,kd,remark from salefq_info
						where moditime>='{2}' and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month)) and corpid='{0}' and organ='{1}'  ", corpid, organ, lastdate);
                    break;
                case "d_datadel":
                    // Reached with lastdate in whatever form the caller passed, because
                    // DownloadDataSQL skips reformatting for this table.
                    SQL = string.Format(@"select KD as ID,CORPID,TBNAME,DEPART,CODE,STATE,KD 
from d_datadel where d_datadel.moditime>'{2}' and d_datadel.corpid='{0}'  ", corpid, organ, lastdate, nowdate);
                    break;
                case "campus_list":
                    SQL = string.Format(@"select corpid,card_face,name,mobile,state,remark from campus_list where moditime>='{0}'", lastdate);
                    break;
                case "sh_scale":
                    // Has no moditime filter, so every download returns all rows for the company
                    // whose serverid equals organ.
                    SQL = string.Format(@"select CORPID,CODE,NAME,IPADDRESS,TYPE,LASTDATE,SORT,STATE,SERVERID from sh_scale where corpid='{0}' and serverid='{1}'", corpid, organ);
                    break;
                case "sh_tld":
                    SQL = string.Format(@"select plu,corpid,code,zh,pz,cfwb,taxno,bzq,tjq,gdzl,jjfs,gjbz,0 as dzbz from sh_tld where sh_tld.moditime>='{0}'", lastdate);
                    break;
                case "sell_data":
                    // Same three-table join and M1/M2/M4 department filter as the commodity case,
                    // but with >= on both moditime tests.
                    SQL = string.Format(@"select
	sell_data.KD AS ID,
	SELL_DATA.CORPID,
	rtrim(SELL_DATA.DEPART) as DEPART,
	rtrim(SELL_DATA.CODE) as CODE,
	SELL_DATA.ACCDATE,
	SELL_DATA.COSTPRICE,
	SELL_DATA.PRICE,
	SELL_DATA.MEMPRICE,
	SELL_DATA.BATCHPRICE,
	SELL_DATA.Emphases,
	SELL_DATA.modiprice,
	SELL_DATA.ordersite,
	SELL_DATA.ordertype,
	SELL_DATA.style,
	SELL_DATA.sale_start,
	SELL_DATA.sale_end,
	SELL_DATA.Sale_amount,
	SELL_DATA.Sum_price,
	SELL_DATA.ave_sale,
	SELL_DATA.safeday,
	SELL_DATA.period,
	SELL_DATA.leadtime,
	SELL_DATA.coefficient,
	SELL_DATA.min_stock,
	SELL_DATA.max_stock,
	SELL_DATA.moditime_fd,
	SELL_DATA.Sale_profit,
	SELL_DATA.EnterDate,
	SELL_DATA.Provider,
	SELL_DATA.STOCK_START,
	SELL_DATA.STOCK_END,
	SELL_DATA.NATURE,
	SELL_DATA.MAST_STOCK,
	SELL_DATA.SALEADD,
	SELL_DATA.STATE,
	SELL_DATA.OPERATOR
FROM SELL_DATA,SYS_DEPART,COMMODITY
WHERE 
	(SELL_DATA.MODITIME>='{2}' OR COMMODITY.MODITIME>='{2}')
	AND COMMODITY.CODE=SELL_DATA.CODE
	AND SYS_DEPART.organ='{1}'
	and SELL_DATA.CORPID='{0}' AND SYS_DEPART.CORPID='{0}'
	AND SELL_DATA.DEPART=SYS_DEPART.CODE
	AND SYS_DEPART.NATURE IN ('M1','M2','M4')", corpid, organ, lastdate, nowdate);
                    break;
                case "seller":
                    SQL = string.Format(@"select CORPID,ORGAN,CODE,NAME,ADMI_DEPART,ZGCODE,MANAGER,STATE,REMARK from seller where corpid='{0}' and organ='{1}' and moditime>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "receiver":
                    // For one hard-coded CORPID value, the password comes from OPERATOR_PASS when
                    // a cashier row exists for the organ stored under SYSTEM_CONFIG code 'MS';
                    // otherwise RECEIVER.PASSWORD is used. An empty STATE is sent as '正常'.
                    SQL = string.Format(@"select 
	RECEIVER.CORPID,
	RECEIVER.CODE,
	RECEIVER.NAME,
	(case when RECEIVER.CORPID='502041' THEN IFNULL(OPERATOR_PASS.PASSWORD,RECEIVER.PASSWORD) ELSE RECEIVER.PASSWORD END) as PASSWORD,
	RECEIVER.PUR_ORDER,
	RECEIVER.ADMI_DEPART,
	RECEIVER.REMARK,
	(CASE WHEN IFNULL(RECEIVER.STATE,'')='' THEN '正常' else RECEIVER.STATE END) as STATE,
	RECEIVER.MOREITEM
from RECEIVER LEFT JOIN OPERATOR_PASS ON OPERATOR_PASS.CODE=RECEIVER.CODE AND OPERATOR_PASS.ORGAN=(SELECT MESSAGE FROM SYSTEM_CONFIG WHERE CODE='MS') AND OPERATOR_PASS.NATURE='收银员'
WHERE RECEIVER.CORPID='{0}' AND RECEIVER.MODITIME>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "receiver_pur":
                    // RECEIVER is aliased as RECEIVER_PUR and left-joined to the real RECEIVER_PUR
                    // on code. PUR_GRADE is taken from the first receiver_pur row whose code
                    // equals this receiver's pur_order and whose PUR_GRADE passes the length test.
                    // It falls back to the receiver's own RECEIVER_PUR row otherwise.
                    SQL = string.Format(@"select
	RECEIVER_PUR.CORPID,
	RECEIVER_PUR.CODE,
	IFNULL((SELECT receiver_group.PUR_GRADE  FROM receiver_pur receiver_group WHERE RECEIVER_PUR.pur_order=receiver_group.code and receiver_group.code<>'' AND receiver_group.PUR_GRADE IS NOT NULL AND LENGTH(receiver_group.PUR_GRADE)>40000 LIMIT 1),receiver_pur1.PUR_GRADE) AS PUR_GRADE,
	RECEIVER_PUR1.REMARK
FROM RECEIVER RECEIVER_PUR LEFT JOIN RECEIVER_PUR RECEIVER_PUR1 ON RECEIVER_PUR1.CODE=RECEIVER_PUR.CODE
WHERE RECEIVER_PUR.CORPID='{0}' AND (RECEIVER_PUR.MODITIME>='{2}' OR RECEIVER_PUR1.MODITIME>='{2}')", corpid, organ, lastdate, nowdate);
                    break;
                case "poslist":
                    // When posid equals organ, the LIKE pattern is '%', so every POS of this
                    // server is returned. Otherwise only posid is matched, and any % or _ inside
                    // it still acts as a wildcard.
                    SQL = string.Format(@"select CORPID,PosID,Ipaddress,MAC,GUID,Code,Area,RegCode,ServerID,Type,dbname,LastDate,NowDate,Remark,Statu,Down from poslist where corpid='{0}' and serverid='{1}' and posid like '{3}' and moditime>='{2}'", corpid, organ, lastdate, posid == organ ? "%" : posid);
                    break;
                case "batch_client":
                    SQL = string.Format(@"select corpid,code,name,balance,paytime,balatime,baladay,keep_amou,credit_amou,credit,address,reg_money,lience,sendto,corporation,linkman,postcode,fax,phone,handset,bp,email,bank,account,domain,ratepaying,taxnum,manager,ent_type,ent_nature,note,saleto,markets,batches,sales,area1,area2,trucks,cansend,requirer,remark,operator,recdate,state,depart,thfs,kpj,send_tax,ifadd_comm,sort,grade,provider,organ_code from batch_client where moditime>='{0}'", lastdate);
                    break;
                case "client_comm":
                    SQL = string.Format(@"select corpid,organ,client,code,price,last_price,remark,kd from client_comm where moditime>='{0}' and organ='{1}'", lastdate, organ);
                    break;
                case "posetup":
                    // Has no moditime filter, so the selected setup rows are returned in full on
                    // every download. The same value fills both the posid pattern and the serverid
                    // comparison.
                    SQL = string.Format(@"select posid,item,value from posetup where posid like '{0}' or posid in (select posid from poslist where serverid='{0}')", posid == "organ" ? "%" : posid);
                    break;
                case "keymap":
                    // Three parts are joined with UNION ALL for the POS matched by the posid
                    // pattern. The first gives the shared '通用模板' key rows to every POS that has no
                    // keymap row with keycode above 0; it has no moditime test, so it repeats on
                    // every run. The second gives each POS its own keymap rows changed since
                    // lastdate. The third adds KEY_FUNCTION entries that the POS keymap lacks,
                    // with keycode 0 and an empty keytag. ID is POSID, '->', CODE, e.g. 'P01->F1'.
                    SQL = string.Format(@"
select
	concat(RTRIM(POSLIST.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	POSLIST.CORPID,
	POSLIST.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	KEYMAP.KEYCODE,
	KEYMAP.KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEYMAP,POSLIST
WHERE POSLIST.CORPID='{0}'
	AND POSLIST.SERVERID='{1}'
	AND POSLIST.POSID LIKE '{3}'
	AND KEYMAP.CORPID='{0}'
	AND KEYMAP.POSID='通用模板'
	AND NOT EXISTS(SELECT 1 FROM KEYMAP K1 WHERE K1.posid=poslist.posid and k1.keycode>0)
UNION ALL
SELECT
	concat(RTRIM(KEYMAP.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	KEYMAP.CORPID,
	KEYMAP.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	KEYMAP.KEYCODE,
	KEYMAP.KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEYMAP,POSLIST
WHERE POSLIST.CORPID='{0}'
	AND POSLIST.SERVERID='{1}'
	AND POSLIST.POSID LIKE '{3}'
	AND KEYMAP.CORPID='{0}'
	AND POSLIST.POSID=KEYMAP.POSID
	AND (KEYMAP.MODITIME>'{2}' OR POSLIST.MODITIME>'{2}')
UNION ALL
select
	concat(RTRIM(poslist.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	KEYMAP.CORPID,
	POSLIST.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	0 AS KEYCODE,
	'' AS KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEY_FUNCTION KEYMAP,POSLIST
WHERE POSLIST.CORPID='{0}'
	AND POSLIST.SERVERID='{1}'
	AND POSLIST.POSID LIKE '{3}'
	AND NOT EXISTS(SELECT 1 FROM KEYMAP K1 WHERE K1.POSID=POSLIST.POSID AND K1.CODE=KEYMAP.CODE)
	AND (KEYMAP.MODITIME>'{2}' OR POSLIST.MODITIME>'{2}')
", corpid, organ, lastdate, organ == posid ? "%" : posid, nowdate);
                    break;
                case "vip_type":
                    SQL = string.Format(@"select TYPE,NAME,NATURE,DISC,STYLE,MEMDAY,BIRTH_CONFIG,NOTES from vip_type where vip_type.moditime>='{0}'", lastdate);
                    break;
                case "wkq_type":
                    SQL = string.Format(@"select ID,NAME,NATURE,CARD_MONEY,STARTDATE,ENDDATE,TYPE from wkq_type where wkq_type.moditime>='{0}'", lastdate);
                    break;
                case "wkq_rule":
                    SQL = string.Format(@"select CORPID,BILLID,ORGAN,CODE,NAME,STARTDATE,STARTTIME,ENDDATE,ENDTIME,AGIO,AMOUNT,INTEGRAL_PRE,PRICE,SUM_SELL,SEND_AMOU,MINAMOU_BUY,MAXAMOU_BUY,TYPE,BILL_TYPE,KD,REMARK from wkq_rule where wkq_rule.moditime>='{0}'", lastdate);
                    break;
                case "vip_customers":
                    // NAME is cut to its first 10 characters and ID_CARD to 18, with a null
                    // ID_CARD sent as ''.
                    SQL = string.Format(@"select ID,substring(NAME,1,10) as NAME,ID_TYPE,substring(ifnull(ID_CARD,''),1,18) as ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,ifnull(MOBILE,'') as MOBILE,HOMEPHONE,FAX,EMAIL,PLATE_NO,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark from vip_customers where vip_customers.moditime>='{0}'", lastdate);
                    break;
                case "vip_integral_set":
                    // The first part sends this organ's own settings changed since lastdate. The
                    // second part adds a row for each comm_sort code that has no exact setting.
                    // Its values come from the setting whose sort is the longest prefix of the
                    // code, else 0. For example, code '010203' with settings for '01' and '0102'
                    // takes the '0102' values. Such a row is sent when the category or a matching
                    // prefix setting changed.
                    SQL = string.Format(@"select ORGAN,SORT,INTEGRAL_LINE,INTEGRAL,NOTES,STATE from vip_integral_set where organ='{0}' and moditime>='{1}'
union all
select
		'{0}',
		comm_sort.code,
		ifnull((select vip_integral_set.integral_line from vip_integral_set where comm_sort.code like concat(vip_integral_set.sort,'%') and vip_integral_set.organ='{0}' order by length(vip_integral_set.sort) desc limit 1 ),0) as integral_line,
		ifnull((select vip_integral_set.integral from vip_integral_set where comm_sort.code like concat(vip_integral_set.sort,'%') and vip_integral_set.organ='{0}' order by length(vip_integral_set.sort) desc limit 1 ),0) as integral,
		'',
		'正常'
	from comm_sort
	where (comm_sort.moditime>='{1}' or exists(select 1 from vip_integral_set v2 where v2.moditime>='{1}' and v2.organ='{0}' and comm_sort.code like concat(v2.sort,'%')))
		and not exists(select 1 from vip_integral_set v1 where v1.organ='{0}' and v1.sort=comm_sort.code)
", organ, lastdate);
                    break;
                case "vip_cards":
                    // valitime is replaced by the current server time for agent_type 'WX' cards.
                    SQL = string.Format(@"select BOOK_ID,CARD_ID,CARD_FACE,customer_id,card_type,AGENT_TYPE,vip_type,password,STARTDATE,ENDDATE,STOPDATE,OPERATOR,STATE,RECDATE,INTEGRAL_STATE,INTEGRAL,INTEGRAL_ALL,CARD_MONEY,ORGAN,remark,(case when agent_type='WX' then now() else valitime end) as valitime,LRC,ND from vip_cards where vip_cards.moditime>='{0}'", lastdate);
                    break;
                case "vip_bags":
                    // Only {1} is referenced, so organ is passed but unused and rows are filtered
                    // by moditime alone.
                    SQL = string.Format(@"select book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,nd from vip_bags where moditime>='{1}'", organ, lastdate);
                    break;
                case "system_config":
                    // Contains no placeholders, so the table is sent in full on every run, apart
                    // from the two excluded codes and rows whose message is 100 characters or
                    // longer.
                    SQL = @"select * from system_config where code not in ('Version_DB','ACC_ADC') and length(message)<100";
                    break;
                case "pos_config":
                    // posid equal to organ marks a server-wide download. It also sends SYSTEM
                    // window_config rows for the listed windows as organ 'ALL', and leaves out
                    // pos_config rows whose code such a window row already supplies.
                    if (posid == organ)
                    {
                        SQL = string.Format(@"select nd,corpid,organ,code,title,message,state from pos_config where moditime>='{0}'
	and not exists(select 1 from window_config where operator='SYSTEM' and `window` in ('w_poslist_main','w_bill_zjcx','w_bill_hycz','w_customer_editon','w_sspos_main') and window_config.code=pos_config.code)
union all
select nd,corpid,'ALL' as organ,code,title,message,state from window_config pos_config where operator='SYSTEM' and `window` in ('w_poslist_main','w_bill_zjcx','w_bill_hycz','w_bill_clientsell','w_customer_editon','w_sspos_main') and moditime>='{0}'", lastdate);
                    }
                    else
                    {
                        SQL = string.Format(@"select nd,corpid,organ,code,title,message,state from pos_config where moditime>='{0}'", lastdate);
                    }
                    break;
            }

            // The empty default is the signal DownloadDataSQL uses to skip a table.
            return SQL;
        }
    }
}
