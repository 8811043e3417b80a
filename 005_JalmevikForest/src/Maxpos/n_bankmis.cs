/*
 * Runs a bank card terminal transaction from the POS side. GetBankmis picks a terminal-specific
 * subclass by type name and calls its InitTransParm. SetOperationType then shows the operation
 * chooser and parses the Parmin/Parmout JSON into optin (field name to width), jin (request
 * values) and optout. The SetXxx and ReadCreditcard steps fill jin, asking the cashier through
 * dialogs for original-transaction numbers or a card swipe, and put any failure text in Errmsg.
 * StartExecProcess in n_bankmis_str or n_bankmis_structure packs jin, calls the ref overload that
 * subclasses override, and unpacks the reply into jout, which CheckProcessResult tests;
 * uf_bankpay_print then splits the result file into receipt parts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 银联消费机 PC端接口 基类
    /// </summary>
    public class n_bankmis
    {
        /// <summary>
        /// Set by GetBankmis to the type name exactly as passed in, not upper-cased.
        /// </summary>
        public String BankType = string.Empty ;                                     //机具类型
        /// <summary>
        /// JSON text that may use single quotes; SetOperationType swaps them for double quotes
        /// before parsing, and GetBankConfig and several SetXxx methods test it by plain substring
        /// search.
        /// </summary>
        public string Parmin = string.Empty;                                        //调用参数
        public string Parmout = String.Empty;                                       //返回参数
        public string opList = String.Empty;                                        //选择分类
        /// <summary>
        /// Request values keyed like optin; SetOperationType rebuilds it with every key blanked,
        /// then the SetXxx steps fill it.
        /// </summary>
        public xdic jin = new xdic();                                               //调用参数
        public xdic jout = new xdic();                                              //返回参数
        public xdic dic = new xdic();                                               //参数配置
        public string OperationCode = string.Empty;                                 //操作码
        public string OperationType = string.Empty;                                 //调用类型
        public string DefaultType = string.Empty;                                   //默认交易类型
        public String Posid = string.Empty;                                         //机器编码
        public String Receid = string.Empty;                                        //收银员
        public String Receipt = String.Empty;                                       //流水号
        public string Errmsg = string.Empty;                                        //错误信息
        public double ad_pay = 0;                                                   //交易金额---用于签账业务
        /// <summary>
        /// Maps each request field name to its width as a numeric string; n_bankmis_str writes
        /// fields in this dictionary's key order, and SetMoney, SetLRC and uf_invoice read their
        /// lengths from it.
        /// </summary>
        public xdic optin = new xdic();                                             //调用参数配置
        /// <summary>
        /// Reply layout, field name to width, consumed in key order by n_bankmis_str to cut the
        /// reply into jout.
        /// </summary>
        public xdic optout = new xdic();                                            //返回参数配置
        /// <summary>
        /// Copy of the LRC value last written into jin by SetLRC.
        /// </summary>
        public string LRC = string.Empty;                                           //终止符
        /// <summary>
        /// Path read by uf_bankpay_print; a GetResultFile override is expected to fill it, since
        /// the base version leaves it untouched.
        /// </summary>
        public string ResultFile = string.Empty;                                    //结果文件
        public string SplitStr = string.Empty;                                      //签购单分割符

        /// <summary>
        /// Owner for every dialog shown here (operation chooser, card swipe, number entry); may
        /// stay null.
        /// </summary>
        public System.Windows.Forms.Form iw_parent = null;                          //弹出窗口父窗口

        /// <summary>
        /// 验证LRC
        /// </summary>
        public virtual bool CheckLRC()
        {
            if (Parmin.IndexOf("LRC") < 0) return true;
            return true;
        }

        /// <summary>
        /// 验证操作权限
        /// </summary>
        public bool CheckOperationEnabled(key_function fun, string opname = "")
        {
            return true;
        }

        /// <summary>
        /// 检查返回结果
        /// </summary>
        public virtual bool CheckProcessResult(string OperationType = "")
        {
            string ls_value = string.Empty;

            // Success is only the exact code "00"; any other value is a failure whose text is
            // taken from 返回码含义.
            ls_value = ForestJson.GetItem(jout, "返回码");

            if (ls_value != "00")
            {
                Errmsg = ForestJson.GetItem(jout,"返回码含义");

                return false;
            }
            
            return true;
        }

        public static n_bankmis GetBankmis(string as_type)
        {
            n_bankmis lnv_retvalue = new n_bankmis();
            // Matching uses the upper-cased argument; any name not listed returns null without
            // calling InitTransParm, so callers must check for null.
            switch (as_type.ToUpper())
            {
                case "建行百富": lnv_retvalue = new n_bankmis_jhbf();    break;
                case "捷文STR": lnv_retvalue = new n_bankmis_jwstr();  break;
                case "Mispos建行":
                case "MISPOS建行":
                    lnv_retvalue = new n_bankmis_misposccb(); break;
                case "Mispos":
                case "MISPOS":
                    lnv_retvalue = new n_bankmis_mispos(); break;
                case "银联商务":
                case "银联商务(新)":
                    lnv_retvalue = new n_bankmis_ylsw(); break;
                case "新利": lnv_retvalue = new n_bankmis_xl(); break;
                default: return null;

            }

            // The subclass keeps the original spelling of the argument, then its InitTransParm
            // sets up its own parameters; the returned string is ignored.
            lnv_retvalue.BankType = as_type;
            lnv_retvalue.InitTransParm();

            return lnv_retvalue;
        }

        /// <summary>
        /// 结果文件
        /// </summary>
        public virtual string GetResultFile(string as_type)
        {
            return string.Empty;
        }

        public virtual string InitTransParm()
        {
            return string.Empty;
        }

        /// <summary>
        /// 设置授权码 有风险
        /// </summary>
        public bool SetAuthorize()
        {
            if (!GetBankConfig("授权码")) return true;

            if (Parmin.IndexOf("授权码") < 0) return true;

            return true;
        }

        /// <summary>
        /// 设置终止符
        /// </summary>
        public virtual bool SetLRC()
        {
            string item_value = string.Empty;
            int li_length = 3;
            // The LRC entry in optin is its length in characters; no entry, or no LRC in Parmin,
            // means no LRC is sent.
            item_value = ForestJson.GetItem(optin, "LRC");

            if (item_value == string .Empty) return true;

            if (Parmin.IndexOf("LRC") < 0) return true;

            if (!base_function.IsNumber(item_value))
            {
                Errmsg = "参数LRC配置错误！";
                return false ;
            }

            li_length = int.Parse(item_value);
               
            item_value = string.Empty;
            // The value is the last li_length digits of a 17-character millisecond timestamp.
            // Example: at 10:15:30.482, length 3 gives "482" and length 6 gives "530482".
            item_value = System.DateTime .Now.ToString ("yyyyMMddHHmmssfff");
            item_value = item_value.Substring (item_value .Length - li_length);
            if (item_value != string.Empty) ForestJson.SetItem(jin, "LRC", item_value);
            
            LRC = item_value;

            return true;
        }

        /// <summary>
        /// 增加其他配置信息
        /// </summary>
        public virtual bool SetOtherInfo()
        {
            return true;
        }

        /// <summary>
        /// 设置交易金额
        /// </summary>
        public bool SetMoney()
        {
            return SetMoney(ad_pay);
        }

        /// <summary>
        /// 设置交易金额
        /// </summary>
        public bool SetMoney(double ld_pay)
        {
            int li_length = 12;
            string item_value= string.Empty;

            // The optin width for 交易金额 must be a number of at least 10; otherwise Errmsg is set
            // and nothing is written.
            item_value = ForestJson.GetItem(optin, "交易金额");
            if (item_value == string .Empty || !base_function.IsNumber(item_value))
            {
                Errmsg = "银联参数(交易金额)配置错误！";
                return false;
            }
            li_length = int.Parse(item_value);
               
            if (li_length < 10)
            {
                Errmsg = "银联参数(交易金额)配置错误！";
                return false;
            }

             // A subclass formats the amount itself by overriding SetMoney(string, double) and
             // returning true; the base overload returns false, so the default format below is
             // used.
             if (!SetMoney(BankType, ld_pay))
             {
                 // Amount in cents, left-padded with zeros to the configured width. Example: 12.5
                 // with width 12 becomes 1250, then "000000001250".
                 item_value = ((int)((decimal)Math.Round(ld_pay, 2) * 100m)).ToString();

                 // 钱数不够拼零补足
                 item_value = item_value.PadLeft(li_length, '0');
                 ForestJson.SetItem(jin, "交易金额", item_value);
             }

             return true;
          }

        public virtual bool SetMoney(string as_bank, double ld_pay)
        {
            return false;
        }

        /// <summary>
        /// 设置原交易日期
        /// </summary>
        public virtual bool SetOldDate()
        {
            string ls_value = string.Empty;

            // Asked only when Parmin mentions 原交易日期 and the operation is 撤销 or 退货; other cases
            // succeed unchanged. The value comes from the cashier via uf_invoice.
            if (!GetBankConfig("原交易日期")) return true;

            if (OperationType != "撤销" && OperationType != "退货") return true;

            if (Parmin.IndexOf("原交易日期") < 0) return true;

            if (!uf_invoice("原交易日期", ref ls_value)) return false;

            ForestJson.SetItem(jin, "原交易日期", ls_value);

            return true;
        }

        public virtual bool ReadCreditcard()
        {
            string ls_value = string.Empty;
            int li_pos = 0;
            string ls_2 = string.Empty;
            string ls_3 = string.Empty;

            // The comma-delimited list limits card reading to these operation names; others return
            // true without a swipe.
            if (",查余额,消费,撤销,退货,隔日退货,重打印,重打,".IndexOf(OperationType) < 0 ) return true;

            if (!GetBankConfig("读卡")) return true;

            // A swipe is requested only if Parmin mentions a track field after its first character
            // (> 0, not >= 0).
            if (Parmin.IndexOf("二磁道") > 0 || Parmin.IndexOf("三磁道")>0)
            {
                DialogResult li_rc = DialogResult.Cancel;
                w_invoice lw_invoice = new w_invoice();

                lw_invoice.Title = "请刷卡";

                li_rc = lw_invoice.ShowDialog(iw_parent);
                if (li_rc != DialogResult .OK) return false;

                // A cancelled dialog or missing Tag aborts with false; an empty entry still writes
                // both tracks, as blanks.
                if (lw_invoice.Tag == null) return false;
                ls_value = lw_invoice.Tag.ToString();
                if (ls_value == string.Empty)
                {
                }
                else
                {
                    // Swipe text is parsed as ';', track 2 up to '?', then an optional '+' and
                    // track 3 up to '?'. Example: ";AAAA?+BBBB?" gives track 2 "AAAA" and track 3
                    // "BBBB"; with no ';', or '?' right after it, the read fails.
                    li_pos = ls_value.IndexOf(";");
                    if (li_pos >= 0)
                    {
                        ls_value = ls_value.Substring(li_pos + 1);

                    }
                    else
                    {
                        return false;
                    }

                    li_pos = ls_value.IndexOf("?");
                    if (li_pos > 0)
                    {
                        ls_2 = ls_value.Substring(0, li_pos);
                        ls_value = ls_value.Substring(li_pos + 1);
                    }
                    else
                    {
                        return false;
                    }

                    // Without '+', track 3 is read from the text right after track 2's '?'; with
                    // no further '?', track 3 stays empty.
                    li_pos = ls_value.IndexOf("+");
                    if (li_pos >= 0)
                    {
                        ls_value = ls_value.Substring(li_pos + 1);

                    }
                    li_pos = ls_value.IndexOf("?");
                    if (li_pos >= 0)
                    {
                        ls_3 = ls_value.Substring(0, li_pos);
                    }
                }

                // Tracks go out at fixed widths of 37 and 104 characters, space-padded on the
                // right.
                ls_2 = ls_2.PadRight(37);                //补足长度
                ls_3 = ls_3.PadRight(104);               //补足长度
                ForestJson.SetItem(jin, "二磁道", ls_2);
                ForestJson.SetItem(jin, "三磁道", ls_3);
            }

            return true;
        }

        /// <summary>
        /// 设置流水号
        /// </summary>
        public virtual bool SetOrderid()
        {

            return true;
        }

        /// <summary>
        /// 设置卡类型
        /// </summary>
        public virtual bool SetCreditcardType()
        {
          
            return true;
        }

        /// <summary>
        /// 设置交易类型
        /// </summary>
        public bool SetOperationType()
        {
            string ls_char = string.Empty;
            // The chooser gets BankType, opList and DefaultType and returns the code and name of
            // the chosen operation; cancelling aborts the transaction.
            w_bank_operation_choose lw_bank_operation_choose = new w_bank_operation_choose();
            lw_bank_operation_choose.BankType = BankType;
            lw_bank_operation_choose.opList = opList;
            lw_bank_operation_choose.DefaultType = DefaultType;
            DialogResult li_rc = lw_bank_operation_choose.ShowDialog(iw_parent);
            if (li_rc != DialogResult.OK)
            {
                return false;
            }

            //端口类型/IP/交易类型/交易金额
            OperationCode = lw_bank_operation_choose.OpType;
            OperationType = lw_bank_operation_choose.OpName;

            //参数处理
            Parmin =Parmin.Replace("'", "\"");
            optin = g.xjson.to_object(Parmin) as g.xdic;
            // jin is parsed from the same text as optin and then every key is blanked, so it has
            // the same keys but no values; the widths stay only in optin.
            jin = g.xjson.to_object(Parmin) as g.xdic;

            foreach (KeyValuePair<string, object> de in optin)
            {
                jin[de.Key] = string.Empty;
            }
            
            Parmout = Parmout.Replace("'", "\""); 
            optout = g.xjson.to_object(Parmout) as g.xdic;


            // Every transaction carries the operation code and the POS, cashier and receipt
            // numbers; later steps such as SetMoney, SetLRC and uf_invoice read optin and write
            // jin, so they rely on this method having run first.
            ForestJson.SetItem(jin, "交易代码", OperationCode);
            ForestJson.SetItem(jin, "收银机号", Posid);
            ForestJson.SetItem(jin, "收银员号", Receid);
            ForestJson.SetItem(jin, "收银小票号", Receipt);

            return true;
        }

        /// <summary>
        /// 设置交易序列号
        /// </summary>
        public virtual bool SetSerialNo()
        {
            string ls_value = string.Empty;

            // Only reversals, returns and reprints need the original serial number; other
            // operation types succeed without prompting.
            switch (OperationType)
            {
                case "撤销" :
                case "退货" :
                case "重打" :
                case "重打印" :
                case "重打小票" :
                case "隔日退货" :
                    break;
                default :
                    return true;
            }

            if (!GetBankConfig("交易流水号")) return true;

            if (Parmin.IndexOf("交易流水号") < 0) return true;

            if (!uf_invoice("交易流水号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "交易流水号", ls_value);

            return true;
        }

        /// <summary>
        /// 设置检索参考号
        /// </summary>
        public virtual bool SetReferenceNumber()
        {
            string ls_value = string.Empty;

            // Same operation filter as SetSerialNo; here the cashier is asked for the original
            // retrieval reference number.
            switch (OperationType)
            {
                case "撤销":
                case "退货":
                case "重打":
                case "重打印":
                case "重打小票":
                case "隔日退货":
                    break;
                default:
                    return true;
            }

            if (!GetBankConfig("检索参考号")) return true;

            if (Parmin.IndexOf("检索参考号") < 0) return true;

            if (!uf_invoice("检索参考号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "检索参考号", ls_value);

            return true;
        }

        /// <summary>
        /// 扫码流水号
        /// </summary>
        public bool SetTransid()
        {
            string ls_value = string.Empty;

            // Unlike SetReferenceNumber, this skips the GetBankConfig and Parmin checks and
            // prompts whenever the operation is 撤销 or 退货, storing the answer under the same 检索参考号
            // key.
            if (OperationType != "撤销" && OperationType != "退货") return true;

            if (!uf_invoice("检索参考号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "检索参考号", ls_value);

            return true;
        }

        /// <summary>
        /// 执行处理
        /// </summary>
        public virtual int StartExecProcess()
        {
            // Base versions return 0, which callers treat as success; the ref overload is where
            // n_bankmis_str and n_bankmis_structure hand over their packed request.
            return 0;
        }

        /// <summary>
        /// 执行处理
        /// </summary>
        public virtual int StartExecProcess(ref object sin, ref object sout)
        {
            return 0;
        }

        /// <summary>
        /// 打印签购单
        /// </summary>
        public List<string> uf_bankpay_print()
        {
            List<string> ls_value = new List<string>();
            string ls_content = string.Empty;

            // Called only for its side effect of setting ResultFile in a subclass; its return
            // value is ignored.
            GetResultFile(BankType);

            ls_content = base_function.readFile(this.ResultFile);
            string[] ls_split = { SplitStr };
            // StringSplitOptions.None keeps empty pieces, so each separator yields a new element,
            // even at the start or end of the file.
            string[] ls_data = ls_content.Split(ls_split, StringSplitOptions.None);
            foreach (string ls_item in ls_data)
            {
                ls_value.Add(ls_item);
            }

            return ls_value;
        }

        public bool uf_invoice(string as_item, ref string as_value)
        {
            string item_value = string.Empty;
            int li_length = 0;

            // The configured width must be numeric and at least 4, and the cashier's trimmed entry
            // must match it exactly. Example: 交易流水号 configured as "6" prompts "请输入6位交易流水号:";
            // "123456" is accepted, while "12345" sets Errmsg and returns false.
            item_value = ForestJson.GetItem(optin, as_item);
            if (item_value == string.Empty || !base_function.IsNumber(item_value))
            {
                Errmsg = "银联参数(" + as_item + ")配置错误！";
                return false;
            }

            li_length = int.Parse(item_value);

            if (li_length < 4)
            {
                Errmsg = "银联参数(" + as_item + ")配置错误！";
                return false;
            }

            DialogResult li_rc = DialogResult.Cancel;
            w_invoiceid lw_invoiceid = new w_invoiceid();

            lw_invoiceid.st_info.Text =string .Format("请输入{0}位{1}:", li_length,as_item) ;

            li_rc = lw_invoiceid.ShowDialog(iw_parent);
            if (li_rc != DialogResult.OK) return false;

            item_value = lw_invoiceid.Tag.ToString().Trim();
            if (item_value.Length != li_length)
            {
                Errmsg = "输入长度不正确!";
                return false;
            }

            // as_value changes only on success; otherwise callers keep their prior value.
            as_value = item_value;

            return true;
        }

        public virtual bool GetBankConfig(string as_item)
        {
            // A plain substring test on the Parmin text, not a key lookup, so any occurrence of
            // the name counts; subclasses may override it.
            if (Parmin.IndexOf(as_item) >= 0) return true;

            return false;
        }

    }

    /// <summary>
    /// 字符串处理 类
    /// </summary>
    public class n_bankmis_str : n_bankmis
    {
        public override int StartExecProcess()
        {
            string ls_parm = string.Empty;
            string ls_value = string.Empty;
            int li_length = 0;
            string lstr_parm = string.Empty;
            string item_value = string.Empty;

            object sin = null;
            object sout = null;
            int li_return = 0;

            int li_pos = 0;
            
            //拼写输入参数
            foreach (KeyValuePair<string, object> de in optin)
            {
                // Each request field is cut or right-padded with spaces to its configured width
                // and appended in optin key order. Example: widths {交易代码:2, 交易金额:12} with values
                // "C1" and "000000001250" give a 14-character string.
                li_length = int.Parse(de.Value.ToString());
                item_value = ForestJson.GetItem(jin, de.Key);
                if (item_value.Length > li_length)
                {
                    item_value = item_value.Substring(0, li_length);
                }
                else if (item_value.Length < li_length)
                {
                      item_value = item_value.PadRight(li_length);
                }
                ls_value += item_value;
            }
            

            sin = ls_value;
            sout = ls_parm;
            // A non-zero result from the ref overload is returned unchanged, and jout is left as
            // it was.
            li_return = StartExecProcess(ref sin, ref sout);
            if (li_return != 0) return li_return;

            // The reply is cut into consecutive fixed-width fields in optout key order: from bytes
            // with the system default encoding, where widths count bytes, or from a string, where
            // widths count characters. Example: optout {返回码:2, 返回码含义:40} puts the first 2 units in
            // 返回码 and the next 40 in 返回码含义.
            if (sout is byte[])
            {
                foreach (KeyValuePair<string, object> de in optout)
                {
                    li_length = int.Parse(de.Value.ToString());
                    this.jout[de.Key] = System.Text.Encoding.Default.GetString(sout as byte[], li_pos, li_length);
                    li_pos += li_length;
                }
            }
            else if (sout is string)
            {
                ls_parm = sout as string;
                foreach (KeyValuePair<string, object> de in optout)
                {
                    li_length = int.Parse(de.Value.ToString());
                    this.jout[de.Key] = ls_parm.Substring(0, li_length);
                    ls_parm = ls_parm.Substring(li_length);
                }
            }

            // A reply that is neither byte[] nor string leaves jout untouched yet still reports 0.
            return 0;
        }
    }


    /// <summary>
    /// 结构体 处理 类
    /// </summary>
    public class n_bankmis_structure : n_bankmis
    {
        public override int StartExecProcess()
        {
            object sin = null;
            object sout = null;

            int li_return = 0;

            // A subclass converts jin into the object its ref overload expects through
            // SetStructureParm, and converts the reply back with ReadStructureParm.
            sin = this.SetStructureParm(jin);

            //执行处理
            li_return = this.StartExecProcess(ref sin, ref sout);
            // On a non-zero return jout keeps its old content; on success it is replaced, and
            // becomes null if ReadStructureParm does not return an xdic.
            if (li_return != 0) return li_return;

            //返回参数处理
            this.jout = this.ReadStructureParm(sout) as g.xdic;

            return 0;
        }


        /// <summary>
        /// 处理输入参数
        /// </summary>
        public virtual object SetStructureParm(xdic js)
        {
            return null;
        }

        public virtual object ReadStructureParm(object obj1)
        {
            return null;
        }

    }

}
