/*
 * Builds and runs the schema and data-sync SQL for a MySQL store database. The code names the
 * tables an installation needs, returns the CREATE script for each one, builds SELECT scripts that
 * send changed rows down to a branch, and patches older schemas in place. The constructor fills
 * DataList. DownloadDataSQL walks DataList, keeps the tables that the item argument selects, asks
 * MakeDataSQL for one query per table and joins the queries into one script. DBTableList and
 * TBCreateSQL work as a pair: the list gives table names in creation order, and TBCreateSQL turns
 * each name into DDL. The static UpgradeDatabase, d_datadel and ue_maxpos_database_upgrade run
 * statements on a live connection, and most download queries pick rows by comparing MODITIME with
 * the caller's last sync time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Jalmevik;
using Jalmevik.Data;
using System.Data;
using Jalmevik.Controls;
namespace Jalmevik.Forest
{
    /// <summary>
    /// DataList is the only instance state any method here reads. The upgrade and deletion helpers
    /// are static and take their connection as an argument, so calling them needs no instance.
    /// </summary>
    public class ExData_Function
    {
        public string CorpID = string.Empty;
        /// <summary>
        /// Holds the ordered table names that DownloadDataSQL walks, and the order of these names
        /// is the order of the queries in its script. The constructor replaces this initial empty
        /// list with the full list.
        /// </summary>
        public List<string> DataList=new List<string>();

        /// <summary>
        /// as_type is compared case-sensitively with "PUMA". "PUMA" or an omitted argument gives 27
        /// names. "puma", "MAXPOS", null or any other value gives 25 names, without sh_scale and
        /// sell_data. A null value does not throw, because the check is a plain == comparison.
        /// </summary>
        public ExData_Function(string as_type="PUMA")
        {
            List<string> ls_list = new List<string>();
            // d_datadel comes first, so in every script DownloadDataSQL builds, the deletion-log
            // query comes before the queries for the other tables.
            ls_list.Add("d_datadel");
            ls_list.Add("sys_depart");
            ls_list.Add("sys_organ");
            // Only the exact upper-case text matches here, unlike DBTableList, which upper-cases
            // its argument before comparing.
            if (as_type == "PUMA")
            {
                // Only the PUMA list downloads scale rows and per-department price rows.
                // MakeDataSQL has a case for both of them.
                ls_list.Add("sh_scale");
                ls_list.Add("sell_data");
            }
            // The names are lower case, which matches MakeDataSQL's case labels after ToLower. A
            // name without a case there, such as client_comm, yields an empty query, and
            // DownloadDataSQL skips it.
            ls_list.Add("sh_tld");
            ls_list.Add("code_list");
            ls_list.Add("commodity");
            ls_list.Add("commodity_chi");
            ls_list.Add("commodity_spec");
            ls_list.Add("comm_barcode");
            ls_list.Add("comm_uncode");
            ls_list.Add("pop_info");
            ls_list.Add("integral_info");
            ls_list.Add("getfree_info");
            ls_list.Add("seller");
            ls_list.Add("receiver");
            ls_list.Add("receiver_pur");
            ls_list.Add("poslist");
            ls_list.Add("posetup");
            ls_list.Add("pos_config");
            ls_list.Add("keymap");
            ls_list.Add("client_comm");
            ls_list.Add("vip_type");
            ls_list.Add("vip_customers");
            ls_list.Add("vip_integral_set");
            ls_list.Add("vip_cards");
            // The field now refers to this list object. DownloadDataSQL reads the same object, so
            // a caller that edits DataList changes what later downloads walk.
            DataList = ls_list;
            
        }

        /// <summary>
        /// 数据库结构
        /// </summary>
        public List<string> DBTableList(string as_app)
        {
            // Returns the tables to create for an application, in creation order, and every name
            // has a case in TBCreateSQL. as_app is upper-cased first, so "maxpos" and "MAXPOS"
            // both match, and a null value throws NullReferenceException. Counted through the
            // adds, the result has 43 names for PUMA (19 base, 10 PUMA, 14 common), 45 for MAXPOS
            // (19, 14, 12) and 33 for any other value.
            List<string> ls_tbname = new List<string>();
            // SYSOBJECTS is a view over information_schema alone, so it can be created before any
            // table of the list exists.
            ls_tbname.Add("SYSOBJECTS");
            ls_tbname.Add("SYS_DEPART");
            ls_tbname.Add("SYS_ORGAN");
            ls_tbname.Add("CODE_LIST");
            ls_tbname.Add("COMMODITY");
            ls_tbname.Add("COMMODITY_CHI");
            ls_tbname.Add("COMMODITY_SPEC");
            ls_tbname.Add("COMM_BARCODE");
            ls_tbname.Add("COMM_UNCODE");
            ls_tbname.Add("POP_INFO");
            ls_tbname.Add("INTEGRAL_INFO");
            ls_tbname.Add("GETFREE_INFO");
            ls_tbname.Add("SH_TLD");
            ls_tbname.Add("POSLIST");
            ls_tbname.Add("POSETUP");
            ls_tbname.Add("POS_CONFIG");
            ls_tbname.Add("SELLER");
            ls_tbname.Add("RECEIVER");
            ls_tbname.Add("RECEIVER_PUR");
            // The PUMA block creates the views DEPART, SHOP and SHOP_DEPART, which select from
            // SYS_DEPART and SYS_ORGAN. Both of those come earlier in the list, so creating the
            // list in order finds the source tables already in place.
            if (as_app.ToUpper() == "PUMA")
            {
                ls_tbname.Add("DEPART");                
                ls_tbname.Add("SHOP");
                ls_tbname.Add("SHOP_DEPART");                
                ls_tbname.Add("SH_SCALE");               
                ls_tbname.Add("U_POSLIST");                
                // These mixed-case names still match, because TBCreateSQL lower-cases the name
                // before its switch.
                ls_tbname.Add("WebOrder_FATH");
                ls_tbname.Add("WebOrder_CHI");
                ls_tbname.Add("WebOrder_Proclog");
                ls_tbname.Add("SYSTEM_CONFIG");
                ls_tbname.Add("XXYWL");
            }
            // The common tail is added for every application, whatever as_app holds.
            ls_tbname.Add("SELL_DATA");
            ls_tbname.Add("U_RECEIVER");            
            ls_tbname.Add("CLIENT_COMM");
            ls_tbname.Add("KEYMAP");
            ls_tbname.Add("D_DATADEL");
            ls_tbname.Add("REC_CLEA");
            ls_tbname.Add("ACCOUNT_INTEGRAL");
            ls_tbname.Add("SELL_WASTE_DAY");
            ls_tbname.Add("VIP_TYPE");
            ls_tbname.Add("VIP_CUSTOMERS");
            ls_tbname.Add("VIP_INTEGRAL_SET");
            ls_tbname.Add("VIP_CARDS");
            ls_tbname.Add("ACCOUNT_CARD");
            // This name is lower case where the others are upper case, and that is harmless for
            // the same reason: TBCreateSQL lower-cases before matching.
            ls_tbname.Add("vip_active");
            // The MAXPOS block adds the sales tables with their _BAK twins, plus lock, order and
            // log tables. An application that is neither PUMA nor MAXPOS gets neither block.
            if (as_app.ToUpper() == "MAXPOS")
            {
                ls_tbname.Add("SALES");
                ls_tbname.Add("SALES_BAK");
                ls_tbname.Add("SALESITEMS");
                ls_tbname.Add("SALESITEMS_BAK");
                ls_tbname.Add("SELL_WASTE_BAK");
                ls_tbname.Add("SALESTENDER");                
                ls_tbname.Add("SALESTENDER_BAK");
                ls_tbname.Add("ACCOUNT_CARD_BAK");
                ls_tbname.Add("ACCOUNT_INTEGRAL_BAK");
                ls_tbname.Add("SYS_LOCK");
                ls_tbname.Add("VIP_ORDERS");
                ls_tbname.Add("OPERATOR_LOG");
            }
            // Each call builds a new list, so a caller may change the result without affecting
            // later calls.
            return ls_tbname;
        }


        /// <summary>
        /// Returns the DDL for one table or view, matched case-insensitively by name, and returns
        /// string.Empty for any name without a case. Most scripts hold one CREATE TABLE plus
        /// several CREATE INDEX statements separated by semicolons, so the connection that runs
        /// them must accept several statements in one text. The syntax is MySQL's: AUTO_INCREMENT,
        /// information_schema and ON UPDATE CURRENT_TIMESTAMP. A null name throws at ToLower.
        /// </summary>
        public string TBCreateSQL(string ls_tbname)
        {
            string ls_sql = string.Empty;
            switch (ls_tbname.ToLower())
            {
                // The view unions rows from TABLES, ROUTINES and VIEWS and gives each a one-letter
                // type. A base table is U and a view is V, a procedure is P and a function is F;
                // any other routine keeps its routine_type. The schema filter keeps only the
                // current database, except when the session is in information_schema, where '%'
                // lets every schema through.
                case "sysobjects":
                    ls_sql = @"create view sysobjects
as
select 
	table_schema as dbname,
	table_name as name,
	(case when table_type = 'BASE TABLE' then 'U' when table_type='VIEW' then 'V' else '' end) as type,
	table_type,
	engine,
	version,
	table_collation
 from information_schema.TABLES sysobjects 
	where table_schema like (case when database() = 'information_schema' then '%' else database() end)
union all
select 
	routine_schema as dbname,
	routine_name as name,
	(case when routine_type ='procedure' then 'P'
		  when routine_type = 'function' then 'F'
		  else routine_type end) as type,
	'' as table_type,
	'' as engine,
	'' as version,
	'' as table_collation
 from information_schema.ROUTINES sysobjects 
 	where routine_schema like (case when database() = 'information_schema' then '%' else database() end)
 union all
 select 
	table_schema as dbname,
	table_name as name,
	'V' as type,
	'' as table_type,
	'' as engine,
	'' as version,
	'' as table_collation
 from information_schema.views sysobjects 
 where table_schema like (case when database() = 'information_schema' then '%' else database() end)";
                    break;
                // CODE alone is the primary key, so a department code must be unique across every
                // CORPID and ORGAN. MODITIME is restamped by MySQL on each update, and
                // MakeDataSQL's "moditime>" filter depends on that to resend edited departments.
                case "sys_depart":
                    ls_sql = @"create table SYS_DEPART 
(
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(16) NOT NULL,
	CODE    varchar(10) not null primary key,
	NAME    varchar(20) null,
	GRADE   varchar(2)  not null,
	NATURE  varchar(6)  DEFAULT  'M1'   not null,
	ACREAGE numeric(7, 2)   DEFAULT  1  null,
	SELLERS int DEFAULT  1  null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	BRANCH_ID   varchar(10) DEFAULT  ''     null,
	PERIOD  int DEFAULT  30     null,
	IFPROCESS   smallint    DEFAULT  0  null,
	ORGAN_CODE VARCHAR(16) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX SYS_DEPART_CORPID ON SYS_DEPART(CORPID);
CREATE INDEX SYS_DEPART_ORGAN ON SYS_DEPART(ORGAN);
CREATE INDEX SYS_DEPART_CODE ON SYS_DEPART(CODE);
CREATE INDEX SYS_DEPART_BRANCH_ID ON SYS_DEPART(BRANCH_ID);
CREATE INDEX SYS_DEPART_MODITIME ON SYS_DEPART(MODITIME);";
                    break;
                case "sys_organ":
                    // ND is an auto-numbered surrogate key, and the unique index on (CORPID, CODE)
                    // carries the business key. Index names such as CORPID and CODE recur on other
                    // tables, which is allowed because MySQL scopes index names to their table.
                    ls_sql = @"CREATE TABLE SYS_ORGAN 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	CODE    VARCHAR(4)  NOT NULL,
	NAME    VARCHAR(40) NOT NULL,
	CENTERID    VARCHAR(4)  DEFAULT ''        NOT NULL,
	DEPART_PRICE    VARCHAR(4)  NULL,
	DEPART_AREA VARCHAR(4)  NULL,
	NATURE  INT NOT NULL,
	STATE   VARCHAR(4)  DEFAULT '正常'        NOT NULL,
	ACREAGE NUMERIC(7, 2)   NULL,
	SELLERS INT DEFAULT 1     NULL,
	ADDRESS VARCHAR(60) NULL,
	DISTANCE    INT NULL,
	STYLE   VARCHAR(60) NULL,
	TEL VARCHAR(20) NULL,
	SHOPKEEPER  VARCHAR(10) NULL,
	TEL1    VARCHAR(20) NULL,
	SERVER  VARCHAR(20) NULL,
	SERVERIP    VARCHAR(30) NULL,
	MANAGER VARCHAR(10) NULL,
	TEL2    VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	SETUPTIME   DATETIME NULL,
	RUNTIME DATETIME NULL,
	OPENTIME    DATETIME NULL,
	PC_AMOU INT NULL,
	POS_AMOU    INT NULL,
	FTPPATH VARCHAR(40) NULL,
	BANK    VARCHAR(60) NULL,
	ACCOUNT VARCHAR(30) NULL,
	TAXNUM  VARCHAR(30) NULL,
	MAIN_STORE  SMALLINT    DEFAULT 0     NULL,
	PROCE_PLACE SMALLINT    DEFAULT 0     NULL,
	SEND_MODE   SMALLINT    DEFAULT 0     NULL,
	FINANCE VARCHAR(4)  DEFAULT '统一'        NULL,
	CLIENT  VARCHAR(10) NULL,
	PROVIDER    VARCHAR(10) NULL,
	STORE_ORGAN VARCHAR(16) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SYS_ORGAN ON SYS_ORGAN(CORPID,CODE);
CREATE INDEX CORPID ON SYS_ORGAN(CORPID);
CREATE INDEX CODE ON SYS_ORGAN(CODE);";
                    break;
                case "depart":
                    // DEPART is a plain alias view over SYS_DEPART. It is created only in the PUMA
                    // list.
                    ls_sql = @"create view DEPART
as 
select * from sys_depart;";
                    break;
                case "shop":
                    // SHOP exposes sys_organ.code twice, once as organ and once as Code. CORPID
                    // and ND are not selected, so rows of different corps with the same code
                    // cannot be told apart through this view.
                    ls_sql = @"create view SHOP
as
select code as organ,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN,moditime from sys_organ;";
                    break;
                case "shop_depart":
                    // SHOP_DEPART is a second alias view over SYS_DEPART, also PUMA-only.
                    ls_sql = @"create view shop_depart
as
SELECT * FROM SYS_DEPART";
                    break;
                case "code_list":
                    // The unique index on (CORPID, CLASS, CODE) allows the same 4-character code
                    // in different 2-character classes.
                    ls_sql = @"CREATE TABLE CODE_LIST 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL	,					
	CLASS   VARCHAR(2)  NOT NULL,	
	CODE    VARCHAR(4)  NOT NULL,	
	NAME    VARCHAR(16) NULL,	
	OPTION1 NUMERIC(10, 2)  NULL,
	OPTION2 NUMERIC(10, 2)  NULL,	
	STATE VARCHAR(20) DEFAULT '正常' NULL,
	NOTES   VARCHAR(40) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_CODE_LIST ON CODE_LIST(CORPID,CLASS,CODE);
CREATE INDEX CORPID ON CODE_LIST(CORPID);
CREATE INDEX CLASS ON CODE_LIST(CLASS);
CREATE INDEX CODE ON CODE_LIST(CODE);";
                    break;
                case "commodity":
                    // CODE alone is the primary key, so there is one row per commodity code across
                    // every CORPID. The prices here are the fallbacks that the commodity download
                    // uses when the matching SELL_DATA price is zero or null.
                    ls_sql = @"CREATE TABLE COMMODITY 
(
	CORPID VARCHAR(30) NOT NULL,
	CODE char(16) NOT NULL PRIMARY KEY,
	DEPART char(10) NOT NULL,
	NAME varchar(60) NULL,
	SPEC varchar(30) NULL,
	SORT char(10) NOT NULL,
	UNIT varchar(10) NULL,
	COSTPRICE decimal(12,2) NULL DEFAULT 0,
	PRICE decimal(12,2) NULL DEFAULT 0,
	MEMPRICE decimal(12,2) NULL DEFAULT 0,
	BATCHPRICE decimal(12,2) null default 0,
	TRADEPRICE decimal(12,2) NULL,
	PROVIDER char(10) NULL,
	SPELL VARCHAR(30) NULL,
	STYLE   INT NOT NULL DEFAULT 0,
	NATURE char(10) NULL,
	STATE char(4) NOT NULL DEFAULT '正常',
	IFSALE int NULL DEFAULT 1,
	JJFS INT NULL DEFAULT 1,
	SALEADD numeric(5,2) NULL DEFAULT 0 ,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX COMMODITY_CORPID ON COMMODITY(CORPID);
CREATE INDEX COMMODITY_CODE ON COMMODITY(CODE);
CREATE INDEX COMMODITY_MODITIME ON COMMODITY(MODITIME);";
                    break;
                case "commodity_chi":
                    // MODITIME here is a plain DATETIME with no default and no ON UPDATE, so
                    // unlike most tables it changes only when the writer sets it. The download
                    // filter on it sees only rows whose writer did so. The key is (CORPID, ID,
                    // CODE), and d_datadel matches deletions on ID through the log's DEPART
                    // column.
                    ls_sql = @"CREATE TABLE COMMODITY_CHI 
(
	CORPID VARCHAR(30) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	AMOUNT  NUMERIC(12, 4)  NULL,
	PRESENT_AMOU    NUMERIC(12, 4)  DEFAULT  0  NOT NULL,
	MODITIME DATETIME NULL,
	CONSTRAINT PK_COMMODITY_CHI PRIMARY KEY  CLUSTERED ( CORPID,ID,CODE )
);
CREATE INDEX CORPID ON COMMODITY_CHI(CORPID);
CREATE INDEX ID ON COMMODITY_CHI(ID);
CREATE INDEX CODE ON COMMODITY_CHI(CODE);
CREATE INDEX MODITIME ON COMMODITY_CHI(MODITIME);";
                    break;
                case "commodity_spec":
                    // KD is UNIQUE with default '', so only one row can rely on the default, and a
                    // second insert that omits KD collides with it. The unique index on (CORPID,
                    // CODE, AMOUNT) allows one row per AMOUNT value for each commodity.
                    ls_sql = @"CREATE TABLE COMMODITY_SPEC
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	AMOUNT NUMERIC(12,4) DEFAULT 0 NOT NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	STATE VARCHAR(10) DEFAULT '正常' not null,
	REMARK VARCHAR(50) NULL,
	KD VARCHAR(36) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMMODITY_SPEC ON COMMODITY_SPEC(CORPID,CODE,AMOUNT);
CREATE INDEX CORPID ON COMMODITY_SPEC(CORPID);
CREATE INDEX CODE ON COMMODITY_SPEC(CODE);";
                    break;
                case "comm_barcode":
                    // BARCODE is the primary key, and d_datadel deletes rows by matching this
                    // column against the log's CODE.
                    ls_sql = @"create table COMM_BARCODE
(
	CORPID VARCHAR(16) NOT NULL,						
	BARCODE varchar(18) not null PRIMARY KEY,						
	CODE    varchar(16) null,			
	BAR_SPEC    varchar(20) null,	
	SIZE    varchar(20) null,	
	COLOR   varchar(30) null,	
	REMARK  varchar(30) null,	
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX COMM_BARCODE_CORPID ON COMM_BARCODE(CORPID);
CREATE INDEX COMM_BARCODE_BARCODE ON COMM_BARCODE(BARCODE);
CREATE INDEX COMM_BARCODE_CODE ON COMM_BARCODE(CODE);
CREATE INDEX COMM_BARCODE_MODITIME ON COMM_BARCODE(MODITIME);
";
                    break;
                case "comm_uncode":
                    // UNCODE is the primary key. The columns are the same as COMM_BARCODE's,
                    // except that the key is 30 characters instead of 18 and the column order
                    // differs.
                    ls_sql = @"create table COMM_UNCODE
(
	CORPID VARCHAR(30) NOT NULL,
	UNCODE varchar(30) not null PRIMARY KEY,
	CODE    varchar(16) null,
	REMARK  varchar(30) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	BAR_SPEC    varchar(20) null,
	SIZE    varchar(20) null,
	COLOR   varchar(30) null
);
CREATE INDEX COMM_UNCODE_CORPID ON COMM_UNCODE(CORPID);
CREATE INDEX COMM_UNCODE_UNCODE ON COMM_UNCODE(UNCODE);
CREATE INDEX COMM_UNCODE_CODE ON COMM_UNCODE(UNCODE);
CREATE INDEX COMM_UNCODE_MODITIME ON COMM_UNCODE(MODITIME);
";
                    break;
                case "pop_info":
                    // ID is the primary key and KD is unique. The download sends KD under the name
                    // ID, and d_datadel deletes rows whose KD appears in the log.
                    // ue_maxpos_database_upgrade widens older KD columns to 40 and adds TYPE where
                    // it is missing.
                    ls_sql = @"CREATE TABLE POP_INFO
(
	ID VARCHAR(60) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT  0  NULL,
	STARTDATE   DATETIME    NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME    NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	LOW_AGIO    NUMERIC(5, 2)   DEFAULT  0  NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX POP_INFO_ID ON POP_INFO(ID);
CREATE INDEX POP_INFO_CORPID ON POP_INFO(CORPID);
CREATE INDEX POP_INFO_BILLID ON POP_INFO(BILLID);
CREATE INDEX POP_INFO_VIP_TYPE ON POP_INFO(VIP_TYPE);
CREATE INDEX POP_INFO_DEPART ON POP_INFO(DEPART);
CREATE INDEX POP_INFO_CODE ON POP_INFO(CODE);
CREATE INDEX POP_INFO_STARTDATE ON POP_INFO(STARTDATE);
CREATE INDEX POP_INFO_ENDDATE ON POP_INFO(ENDDATE);
CREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);
CREATE INDEX POP_INFO_BILL_TYPE ON POP_INFO(BILL_TYPE);
CREATE INDEX POP_INFO_MODITIME ON POP_INFO(MODITIME);";
                    break;
                case "integral_info":
                    // AGIO defaults to 100 here but to 0 in POP_INFO. The five-column unique index
                    // includes BILL_TYPE, so the same bill, department and code can appear once
                    // per bill type. MODITIME is nullable here, unlike in most tables.
                    ls_sql = @"CREATE TABLE INTEGRAL_INFO
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	ORGAN VARCHAR(30) DEFAULT '' NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT  100  NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	LOW_AGIO    NUMERIC(5, 2)   DEFAULT  0  NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(36) DEFAULT '' NOT NULL UNIQUE,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_INTEGRAL_INFO ON INTEGRAL_INFO( CORPID,BILLID,DEPART,CODE,BILL_TYPE );
CREATE INDEX CORPID ON INTEGRAL_INFO(CORPID);
CREATE INDEX BILLID ON INTEGRAL_INFO(BILLID);
CREATE INDEX VIP_TYPE ON INTEGRAL_INFO(VIP_TYPE);
CREATE INDEX DEPART ON INTEGRAL_INFO(DEPART);
CREATE INDEX CODE ON INTEGRAL_INFO(CODE);
CREATE INDEX STARTDATE ON INTEGRAL_INFO(STARTDATE);
CREATE INDEX ENDDATE ON INTEGRAL_INFO(ENDDATE);
CREATE INDEX TYPE ON INTEGRAL_INFO(TYPE);
CREATE INDEX BILL_TYPE ON INTEGRAL_INFO(BILL_TYPE);
CREATE INDEX MODITIME ON INTEGRAL_INFO(MODITIME);";
                    break;
                case "getfree_info":
                    // The unique index on (CORPID, BILLID, DEPART, CODE) allows one row per bill,
                    // department and code. PARM holds up to 3000 characters, and KD up to 100.
                    ls_sql = @"CREATE TABLE GETFREE_INFO 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	DEPART  VARCHAR(16) NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	VIP_TYPE VARCHAR(30) NOT NULL DEFAULT '',
	UNIT VARCHAR(20) NOT NULL DEFAULT '',
	TYPE   INT DEFAULT		0	NOT NULL,
	STARTDATE   DATETIME    NOT NULL,
	ENDDATE DATETIME    NOT NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT 0 NOT NULL,
	SUM_SELL    NUMERIC(12, 4)  DEFAULT 0 NOT NULL,
	MAX_AMOU NUMERIC(12,4) DEFAULT 0 NOT NULL,
	SEND_CODE   VARCHAR(16) NOT NULL,
	SEND_AMOU   NUMERIC(12, 4)  DEFAULT     0           NULL,
	SEND_PRICE  NUMERIC(12, 4)  DEFAULT     0           NULL,
	PARM VARCHAR(3000) NULL,
	REMARK  VARCHAR(100)    NULL,
	BILL_TYPE VARCHAR(20) NOT NULL,
	KD VARCHAR(100) NOT NULL DEFAULT '' UNIQUE,
	TICK INT NOT NULL DEFAULT 0,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_GETFREE_INFO ON GETFREE_INFO(CORPID,BILLID,DEPART,CODE);
CREATE INDEX BILLID ON GETFREE_INFO(BILLID);
CREATE INDEX ORGAN ON GETFREE_INFO(ORGAN);
CREATE INDEX DEPART ON GETFREE_INFO(DEPART);
CREATE INDEX CODE ON GETFREE_INFO(CODE);
CREATE INDEX VIP_TYPE ON GETFREE_INFO(VIP_TYPE);
CREATE INDEX BILL_TYPE ON GETFREE_INFO(BILL_TYPE);
CREATE INDEX SEND_CODE ON GETFREE_INFO(SEND_CODE);";
                    break;
                case "sh_tld":
                    // Two unique indexes make CODE and PLU one-to-one: each code has at most one
                    // PLU, and each PLU at most one code. d_datadel first deletes rows with an
                    // empty CORPID, then deletes by the PLU it reads from the log's DEPART.
                    ls_sql = @"CREATE TABLE SH_TLD 
(
	CORPID VARCHAR(30) NOT NULL,
	PLU INT NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	ZH  INT DEFAULT  0  NULL,
	PZ  INT DEFAULT  0  NULL,
	CFWB    INT DEFAULT  0  NULL,
	TAXNO   INT DEFAULT  0  NULL,
	BZQ INT DEFAULT  0  NULL,
	TJQ INT DEFAULT  0  NULL,
	GDZL    NUMERIC(12, 4)  DEFAULT  0  NULL,
	JJFS    int DEFAULT  0  NOT NULL,
	GJBZ    int DEFAULT  0  NOT NULL,
	DZBZ    int DEFAULT  0  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX SH_TLD_PK_SH_TLD_KEY ON SH_TLD(CODE);
CREATE UNIQUE INDEX SH_TLD_PK_SH_TLD_PLU ON SH_TLD(PLU);
CREATE INDEX SH_TLD_CORPID ON SH_TLD(CORPID);
CREATE INDEX SH_TLD_CODE ON SH_TLD(CODE);
CREATE INDEX SH_TLD_MODITIME ON SH_TLD(MODITIME);";
                    break;
                case "sh_scale":
                    // This table has no MODITIME, and its download query has no date filter
                    // either, so every sync resends all scales whose SERVERID equals the organ
                    // argument.
                    ls_sql = @"CREATE TABLE SH_SCALE 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    INT NOT NULL,
	NAME    VARCHAR(30) NULL,
	IPADDRESS   VARCHAR(15) NOT NULL,
	TYPE    VARCHAR(10) NOT NULL,
	LASTDATE    DATETIME    NULL,
	SORT    INT NULL,
	STATE   VARCHAR(4)  DEFAULT  '正常'     NOT NULL,
	SERVERID    VARCHAR(10) NULL
);
CREATE UNIQUE INDEX SH_SCALE_KEY ON SH_SCALE(CORPID,CODE);
CREATE INDEX SH_SCALE_CORPID ON SH_SCALE(CORPID);
CREATE INDEX SH_SCALE_SERVERID ON SH_SCALE(SERVERID);";
                    break;
                case "sell_data":
                    // The unique index on (CORPID, DEPART, CODE) allows one row per commodity per
                    // department. The prices here override COMMODITY's in the commodity download
                    // whenever they are above zero.
                    ls_sql = @"create table SELL_DATA 
(
	ID varchar(40) not null primary key,
	CORPID VARCHAR(30) NOT NULL,
	DEPART  varchar(10) not null,
	CODE    varchar(16) not null,
	ACCDATE datetime    null,
	COSTPRICE NUMERIC(12,4) NULL,
	PRICE   decimal(12,2)   null,
	MEMPRICE    decimal(12,2)   null,
	BATCHPRICE NUMERIC(12,4) null,
	Emphases    int DEFAULT  0  not null,
	modiprice   int DEFAULT  1  null,
	ordersite   int DEFAULT  1  null,
	ordertype   int DEFAULT  1  null,
	style   int DEFAULT  1  null,
	sale_start  datetime    null,
	sale_end    datetime    null,
	Sale_amount decimal(12,2)   DEFAULT  0  null,
	Sum_price   decimal(12,2)   DEFAULT  0  null,
	ave_sale    decimal(12,2)   DEFAULT  0  null,
	safeday int null,
	period  int DEFAULT  0  null,
	leadtime    int null,
	coefficient numeric(12,2)   DEFAULT  0  null,
	min_stock   decimal(12,2)   DEFAULT  0  null,
	max_stock   decimal(12,2)   DEFAULT  0  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	moditime_fd datetime    DEFAULT   null,
	Sale_profit decimal(12,2)   DEFAULT  0  null,
	EnterDate   datetime  null,
	Provider    varchar(10) null,
	STOCK_START datetime    null,
	STOCK_END   datetime    null,
	NATURE  varchar(16) null,
	MAST_STOCK  int null,
	SALEADD numeric(5, 2)   DEFAULT  0  null,
	STATE   varchar(10) DEFAULT  '正常'     null,
	OPERATOR    varchar(16) null
);
CREATE UNIQUE INDEX PK_SELL_DATA ON SELL_DATA(CORPID,DEPART,CODE);
CREATE INDEX SELL_DATA_ID ON SELL_DATA(ID);
CREATE INDEX SELL_DATA_CORPID ON SELL_DATA(CORPID);
CREATE INDEX SELL_DATA_DEPART ON SELL_DATA(DEPART);
CREATE INDEX SELL_DATA_CODE ON SELL_DATA(CODE);
CREATE INDEX SELL_DATA_MODITIME ON SELL_DATA(MODITIME);";
                    break;
                case "poslist":
                    // PosID alone is the primary key. The poslist and keymap downloads select rows
                    // by ServerID equal to the organ argument.
                    ls_sql = @"create table POSLIST 
(
	CORPID VARCHAR(20) NOT NULL,
	PosID   varchar(20) not null primary key,
	Ipaddress   varchar(20) null,
	MAC VARCHAR(40) NOT NULL,
	GUID VARCHAR(40) NOT NULL,
	Code    varchar(10) null,
	Area    varchar(20) null,
	RegCode varchar(18) null,
	ServerID    varchar(10) DEFAULT  ''     not null,
	Type    varchar(6)  DEFAULT  'LINPOS'   not null,
	dbname  varchar(20) null,
	LastDate    datetime    null,
	NowDate datetime   null,
	Remark  varchar(200)    null,
	Statu   varchar(4)  DEFAULT  '正常'     not null,
	Down    smallint    DEFAULT  1  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX POSLIST_CORPID ON POSLIST(CORPID);
CREATE INDEX POSLIST_POSID ON POSLIST(POSID);
CREATE INDEX POSLIST_MODITIME ON POSLIST(MODITIME);";
                    break;
                case "posetup":
                    // The key is (POSID, ITEM), so each POS holds one value per setting name.
                    // VALUE is NVARCHAR of up to 250 characters.
                    ls_sql = @"CREATE TABLE POSETUP 
(
	POSID   VARCHAR(20) NOT NULL,
	ITEM    NVARCHAR(30)    NOT NULL,
	VALUE   NVARCHAR(250)   NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_POSETUP PRIMARY KEY  CLUSTERED ( POSID,ITEM )
);
CREATE INDEX POSID ON POSETUP(POSID);
CREATE INDEX ITEM ON POSETUP(ITEM);
CREATE INDEX MODITIME ON POSETUP(MODITIME);
";
                    break;
                case "pos_config":
                    // The unique index is on (CORPID, ORGAN, CODE). MESSAGE is 200 characters, the
                    // same width ue_maxpos_database_upgrade gives older tables.
                    ls_sql = @"CREATE TABLE POS_CONFIG		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL DEFAULT '',
	CODE    VARCHAR(30) NOT NULL,
	TITLE VARCHAR(50) NOT NULL DEFAULT '',
	MESSAGE VARCHAR(200) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_POS_CONFIG ON POS_CONFIG(CORPID,ORGAN,CODE);
CREATE INDEX ORGAN ON POS_CONFIG(ORGAN);
CREATE INDEX CODE ON POS_CONFIG(CODE);
";
                    break;
                case "seller":
                    // The key is (CORPID, CODE), so a seller code is unique within a corp whatever
                    // its ORGAN.
                    ls_sql = @"CREATE TABLE SELLER 
(
	CORPID VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null,
	NAME    varchar(20) null,
	ADMI_DEPART varchar(20) null,
	ZGCODE  varchar(20) null,
	MANAGER varchar(20) null,
	STATE   varchar(10) DEFAULT  '正常'     not null,
	REMARK  varchar(40) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	constraint PK_SELLER PRIMARY KEY  CLUSTERED ( CORPID,CODE )
);
CREATE INDEX CORPID ON SELLER(CORPID);
CREATE INDEX CODE ON SELLER(CODE);";
                    break;
                case "receiver":
                    // PASSWORD is 20 characters. ue_maxpos_database_upgrade widens a narrower
                    // PASSWORD on older tables to 20.
                    ls_sql = @"create table RECEIVER 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null PRIMARY KEY,
	NAME    varchar(20) null,
	PASSWORD    varchar(20) null,
	PUR_ORDER   varchar(4)  null,
	ADMI_DEPART varchar(20) null,
	REMARK  varchar(40) null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RECEIVER_KEY ON RECEIVER(CORPID,CODE);
CREATE INDEX RECEIVER_CORPID ON RECEIVER(CORPID);
CREATE INDEX RECEIVER_CODE ON RECEIVER(CODE);
CREATE INDEX RECEIVER_MODITIME ON RECEIVER(MODITIME);";
                    break;
                case "u_receiver":
                    // U_RECEIVER has the same columns as RECEIVER. Its index names repeat
                    // RECEIVER's, which MySQL allows because the names belong to different tables.
                    ls_sql = @"create table U_RECEIVER 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null PRIMARY KEY,
	NAME    varchar(20) null,
	PASSWORD    varchar(20) null,
	PUR_ORDER   varchar(4)  null,
	ADMI_DEPART varchar(20) null,
	REMARK  varchar(40) null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RECEIVER_KEY ON U_RECEIVER(CORPID,CODE);
CREATE INDEX RECEIVER_CORPID ON U_RECEIVER(CORPID);
CREATE INDEX RECEIVER_CODE ON U_RECEIVER(CODE);
CREATE INDEX RECEIVER_MODITIME ON U_RECEIVER(MODITIME);";
                    break;
                case "receiver_pur":
                    // PUR_GRADE is created at 240 characters. ue_maxpos_database_upgrade widens
                    // any PUR_GRADE under 300 to 500, so a newly created table is widened the
                    // first time that upgrade runs.
                    ls_sql = @"create table RECEIVER_PUR 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE   varchar(20)  not null PRIMARY KEY,
	PUR_GRADE   varchar(240)    null,
	REMARK  varchar(40) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX RECEIVER_PUR_CORPID ON RECEIVER_PUR(CORPID);
CREATE INDEX RECEIVER_PUR_CODE ON RECEIVER_PUR(CODE);
";
                    break;
                case "u_poslist":
                    // U_POSLIST has the same layout and defaults as POSLIST, with its own index
                    // names.
                    ls_sql = @"create table U_POSLIST 
(
	CORPID VARCHAR(20) NOT NULL,
	PosID   varchar(20) not null primary key,
	Ipaddress   varchar(20) null,
	MAC VARCHAR(40) NOT NULL,
	GUID VARCHAR(40) NOT NULL,
	Code    varchar(10) null,
	Area    varchar(20) null,
	RegCode varchar(18) null,
	ServerID    varchar(10) DEFAULT  ''     not null,
	Type    varchar(6)  DEFAULT  'LINPOS'   not null,
	dbname  varchar(20) null,
	LastDate    datetime    null,
	NowDate datetime   null,
	Remark  varchar(200)    null,
	Statu   varchar(4)  DEFAULT  '正常'     not null,
	Down    smallint    DEFAULT  1  null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX U_POSLIST_CORPID ON U_POSLIST(CORPID);
CREATE INDEX U_POSLIST_POSID ON U_POSLIST(POSID);
CREATE INDEX U_POSLIST_MODITIME ON U_POSLIST(MODITIME);
";
                    break;
                case "client_comm":
                    // Only ID is unique, so the same (CLIENT, CODE) pair can appear in more than
                    // one row.
                    ls_sql = @"create table CLIENT_COMM
(
	ID VARCHAR(30) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	CLIENT VARCHAR(20) NOT NULL,
	CODE VARCHAR(16) NOT NULL,
	PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL,
	REMARK VARCHAR(50) DEFAULT '' NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CLIENT_COMM_ID ON CLIENT_COMM(ID);
CREATE INDEX CLIENT_COMM_CORPID ON CLIENT_COMM(CORPID);
CREATE INDEX CLIENT_COMM_CLIENT ON CLIENT_COMM(CLIENT);
CREATE INDEX CLIENT_COMM_CODE ON CLIENT_COMM(CODE);
CREATE INDEX CLIENT_COMM_MODITIME ON CLIENT_COMM(MODITIME);
";
                    break;

                case "keymap":
                    // The keymap download does not send this ID column. It builds its own ID as
                    // POSID->CODE from the join with POSLIST.
                    ls_sql = @"CREATE TABLE KEYMAP 
(
	ID VARCHAR(30) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	POSID VARCHAR(20) NOT NULL,
	CODE varchar(10) NOT NULL,
	PROGRAM varchar(30) NOT NULL,
	NOTES varchar(40) NOT NULL,
	KEYCODE int NULL DEFAULT 0,
	KEYTAG varchar(30) NULL,
	TYPE varchar(20) NOT NULL,
	STATE int default 0 NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
create index KEYMAP_ID ON KEYMAP(ID);
CREATE INDEX KEYMAP_CORPID ON KEYMAP(CORPID);
CREATE INDEX KEYMAP_POSID ON KEYMAP(POSID);
CREATE INDEX KEYMAP_KEYCODE ON KEYMAP(KEYCODE);
CREATE INDEX KEYMAP_MODITIME ON KEYMAP(MODITIME);
";
                    break;
                case "d_datadel":
                    // Deletion log. Each row names a table (TBNAME), a key (CODE, and for some
                    // tables DEPART) and a STATE, and d_datadel applies only rows with STATE=1. KD
                    // is unique and 50 characters, the width ue_maxpos_database_upgrade enforces
                    // on older tables.
                    ls_sql = @"CREATE TABLE D_DATADEL 
(
	ID VARCHAR(100) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	TBNAME  varchar(30) not null,
	DEPART varchar(10) DEFAULT  ''     not null,
	CODE    varchar(40) not null,
	STATE INT DEFAULT 0 NOT NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX D_DATADEL_ID ON D_DATADEL(ID);
CREATE INDEX D_DATADEL_CORPID ON D_DATADEL(CORPID);
CREATE INDEX D_DATADEL_TBNAME ON D_DATADEL(TBNAME);
CREATE INDEX D_DATADEL_DEPART ON D_DATADEL(DEPART);
CREATE INDEX D_DATADEL_CODE ON D_DATADEL(CODE);
CREATE INDEX D_DATADEL_STATE ON D_DATADEL(STATE);
CREATE INDEX D_DATADEL_MODITIME ON D_DATADEL(MODITIME);";
                    break;
                case "rec_clea":
                    // ND is the auto-numbered key, and the unique index on KD means every insert
                    // needs a KD that no other row holds.
                    ls_sql = @"create table REC_CLEA 
(
    CORPID VARCHAR(30) NOT NULL,
    SELLDATE    datetime    not null,
    POSID   varchar(20) null,
    RECEIPT varchar(10) null,
    RECEID  varchar(10) null,
    CODE    varchar(16) null,
    AMOUNT  numeric(12, 4)  DEFAULT  0  null,
    SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
    DEPART  varchar(10) null,
    DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
    PRICE   numeric(12, 2)  DEFAULT  0  null,
    AGIO    numeric(5, 2)   null,
    TYPE    nvarchar(12)    null,
    REGION  varchar(4)  null,
    SELLER  varchar(4)  null,
    CARDID  varchar(16) null,
    PAYMENT varchar(10)    null,
    ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
    STATE   int DEFAULT  0  not null,
    BARCODE varchar(18) null,
    UNCODE VARCHAR(18) NULL,							
    ZG_AGIO numeric(12, 2)   null,
    SELLTYPE    int null,
	KD VARCHAR(36) NOT NULL
);
CREATE INDEX REC_CLEA_CORPID ON REC_CLEA(CORPID);
CREATE INDEX REC_CLEA_SELLDATE ON REC_CLEA(SELLDATE);
CREATE INDEX REC_CLEA_POSID ON REC_CLEA(POSID);
CREATE INDEX REC_CLEA_RECEIPT ON REC_CLEA(RECEIPT);
CREATE INDEX REC_CLEA_CODE ON REC_CLEA(CODE);
CREATE UNIQUE INDEX REC_CLEA_KD ON REC_CLEA(KD);";
                    break;
                case "account_integral":
                    // BUSDATE is a plain DATETIME here, and ue_maxpos_database_upgrade raises it
                    // to DATETIME(6). The unique index named KD makes every KD value distinct.
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(36) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL(KD);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL(ORGAN_CODE);
";
                    break;
                case "account_integral_bak":
                    // BUSDATE is DATETIME(3) here and DATETIME in the live table.
                    // ue_maxpos_database_upgrade sets both to DATETIME(6).
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(20) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(36) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_BAK(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_BAK(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_BAK(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_BAK(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_BAK(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_BAK(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_BAK(ORGAN_CODE);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_BAK(KD);
";
                    break;
                case "account_card":
                    // MONEY, SUM_SELL and BALANCE default to 0. KD is UNIQUE with default '', so
                    // only one row can go without an explicit KD.
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	book_id VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	card_FACE VARCHAR(30) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU	INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL,	
	CS CHAR(36) NULL,
	KD VARCHAR(36) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD(ORDERID);
";
                    break;
                case "account_card_bak":
                    // ACCOUNT_CARD_BAK has the same columns, defaults and indexes as ACCOUNT_CARD.
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	book_id VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	card_FACE VARCHAR(30) NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU	INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL,	
	CS CHAR(36) NULL,
	KD VARCHAR(36) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD_BAK(ORDERID);
";
                    break;
                case "sell_waste_day":
                    // SELLDATE keeps milliseconds with DATETIME(3). KD is NOT NULL UNIQUE with no
                    // default, so each insert must supply a distinct KD.
                    ls_sql = @"create table SELL_WASTE_DAY 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3)    not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CODE    varchar(16) null,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(18) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(5, 2)   null,
	SELLTYPE    int DEFAULT  1  null,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(36) NOT NULL UNIQUE
);
CREATE INDEX SELL_WASTE_DAY_CORPID ON SELL_WASTE_DAY(CORPID);
create index SELL_WASTE_DAY_CODE on SELL_WASTE_DAY (CODE);
create index SELL_WASTE_DAY_DEPART on SELL_WASTE_DAY (DEPART);
create index SELL_WASTE_DAY_SELLDATE on SELL_WASTE_DAY (SELLDATE);
create index SELL_WASTE_DAY_RECEID ON SELL_WASTE_DAY(RECEID);
create index SELL_WASTE_DAY_RECEIPT ON SELL_WASTE_DAY(RECEIPT);
create index SELL_WASTE_DAY_TYPE ON SELL_WASTE_DAY(TYPE);
";
                    break;
                case "sell_waste_bak":
                    // SELL_WASTE_BAK has the same columns as SELL_WASTE_DAY, except that KD here
                    // defaults to ''.
                    ls_sql = @"create table SELL_WASTE_BAK 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3)    not null,
	POSID   varchar(20) null,
	RECEIPT varchar(10) null,
	RECEID  varchar(20) null,
	CODE    varchar(16) null,
	AMOUNT  numeric(12, 4)  DEFAULT  0  null,
	SUM_SELL    numeric(12, 2)  DEFAULT  0  null,
	DEPART  varchar(10) null,
	DISCOUNT    numeric(12, 2)  DEFAULT  0  null,
	PRICE   numeric(12, 2)  DEFAULT  0  null,
	AGIO    numeric(5, 2)   null,
	TYPE    varchar(10) null,
	REGION  varchar(10) null,
	SELLER  varchar(10) null,
	CARDID  varchar(30) null,
	PAYMENT varchar(10) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(18) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(5, 2)   null,
	SELLTYPE    int DEFAULT  1  null,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(36) DEFAULT '' NOT NULL UNIQUE
);
CREATE INDEX SELL_WASTE_BAK_CORPID ON SELL_WASTE_BAK(CORPID);
create index SELL_WASTE_BAK_CODE on SELL_WASTE_BAK (CODE);
create index SELL_WASTE_BAK_DEPART on SELL_WASTE_BAK (DEPART);
create index SELL_WASTE_BAK_SELLDATE on SELL_WASTE_BAK (SELLDATE);
create index SELL_WASTE_BAK_RECEID ON SELL_WASTE_BAK(RECEID);
create index SELL_WASTE_BAK_RECEIPT ON SELL_WASTE_BAK(RECEIPT);
create index SELL_WASTE_BAK_TYPE ON SELL_WASTE_BAK(TYPE);
";
                    break;
                case "sales":
                    // ID is auto-numbered. Discount defaults to 100, ReturnGoods to 1 and
                    // VIP_HANDSET to 'NO', and roomid is 10 characters.
                    ls_sql = @"CREATE TABLE SALES (
	ID INTEGER not null AUTO_INCREMENT PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CARDID char(30) NULL,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	roomid char(10) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_ID ON SALES(ID);
 CREATE INDEX SALES_POSID ON SALES(POSID);
 CREATE INDEX SALES_RECEIPT ON SALES(RECEIPT);";
                    break;
                case "sales_bak":
                    // ID has no AUTO_INCREMENT here, so every insert must supply it. roomid is 4
                    // characters, and ue_maxpos_database_upgrade widens it to 10.
                    ls_sql = @"CREATE TABLE SALES_BAK (
	ID int NOT NULL PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CARDID char(30) NULL,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	roomid char(4) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_BAK_ID ON SALES(ID);
 CREATE INDEX SALES_BAK_POSID ON SALES(POSID);
 CREATE INDEX SALES_BAK_RECEIPT ON SALES(RECEIPT);";
                    break;
                case "salesitems":
                    // The unique index on (ID, LINE_NO) lets one ID carry many rows but each line
                    // number only once. SUM_PRICE and ISPLU are the columns that
                    // ue_maxpos_database_upgrade adds to older tables.
                    ls_sql = @"CREATE TABLE SALESITEMS 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE datetime(3) NULL,
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	AGIO numeric(5,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	TYPE char(12) NULL,
	SELLTYPE INT NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	SPECFLAG char(4) NULL,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_KEY ON SALESITEMS(ID,LINE_NO);
 CREATE INDEX SALESITEMS_ID ON SALESITEMS(ID);
 CREATE INDEX SALESITEMS_LINE_NO ON SALESITEMS(LINE_NO);
 CREATE INDEX SALESITEMS_CODE ON SALESITEMS(CODE);";
                    break;
                case "salesitems_bak":
                    // SALESITEMS_BAK has the same columns and the same unique (ID, LINE_NO) rule
                    // as SALESITEMS.
                    ls_sql = @"CREATE TABLE SALESITEMS_BAK 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE datetime(3) NULL,
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	AGIO numeric(5,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	TYPE char(12) NULL,
	SELLTYPE int NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	SPECFLAG char(4) NULL,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_BAK_KEY ON SALESITEMS_BAK(ID,LINE_NO);
 CREATE INDEX SALESITEMS_BAK_ID ON SALESITEMS_BAK(ID);
 CREATE INDEX SALESITEMS_BAK_LINE_NO ON SALESITEMS_BAK(LINE_NO);
 CREATE INDEX SALESITEMS_BAK_CODE ON SALESITEMS_BAK(CODE);";
                    break;
                case "salestender":
                    // Rows are keyed by (ID, LINE_NO) like SALESITEMS. CARDID is 20 characters and
                    // BILLID 40, the widths the upgrade checks look for.
                    ls_sql = @"CREATE TABLE SALESTENDER
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE datetime(3) NULL,
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	CARDTYPE char(4) NULL,
	CARDID char(20) NULL,
	CARD_FACE varchar(16) NULL,
	ORGAN varchar(10) NULL,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL 
);
CREATE UNIQUE INDEX PK_SALESTENDER_KEY ON SALESTENDER(ID,LINE_NO);
CREATE INDEX SALESTENDER_ID ON SALESTENDER(ID);
CREATE INDEX SALESTENDER_LINE_NO ON SALESTENDER(LINE_NO);";
                    break;
                case "salestender_bak":
                    // SALESTENDER_BAK has the same columns and key as SALESTENDER.
                    ls_sql = @"CREATE TABLE SALESTENDER_BAK
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE datetime(3) NULL,
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	CARDTYPE char(4) NULL,
	CARDID char(20) NULL,
	CARD_FACE varchar(16) NULL,
	ORGAN varchar(10) NULL ,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL 
);
CREATE UNIQUE INDEX PK_SALESTENDER_BAK_KEY ON SALESTENDER_BAK(ID,LINE_NO);
CREATE INDEX SALESTENDER_BAK_ID ON SALESTENDER_BAK(ID);
CREATE INDEX SALESTENDER_BAK_LINE_NO ON SALESTENDER_BAK(LINE_NO);";
                    break;
                case "vip_type":
                    // TYPE, 2 characters, is the primary key and there is no CORPID, so types are
                    // shared by every corp. The vip_type download likewise has no corp filter.
                    ls_sql = @"CREATE TABLE VIP_TYPE 
(
	TYPE    VARCHAR(2)  NOT NULL PRIMARY KEY,
	NAME    VARCHAR(20) NULL,								
	NATURE  VARCHAR(20) NULL,								
	DISC    INT DEFAULT  0  NULL,								
	STYLE  VARCHAR(30) NULL,								
	MEMDAY VARCHAR(30) NULL,
	BIRTH_CONFIG varchar(30) null,								
	NOTES   VARCHAR(40) NULL,								
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);";
                    break;
                case "vip_integral_set":
                    // The key is (ORGAN, SORT), and ORGAN is only 4 characters. d_datadel deletes
                    // by SORT alone, so one log row removes that sort for every organ.
                    ls_sql = @"CREATE TABLE VIP_INTEGRAL_SET 
(
	ORGAN   VARCHAR(4)  NOT NULL,
	SORT    VARCHAR(10) NOT NULL,
	INTEGRAL_LINE   NUMERIC(12,2)   DEFAULT  0  NULL,
	INTEGRAL    NUMERIC(12,2)   DEFAULT  0  NULL,
	NOTES   VARCHAR(40) NULL,
	STATE   VARCHAR(4)  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_VIP_INTEGRAL_SET PRIMARY KEY  CLUSTERED ( ORGAN,SORT )
);
CREATE INDEX ORGAN ON VIP_INTEGRAL_SET(ORGAN);
CREATE INDEX SORT ON VIP_INTEGRAL_SET(SORT);
CREATE INDEX MODITIME ON VIP_INTEGRAL_SET(MODITIME);
";
                    break;
                case "vip_customers":
                    // ID, 16 characters, is the primary key. NAME is created at 16;
                    // ue_maxpos_database_upgrade widens any NAME under 30 to 40, and the download
                    // sends only the first 10 characters.
                    ls_sql = @"CREATE TABLE vip_customers 
(
	ID VARCHAR(16) NOT NULL PRIMARY KEY,
	NAME    VARCHAR(16) NOT NULL,
	ID_TYPE VARCHAR(10) NULL,
	ID_CARD VARCHAR(18) NULL,
	OPERATOR    VARCHAR(10) NOT NULL,
	STATE   VARCHAR(4)  NULL,
	SEX VARCHAR(2)  NULL,
	BIRTHDAY    DATETIME    NULL,
	MARRIED INT DEFAULT   0    NULL,
	MOBILE  VARCHAR(30) NULL,
	HOMEPHONE   VARCHAR(20) NULL,
	WORKPHONE   VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	EMAIL   VARCHAR(40) NULL,
	POSTCODE    VARCHAR(6)  NULL,
	PROVINCE    VARCHAR(10) NULL,
	CITY    VARCHAR(10) NULL,
	DISTRICT    VARCHAR(10) NULL,
	ADDRESS VARCHAR(60) NULL,
	JOB VARCHAR(10)  NULL,
	INCOME  VARCHAR(4)  NULL,
	MANAGER VARCHAR(10) NULL,
	RECDATE DATETIME    NULL,
	VIP_CARD    VARCHAR(16) NULL,
	ENGLISH_NAME    VARCHAR(16) NULL,
	EMPLOYER    VARCHAR(60) NULL,
	OCCUPATION  VARCHAR(20) NULL,
	AGENTS_NAME VARCHAR(16) NULL,
	HOBBY   VARCHAR(60) NULL,
	QUALIFICATION   VARCHAR(4)  NULL,
	QQ  VARCHAR(20) NULL,
	WechatNo VARCHAR(40) NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	remark VARCHAR(200) NOT NULL DEFAULT '',
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX NAME ON vip_customers(NAME);
CREATE INDEX ID_CARD ON vip_customers(ID_CARD);
CREATE INDEX MOBILE ON vip_customers(MOBILE);
CREATE INDEX HOMEPHONE ON vip_customers(HOMEPHONE);
CREATE INDEX QQ ON vip_customers(QQ);
CREATE INDEX WechatNO on vip_customers(WechatNO);";
                    break;
                case "vip_cards":
                    // CARD_ID and CARD_FACE are each unique, and ND is the auto-numbered key,
                    // declared last. DBTableList lists VIP_CUSTOMERS ahead of VIP_CARDS.
                    // UpgradeDatabase adds CARD_MONEY to older tables that lack it.
                    ls_sql = @"CREATE TABLE vip_cards
(
	BOOK_ID VARCHAR(32) NOT NULL REFERENCES vip_books(id),				
	CARD_ID VARCHAR(30) NOT NULL UNIQUE,						
	CARD_FACE VARCHAR(30) NOT NULL UNIQUE,						
	customer_id VARCHAR(16) NOT NULL REFERENCES vip_customers(id),		
	card_type VARCHAR(10) NOT NULL,	
	AGENT_TYPE VARCHAR(20) NOT NULL,							
	vip_type VARCHAR(2) NULL,		
	PASSWORD VARCHAR(32) NULL,
	STARTDATE DATETIME NULL,	
	ENDDATE DATETIME NULL,	
	STOPDATE DATETIME NULL,
	OPERATOR VARCHAR(10) NULL,	
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	RECDATE DATETIME NULL,
	INTEGRAL_STATE VARCHAR(1) NOT NULL DEFAULT 'Y',	
	INTEGRAL DECIMAL(12,2) NULL,
	INTEGRAL_ALL DECIMAL(12, 2) NULL,
	CARD_MONEY DECIMAL(12,2) DEFAULT 0 NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	REMARK VARCHAR(50) NULL,
	VALITIME TIMESTAMP NULL,
	LRC varchar(10) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BOOK_ID ON vip_cards(book_id);
CREATE INDEX CUSTOMER_ID ON VIP_CARDS(customer_id);
CREATE INDEX MODITIME ON vip_cards(moditime);
";
                    break;
                case "vip_active":
                    // ND is the auto-numbered key and STATU defaults to 0. The index names repeat
                    // names used on other tables, which MySQL allows per table.
                    ls_sql = @"CREATE TABLE VIP_ACTIVE
(
	BOOK_ID VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(32) NOT NULL,
	CARD_FACE VARCHAR(32) NOT NULL,
	ACTIVE_DATE DATETIME(3) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BOOK_ID ON VIP_ACTIVE(BOOK_ID);
CREATE INDEX CARD_ID ON VIP_ACTIVE(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_ACTIVE(CARD_FACE);
CREATE INDEX POSID ON VIP_ACTIVE(POSID);
CREATE INDEX STATU ON VIP_ACTIVE(STATU);";
                    break;
                case "sys_lock":
                    // SYS_LOCK has a single nullable DATETIME column and no key.
                    ls_sql = "CREATE TABLE SYS_LOCK(RECDATE DATETIME NULL);";
                    break;
                case "vip_orders":
                    // BILLID is unique. BUSDATE is stamped at insert only, with no ON UPDATE.
                    // PAYTYPE is NOT NULL here, whereas the upgrade adds it to older tables as
                    // nullable with a default.
                    ls_sql = @"create table VIP_ORDERS
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PAYTYPE VARCHAR(20) NOT NULL,
	BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	BILLID VARCHAR(30) NOT NULL UNIQUE,
	ORGAN VARCHAR(20) NULL,
	DEPART VARCHAR(20) NULL,
	POSID VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	DEBITTYPE VARCHAR(20) NULL,
	PAYMENT VARCHAR(20) NULL,
	CARD_ID VARCHAR(32) NOT NULL,
	CARD_FACE VARCHAR(32) NOT NULL,
	PARM TEXT NULL,
	SUM_PAY NUMERIC(12,2) DEFAULT 0 NOT NULL,
	STATE INT DEFAULT 1 NOT NULL,
	RESUME VARCHAR(20) NULL,
	STATUS INT DEFAULT 0 NOT NULL,	
	PROCTIME DATETIME NULL,
	PRORESULT VARCHAR(500) NULL,
	REMARK VARCHAR(50) NULL
);
CREATE INDEX BUSDATE ON VIP_ORDERS(BUSDATE);
CREATE INDEX POSID ON VIP_ORDERS(POSID);
CREATE INDEX ORGAN ON VIP_ORDERS(ORGAN);
CREATE INDEX DEPART ON VIP_ORDERS(DEPART);
CREATE INDEX RECEIPT ON VIP_ORDERS(RECEIPT);
CREATE INDEX PROCTIME ON VIP_ORDERS(PROCTIME);";
                    break;
                case "weborder_fath":
                    // The "--" notes inside the script are SQL comments, which MySQL skips because
                    // each "--" is followed by whitespace. jsstr takes up to 30000 characters, and
                    // MODITIME restamps on each update.
                    ls_sql = @"create table WebOrder_Fath
(
	ID INT AUTO_INCREMENT PRIMARY KEY ,
	webid int not null default 0,		-- 单号
	orderid varchar(30) null,				-- 订单号
	busdate datetime null,					-- 预约送货日期
	order_status int default 0,				-- 订单状态(接单,废单,送货,完成)
	shipping_status int default 0,			-- 发货状态
	pay_status	int default 0,				-- 是否支付
	payment varchar(20) null,				-- 支付方式
	sendmode int default 0,					-- 配送方式
	sendtitle varchar(50) null,				-- 配送方式说明
	userid varchar(30) null,				-- 会员ID
	client varchar(30) null,				-- 收件人名称
	tel varchar(30) null,					-- 电话
	mobile varchar(30) null,				-- 手机
	address varchar(200) null,				-- 地址
	sendtime datetime null,					-- 送货时间
	sendnote varchar(100) null,				-- 送货备注(如下午6点后送货)
	freight numeric(12,2) default 0 null,	-- 送货费
	posid varchar(20) null,
	receid varchar(20) null,
	operator varchar(20) null,
	verifier varchar(20) null,
	treasurer varchar(20) null,
	manager varchar(30) null,
	sender varchar(20) null,				-- 送货人
	sendmobile varchar(20) null,				-- 送货人联系方式
	arrdate datetime null,					-- 预计到达时间
	recdate datetime null,					-- 下单日期
	ver_date datetime null,					-- 到货时间
	tre_date datetime null,					-- 
	jsstr varchar(30000) null,				-- js字符串
	remark varchar(100) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
create index webid on weborder_fath(webid);
create index orderid on weborder_fath(orderid);
create index busdate on weborder_fath(busdate);
create index moditime on weborder_fath(moditime);";
                    break;
                case "weborder_chi":
                    // There is no primary or unique key, only plain indexes on ID, CODE and
                    // BARCODE, so identical rows can be inserted more than once.
                    ls_sql = @"create table WebOrder_CHI
(
	ID int NOT NULL,
	SELLDATE datetime(3) NULL,
	CODE char(16) NULL,
	NAME VARCHAR(50) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	AGIO numeric(5,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	SELLTYPE smallint NULL,
	SPECFLAG char(4) NULL,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL
 );
 CREATE INDEX WebOrder_CHI_ID ON WebOrder_CHI(ID);
 CREATE INDEX WebOrder_CHI_CODE ON WebOrder_CHI(CODE);
 CREATE INDEX WebOrder_CHI_BARCODE ON WebOrder_CHI(BARCODE);";
                    break;
                case "weborder_proclog":
                    // ID is the primary key, and RECDATE restamps whenever a row's STATUS is
                    // updated.
                    ls_sql = @"create table WebOrder_Proclog
(
	ID int NOT NULL PRIMARY KEY,
	STATUS INT NOT NULL DEFAULT 0,
	RECDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);";
                    break;
                case "system_config":
                    // The unique index is on (CORPID, CODE). This table has no MODITIME column.
                    ls_sql = @"CREATE TABLE SYSTEM_CONFIG		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	CODE    VARCHAR(20) NOT NULL,
	STATUS  INT NULL,
	MESSAGE VARCHAR(100) NULL,
	AUTOMATISM_LEN  INT NULL,
	TABLE_NAME  VARCHAR(30) NULL,
	TABLE_COLUMN    VARCHAR(30) NULL,
	TITLE   VARCHAR(20) NULL,
	TYPE    VARCHAR(10) NULL
);
CREATE UNIQUE INDEX PK_SYSTEM_CONFIG ON SYSTEM_CONFIG(CORPID,CODE);";
                    break;
                case "xxywl":
                    // BUSDATE restamps on each update and ND is the auto-numbered key. Every
                    // column used for lookups has its own plain index.
                    ls_sql = @"create table XXYWL (
    BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    TYPE varchar(20) not null,
    TBNAME  varchar(50) not null,
    DEPART  varchar(20) null,
    CODE    varchar(20) null,
    AMOUNT  numeric(12, 4)  DEFAULT  0  null,
    ND INT AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BUSDATE ON XXYWL(BUSDATE);
CREATE INDEX TYPE ON XXYWL(TYPE);
CREATE INDEX TBNAME ON XXYWL(TBNAME);
CREATE INDEX DEPART ON XXYWL(DEPART);
CREATE INDEX CODE ON XXYWL(CODE);";
                    break;
                case "operator_log":
                    ls_sql = @"create table OPERATOR_LOG 
(
	ND INT AUTO_INCREMENT PRIMARY KEY
	OPRTIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	POSID VARCHAR(30) NOT NULL,
	OPRCODE varchar(20) null,
	OPRNAME varchar(30) null,
	TXTINFO VARCHAR(30) NULL,
	CMD VARCHAR(30) NULL,
	CMDNAME VARCHAR(50) NULL,
	OPRINFO varchar(2000)    null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CORPID ON OPERATOR_LOG(CORPID);
CREATE INDEX OPRTIME ON OPERATOR_LOG(OPRTIME);
CREATE INDEX OPRCODE ON OPERATOR_LOG(OPRCODE);
CREATE INDEX OPRNAME ON OPERATOR_LOG(OPRNAME);
CREATE INDEX OPRNAME ON OPERATOR_LOG(OPRNAME);";
                    break;
            }
            // Returns string.Empty when no case matched, so callers can skip unknown names.
            return ls_sql;
        }

        /// <summary>
        /// Builds one script of SELECT statements for the tables in DataList that item selects.
        /// lastdate is the time of the previous sync, and each query returns rows changed since
        /// then. Returns an empty string when item selects no table, or when every selected table
        /// yields no query.
        /// </summary>
        public string DownloadDataSQL(HttpConnection cnntor,string corpid,string organ, string posid, string item, string lastdate, string nowdate)
        {
            // Reads the same list object as the DataList field, not a copy, so the order set by
            // the constructor is kept.
            List<string> ls_list = DataList;       //maxshop数据库的下载明细
            string ls_sql = string.Empty;
            string ls_tbname = string.Empty;            
            // Reserves 20,480,000 characters up front (about 40 MB of UTF-16) on every call, even
            // when item selects only one table.
            StringBuilder data = new StringBuilder(20480000) ;
            string ls_tmpdate = string.Empty;
            foreach (string ls_name in ls_list)
            {
                // "%" selects every table. Otherwise a table is kept when item equals its name, or
                // when item contains the name wrapped in commas. So ",commodity,sell_data," picks
                // both tables, "commodity" picks only commodity, and "commodity,sell_data" picks
                // neither, since it has no ",commodity," or ",sell_data," inside it.
                if (item != "%" && ls_name != item && item.IndexOf("," + ls_name + ",")<0) continue;      //只取item指定的表
                ls_tmpdate = lastdate;
                // Every table except d_datadel gets lastdate re-rendered as yyyy-MM-dd HH:mm:ss,
                // so an hour of 8 and minute of 3 become "08:03:00". DateTime.Parse reads the text
                // under the current culture and throws FormatException if it cannot parse it.
                // d_datadel receives the caller's text unchanged.
                if(ls_name.ToLower() != "d_datadel") ls_tmpdate= DateTime.Parse(lastdate).ToString("yyyy-MM-dd HH:mm:ss");
                // nowdate is passed through unchanged, and MakeDataSQL escapes every argument
                // itself.
                ls_sql = MakeDataSQL(corpid , organ, posid, ls_name, ls_tmpdate, nowdate);
                // Tables without a MakeDataSQL case, such as client_comm, return an empty query,
                // so the script gets no stray ";".
                if (ls_sql == string.Empty) continue;
                // Each query is ended with ";" so the queries make one script.
                data.Append(ls_sql).Append(";\r\n");
            }
            return data.ToString();
        }

        /// <summary>
        /// Returns one SELECT for a table, or string.Empty when tbname has no case. tbname is only
        /// lower-cased to choose the case and never enters the SQL. The other arguments are escaped
        /// and then placed inside quoted literals by string.Format; arguments beyond a format's
        /// placeholders are ignored. Some cases compare MODITIME with "&gt;" and others with
        /// "&gt;=": "&gt;" skips rows stamped exactly at lastdate, while "&gt;=" sends them again.
        /// </summary>
        public string MakeDataSQL(string corpid, string organ, string posid, string tbname, string lastdate, string nowdate)
        {
            string ls_sql = string.Empty ;
            // Escaping comes before formatting, so a quote inside a value cannot end its literal
            // early: a corpid of A'B becomes A''B inside '{0}'. A null argument stays null, and
            // string.Format renders it as an empty literal ''.
            corpid = SqlText(corpid);
            organ = SqlText(organ);
            posid = SqlText(posid);
            lastdate = SqlText(lastdate);
            nowdate = SqlText(nowdate);
            switch (tbname.ToLower())
            {
                case "sys_depart":
                    // Sends the corp's departments of one organ that changed strictly after
                    // lastdate. RTRIM removes trailing blanks from the key columns.
                    ls_sql = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(ORGAN) AS ORGAN,RTRIM(CODE) AS CODE,NAME,GRADE,NATURE,ACREAGE,SELLERS,STATE,BRANCH_ID,PERIOD,IFPROCESS,ORGAN_CODE
							from SYS_DEPART WHERE CORPID='{0}' AND organ='{1}' and moditime>'{2}'",corpid, organ, lastdate, nowdate);
                    break;
                case "sys_organ":
                    // Sends every organ of the corp, because the format has no {1} placeholder and
                    // organ plays no part. Rows stamped exactly at lastdate are included because
                    // the test is ">=".
                    ls_sql = string.Format(@"select CORPID,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN 
                            from SYS_ORGAN where corpid='{0}' and moditime>='{2}'",corpid, organ,lastdate,nowdate);
                    break;
                case "code_list":
                    // CODE_LIST is filtered by corp and date only, so every organ receives the
                    // whole code list.
                    ls_sql = string.Format(@"select CORPID,CLASS,CODE,NAME,OPTION1,OPTION2,STATE,NOTES from code_list where corpid='{0}' and moditime>='{2}' ",corpid,organ,lastdate);
                    break;
                case "commodity":
                    // Sends one row per commodity per department of the organ whose NATURE is M1,
                    // M2 or M4. The row is sent when either the commodity or its SELL_DATA row
                    // changed after lastdate. Each price takes the SELL_DATA value when it is
                    // above zero and falls back to COMMODITY's otherwise: a SELL_DATA price of
                    // 11.80 is sent as is, while 0 or null with a COMMODITY price of 12.50 sends
                    // 12.50. STATE becomes '禁用' for style 8 or 9, otherwise SELL_DATA's state when
                    // it is '撤柜', and otherwise COMMODITY's state.
                    ls_sql = string.Format(@"select
	RTRIM(COMMODITY.CORPID) AS CORPID,
	RTRIM(COMMODITY.CODE) AS CODE,
	RTRIM(SELL_DATA.DEPART) as DEPART,
	COMMODITY.NAME,
	COMMODITY.SPEC,
	COMMODITY.SORT,
	COMMODITY.UNIT,
	(case when sell_data.costprice<=0 or sell_data.costprice is null then COMMODITY.COSTPRICE else sell_data.costprice end) AS COSTPRICE,
	(case when sell_data.price<=0 or sell_data.price is null then COMMODITY.PRICE else sell_data.price end) as PRICE,
	(case when sell_data.memprice<=0 or sell_data.memprice is null then COMMODITY.MEMPRICE else sell_data.memprice end) as MEMPRICE,
	(CASE WHEN SELL_DATA.BATCHPRICE<=0 or sell_data.batchprice is null THEN COMMODITY.BATCHPRICE ELSE SELL_DATA.BATCHPRICE END) AS BATCHPRICE,
	COMMODITY.TRADEPRICE,
	COMMODITY.PROVIDER,
	COMMODITY.NATURE,
	COMMODITY.SPELL,
	(case when commodity.style in (8,9) then '禁用' else (case when ifnull(sell_data.state,'') in ('撤柜') then sell_data.state else COMMODITY.STATE end) end) AS STATE,
	COMMODITY.IFSALE,
	COMMODITY.JJFS,
	SELL_DATA.SALEADD
from commodity,sell_data,sys_depart
where commodity.corpid='{0}'
	and sell_data.corpid='{0}'
	and sys_depart.corpid='{0}'
	and sys_depart.organ='{1}'
	and sell_data.depart=sys_depart.code
	and commodity.code=sell_data.code
	and (commodity.moditime>'{2}' or sell_data.moditime>'{2}')
	and sys_depart.nature in ('M1','M2','M4')
", corpid, organ, lastdate, nowdate);
                    break;
                case "commodity_chi":
                    // The only argument used is lastdate, at {0}, so these rows go to every corp
                    // and organ.
                    ls_sql = string.Format(@"select corpid,id,code,amount,present_amou from commodity_chi where moditime>'{0}'",  lastdate);
                    break;
                case "commodity_spec":
                    // COMMODITY_SPEC is filtered by date only, and KD is sent with each row.
                    ls_sql = string.Format(@"select CORPID,CODE,AMOUNT,PRICE,MEMPRICE,STATE,REMARK,KD from commodity_spec where moditime>='{0}'", lastdate);
                    break;
                case "comm_barcode":
                    // {2} is lastdate. organ and nowdate are passed in but have no placeholder, so
                    // every barcode of the corp changed after lastdate is sent.
                    ls_sql = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(BARCODE) AS BARCODE,RTRIM(CODE) AS CODE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_BARCODE
where comm_barcode.corpid='{0}' and comm_barcode.moditime>'{2}'",corpid, organ,lastdate,nowdate);
                    break;
                case "comm_uncode":
                    // Works the same way as the barcode query: filtered by corp and date, with
                    // organ unused.
                    ls_sql = string.Format(@"select rtrim(CORPID) AS CORPID,RTRIM(UNCODE) AS UNCODE,RTRIM(CODE) AS CODE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_UNCODE
where comm_uncode.corpid='{0}' and comm_uncode.moditime>'{2}'",corpid, organ,lastdate,nowdate);
                    break;
                case "pop_info":
                    // KD is sent under the name ID. A row goes out when it changed after lastdate
                    // and either its DEPART belongs to the organ in SYS_DEPART, or its BILL_TYPE
                    // is '会员卡类折扣促销' and its DEPART column holds the organ code itself.
                    ls_sql = string.Format(@"select 
	POP_INFO.KD as ID,
	CORPID,BILLID,VIP_TYPE,DEPART,CODE,SPEC_PRICE,AGIO,STARTDATE,STARTTIME,ENDDATE,ENDTIME,MINAMOU_BUY,MAXAMOU_BUY,AMOUNT,LOW_AGIO,SUM_SELL,TYPE,BILL_TYPE,KD
from pop_info where corpid='{0}' and moditime>'{2}' 
	and (exists(select 1 from sys_depart depart where depart.corpid='{0}' and depart.organ='{1}' and depart.code=pop_info.depart)
			or (pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{1}'))", corpid, organ, lastdate, nowdate);
                    break;
                case "integral_info":
                    // Filters on the ORGAN column directly, not through SYS_DEPART, and with ">="
                    // on the date.
                    ls_sql = string.Format(@"select CORPID,BILLID,VIP_TYPE,ORGAN,DEPART,CODE,SPEC_PRICE,AGIO,STARTDATE,STARTTIME,ENDDATE,ENDTIME,MINAMOU_BUY,MAXAMOU_BUY,AMOUNT,LOW_AGIO,SUM_SELL,TYPE,BILL_TYPE,KD from integral_info
						where corpid='{0}' and organ='{1}' and moditime>='{2}'", corpid, organ, lastdate);
                    break;
                case "getfree_info":
                    // A row goes out when its ORGAN equals the organ, or when its DEPART is any
                    // SYS_DEPART code listed under that organ. The subquery has no corp condition.
                    ls_sql = string.Format(@"select corpid,billid,organ,depart,code,vip_type,unit,type,startdate,enddate,amount,sum_sell,max_amou,send_code,send_amou,send_price,parm,remark,bill_type,kd,tick from getfree_info
						where corpid='{0}' and (organ='{1}' or depart in (select code from sys_depart where sys_depart.organ='{1}')) and moditime>='{2}'", corpid, organ, lastdate);
                    break;
                case "d_datadel":
                    // KD is sent under the name ID. lastdate arrives here in the caller's own
                    // format, because DownloadDataSQL does not re-render it for d_datadel.
                    ls_sql = string.Format(@"select KD as ID,CORPID,TBNAME,DEPART,CODE,STATE,KD 
from d_datadel where d_datadel.corpid='{0}' and d_datadel.moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "sh_scale":
                    // Has no date condition, so every call returns all scales whose SERVERID
                    // equals organ.
                    ls_sql = string.Format(@"select CORPID,CODE,NAME,IPADDRESS,TYPE,LASTDATE,SORT,STATE,SERVERID from sh_scale where corpid='{0}' and serverid='{1}'", corpid, organ);
                    break;
                case "sh_tld":
                    // Has no corp condition, and DZBZ is always sent as 0, whatever the stored
                    // value.
                    ls_sql = string.Format(@"select plu,corpid,code,zh,pz,cfwb,taxno,bzq,tjq,gdzl,jjfs,gjbz,0 as dzbz from sh_tld where sh_tld.moditime>='{0}'", lastdate);
                    break;
                case "sell_data":
                    // Selects SELL_DATA.KD under the name ID, so the table must already have a KD
                    // column; UpgradeDatabase adds KD to each table it is given. Only departments
                    // of the organ with NATURE M1, M2 or M4 are included, the same set used by the
                    // commodity query.
                    ls_sql = string.Format(@"select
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
FROM SELL_DATA,SYS_DEPART
WHERE SELL_DATA.CORPID='{0}' AND SYS_DEPART.CORPID='{0}'
	AND SYS_DEPART.organ='{1}'
	AND SELL_DATA.DEPART=SYS_DEPART.CODE
	AND SYS_DEPART.NATURE IN ('M1','M2','M4')
	AND SELL_DATA.MODITIME>='{2}'",corpid,organ,lastdate,nowdate);
                    break;
                case "seller":
                    // Sellers of one organ, changed at or after lastdate.
                    ls_sql = string.Format(@"select CORPID,ORGAN,CODE,NAME,ADMI_DEPART,ZGCODE,MANAGER,STATE,REMARK from seller where corpid='{0}' and organ='{1}' and moditime>='{2}'",corpid,organ,lastdate,nowdate);
                    break;
                case "receiver":
                    // All receivers of the corp, whatever their organ, including the PASSWORD
                    // column.
                    ls_sql = string.Format(@"select CORPID,CODE,NAME,PASSWORD,PUR_ORDER,ADMI_DEPART,REMARK,STATE from RECEIVER 
					WHERE CORPID='{0}' AND MODITIME>='{2}'",corpid,organ,lastdate,nowdate);
                    break;
                case "receiver_pur":
                    // All purchase grades of the corp, changed at or after lastdate.
                    ls_sql = string.Format(@"select CORPID,CODE,PUR_GRADE,REMARK from RECEIVER_PUR
					WHERE CORPID='{0}' AND MODITIME>='{2}'",corpid,organ,lastdate,nowdate);
                    break;
                case "poslist":
                    // When posid equals organ, {3} becomes '%' and every POS under that server is
                    // sent. Otherwise posid is the LIKE pattern, so "P03" sends only P03, and any
                    // '%' or '_' inside posid acts as a wildcard.
                    ls_sql = string.Format(@"select CORPID,PosID,Ipaddress,MAC,GUID,Code,Area,RegCode,ServerID,Type,dbname,LastDate,NowDate,Remark,Statu,Down from poslist where corpid='{0}' and serverid='{1}' and posid like '{3}' and moditime>='{2}'", corpid, organ, lastdate, posid == organ ? "%" : posid);
                    break;
                case "posetup":
                    // Has no date condition, so matching settings are sent in full on every call.
                    ls_sql = string.Format(@"select posid,item,value from posetup where posid like '{0}' or posid in (select posid from poslist where serverid='{0}')", posid == "organ" ? "%" : posid);
                    break;
                case "keymap":
                    // ID is built as POSID->CODE; for example, POS P03 with key code F1 gives
                    // "P03->F1". A key row is sent again when either it or its POSLIST row changed
                    // after lastdate. The POS filter works as in the poslist query.
                    ls_sql = string.Format(@"SELECT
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
	AND (KEYMAP.MODITIME>'{2}' OR POSLIST.MODITIME>'{2}')", corpid, organ, lastdate, organ == posid ? "%" : posid, nowdate);
                    break;
                case "vip_type":
                    // Every VIP type changed at or after lastdate, with no corp or organ
                    // condition.
                    ls_sql = string.Format(@"select TYPE,NAME,NATURE,DISC,STYLE,MEMDAY,BIRTH_CONFIG,NOTES from vip_type where vip_type.moditime>='{0}'", lastdate);
                    break;
                case "vip_customers":
                    // NAME is cut to its first 10 characters, and null ID_CARD and MOBILE values
                    // are sent as ''. WORKPHONE is not in the column list.
                    ls_sql = string.Format(@"select ID,substring(NAME,1,10) as NAME,ID_TYPE,ifnull(ID_CARD,'') as ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,ifnull(MOBILE,'') as MOBILE,HOMEPHONE,FAX,EMAIL,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark from vip_customers where vip_customers.moditime>='{0}'", lastdate);
                    break;
                case "vip_integral_set":
                    // Here {0} is organ and {1} is lastdate, in the order the arguments are
                    // passed.
                    ls_sql = string.Format(@"select ORGAN,SORT,INTEGRAL_LINE,INTEGRAL,NOTES,STATE from vip_integral_set where organ='{0}' and moditime>='{1}'", organ, lastdate);
                    break;
                case "vip_cards":
                    // Every card changed at or after lastdate, for every corp. PASSWORD is left
                    // out of the column list.
                    ls_sql = string.Format(@"select BOOK_ID,CARD_ID,CARD_FACE,customer_id,card_type,AGENT_TYPE,vip_type,STARTDATE,ENDDATE,STOPDATE,OPERATOR,STATE,RECDATE,INTEGRAL_STATE,INTEGRAL,INTEGRAL_ALL,CARD_MONEY,ORGAN,remark,valitime,LRC from vip_cards where vip_cards.moditime>='{0}'",lastdate);
                    break;
                case "pos_config":
                    // Every organ's settings are sent, including the ND key, filtered by date
                    // only.
                    ls_sql = string.Format(@"select nd,corpid,organ,code,title,message from pos_config where moditime>='{0}'",lastdate);
                    break;
                default:
                    break;
            }
            return ls_sql;
        }

        /// <summary>
        /// Doubles each backslash and each single quote, so that under MySQL's default escaping the
        /// value reads back literally inside a quoted literal. For example, O'Neil becomes O''Neil
        /// and a\b becomes a\\b. Null is returned unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 升级數據庫核檢ＫＤ
        /// </summary>
        public static void UpgradeDatabase(SQLDbConnection sqlconn, List<string> ls_tbname)
        {
            // Brings every listed table that exists up to a non-null, filled, uniquely indexed KD
            // column. The steps run in order: add KD as nullable, fill empty values with uuid(),
            // make KD NOT NULL, then add the unique index. Filling comes before NOT NULL so that
            // no row is left without a value when the column tightens, and before the index so
            // that many '' values cannot collide. Finally, vip_cards gets CARD_MONEY if it lacks
            // it. Each step first checks whether it is needed, so running the method again changes
            // nothing.
            string ls_sql = string.Empty;
            foreach (string i in ls_tbname)
            {
                // Names for tables that do not exist are skipped silently, so a list from
                // DBTableList can be passed even when only part of the schema exists.
                if (!sqlconn.ExistsTable(i)) continue;

                // The table name is formatted into the SQL without escaping, so ls_tbname must
                // hold plain table names.
                ls_sql = string.Format("select 1 from information_schema.columns where table_schema=database() and table_name = '{0}' and column_name ='kd'", i);
                if (!sqlconn.Exists(ls_sql))
                {
                    // The column is added as nullable so that existing rows are accepted. Each of
                    // them gets NULL, which the next step fills.
                    ls_sql = string.Format("alter table {0} add KD varchar(36) NULL", i);
                    sqlconn.Execute(ls_sql);
                }

                ls_sql = string.Format("select 1 from {0} where kd is null or kd=''", i);
                if (sqlconn.Exists(ls_sql))
                {
                    // uuid() returns 36 characters, which fits the VARCHAR(36) column exactly.
                    // This update runs through ExecuteTransaction, while the other steps use
                    // Execute.
                    ls_sql = string.Format("update {0} set KD=uuid() where kd is null or kd=''", i);
                    sqlconn.ExecuteTransaction(ls_sql);
                }

                // Runs only while KD still allows NULL, so a column that was already tightened is
                // left alone.
                ls_sql = string.Format(@"select 1 from information_schema.columns where table_schema=database() and table_name='{0}' and column_name='KD' and is_nullable='YES';", i);
                if (sqlconn.Exists(ls_sql))
                {
                    // CHANGE COLUMN keeps the name and width and sets NOT NULL. This works here
                    // because the earlier update filled every null KD.
                    ls_sql = string.Format("ALTER TABLE {0} CHANGE COLUMN KD KD VARCHAR(36) NOT NULL", i);
                    sqlconn.Execute(ls_sql);
                }
                // InnoDB's system tables store names as database/table, so the LIKE with
                // concat(database(),'/',name) limits the match to the current database. The
                // lower-case 'pk_{0}_kd' finds the upper-case PK_..._KD name because MySQL string
                // comparison ignores case by default.
                ls_sql = string.Format(@"select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES
					where INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id
						and INNODB_SYS_TABLES.name like '%/%'
						and INNODB_SYS_TABLES.name like concat(database(),'/','{0}')
						and INNODB_SYS_INDEXES.name='pk_{0}_kd'", i);
                if (!sqlconn.Exists(ls_sql))
                {
                    // The index is named from the upper-cased table name, so "sell_data" gets
                    // PK_SELL_DATA_KD.
                    ls_sql = string.Format("create unique index PK_{0}_KD ON {1}(KD)", i.ToUpper(), i);
                    // Any failure is swallowed, for example duplicate KD values already in the
                    // table, so one table cannot stop the loop over the rest.
                    try
                    {
                        sqlconn.Execute(ls_sql);
                    }
                    catch { }
                }

            }
            // This check runs after the loop and whether or not vip_cards was in the list.
            if (sqlconn.ExistsTable("vip_cards"))
            {
                ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name = 'vip_cards' and column_name ='card_money'";
                if (!sqlconn.Exists(ls_sql))
                {
                    // DEFAULT 0 NOT NULL gives every existing card a balance of 0, and AFTER keeps
                    // the column next to INTEGRAL_ALL, where TBCreateSQL puts it.
                    ls_sql = "alter table vip_cards add CARD_MONEY DECIMAL(12,2) DEFAULT 0 NOT NULL after INTEGRAL_ALL;";
                    sqlconn.Execute(ls_sql);
                }
            }            
        }

        /// <summary>
        /// Turns deletion-log rows changed at or after ls_lastdate into statements that remove or
        /// retire the matching rows. One statement is built per distinct TBNAME, and each applies
        /// only log rows with STATE=1. The statements are concatenated with their own semicolons
        /// and returned unexecuted; the only statement run here deletes SH_TLD rows with an empty
        /// CORPID. A TBNAME not listed in the switch, or written in another case, builds no
        /// statement.
        /// </summary>
        public static StringBuilder d_datadel(SQLDbConnection sqlca, string ls_lastdate)
        {
            string ls_sql = string.Empty;
            StringBuilder sb_sql = new StringBuilder();
            // The date is escaped before it enters every literal below, in the same way as in
            // MakeDataSQL.
            ls_lastdate = SqlText(ls_lastdate);
            ls_sql = "delete from sh_tld where corpid is null or corpid='';";
            // This runs immediately, before the log is read, and its result is not part of the
            // returned text.
            sqlca.Execute(ls_sql);
            // GROUP BY gives one row per table name, so each statement is built once however many
            // log rows that table has.
            ls_sql = string.Format("select tbname from d_datadel where moditime>='{0}' group by tbname", ls_lastdate);
            IDataReader dr = sqlca.GetTableReader(ls_sql);
            while (dr.Read())
            {
                ls_sql = string.Empty;
                // A NULL or empty TBNAME is skipped instead of reaching the switch.
                string ls_tbname = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                if (ls_tbname == string.Empty) continue;

                switch (ls_tbname)
                {
                    case "pop_info":
                        // The log's CODE column carries POP_INFO KD values here, matching the KD
                        // that the download sent under the name ID.
                        ls_sql = string.Format(@"delete from pop_info where kd in (select code from d_datadel where d_datadel.tbname='pop_info' and moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "comm_barcode":
                        // The log's CODE column holds barcodes here.
                        ls_sql = string.Format(@"delete from comm_barcode where barcode in (select code from d_datadel where d_datadel.tbname='comm_barcode' and moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "sell_data":
                        // This does not delete anything. It sets COMMODITY.STATE to '撤柜' when the
                        // log's CODE and DEPART both match the commodity row, so one department's
                        // removal marks only rows with that DEPART.
                        ls_sql = string.Format(@"update commodity set commodity.state='撤柜' where code in (select code from d_datadel where d_datadel.tbname='sell_data' and d_datadel.depart=commodity.depart and moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "vip_type":
                        // The log's CODE column holds the 2-character VIP type.
                        ls_sql = string.Format(@"delete from vip_type where type in (select code from d_datadel where tbname='vip_type' and moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "commodity_chi":
                        // For this table the log's DEPART column holds COMMODITY_CHI.ID and CODE
                        // holds the component code. A row is deleted only when both match.
                        ls_sql = string.Format(@"delete from commodity_chi where exists(select 1 from d_datadel where d_datadel.tbname='commodity_chi' and d_datadel.moditime>='{0}' and d_datadel.depart=commodity_chi.id and d_datadel.code=commodity_chi.code and d_datadel.state=1);", ls_lastdate);
                        break;
                    case "sh_tld":
                        // For this table the log's DEPART column holds the PLU as text, which is
                        // converted to a number to compare with SH_TLD.PLU.
                        ls_sql = string.Format(@"delete from sh_tld where plu in (select cast(depart as int) from d_datadel where d_datadel.tbname='sh_tld' and d_datadel.moditime>='{0}' and d_datadel.state=1);", ls_lastdate);
                        break;
                    case "vip_integral_set":
                        // The log's CODE column holds the SORT, and the delete has no ORGAN
                        // condition.
                        ls_sql = string.Format(@"delete from vip_integral_set where sort in (select code from d_datadel where d_datadel.tbname='vip_integral_set' and d_datadel.moditime>='{0}' and d_datadel.state=1);", ls_lastdate);
                        break;
                    default:
                        break;
                }
                // Only known tables add text, so the result is empty when the log holds no
                // applicable rows.
                if(ls_sql != string.Empty) sb_sql.Append(ls_sql);
            }
            // The reader is closed only after every statement has been built, and the caller
            // receives the text ready to run.
            dr.Close();
            return sb_sql;
        }

        /// <summary>
        /// MAXPOS_DATABASE_UPGRADE
        /// </summary>
        public static void ue_maxpos_database_upgrade(SQLDbConnection data)
        {
            // Runs a fixed series of checks against information_schema for the current database.
            // Each step changes a column only when it is missing, narrower than a threshold, or of
            // another type, so running the method again changes nothing. Several steps send more
            // than one statement in a single Execute call.
            string ls_sql = string.Empty;
            Int64 tl_val = 0;
            // Uses the precision of salesitems.SELLDATE as the sign for all eleven date columns
            // below. TBCreateSQL creates them as DATETIME(3) or DATETIME, so a new database always
            // runs this block once.
            ls_sql = "select datetime_precision from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='selldate'";
            tl_val = data.GetInt64(ls_sql);
            if (tl_val != 6)
            {
                // Every column in this block becomes DATETIME(6), NULL, with CURRENT_TIMESTAMP(6)
                // as its default. That includes sales.SELLDATE, which TBCreateSQL declares NOT
                // NULL.
                ls_sql = @"ALTER TABLE salesitems CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE salesitems_bak CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE salestender CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE salestender_bak CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE sales CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE sales_bak CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE sell_waste_day CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE sell_waste_bak CHANGE COLUMN SELLDATE SELLDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE account_integral CHANGE COLUMN BUSDATE BUSDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE account_integral_bak CHANGE COLUMN BUSDATE BUSDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                ls_sql += @"ALTER TABLE ACCOUNT_CARD_BAK CHANGE COLUMN BUSDATE BUSDATE DATETIME(6) NULL DEFAULT CURRENT_TIMESTAMP(6);";
                data.Execute(ls_sql);
            }

            // Only SELL_WASTE_DAY.CARDID is checked, yet all four tables below are set to 20. The
            // later checks on sell_waste_day and sell_waste_bak then raise those two to 30.
            ls_sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='SELL_WASTE_DAY' and column_name='CARDID'";
            tl_val = data.GetInt64(ls_sql);
            if (tl_val < 20)
            {
                ls_sql = @"ALTER TABLE SELL_WASTE_DAY CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;
ALTER TABLE SELL_WASTE_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;
ALTER TABLE SALESTENDER CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;
ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;
";
                data.Execute(ls_sql);
            }
            // A PASSWORD narrower than 20 characters is widened to 20.
            ls_sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver' and column_name='password'";
            tl_val = data.GetInt64(ls_sql);
            if (tl_val < 20)
            {
                ls_sql = @"ALTER TABLE receiver CHANGE COLUMN PASSWORD PASSWORD VARCHAR(20) NULL DEFAULT NULL;";
                data.Execute(ls_sql);
            }
            // The threshold is 300 but the new width is 500. A column at the created width of 240
            // fails the check, so it ends at 500.
            ls_sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver_pur' and column_name='PUR_GRADE'";
            tl_val = data.GetInt64(ls_sql);
            if (tl_val < 300)
            {
                ls_sql = @"ALTER TABLE receiver_pur CHANGE COLUMN PUR_GRADE PUR_GRADE VARCHAR(500) NULL DEFAULT NULL;";
                data.Execute(ls_sql);
            }
            // A KEYTAG under 20 is widened to 30, the width TBCreateSQL uses.
            ls_sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='keymap' and column_name='KEYTAG'";
            tl_val = data.GetInt64(ls_sql);
            if (tl_val < 20)
            {
                ls_sql = @"ALTER TABLE KEYMAP CHANGE COLUMN KEYTAG KEYTAG VARCHAR(30) NULL;";
                data.Execute(ls_sql);
            }

            // Exists returns false when the column is missing or narrower than 10. sales is
            // created at 10 and passes, while sales_bak is created at 4 and is widened by the next
            // check.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE sales CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                data.Execute(ls_sql);
            }
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10 ";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE sales_bak CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                data.Execute(ls_sql);
            }
            // Only salestender is checked, and both tenders tables are widened to 40 together.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=30 ";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE SALESTENDER CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;ALTER TABLE SALESTENDER_BAK CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;";
                data.Execute(ls_sql);
            }

            // SUM_PRICE is added right after SUM_SELL, matching TBCreateSQL's column order.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='sum_price'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE salesitems ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                data.Execute(ls_sql);
            }
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='sum_price'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE salesitems_BAK ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                data.Execute(ls_sql);
            }
            // Existing log rows get STATE 0, so d_datadel, which applies only STATE=1, ignores
            // them.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='STATE'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE d_datadel ADD COLUMN STATE INT NOT NULL DEFAULT 0 AFTER CODE;
CREATE INDEX STATE ON D_DATADEL(STATE);";
                data.Execute(ls_sql);
            }
            // PRORESULT is switched to TEXT unless data_type already reads 'text'.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='PRORESULT' and data_type='text'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE vip_orders CHANGE COLUMN PRORESULT PRORESULT TEXT NULL DEFAULT NULL AFTER PROCTIME;";
                data.Execute(ls_sql);
            }
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='paytype'";
            if (!data.Exists(ls_sql))
            {
                // PAYTYPE is added as nullable with the default '储值卡'. The update then sets the
                // same value on any row where it is null.
                ls_sql = @"ALTER TABLE vip_orders ADD COLUMN PAYTYPE VARCHAR(20) NULL DEFAULT '储值卡' AFTER ND;update vip_orders set paytype='储值卡' where paytype is null;";
                data.Execute(ls_sql);
            }

            // A NAME under 30 characters, such as the created width of 16, is widened to 40 and
            // stays NOT NULL.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='name' and CHARACTER_MAXIMUM_LENGTH>=30 ";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE `vip_customers` CHANGE COLUMN `NAME` `NAME` VARCHAR(40) NOT NULL AFTER `ID`;";
                data.Execute(ls_sql);
            }

            // A KD under 50 characters is widened to 50 and set NOT NULL.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=50 ";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE d_datadel CHANGE COLUMN KD KD VARCHAR(50) NOT NULL AFTER STATE;";
                data.Execute(ls_sql);
            }

            // These two checks raise the CARDID columns that the earlier step set to 20 up to 30.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE sell_waste_day CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                data.Execute(ls_sql);
            }
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE sell_waste_bak CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                data.Execute(ls_sql);
            }
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40 ";
            if (!data.Exists(ls_sql))
            {
                // Every POP_INFO row is deleted before KD is widened, so the table is empty when
                // the unique index is created and no old values can collide.
                ls_sql = @"delete from pop_info;
ALTER TABLE `pop_info` CHANGE COLUMN `KD` `KD` VARCHAR(40) NOT NULL DEFAULT '' AFTER `BILL_TYPE`;";
                data.Execute(ls_sql);
                ls_sql = @"ALTER TABLE `pop_info` ADD UNIQUE INDEX `KD` (`KD`); ";
                // The unique index is created in its own step, and a failure such as an existing
                // index named KD is swallowed.
                try
                {
                    data.Execute(ls_sql);
                }
                catch { }
            }
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='type'";
            if (!data.Exists(ls_sql))
            {
                // TYPE is added with default '' and gets the same index name that TBCreateSQL
                // uses.
                ls_sql = @"ALTER TABLE POP_INFO ADD COLUMN TYPE VARCHAR(20) DEFAULT '' NOT NULL AFTER SUM_SELL;
CREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);";
                data.Execute(ls_sql);
            }
            // A BILLID under 20 characters is widened to 20.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=20";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE pop_info CHANGE COLUMN BILLID BILLID VARCHAR(20) NOT NULL;";
                data.Execute(ls_sql);
            }
            // The threshold is 20 and the new width 30, so a created VIP_TYPE of 30 passes
            // untouched.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='vip_type' and CHARACTER_MAXIMUM_LENGTH>=20";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE pop_info CHANGE COLUMN VIP_TYPE VIP_TYPE VARCHAR(30) NOT NULL DEFAULT '';";
                data.Execute(ls_sql);
            }
            // A MESSAGE under 200 characters is widened to 200.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='message' and CHARACTER_MAXIMUM_LENGTH>=200";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE pos_config CHANGE COLUMN message message VARCHAR(200) NULL;";
                data.Execute(ls_sql);
            }
            // A SERVERIP under 30 characters is widened to 30.
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sys_organ' and column_name='serverip' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE sys_organ CHANGE COLUMN SERVERIP SERVERIP VARCHAR(30) NULL;";
                data.Execute(ls_sql);
            }
            // PARM is added as TEXT right after CARD_FACE, where TBCreateSQL places it.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='parm'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE VIP_ORDERS ADD COLUMN PARM TEXT NULL AFTER CARD_FACE;";
                data.Execute(ls_sql);
            }
            // This repeats the PRORESULT check from earlier in the method. Once that earlier step
            // has run, the column is already TEXT and nothing changes.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='PRORESULT' and data_type='text'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE vip_orders CHANGE COLUMN PRORESULT PRORESULT TEXT NULL DEFAULT NULL AFTER PROCTIME;";
                data.Execute(ls_sql);
            }
            // ISPLU is added right after selltype, with default 0, to each sales-items table that
            // lacks it.
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='IsPlu'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE salesitems ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                data.Execute(ls_sql);
            }
            ls_sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='IsPlu'";
            if (!data.Exists(ls_sql))
            {
                ls_sql = @"ALTER TABLE salesitems_bak ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                data.Execute(ls_sql);
            }
        }
    }
}
