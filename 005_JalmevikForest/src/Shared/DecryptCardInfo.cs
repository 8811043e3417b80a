/*
 * Resolves a card string to a card_id present in vip_cards by trying the value as given, then
 * Maxvip.VipCard.DecodeVipNumber, then base_function.get_keyPress, and falls back to the input
 * when no candidate is found. One overload queries through SQLDbConnection.Exists, the other
 * through HttpConnection.GetSQLResult.
 */
using System;
using System.Linq;
using Jalmevik.Data;

namespace Jalmevik.Forest.Shared
{
	public class DecryptCardInfo
	{
		private static string EscapeSql(string value)
		{
			// Doubles single quotes, so a'b becomes a''b inside the quoted literal; null passes
			// through unchanged.
			return value == null ? value : value.Replace("'", "''");
		}

		public static string uf_get_keyPress(SQLDbConnection sqlconn,string as_source,string as_crypt="")
		{
            string ls_cardid = string.Empty;
            string ls_sql = string.Empty;
            // With "wusoft" in any letter case, both lookups are skipped and the get_keyPress
            // result is returned without a database check.
            if (as_crypt.ToLower() == "wusoft")
            {
            }
            else
            {
                ls_cardid = as_source;
                ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", EscapeSql(ls_cardid));
                if (sqlconn.Exists(ls_sql)) return ls_cardid;
                try
                {
                    ls_cardid = Maxvip.VipCard.DecodeVipNumber(as_source);
                    ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", EscapeSql(ls_cardid));
                    if (ls_cardid != string.Empty )
                    {
                        if (sqlconn.Exists(ls_sql)) return ls_cardid;
                    }                   
                }
                catch
                {
                    
                }
            }
            // If get_keyPress throws, ls_cardid stays empty, the last lookup is skipped, and
            // as_source comes back.
            try
            {
                ls_cardid = string.Empty;
                ls_cardid = base_function.get_keyPress(as_source);
                if (as_crypt.ToLower()=="wusoft")
                {
                    return ls_cardid;
                }
            }
            catch
            {
                
            }
            ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", EscapeSql(ls_cardid)); 
            if (ls_cardid != string.Empty )
            {
                if (sqlconn.Exists(ls_sql)) return ls_cardid;
            }             
			return as_source; 
		}

		public static string uf_get_keyPress(HttpConnection zg1,string as_source)
		{
			string ls_cardId="";
			string ls_sql="";			
			ls_cardId=as_source;
			ls_sql="select count(*) from vip_cards where card_id='"+EscapeSql(ls_cardId)+"'";
			// StartsWith("1") accepts a count of 1 but also 10 or 12; this overload catches
			// nothing, so an exception from either decoder reaches the caller.
			if (zg1.GetSQLResult(ls_sql).StartsWith("1")) return (ls_cardId);
			
            ls_cardId = Maxvip.VipCard.DecodeVipNumber(as_source);
            ls_sql = "select count(*) from vip_cards where card_id='" + EscapeSql(ls_cardId) + "'";
			if(zg1.GetSQLResult(ls_sql).StartsWith("1")) return (ls_cardId);			


            ls_cardId = base_function.get_keyPress(as_source);
            ls_sql = "select count(*) from vip_cards where card_id='" + EscapeSql(ls_cardId) + "'";
            if (zg1.GetSQLResult(ls_sql).StartsWith("1")) return (ls_cardId);


			return as_source; 	
		}
	}
}
