/*
 * Prices sale lines and adjusts a bill's totals and rebates for a point-of-sale key handler,
 * working against the pop_info, commodity, salesitems and vip_cards tables through
 * iw_parent.iSQLConn. uf_getprice starts from the list price and lets member price, item
 * promotions, a store-wide discount and a member-type discount each replace the result when lower,
 * reporting which one won through ai_selltype. uf_setCents rounds the payable total to one decimal
 * and spreads the difference over line amounts in one transaction. uf_get_autofx totals a rebate
 * over the current Bill's items and returns SQL that credits it to a member card, leaving
 * execution to the caller.
 */
namespace Jalmevik.Forest.Maxpos
{
	using System;
	using System.Data;
	using System.Windows.Forms;
	using Jalmevik.Data;
	
	public partial class key_function
	{
		/// <summary>
		/// Returns the unit price to charge for ls_code at quantity ad_sum_amou, and sets as_price
		/// to the list price, as_memprice to the member price, ai_agio to the applied percentage
		/// and ai_selltype to the winning rule: 0 list or caller price, 1 member price, 2 fixed
		/// special price, 3 percentage promotion, 8 store-wide discount, 9 member-type discount.
		/// ai_selltype and ai_agio are reset first, so the caller always receives fresh values.
		/// </summary>
		public double uf_getprice(string ls_code, ref double as_price, ref double as_memprice, double ad_sum_amou, ref int ai_agio, ref int ai_selltype)
		{
			string sqlstr=string.Empty;
			double price=0;
			double sum_spec=0, minamou_buy=0, dw_amount=0;
            // Percentages are whole numbers, so 100 means no discount.
            int i_agio = 100;
            System.Data.IDataReader reader = null;
			double ldec_result = 0;
			
			ai_selltype = 0;
			ai_agio = 100;
			string nature = string.Empty;
			
			// If the promotion query finds no row, the caller's as_price stays the result.
			ldec_result = as_price;
			try{
				#region 查询商品现行价格
				// Picks at most one active promotion for the item: inside the date range, inside
				// the time window for the time-limited type, matching Bill.vip_type within a
				// comma-delimited list or open to everyone, with the quantity inside the min/max
				// range (a max of 0 becomes 999999). For the second-discount type the quantity
				// must also be a multiple of pop_info.amount, so quantity 4 with amount 2 passes
				// and 3 fails. A special price not below list price becomes 0, and an agio outside
				// 1..100 becomes 100.
				sqlstr = string.Format( @"select 
						commodity.price,
						(case when ifnull(pop_info.spec_price,0) >= commodity.price then 0 else pop_info.spec_price end),
						(case when ifnull(pop_info.agio,100) > 100 or ifnull(pop_info.agio,100)<=0 then 100 else ifnull(pop_info.agio, 100) end),
						commodity.memprice,
						ifnull(pop_info.MINAMOU_BUY,0),
						ifnull(pop_info.amount,0),
						commodity.nature
					from pop_info,commodity 
					where pop_info.code='{0}'
						and commodity.code='{0}'
						and pop_info.code=commodity.code
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价')
						and (pop_info.vip_type='' or (pop_info.vip_type like '%,{2},%' and '{2}'<>''))
						and (case when pop_info.bill_type='商品限时特价' then pop_info.endtime else '23:59' end)>=date_format(now(),'%H:%i')
						and (case when pop_info.bill_type='商品限时特价' then pop_info.starttime else '00:00' end)<=date_format(now(),'%H:%i') 
						and (case when pop_info.bill_type='商品二次打折' then {1} else 1 end) % (case when ifnull(pop_info.amount,0)<= 0 then 1 else pop_info.amount end) = 0
						and {1} >= ifnull(pop_info.MINAMOU_BUY,0)
						and {1} <= (case when ifnull(pop_info.maxamou_buy,0)<=0 then 999999 else pop_info.maxamou_buy end)
					order by (case when pop_info.bill_type='商品限时特价' then 0 else 1 end) asc,
							pop_info.MINAMOU_BUY desc,
							pop_info.spec_price asc limit 1;", uf_sqlquote(ls_code), ad_sum_amou.ToString(),uf_sqlquote(Bill.vip_type) );
				
				reader = iw_parent.iSQLConn.GetReader(sqlstr);
				if(reader.Read()) {
					price = reader.IsDBNull(0)?0:(double)reader.GetDecimal(0);
					sum_spec=reader.IsDBNull(1)?0:(double)reader.GetDecimal(1);
					i_agio = reader.IsDBNull(2)?100:reader.GetInt32(2);
					as_price =  price ;
					// A null member price falls back to the list price, so the member-price branch
					// below cannot fire.
					as_memprice = reader.IsDBNull(3)?price:(double)reader.GetDecimal(3);
					minamou_buy = reader.IsDBNull(4)?0:(double)reader.GetDecimal(4);
					dw_amount = reader.IsDBNull(5)?0:(double)reader.GetDecimal(5);
                    nature=reader.IsDBNull(6)?string.Empty:reader.GetString(6);
					ldec_result = price;
					if(i_agio > 100 || !(i_agio>0)) i_agio = 100;
				}
				reader.Close();
				#endregion
                //会员价
				if(Bill.vip != string.Empty && as_memprice > 0 && as_price > as_memprice && iw_parent.SYS.MempriceON == "YES") {
					ldec_result = as_memprice;
					ai_selltype = 1;
				}
				
				#region 查询特价促销
				// The fixed special price competes against the current result, which may already
				// be the member price.
				if(sum_spec > 0) {
					if(sum_spec < ldec_result) {
						ldec_result = sum_spec;
						ai_selltype = 2;
					}
				} else if (sum_spec == 0 && price > 0) {
                    // Prices above 5 round to one decimal, others to two: 12.50 at 85 gives
                    // 10.625, then 10.6; 3.99 at 85 gives 3.3915, then 3.39. At agio 100 sum_spec
                    // equals price, so nothing changes.
                    if (price > 5) {
                        sum_spec = Math.Round(price * i_agio * 0.01, 1);
                    } else {
                        sum_spec = Math.Round(price * i_agio * 0.01, 2);
                    }
					if(sum_spec < ldec_result) {
						ai_agio = i_agio;
						ldec_result = sum_spec;
						ai_selltype = 3;
					}
				}   else if (nature== "联营号"&&price==0) {
                    ai_agio = i_agio;
                    ai_selltype = 3;
				} else if(iw_parent.SYS.posetup["SYS_QCDZ"] =="YES") {
					#region [全场类型折扣] 有效性检查
					// This path is taken, for example, when the promotion query returned no row,
					// so price is still 0.
					string strAllCode = string.Empty;
					sqlstr = "select billid,agio from pop_info where code='全场打折' and pop_info.bill_type='商场全场折扣促销'\r\n" +
					         "and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') \r\n" +
					         "and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i') limit 1";
					reader = iw_parent.iSQLConn.GetReader(sqlstr);
					if(reader.Read()) {
						strAllCode = reader.IsDBNull(0)?string.Empty:reader.GetString(0);
						i_agio = reader.IsDBNull(1)?100:reader.GetInt32(1);
					}
					reader.Close();
					#endregion
					
					#region [全场类型折扣] 获取折扣及检查优先级
					// Only a real discount strictly between 0 and 100 is considered.
					if(strAllCode != string.Empty && i_agio > 0 && i_agio < 100) {
						sqlstr = string.Format("select 1 from pop_info where code='{1}' and bill_type='商场全场折扣促销'\r\n" +
						                       "and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') \r\n" +
						                       "and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i')",strAllCode,uf_sqlquote(ls_code) );
						if(!iw_parent.iSQLConn.Exists(sqlstr)) {
							// The list price is reread because price may still be 0 on this path.
							sqlstr = string.Format("select price from commodity where code='{0}'",uf_sqlquote(ls_code));
							price = iw_parent.iSQLConn.GetDouble(sqlstr);
	                        if (as_price > 5) {
	                            sum_spec = Math.Round(price * i_agio * 0.01, 1);
	                        } else {
	                            sum_spec = Math.Round(price * i_agio * 0.01, 2);
	                        }
							if(sum_spec < ldec_result) {
								ai_agio = i_agio;
								ldec_result = sum_spec;
								ai_selltype = 8;
							}
						}
					}
					#endregion
				}
				
				// The member-type discount runs only when no special or percentage price was
				// computed, the SYS_VIPZK switch is not "YES", and a member is on the bill.
				if(sum_spec == 0&&iw_parent.SYS.posetup["SYS_VIPZK"] !="YES"&&Bill.vip != string.Empty){
					#region 会员类型折扣促销
					// The rule's scope is matched by comparing pop_info.code against the item's
					// code, provider, sort or depart, or against a wildcard; for the sort scope a
					// trailing '%' turns the code into a prefix. The most specific scope wins,
					// then the lowest agio.
					sqlstr = string.Format(@"select pop_info.agio from pop_info,commodity
						where commodity.code='{0}' and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{1}'
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.endtime>=date_format(now(),'%H:%i')
							and pop_info.starttime<=date_format(now(),'%H:%i')
							and pop_info.agio>0 and pop_info.agio<=100
							and pop_info.vip_type is not null
							and pop_info.vip_type<>''
							and pop_info.vip_type like '%{2}%'
							and (case when pop_info.type='商品折扣' then commodity.code
								  when pop_info.type='供应商折扣' then commodity.provider
								  when pop_info.type='类别折扣' then commodity.sort
								  when pop_info.type='部门折扣' then commodity.depart
								  when pop_info.type='商场折扣' then '%' end) like concat(pop_info.code,case when pop_info.type='类别折扣' then '%' else '' end)
						order by 
							(case when pop_info.type='商品折扣' then 0
								  when pop_info.type='供应商折扣' then 1
								  when pop_info.type='类别折扣' then 2
								  when pop_info.type='部门折扣' then 3
								  when pop_info.type='商场折扣' then 9 end),
							pop_info.agio asc limit 1
							",uf_sqlquote(ls_code),iw_parent.SYS.Organ,uf_sqlquote(Bill.vip_type));
					i_agio = iw_parent.iSQLConn.GetInt32(sqlstr);
					if(i_agio > 0 && i_agio < 100) {
						sqlstr = string.Format("select price from commodity where code='{0}'",uf_sqlquote(ls_code));
						price = iw_parent.iSQLConn.GetDouble(sqlstr);
                        if (as_price > 5) {
                            sum_spec = Math.Round(price * i_agio * 0.01, 1);
                        } else {
                            sum_spec = Math.Round(price * i_agio * 0.01, 2);
                        }
						if(sum_spec < ldec_result) {
							ai_agio = i_agio;
							ldec_result = sum_spec;
							ai_selltype = 9;
						}
					}
					#endregion
				}
					#endregion
			} finally {
				// Closes whichever reader is still open if a query throws midway.
				if(reader != null)
				if(!reader.IsClosed) reader.Close();
			}
			#region 该商品有分销、或有会员折扣则加入分销
			// For a minimum-quantity promotion, existing salesitems rows of this bill and code
			// priced above amount × sum_spec are cut to that price and the excess moves into
			// discount. For example, amount 3, sum_sell 30 and sum_spec 8 add 6 to discount and
			// set sum_sell to 24; uf_refresh then reloads the display.
			if(minamou_buy > 0 && dw_amount <= 0) {
				sqlstr = string.Format("update salesitems set salesitems.discount = salesitems.discount + round(salesitems.sum_sell - salesitems.amount * {2},2)\r\n" +
				                       "					,salesitems.sum_sell = round(salesitems.amount * {2},2) ,salesitems.selltype={3}\r\n" +
				                       "				where salesitems.id={0} and salesitems.code='{1}' and salesitems.sum_sell > salesitems.amount * {2}",
				                       Bill.id.ToString(),uf_sqlquote(ls_code),sum_spec.ToString(),ai_selltype.ToString());
				iw_parent.iSQLConn.ExecuteTransaction(sqlstr);
				this.uf_refresh();
			}
			#endregion
			return ldec_result;
		}

		/// <summary>
		/// Counts suspended sales and shows that number on the t_suspend label of dw_cardid_info,
		/// hiding the label when there are none; returns the count.
		/// </summary>
		public int uf_show_suspend()
		{
			string sqlstr=string.Empty;
			int li_suspend=0;
			
			sqlstr = "select count(*) as rowx from sales where suspend=1";
			
			li_suspend = iw_parent.iSQLConn.GetInt32(sqlstr);
			if(li_suspend > 0  ) {
				iw_parent.dw_cardid_info.Modify("t_suspend.text='"+ li_suspend.ToString() + "'");
				iw_parent.dw_cardid_info.Modify("t_suspend.visible=1");
			} else {
				iw_parent.dw_cardid_info.Modify("t_suspend.visible=0");
			}
			return li_suspend;
		}
		
		#region uf_setCents 四舍五入并分摊(添加整单折让功能,同时修改为整单各行四舍五入并且分摊)
		/// <summary>
		/// Builds one SQL batch and runs it as a single transaction: it recomputes each line's
		/// discount as amount × price − sum_sell, forces a positive sum_price, and spreads
		/// pay_total's rounding difference over the lines. Returns 1 on success, or 0 with Errmsg
		/// set when the transaction fails.
		/// </summary>
		public int uf_setCents()
		{
			string sqlstr=string.Empty;
			System.Data.IDataReader reader = null;
			double dw_compare;
			int i_line=0;
			double dw_cents=0,dw_sum_sell=0,dw_cp_param=0,dw_temp=0;
			string ls_string = string.Empty;
			
			//添加or剔除整单折让(明细的数量或金额为0的，仍参与分摊，以避免明细金额不一致的情况，提交的时候又会被清除)
			//剔除整单折让
			sqlstr = string.Format ("update salesitems set discount=round(amount * price - sum_sell,2) where id={0};",Bill.id);
			//确保 sum_price > 0
			sqlstr += string.Format ("update salesitems set sum_price = sum_sell where id={0} and ifnull(sum_price,0)<=0;",Bill.id.ToString());
			
			// When paid equals pay_total, only the two reset statements run and pay_total is still
			// rounded afterwards.
			if(Bill.paid == Bill.pay_total) {
				//收款金额等于应收金额，不需要找零
			} else {
				// The rounding difference of the nudged total: a pay_total of 23.42 gives 23.421 −
				// 23.4 = 0.021.
				dw_compare = (double)(Bill.pay_total + 0.001M - Math.Round(Bill.pay_total + 0.001M,1));
				if(dw_compare != 0 ) {
					//pay_total进行四舍五入后，有差额
					dw_cents = iw_parent.iSQLConn.GetDouble("select sum(sum_sell) from salesitems where id={0} and sum_sell <> round(sum_sell,1) and selltype <> -1",new object[]{Bill.id.ToString()});
					if(dw_cents != 0)  {
						Bill.total =  Bill.total - (decimal)dw_compare ;
						ls_string = string.Format("select line_no,sum_sell from salesitems where id={0} and sum_sell <> round(sum_sell,1) and selltype <> -1 order by sum_sell asc",Bill.id.ToString());
						reader = iw_parent.iSQLConn.GetReader(ls_string);
						while(reader.Read()) {
							i_line = reader.GetInt32(0);
							dw_cp_param = (double)reader.GetDecimal(1);
							dw_temp = Math.Round(dw_cp_param / dw_cents * dw_compare,2);
							// A line under 0.10 whose share rounds to zero takes the whole
							// remainder, capped at its own amount, so small remainders still get
							// placed.
							if(dw_temp ==0 && dw_cp_param <0.10) dw_temp = dw_compare <= dw_cp_param ? dw_compare:dw_cp_param;
							dw_sum_sell = Math.Round(dw_cp_param - dw_temp,2);
							sqlstr += string.Format(@"update salesitems set sum_sell = {2} where id={0} and line_no={1};",Bill.id.ToString(), i_line.ToString(), dw_sum_sell.ToString("0.00") );
							dw_compare = Math.Round(dw_compare - dw_temp,2);
							if(dw_compare == 0) {
								break;
							}
						}
						reader.Close();
						// Any leftover is taken from the last line read, which gets a second
						// update in the batch.
						if(dw_compare != 0) { //分摊并没有完全分摊掉
							dw_sum_sell -= dw_compare;
							// Thrown outside the try below, so it reaches the caller instead of
							// setting Errmsg.
							if(dw_sum_sell <0|| !(i_line >0)) throw( new Exception("整单折扣折让分摊出错!")) ;
							sqlstr += string.Format(@"update salesitems set sum_sell = {2} where id={0} and line_no={1};",Bill.id.ToString(), i_line.ToString(), dw_sum_sell.ToString("0.00") );
						}
					}
				}
			}
			
			if(sqlstr != string.Empty) {
				try {
					iw_parent.iSQLConn.ExecuteTransaction(sqlstr) ;
					// pay_total is rounded only after the batch commits.
					Bill.pay_total = Math.Round(Bill.pay_total + 0.001M,1);
				} catch(Exception e) {
					Errmsg = e.Message;
					return 0;
				}
			}
			return 1;
		}
		#endregion
		
		#region f key eight key f11 key sum_cost 金额处理 ok
		
		#region f key 对磁卡处理 ok
		/// <summary>
		/// Debits a card through uf_debitcard with a fixed card-type string and empty remaining
		/// arguments.
		/// </summary>
		public int ue_key_magcard()
		{
			return this.uf_debitcard("提货卡","","");
		}
		
		/// <summary>
		/// Queries the same card type through uf_cardquery.
		/// </summary>
		public int ue_key_magquery()
		{
			return this.uf_cardquery("提货卡","",null,null);
		}
		
		#endregion
		
		#region  是否有点消费返利
		/// <summary>
		/// Returns SQL that records a consumption rebate for Bill.vip and credits the card, or an
		/// empty string when rebates are off, nothing is due, or the cashier declines. The mode
		/// comes from AUTOFX_FS. Throws when card entry is started but does not finish with 1.
		/// </summary>
		public string uf_get_autofx()
		{
			System.Data.IDataReader dr =null;
			string ls_sqlstr =string.Empty,ls_code =string.Empty,ls_code1=string.Empty;
			decimal ldec_mem_price,ldec_spec_price,ldec_minamou_buy;
			double ldec_fx_money =0,ldec_fx_money_tmp=0;
			decimal dw_amt=0;
			string ls_string=string.Empty;
			string ls_posid = string.Empty;
			int li_rtn=0;
			
			switch(iw_parent.SYS.AUTOFX_FS) {
				case "NO":
				case "no":
					return string.Empty;
				case "会员价返利":
					// Lists only items on the bill whose member price is positive and below list
					// price, with that member price as the rebate price and a minimum quantity of
					// 1.
					ls_sqlstr = string.Format(
						@"select 
	commodity.code,
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end),
	(case when ifnull(commodity.memprice,0) <= 0 or commodity.memprice>commodity.price then commodity.price else commodity.memprice end) as spec_price,
	1.00 as minamou_buy,
	commodity.memprice
from commodity 
where  exists(select 1 from salesitems where salesitems.id={0} and salesitems.code=commodity.code)
	and commodity.memprice>0 and commodity.price>commodity.memprice
	order by commodity.code asc;
",Bill.id.ToString());
					break;
                default://特价促销计算
					// Joins active rebate promotions. The exists filter on pop_info.code keeps
					// only bill items that have one, and each code's rows come highest spec_price
					// first.
					ls_sqlstr = string.Format(
						@"select 
	commodity.code,
	(case when ifnull(commodity.memprice,0) <= 0 then commodity.price else commodity.memprice end),
	(case when ifnull(pop_info.spec_price,0) <= 0 then (case when ifnull(commodity.memprice,0)<= 0 then commodity.price else commodity.memprice end) else pop_info.spec_price end) as spec_price,
	(case when ifnull(pop_info.spec_price,0) <= 0 then 0 else pop_info.minamou_buy end) as minamou_buy,
	commodity.memprice
from commodity left join pop_info on commodity.code=pop_info.code
	and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
	and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
	and pop_info.spec_price > 0
	and pop_info.bill_type='商品返利促销' 
where  exists(select 1 from salesitems where salesitems.id={0} and salesitems.code=pop_info.code)
	order by commodity.code asc,pop_info.spec_price desc;
",Bill.id.ToString());
					break;
			}
			
			dr = iw_parent.iSQLConn.GetTableReader(ls_sqlstr);
			while(dr.Read())
			{
				ls_code = dr.GetString(0);//商品编码
				ldec_mem_price = dr.GetDecimal(1);//会员价
				ldec_spec_price = dr.GetDecimal(2);//返利价
				ldec_minamou_buy = dr.GetDecimal(3);//最低购买量
				// Only the first row per code is used, which is the highest rebate price in the
				// promotion mode.
				if(ls_code == ls_code1) {
					//如果编码相同，跳过
				}	else {
					ls_code1 = ls_code;
					dw_amt = iw_parent.iSQLConn.GetDecimal("select sum(salesitems.amount) from salesitems where id={0} and code='{1}'",new object[] {Bill.id.ToString(),uf_sqlquote(ls_code1) });
					//该商品返利价和会员价不能均等于0
					if(ldec_spec_price == 0 && ldec_mem_price == 0) {
						continue;
					}
					// The promotion price applies once the billed quantity reaches its minimum,
					// otherwise the member price does. A rebate is the part of a line above amount
					// × price: 3 units sold for 30 against 8 yields 6.
					if(dw_amt >= ldec_minamou_buy && ldec_spec_price > 0) {
							ls_sqlstr = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
						where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= {3}",Bill.id.ToString(),uf_sqlquote(ls_code1),ldec_spec_price.ToString("0.00"),ldec_minamou_buy.ToString("0.00"));
					} else {
						if(ldec_mem_price == 0) {
							continue;
						}
							ls_sqlstr = string.Format(@"select sum(case when sum_sell / amount > {2} then sum_sell - amount * {2} else 0 end) from salesitems
						where salesitems.id={0} and salesitems.code='{1}' group by code having sum(salesitems.amount) >= 0",Bill.id.ToString(),uf_sqlquote(ls_code1),ldec_mem_price.ToString("0.00"));
					}
					ldec_fx_money_tmp = iw_parent.iSQLConn.GetDouble(ls_sqlstr);
					ldec_fx_money = ldec_fx_money + ldec_fx_money_tmp;
				}
			}
			dr.Close();
			//如果没有会员卡，但是可以返利时，那么弹出一个输入会员卡窗口
			if(Bill.vip == string.Empty && ldec_fx_money>0) {
				// OK starts card entry through uf_customerid(false); Cancel returns no SQL, so no
				// rebate is recorded.
				if(MessageBox.Show(iw_parent,"该笔消费可返" +ldec_fx_money.ToString("0.00")+"，按确认开始刷卡！\r\n按下ESC放弃返利！","询问",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1) == DialogResult.OK) {
                    li_rtn = this.uf_customerid(false);
					if(li_rtn != 1) throw(new Exception("用户取消"));
				}  else {
					return string.Empty;
				}
			}
			ls_string = string.Empty;
			if(ldec_fx_money == 0)
				return ls_string;
			// posid plus receipt serves as billid, acceptid and orderid of the card record.
			ls_posid = iw_parent.SYS.posid +" "+ Bill.receipt;
			ls_string = string.Format(@"insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)
					select
						now() as busdate,
						book_id,
						card_id,
						card_face,
						'{1}' as billid,
						'消费返利' as resume,
						'01' as nature,
						'{1}' as acceptid,
						{2} as sum_sell,
						{3} as money,
						1 as state,
						'{4}' as organ,
						'' as depart,
						'{5}' as posid,
						'{6}' as receid,
						'{7}' as receipt,
						'{1}' as orderid,
						uuid() as kd
					from vip_cards
					where vip_cards.card_id='{0}';
				",uf_sqlquote(Bill.vip),ls_posid,Bill.pay_total.ToString(),ldec_fx_money.ToString(),iw_parent.SYS.Organ,iw_parent.SYS.posid,iw_parent.SYS.receid,Bill.receipt);
			// At this point the string holds only the insert, so the replace duplicates it into
			// account_card_bak.
			ls_string += ls_string.Replace("account_card","account_card_bak");
			// The card balance grows by the same rebate amount that was inserted.
			ls_string += string.Format("update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';",uf_sqlquote(Bill.vip),ldec_fx_money.ToString());
			
			return ls_string;
		}
		#endregion
		
		#endregion
	}
}
