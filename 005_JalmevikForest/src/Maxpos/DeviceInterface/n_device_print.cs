using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using g;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
	/// <summary>
	/// The receipt printer (the main window's n_printer). Receipts are plain text laid out in
	/// columns of GBK width (a Chinese character is two columns); a slip with a style file has
	/// its "{item}" fields filled from each row. Text goes to a Windows printer by name
	/// ("WINDOWS驱动"), a serial port ("COMn") or else to the port as a file (LPT1, /dev/usb/lp0).
	/// </summary>
	public class n_device_print
	{
		public w_winpos_main iw_parent = null;
		public SerialPort sp = null;
		public int Width = 32;

		static readonly Encoding Gbk = GetGbk();

		static Encoding GetGbk()
		{
			try { return Encoding.GetEncoding(936); } catch { return Encoding.Default; }
		}

		/// <summary>Width of the text in printer columns (its GBK byte count).</summary>
		public static int GetStringWidthLength(string text)
		{
			return Gbk.GetByteCount(text ?? string.Empty);
		}

		/// <summary>The longest start of the text no wider than width columns.</summary>
		public static string GetSubstring(string text, int width)
		{
			var sb = new StringBuilder();
			foreach (char c in text ?? string.Empty)
			{
				if (GetStringWidthLength(sb.ToString() + c) > width) break;
				sb.Append(c);
			}
			return sb.ToString();
		}

		static string Pad(string text, int width, bool right)
		{
			text = GetSubstring(text, width);
			string pad = new string(' ', width - GetStringWidthLength(text));
			return right ? pad + text : text + pad;
		}

		/// <summary>The fields of a detail line: each "{item[,length[,L|R]]}" of the template.</summary>
		public List<n_style> uf_get_PrnDetail(string text)
		{
			var list = new List<n_style>();
			foreach (Match m in Regex.Matches(text ?? string.Empty, "\\{(\\w+)(?:,(\\d+))?(?:,([LR]))?\\}"))
				list.Add(new n_style { Text = m.Value, Item = m.Groups[1].Value, Length = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : m.Value.Length, Alignment = m.Groups[3].Success ? m.Groups[3].Value : "L" });
			return list;
		}

		static string Fill(string template, xdic row)
		{
			string text = template;
			foreach (var kv in row)
				text = Regex.Replace(text, "\\{" + Regex.Escape(kv.Key) + "(?:,\\d+)?(?:,[LR])?\\}", Convert.ToString(kv.Value).Replace("$", "$$"), RegexOptions.IgnoreCase);
			return text;
		}

		List<xdic> Rows(string sql, params object[] args)
		{
			return iw_parent.iSQLConn.GetSQLJSon(string.Format(sql, args)) as List<xdic> ?? new List<xdic>();
		}

		/// <summary>Shop, terminal, cashier, receipt number and time of the sale.</summary>
		public string uf_print_header(long id)
		{
			var sb = new StringBuilder();
			sb.AppendLine(iw_parent.SYS.posetup["ShopName"]);
			foreach (xdic r in Rows("select receipt,date_format(selldate,'%Y-%m-%d %H:%i:%s') as selldate from sales where id={0}", id))
			{
				sb.AppendLine("机号:" + iw_parent.SYS.posid + " 收银员:" + iw_parent.SYS.receid + " " + iw_parent.SYS.name);
				sb.AppendLine("单号:" + r.GetString("receipt") + " " + r.GetString("selldate"));
			}
			sb.Append(new string('-', Width));
			return sb.ToString();
		}

		/// <summary>The sale's lines (line 0: all of them; else that line), two rows each: name, then amount x price = sum.</summary>
		public string uf_print_detail(long id, int line, string mode)
		{
			string table = iw_parent.iSQLConn.Exists(string.Format("select 1 from salesitems where id={0}", id)) ? "salesitems" : "salesitems_bak";
			var sb = new StringBuilder();
			foreach (xdic r in Rows("select s.line_no,s.code,ifnull(c.name,s.code) as name,s.amount,s.price,s.sum_sell from {0} s left join commodity c on c.code=s.code where s.id={1}{2} order by s.line_no",
				table, id, line > 0 ? " and s.line_no=" + line : string.Empty))
			{
				sb.AppendLine(r.GetString("name"));
				sb.AppendLine(Pad(r.GetDouble("amount").ToString("0.###"), 8, false) + "x" + Pad(r.GetDouble("price").ToString("0.00"), 10, true) + Pad(r.GetDouble("sum_sell").ToString("0.00"), Width - 19, true));
			}
			return sb.ToString().TrimEnd('\r', '\n');
		}

		string uf_print_footer(long id)
		{
			string table = iw_parent.iSQLConn.Exists(string.Format("select 1 from salestender where id={0}", id)) ? "salestender" : "salestender_bak";
			var sb = new StringBuilder();
			sb.AppendLine(new string('-', Width));
			double paid = 0;
			foreach (xdic r in Rows("select payment,sum(sum_sell) as sum_sell from {0} where id={1} group by payment", table, id))
			{
				sb.AppendLine(Pad(r.GetString("payment"), 12, false) + Pad(r.GetDouble("sum_sell").ToString("0.00"), Width - 12, true));
				paid += r.GetDouble("sum_sell");
			}
			double total = iw_parent.iSQLConn.GetDouble(string.Format("select sum(sum_sell) from {0} where id={1}", table.Replace("salestender", "salesitems"), id));
			sb.AppendLine(Pad("合计", 12, false) + Pad(total.ToString("0.00"), Width - 12, true));
			sb.Append(Pad("找零", 12, false) + Pad((paid - total).ToString("0.00"), Width - 12, true));
			return sb.ToString();
		}

		/// <summary>Prints the sale: part "ALL" the whole receipt, "总计信息" its totals only; mark (重打, 作废) heads it.</summary>
		public void uf_printbill(long id, string part, string mark, string printer)
		{
			var sb = new StringBuilder();
			if (!string.IsNullOrEmpty(mark)) sb.AppendLine("[" + mark + "]");
			if (part != "总计信息")
			{
				sb.AppendLine(uf_print_header(id));
				sb.AppendLine(uf_print_detail(id, 0, part));
			}
			sb.AppendLine(uf_print_footer(id));
			sb.AppendLine();
			if (printer == "凭证打印机") uf_print_text(iw_parent.SYS.ReceiptPrinterType, iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, sb.ToString());
			else uf_print_text(sb.ToString());
		}

		/// <summary>A card slip: each row's items, one a line.</summary>
		public void uf_printdebit(List<xdic> rows, string payment)
		{
			var sb = new StringBuilder();
			sb.AppendLine(payment);
			foreach (xdic r in rows ?? new List<xdic>())
			{
				foreach (var kv in r) sb.AppendLine(kv.Key + ":" + Convert.ToString(kv.Value));
				sb.AppendLine(new string('-', Width));
			}
			uf_print_text(iw_parent.SYS.ReceiptPrinterType, iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, sb.ToString());
		}

		/// <summary>An online payment slip: the style file filled from each row.</summary>
		public void uf_print_onlinepay(List<xdic> rows, string styleFile, string payment)
		{
			string template = File.ReadAllText(styleFile, Gbk);
			var sb = new StringBuilder();
			foreach (xdic r in rows ?? new List<xdic>()) sb.AppendLine(Fill(template, r));
			uf_print_text(sb.ToString());
		}

		/// <summary>The cashier's report of the day: the takings by tender (each sale's tenders less its change).</summary>
		public string uf_printrepo(DateTime date)
		{
			var sb = new StringBuilder();
			sb.AppendLine("收银日报 " + date.ToString("yyyy-MM-dd"));
			sb.AppendLine("机号:" + iw_parent.SYS.posid + " 收银员:" + iw_parent.SYS.receid + " " + iw_parent.SYS.name);
			sb.AppendLine(new string('-', Width));
			double total = 0;
			foreach (xdic r in Rows("select payment,count(distinct receipt) as bills,sum(sum_sell) as sum_sell from sell_waste_bak where type in ('付款','找钱') and receid='{0}' and selldate>='{1}' and selldate<'{2}' group by payment",
				iw_parent.SYS.receid.Replace("'", "''"), date.ToString("yyyy-MM-dd"), date.AddDays(1).ToString("yyyy-MM-dd")))
			{
				sb.AppendLine(Pad(r.GetString("payment"), 12, false) + Pad(r.GetString("bills"), 6, true) + Pad(r.GetDouble("sum_sell").ToString("0.00"), Width - 18, true));
				total += r.GetDouble("sum_sell");
			}
			sb.AppendLine(new string('-', Width));
			sb.AppendLine(Pad("合计", 12, false) + Pad(total.ToString("0.00"), Width - 12, true));
			return sb.ToString();
		}

		/// <summary>The shift handover slip: today's report.</summary>
		public void uf_print_outmsg()
		{
			uf_print_text(iw_parent.SYS.ReceiptPrinterType, iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, "交班\r\n" + uf_printrepo(DateTime.Today));
		}

		public void uf_print_text(string text)
		{
			uf_print_text(iw_parent.SYS.PrinterType, iw_parent.SYS.PrinterName, iw_parent.SYS.PrinterPort, text);
		}

		public void uf_print_text(string type, string name, string port, string text)
		{
			if (type == "WINDOWS驱动")
			{
				WinPrint(name, text);
				return;
			}
			if (string.IsNullOrEmpty(port) || port.ToUpper() == "NUL" || port.ToUpper() == "NULL") return;
			byte[] bytes = Gbk.GetBytes(text);
			if (port.ToUpper().StartsWith("COM"))
			{
				if (sp == null)
				{
					sp = new SerialPort(port, 9600);
					sp.Open();
				}
				sp.Write(bytes, 0, bytes.Length);
				return;
			}
			using (var file = new FileStream(port, FileMode.Append, FileAccess.Write)) file.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Prints the text on the named printer (the default one when empty) through the system's printing.</summary>
		public void WinPrint(string printer, string text)
		{
			using (var doc = new PrintDocument())
			{
				if (!string.IsNullOrEmpty(printer)) doc.PrinterSettings.PrinterName = printer;
				using (var font = new Font(FontFamily.GenericMonospace, 9F))
					doc.PrintPage += (s, e) => e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds.Location);
				doc.Print();
			}
		}
	}
}
