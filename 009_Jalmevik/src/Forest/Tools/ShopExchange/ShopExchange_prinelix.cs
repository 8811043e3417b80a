/*
 * Builds and runs SQL for a data exchange. It reads rows changed since a given time from
 * personnel, provider_pass or sys_device, looks up when data was last pushed for an organ and
 * table, and writes change headers with their details to a server database. Every string placed
 * inside a quoted SQL literal first goes through SqlText. UpdataToServer gathers all statements
 * into one script and runs it as a single transaction; if that fails, it saves the script under
 * the application's Temp folder and throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Jalmevik.Forest.Tools.ShopExchange
{
    /// <summary>
    /// 日杂管理的交换数据
    /// </summary>
    public class ShopExchange_prinelix : ShopExchange
    {
        /// <summary>
        /// Escapes text for a single-quoted SQL literal by doubling backslashes and quotes, so O'B\
        /// becomes O''B\\; null stays null and string.Format then inserts nothing.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public override List<g.xdic> GetSendSEObject(IForestConnection sc, string item, string lastdate)
        {
            string sql = string.Empty;
            List<g.xdic> rs = null;
            // The item name is matched case-insensitively. An unrecognised name leaves sql empty,
            // so the method returns null without querying, and a null item throws here.
            switch (item.ToUpper())
            {
                case "PERSONNEL":
                    // The first half of the union turns personnel deletions logged in D_DATADEL
                    // into rows with blank fields and the delete state, so receivers can remove
                    // them; the second half sends live rows of type 用户. Both halves keep the same
                    // column order, as UNION ALL requires, and >= resends rows stamped exactly at
                    // lastdate.
                    sql = string.Format(@"select
	PERSONNEL.CORPID,
	PERSONNEL.CODE,
	'' AS NAME,
	'' AS PASSWORD,
	NULL AS SEX,
	NULL AS ID_TYPE,
	NULL AS ID_CARD,
	NULL AS BIRTHDAY,
	NULL AS FOLK,
	NULL AS APPOINTMENT,
	NULL AS DEPARTMENT,
	NULL AS WORKPHONE,
	NULL AS HOMEPHONE,
	NULL AS MOBILE,
	NULL AS EMAIL,
	NULL AS QQ,
	NULL AS ADDRESS,
	NULL AS INDATE,
	NULL AS OUTDATE,
	'删除' AS STATE,
	(select message from system_config where code='MS') as ORGAN,
	'' REMARK,
	'' as OPERATOR,
	'' as NATURE,
	'' as APPNAME,
	'' as TYPE,
	'' as PUR_GROUP,
	'' as receive_group,
	null as RECDATE,
	PERSONNEL.MODITIME
from D_DATADEL PERSONNEL
WHERE PERSONNEL.TBNAME='personnel' AND PERSONNEL.STATE=1 AND PERSONNEL.MODITIME>='{0}'
UNION ALL
select
	PERSONNEL.CORPID,
	PERSONNEL.CODE,
	PERSONNEL.NAME,
	PERSONNEL.PASSWORD,
	PERSONNEL.SEX,
	PERSONNEL.ID_TYPE,
	PERSONNEL.ID_CARD,
	PERSONNEL.BIRTHDAY,
	PERSONNEL.FOLK,
	PERSONNEL.APPOINTMENT,
	PERSONNEL.DEPARTMENT,
	PERSONNEL.WORKPHONE,
	PERSONNEL.HOMEPHONE,
	PERSONNEL.MOBILE,
	PERSONNEL.EMAIL,
	PERSONNEL.QQ,
	PERSONNEL.ADDRESS,
	PERSONNEL.INDATE,
	PERSONNEL.OUTDATE,
	PERSONNEL.STATE,
	(select message from system_config where code='MS') as ORGAN,
	PERSONNEL.REMARK,
	PERSONNEL.OPERATOR,
	PERSONNEL.NATURE,
	PERSONNEL.APPNAME,
	PERSONNEL.TYPE,
	PERSONNEL.PUR_GROUP,
	ifnull(PERSONNEL.receive_group,'') as receive_group,
	PERSONNEL.RECDATE,
	PERSONNEL.MODITIME
from PERSONNEL
where PERSONNEL.moditime>='{0}' and PERSONNEL.type='用户'",
SqlText(lastdate));
                    break;
                case "PROVIDER_PASS":
                    sql = string.Format("select * from provider_pass where moditime>='{0}'", SqlText(lastdate));
                    break;
                case "SYS_DEVICE":
                    sql = string.Format("select CORPID,APPNAME,DEVID,DEVFACE,MARK,MODEL,IMEI,PHONE,MAC,IPADDRESS,UserId,UserName,state,remark,moditime,firstregist_time,lastlogin_time,losedate from sys_device where moditime>='{0}'", SqlText(lastdate));
                    break;
            }
            if (sql != string.Empty)
                rs = sc.GetSQLJSon(sql);
            return rs;
        }

        public override g.xdic GetPushApplicationDataTime(IForestConnection sc, g.xdic rs)
        {
            string sql = string.Empty;
            g.xdic obj = null;

            // organ and type are taken from the incoming row; nowdate is the database server's own
            // clock, formatted as yyyy-mm-dd hh:mm:ss.
            sql = string.Format("select moditime as lastdate,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from ms_updown where type='PushApplicationData' and depart='{0}' and tbname='{1}' limit 1", SqlText(rs.GetString("organ")), SqlText(rs.GetString("type")));
            List<g.xdic> t = sc.GetSQLJSon(sql);
            // No matching ms_updown row gives null rather than an empty object.
            if (t != null && t.Count > 0)
                obj = t[0];

            return obj;
        }

        public override bool UpdataToServer(IForestConnection hc, object[] obj1)
        {
            string sql = string.Empty;
            StringBuilder sbSQL = new StringBuilder();
            string fath_id = string.Empty;
            bool rs = false;
            //构造sql语句
            foreach (g.xdic fath in obj1)
            {
                // Entries that are null or have an empty id are skipped, but an element that is
                // not a g.xdic fails the cast in the loop.
                if (fath == null)
                    continue;
                fath_id = fath.GetString("id");
                if (fath_id == string.Empty)
                    continue;
                // Deleting the header and all details with this id before inserting means a resent
                // id replaces its old data instead of duplicating it.
                sql = string.Format("delete from {0}.datachange_fath where id='{1}';delete from {0}.datachange_chi where id='{1}';",
                    hc.Database, SqlText(fath_id));
                sbSQL.AppendLine(sql);
                sql = ForestJson.to_sql(fath, string.Format(hc.Database + ".datachange_fath"), "replace", "corpid,id,command,billid,organ,depart,export,import,client,parm,remark,operator,recdate");
                sbSQL.AppendLine(sql);

                // Keeps details whose amount lies strictly between -9999999 and 9999999 and whose
                // code is set, so an amount of 9999999 is dropped; detail must be an object array
                // or the cast throws.
                var chi1 = ((object[])fath["detail"]).Where(row => ((g.xdic)row).GetDecimal("amount") < 9999999
                    && ((g.xdic)row).GetDecimal("amount") > -9999999
                    && ((g.xdic)row).GetString("code") != string.Empty);
                // This set is used only for the date clean-up below; because it is a
                // lazy query over the same rows, removals made here are seen by the insert of
                // chi1.
                var chi = chi1;
                foreach (g.xdic row in chi ?? new object[0])
                {
                    if (row == null)
                        continue;
                    // A date is kept only if it parses and is exactly 10 characters long, a date
                    // with no time part; otherwise the key is removed from the row.
                    if (!Open.Usual.base_function.IsDateTime(row.GetString("makedate")) || row.GetString("makedate").Length != 10)
                        row?.Remove("makedate");
                    if (!Open.Usual.base_function.IsDateTime(row.GetString("expiredate")) || row.GetString("expiredate").Length != 10)
                        row?.Remove("expiredate");
                }

                sql = ForestJson.to_sql(chi1, string.Format(hc.Database + ".datachange_chi"), "", "id,line_no,code,barcode,amount,costprice,sale_price,makedate,expiredate");
                sbSQL.AppendLine(sql);
            }
            // All headers and details commit together or not at all.
            rs = hc.ExecuteSQLTransaction(sbSQL.ToString());
            if (!rs)
            {
                // fath_id here is the last id processed, and the prefix check keeps the saved
                // script inside Temp even when the id contains path segments.
                string tempDir = Path.GetFullPath(Jalmevik.NoName.ApplicationPath + @"\Temp\");
                string scriptPath = Path.GetFullPath(tempDir + fath_id + ".sql");
                if (scriptPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                    File.WriteAllText(scriptPath, sbSQL.ToString(), Encoding.Default);
                // Failure always ends in an exception, so a completed call returns true.
                throw hc.ex ?? new Exception(hc.ErrorMessage);
            }
            return rs;
        }
    }
}
