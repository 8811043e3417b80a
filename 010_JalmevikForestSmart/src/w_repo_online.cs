/*
 * Detail form for stock queries that reads live figures through a shared HTTP connection. The
 * constructor connects synchronously and adds "本单数量" to RemoveItems. SetOtherInfo runs server SQL
 * for one code and fills the current sales, real-time stock and in-transit list items. Any failure
 * in SetOtherInfo is swallowed, so those items keep their earlier values.
 */
using System;
using System.Windows.Forms;
using Jalmevik;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// 库存查询
	/// </summary>
    public class w_repo_online : w_bill_detail
    {
        /// <summary>
        /// Set only by TryConnect. The finalizer aborts it and swallows any error, including the
        /// one raised when TryConnect never ran.
        /// </summary>
        public System.Threading.Thread thread1 = null;
        public w_repo_online()
        {
            OnlineConnetion();
            this.RemoveItems += "本单数量";
        }
        public void TryConnect()
        {
            thread1 = new System.Threading.Thread(new System.Threading.ThreadStart(OnlineConnetion));
            thread1.IsBackground = true;
            thread1.Start();
        }
        ~w_repo_online()
        {
            try
            {
                thread1.Abort();
            }
            catch
            {
            }
        }
        /// <summary>
        /// The ib_tryconnect flag blocks re-entry while a connection is being made.
        /// Program.onlineConn is created once, from zg's server name and port. If Connect fails,
        /// the exception leaves the flag true, so later calls skip the whole block.
        /// </summary>
        public void OnlineConnetion()
        {
            if (!ib_tryconnect)
            {
                ib_tryconnect = true;

                if (Program.onlineConn == null)
                {
                    Program.onlineConn = new HttpConnection();
                    Program.onlineConn.ServerName = Program.zg.ServerName;
                    Program.onlineConn.ServerPort = Program.zg.ServerPort;
                    if (!Program.onlineConn.Connect()) throw new Jalmevik.WarningException("服务器连接失败!");
                }

                ib_tryconnect = false;
            }
        }
        public override void SetRemoveItems()
        {
        }
        public override void SetOtherInfo(string as_code)
        {
            try
            {
                string ls_code = as_code == null ? string.Empty : as_code.Replace("'", "''");
                // Sales total for the code in this shop's departments, counting sales of the code
                // itself plus sales under each commodity_chi parent whose child row has this code,
                // each multiplied by that row's amount.
                string sql = string.Format(@"select isnull((select sum(sell_waste_day.amount) from sell_waste_day,shop_depart
	where sell_waste_day.code='{0}' and shop_depart.branch_id='{1}'
		and sell_waste_day.depart=shop_depart.code),0) + isnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,shop_depart,commodity_chi
	where commodity_chi.code='{0}' and sell_waste_day.code=commodity_chi.id and shop_depart.branch_id='{1}'
		and sell_waste_day.depart=shop_depart.code),0)", ls_code, Program.ShopCode);
                string ls_amount;
                if (this.ListItems.IndexOf("当前销量") >= 0 || this.ListItems.IndexOf("实时库存") >= 0)
                {
                    // Line breaks are stripped before parsing. With id_stock 120 and sales of 30,
                    // the form shows "30.00" for current sales and "90.00" for real-time stock.
                    ls_amount = Program.onlineConn.GetSQLResult(sql).Replace("\r", "").Replace("\n", "");
                    SetListItem("当前销量", Double.Parse(ls_amount).ToString("0.00"));
                    SetListItem("实时库存", (this.id_stock - decimal.Parse(ls_amount)).ToString("0.00"));
                }
                if (this.ListItems.IndexOf("在途数量") >= 0)
                {
                    // Adds verified order lines dated from today to verified sendapply lines from
                    // the last three days. The value is shown only when the result is a non-empty
                    // number.
                    sql = string.Format(@"select 
isnull((select sum(order_chi.amount) from order_chi(index id),order_fath(index busdate),shop_depart
	where order_fath.busdate>=convert(char(10),getdate(),102) 
        and order_fath.depart=shop_depart.code
        and shop_depart.branch_id='{1}'
		and order_fath.verifier is not null
		and order_fath.verifier<>''
		and order_chi.id=order_fath.id
		and order_chi.code='{0}'),0) + 
isnull((select sum(order_chi.amount) from sendapply_chi order_chi(index id),sendapply_fath order_fath(index busdate),shop_depart
	where order_fath.busdate>=convert(char(10),dateadd(day,-3,getdate()),102) 
        and order_fath.depart=shop_depart.code
        and shop_depart.branch_id='{1}'
		and order_fath.verifier is not null
		and order_fath.verifier<>''
		and order_chi.id=order_fath.id
		and order_chi.code='{0}'),0)", ls_code, Program.ShopCode);
                    ls_amount = Program.onlineConn.GetSQLResult(sql).Replace("\r", "").Replace("\n", "");
                    if (base_function.IsNumber(ls_amount) && ls_amount != string.Empty)
                        SetListItem("在途数量", Double.Parse(ls_amount).ToString("0.00"));
                }
            }
            catch
            {
            }
        }
    }
}
