/*
 * Upgrades MySQL table schemas and builds deletion SQL for data synchronisation. UpgradeDatabase
 * walks a list of table names and gives each existing table a 50-character, non-null, uniquely
 * indexed KD column, filling blank keys with uuid() first. It then adds CARD_MONEY to vip_cards.
 * d_datadel purges sh_tld rows without a corpid, then turns d_datadel records newer than a given
 * moditime into per-table delete statements that it returns rather than runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using Jalmevik.Net;

namespace Jalmevik.Forest {
		public partial class ExData_Function{
			public static void UpgradeDatabase(SQLDbConnection sqlconn,List<string> ls_tbname){
				string ls_sql=string.Empty;
				foreach(var ls_t in ls_tbname){
					// Names that are not existing tables are skipped silently.
					if(!sqlconn.ExistsTable(ls_t)){continue;}
					//!!!!!!适用于所有,增加kd字段
					ls_sql=string.Format("select 1 from information_schema.columns where table_schema=database() and table_name = '{0}' and column_name ='kd'",ls_t);
					if(!sqlconn.Exists(ls_sql)){
						ls_sql=string.Format("alter table {0} add KD varchar(50) NULL",ls_t);
						sqlconn.Execute(ls_sql);
					}
					// Blank keys are filled before the NOT NULL change below so existing rows
					// satisfy it, and uuid() gives each row a distinct value for the unique index.
					ls_sql=string.Format("select 1 from {0} where kd is null or kd=''",ls_t);
					if(sqlconn.Exists(ls_sql)){
						ls_sql=string.Format("update {0} set KD=uuid() where kd is null or kd=''",ls_t);
						sqlconn.ExecuteTransaction(ls_sql);
					}
					ls_sql=string.Format("select 1 from information_schema.columns where table_schema=database() and table_name='{0}' and column_name='KD' and is_nullable='YES';",ls_t);
					if(sqlconn.Exists(ls_sql)){
						ls_sql=string.Format("ALTER TABLE {0} CHANGE COLUMN KD KD VARCHAR(50) NOT NULL",ls_t);
						sqlconn.Execute(ls_sql);
					}
					// This is a substring test on one comma-joined string, so any name contained
					// in it, such as "pop_info" or a fragment like "waste_day", skips the length
					// check.
					if(!"sell_waste_day,sell_waste_bak,pop_info,d_datadel".Contains(ls_t)){
						ls_sql=string.Format("select 1 from information_schema.columns where table_schema=database() and table_name='{0}' and column_name='KD' and CHARACTER_MAXIMUM_LENGTH>=50;",ls_t);
						if(!sqlconn.Exists(ls_sql)){
							ls_sql=string.Format("ALTER TABLE {0} CHANGE COLUMN KD KD VARCHAR(50) NOT NULL",ls_t);
							sqlconn.Execute(ls_sql);
						}
					}
					// InnoDB stores table names as "database/table", so the concat pattern finds
					// an index named pk_<table>_kd on this table in the current database.
					ls_sql=string.Format(@"select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES
					where INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id
						and INNODB_SYS_TABLES.name like '%/%'
						and INNODB_SYS_TABLES.name like concat(database(),'/','{0}')
						and INNODB_SYS_INDEXES.name='pk_{0}_kd'",ls_t);
					if(!sqlconn.Exists(ls_sql)){
						ls_sql=string.Format("create unique index PK_{0}_KD ON {1}(KD)",ls_t.ToUpper(),ls_t);
						// Failures are swallowed, for example when duplicate KD values block the
						// unique index, so the remaining tables are still upgraded.
						try{
							sqlconn.Execute(ls_sql);
						}catch{}
					}
				}
				if(sqlconn.ExistsTable("vip_cards")){
					ls_sql="select 1 from information_schema.columns where table_schema=database() and table_name = 'vip_cards' and column_name ='card_money'";
					if(!sqlconn.Exists(ls_sql)){
						ls_sql="alter table vip_cards add CARD_MONEY DECIMAL(12,2) DEFAULT 0 NOT NULL after INTEGRAL_ALL;";
						sqlconn.Execute(ls_sql);
					}
				}
			}
			#region 特殊处理的数据表
			public static StringBuilder d_datadel(SQLDbConnection sqlca,string ls_lastdate,string as_type=""){
				string ls_sql=string.Empty;
				StringBuilder ls_sqls=new StringBuilder();
				// A null date becomes empty, and backslashes and single quotes are doubled so the
				// value stays inside the SQL string literals below.
				ls_lastdate=(ls_lastdate??string.Empty).Replace("\\","\\\\").Replace("'","''");
				ls_sql="delete from sh_tld where corpid is null or corpid='';";
				// This delete runs at once, unlike the statements collected below, which the
				// caller must execute.
				sqlca.Execute(ls_sql);
				// Grouping yields each table name once, so at most one statement is built per
				// table.
				ls_sql=string.Format("select tbname from d_datadel where moditime>='{0}' group by tbname",ls_lastdate);
				using(var dr=sqlca.GetTableReader(ls_sql)){
					while(dr.Read()){
						ls_sql=string.Empty;
						string ls_tbname=dr.IsDBNull(0)?string.Empty:dr.GetString(0);
						if(ls_tbname==string.Empty){continue;}
						switch(ls_tbname){
						case "pop_info":
							ls_sql=string.Format("delete pop_info from pop_info,d_datadel where d_datadel.moditime>='{0}' and d_datadel.tbname='pop_info' and d_datadel.state=1 and pop_info.kd=d_datadel.code;",ls_lastdate);
							break;
						case "integral_info":
							// integral_info rows are removed by the pop_info records in d_datadel,
							// matching integral_info.kd to their code.
							ls_sql=string.Format("delete from integral_info where kd in (select code from d_datadel where d_datadel.tbname='pop_info' and d_datadel.moditime>='{0}' and state=1);",ls_lastdate);
							break;
						case "comm_barcode":
							ls_sql=string.Format("delete comm_barcode from comm_barcode,d_datadel where d_datadel.tbname='comm_barcode' and d_datadel.moditime>='{0}' and d_datadel.state=1 and comm_barcode.barcode=d_datadel.code;",ls_lastdate);
							break;
						// sell_data records produce no statement.
						case "sell_data":
							break;
						case "vip_type":
							ls_sql=string.Format("delete from vip_type where type in (select code from d_datadel where tbname='vip_type' and d_datadel.moditime>='{0}' and state=1);",ls_lastdate);
							break;
						case "commodity_chi":
							// Both depart and code must match, because a commodity_chi row is
							// identified by id and code together.
							ls_sql=string.Format("delete from commodity_chi where exists(select 1 from d_datadel where d_datadel.tbname='commodity_chi' and d_datadel.moditime>='{0}' and d_datadel.depart=commodity_chi.id and d_datadel.code=commodity_chi.code and d_datadel.state=1);",ls_lastdate);
							break;
						case "sh_tld":
							ls_sql=string.Format("delete sh_tld from sh_tld,d_datadel where d_datadel.tbname='sh_tld' and d_datadel.moditime>='{0}' and d_datadel.state=1 and d_datadel.depart=sh_tld.plu;",ls_lastdate);
							break;
						case "vip_integral_set":
							ls_sql=string.Format("delete from vip_integral_set where sort in (select code from d_datadel where d_datadel.tbname='vip_integral_set' and d_datadel.moditime>='{0}' and d_datadel.state=1);",ls_lastdate);
							break;
						case "personnel":
							// Personnel records delete rows from the receiver table, not from a
							// personnel table.
							ls_sql=string.Format("delete from receiver where code in (select code from d_datadel where d_datadel.tbname='personnel' and moditime>='{0}' and state=1);",ls_lastdate);
							break;
						}
						// Table names with no case leave ls_sql empty and add nothing.
						if(ls_sql!=string.Empty) ls_sqls.Append(ls_sql);
					}
				}
				// A pop_info row is dropped only when both its enddate and moditime are over three
				// months old; rows with an empty kd are always dropped.
				ls_sql="delete from pop_info where enddate<date_add(now(),interval -3 month) and moditime<date_add(now(),interval -3 month);delete from pop_info where kd='';";
				ls_sqls.AppendLine(ls_sql);
				return ls_sqls;
			}
			#endregion
		}
}
