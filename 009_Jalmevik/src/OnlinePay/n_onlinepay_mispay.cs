/*
 * Authenticates a terminal: it looks up an active vip_depart row joined to sys_depart for the
 * given LogID, checks LogPass and the MAC allow-list, then copies the row's columns into the input
 * dictionary and sets ReturnCode to OK. When no connection is passed, it clones and opens one of
 * its own and disposes it afterwards.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay;
public class n_onlinepay_mispay : Jalmevik.OnlinePay.n_onlinepay
{
    /// <summary>
    /// 终端认证
    /// </summary>
    /// <param name="sqlca"></param>
    /// <param name="parm"></param>
    public override object Authen(Jalmevik.Forest.IForestConnection sqlca, object parm)
    {
        string ls_sql = String.Empty;
        g.xdic js_input = parm as g.xdic;
        g.xdic js_row = null;
        // lb_own records whether the connection was created here, so only such a connection is
        // disposed in the finally block.
        bool lb_own = sqlca == null;
        if (sqlca == null)
        {
            
            sqlca = UnimassService<Forest.ForestServer<Server.Token>>.sqlcnn.Clone() as Forest.IForestConnection;
            if(this is n_onlinepay_prinelix) sqlca.Database = "db" + UnimassService<Forest.ForestServer<Server.Token>>.sys_config["corpid"];
            sqlca.Open();
        }
        try
        {
        ls_sql = string.Format(@"select 
				'{0}' as corpid,
				sys_depart.organ,
				vip_depart.depart,
				vip_depart.password,
				vip_depart.money_type,
				vip_depart.maclist 
			from vip_depart,sys_depart
			where vip_depart.depart='{1}' 
				and vip_depart.state='正常'
				and sys_depart.code=vip_depart.depart", UnimassService<Forest.ForestServer<Server.Token>>.sys_config["corpid"], js_input.GetString("LogID").Replace("'", "''"));
        var ls_rows = sqlca.GetSQLJSon(ls_sql);
        if (ls_rows == null || !(ls_rows.Count > 0)) throw new WarningException("无效的用户编号!");
        js_row = ls_rows[0];
        if (js_row.GetString("password") != js_input.GetString("LogPass")) throw new WarningException("密码错误!");
        // MacList "%" admits any machine; otherwise at least one non-empty address from the
        // comma-separated Mac input must appear in the list, e.g. list "A,B" with input "C,B"
        // passes.
        if (js_row.GetString("MacList") != "%" && !js_row.GetString("MacList").Split(',').Intersect(js_input.GetString("Mac").Split(',')).Any(mac => mac != string.Empty)) throw new WarningException("未被授权的客户机");
        foreach (var kv in js_row)
        {
            js_input[kv.Key] = kv.Value;
        }
        if (js_input.GetString("money_type") == "%") js_input["nature"] = "'00','01','02'";
        js_input["ReturnCode"]="OK";
        return js_input;
        }
        finally
        {
            if (lb_own) (sqlca as IDisposable)?.Dispose();
        }
    }
}
