/*
 * Maps a table or view name to the MySQL-dialect script that creates that object, so a caller can
 * build one piece of the schema at a time. TBCreateSQL lower-cases the name, picks the matching
 * case of a single switch and returns its verbatim string; a name with no case yields an empty
 * string. Most scripts are one CREATE TABLE followed by several CREATE INDEX statements, so the
 * result is a batch of statements and not a single command. The DEPART, SHOP_DEPART and SHOP views
 * read SYS_DEPART and SYS_ORGAN, so those tables must be created first. Nothing is kept between
 * calls, and no call touches a database.
 */
using System;
using System.Data.SqlClient;

using Open.Usual;
namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// Takes a table or view name in any letter case and returns its creation script, or
        /// String.Empty when no case matches. A null name throws NullReferenceException at the
        /// ToLower call before any case is tried. The scripts carry no IF NOT EXISTS, so running
        /// one against a schema that already holds the object fails at its first statement;
        /// checking for that is left to the caller. Example: TBCreateSQL("Commodity") lower-cases
        /// the name to commodity and returns the COMMODITY table script with its seven indexes.
        /// </summary>
        public string TBCreateSQL(string ls_tbname)
        {
            // Starts empty because the switch has no default branch, so any name without a case
            // comes back as this value. Callers can test the result with String.IsNullOrEmpty to
            // tell an unknown name from a real script. Example: TBCreateSQL("no_such_table")
            // leaves this value as it is and returns it.
            string ls_sql = String.Empty;
            // Lower-casing makes the lookup case-insensitive: SALES, Sales and sales all reach the
            // sales case. Every label below is written in lower case for this reason, and a new
            // label must be lower case as well or no input can ever reach it.
            switch (ls_tbname.ToLower())
            {
                // Builds a view that merges three information_schema sources into one list with a
                // one-letter type code. Rows from TABLES get U for base tables and V for views,
                // rows from ROUTINES get P or F, and every row of VIEWS gets V again. A
                // routine_type that matches neither compared string passes through unchanged as
                // the type. Columns that only TABLES has are filled with empty strings in the
                // other two branches, so all three SELECTs return the same seven columns, as UNION
                // ALL requires. UNION ALL appends the branches without removing duplicate rows.
                case "sysobjects":
                    // Each branch filters its schema column with LIKE against a CASE. When the
                    // current database is information_schema the pattern is %, which matches every
                    // schema; otherwise the pattern is the current database name. Example:
                    // connected to a database named shopdb, only objects whose schema is shopdb
                    // are listed; connected to information_schema, objects from all schemas come
                    // back. The alias sysobjects after each FROM only names the source within its
                    // branch.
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

                // Creates the department table keyed on CODE alone, so a department code is unique
                // across every CORPID and ORGAN, not only within one company. Most columns have
                // defaults, so an insert only has to supply CORPID, ORGAN, CODE and GRADE, the NOT
                // NULL columns without one. ACREAGE is NUMERIC(7,2) and holds up to 99999.99. The
                // server resets MODITIME on every update of the row, so it shows when the row last
                // changed.
                case "sys_depart":
                    // The DEPART and SHOP_DEPART views select from this table, so this script has
                    // to run before either of them.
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
                // Creates the organisation table with an auto-increment ND as primary key and a
                // separate unique index on (CORPID, CODE). The same four-character CODE may
                // therefore repeat across companies but not within one. NATURE is NOT NULL with no
                // default and must be given on every insert, along with CORPID, CODE and NAME.
                // BRANCH_ID and CENTERID default to empty text instead of NULL. The SHOP view
                // reads this table, so this script must run before that view's.
                case "sys_organ":
                    ls_sql = @"CREATE TABLE SYS_ORGAN 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	BRANCH_ID VARCHAR(20) NOT NULL DEFAULT '',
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
                // Defines DEPART as a plain view over SYS_DEPART. MySQL expands the * into a fixed
                // column list when the view is created, so a column added to SYS_DEPART later does
                // not show through DEPART until the view is dropped and created again.
                case "depart":
                    ls_sql = @"create view DEPART
as 
select * from sys_depart;";
                    break;
                // Projects SYS_ORGAN under the name SHOP and exposes its code twice, once renamed
                // to organ and once as Code, so a reader can use either name for the same value.
                // Example: a SYS_ORGAN row with CODE 0001 appears in SHOP with organ = 0001 and
                // Code = 0001. ND, CORPID and BRANCH_ID are not selected, so SHOP rows cannot be
                // filtered by company.
                case "shop":
                    ls_sql = @"create view SHOP
as
select code as organ,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN,moditime from sys_organ;";
                    break;
                // A second SELECT * view over SYS_DEPART with the same content as DEPART. Like
                // DEPART, its column list is fixed when the view is created.
                case "shop_depart":
                    ls_sql = @"create view shop_depart
as
SELECT * FROM SYS_DEPART";
                    break;
                // Creates a coded lookup list. Each row is identified by (CORPID, CLASS, CODE)
                // through a unique index, and ND is the auto-increment primary key. CLASS is at
                // most two characters and CODE at most four. OPTION1 and OPTION2 are
                // NUMERIC(10,2), up to 99999999.99. Index names such as CORPID and CODE recur in
                // many scripts here; MySQL scopes index names to their own table, so reusing them
                // does not clash.
                case "code_list":
                    ls_sql = @"CREATE TABLE CODE_LIST 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL	,					
	CLASS   VARCHAR(2)  NOT NULL,	
	CODE    VARCHAR(4)  NOT NULL,	
	NAME    VARCHAR(16) NULL,	
	UNIT VARCHAR(10) NULL,
	OPTION1 NUMERIC(10, 2)  NULL,
	OPTION2 NUMERIC(10, 2)  NULL,	
	OPTION1_C   varchar(80) null,
	OPTION2_C   varchar(20) null,
	OPTION3_C   varchar(20) null,
	OPTION4_C   varchar(20) null,
	OPTION5_C   varchar(20) null,
	STATE VARCHAR(20) DEFAULT '正常' NULL,
	NOTES   VARCHAR(40) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_CODE_LIST ON CODE_LIST(CORPID,CLASS,CODE);
CREATE INDEX CORPID ON CODE_LIST(CORPID);
CREATE INDEX CLASS ON CODE_LIST(CLASS);
CREATE INDEX CODE ON CODE_LIST(CODE);";
                    break;
                case "runninginfo":
                    ls_sql = @"CREATE TABLE RUNNINGINFO 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL	,					/*公司*/
	ORGAN VARCHAR(10) NOT NULL DEFAULT '',
	CLASS   VARCHAR(4)  NOT NULL,							/*类别*/
	CODE    VARCHAR(10)  NOT NULL,							/*编号*/
	NAME    VARCHAR(30) NULL,									/*名称*/
	UNIT VARCHAR(10) NULL,
	OPTION1 NUMERIC(10, 2)  NULL,							/*暂无用*/
	OPTION2 NUMERIC(10, 2)  NULL,							/*暂无用*/
	OPTION1_C   varchar(40) null,
	OPTION2_C   varchar(20) null,
	OPTION3_C   varchar(20) null,
	OPTION4_C   varchar(20) null,
	OPTION5_C   varchar(20) null,
	STATE VARCHAR(20) DEFAULT '正常' NULL,					/*状态*/
	NOTES   VARCHAR(40) NULL,								/*备注*/
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RUNNINGINFO ON RUNNINGINFO(CORPID,ORGAN,CLASS,CODE);
CREATE INDEX CORPID ON RUNNINGINFO(CORPID);
CREATE INDEX CLASS ON RUNNINGINFO(CLASS);
CREATE INDEX CODE ON RUNNINGINFO(CODE);";
                    break;
                // Creates the commodity category table, unique on (CORPID, CODE). SALE_TAX
                // defaults to 16 when not given. JDL_DK, JDL_SJ and JKV_HYJ are NUMERIC(8,4) and
                // hold up to 9999.9999. Unlike most tables here, MODITIME is nullable, but it
                // still takes the current time on insert and on every update.
                case "comm_sort":
                    ls_sql = @"CREATE TABLE COMM_SORT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,						/*公司*/
	CODE    VARCHAR(16) NOT NULL,							/*类别编号*/
	NAME    NVARCHAR(30)    NULL,							/*类别名称*/
	SALE_TAX    INT DEFAULT  16     NULL,
	REMARK  NVARCHAR(30)    NULL,							/*备注*/
	JDL_DK  NUMERIC(8, 4)   DEFAULT  0  NULL,
	JDL_SJ  NUMERIC(8, 4)   DEFAULT  0  NULL,
	JKV_HYJ NUMERIC(8, 4)   DEFAULT  0  NULL,
	DISCOUNT    NUMERIC(10, 2)  NULL,
	PIVOTS   INT NULL,
	DAYOUT  NUMERIC(12, 4)  NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMM_SORT ON COMM_SORT(CORPID,CODE);
CREATE INDEX CORPID ON COMM_SORT(CORPID);
CREATE INDEX CODE ON COMM_SORT(CODE);";
                    break;
                // Creates the commodity master keyed on CODE alone as CHAR(16), so an item code is
                // unique across all companies. MySQL pads CHAR values with spaces when storing
                // them and strips the trailing spaces when reading them back, so code 123 is
                // stored padded and read as 123. DEPART, NAME and SORT are required with no
                // default. INCOMETAX is DECIMAL(8,6), up to 99.999999. The indexes on SPELL, NAME,
                // SORT and MARK let each of those columns be searched without a full scan.
                case "commodity":
                    ls_sql = @"CREATE TABLE COMMODITY 
(
	CORPID VARCHAR(30) NOT NULL,
	CODE char(16) NOT NULL PRIMARY KEY,
	DEPART char(10) NOT NULL,
	NAME varchar(60) NOT NULL,
	SPEC varchar(30) NULL,
	SORT char(20) NOT NULL,
	UNIT varchar(10) NULL,
	COSTPRICE decimal(12,2) NULL DEFAULT 0,
	PRICE decimal(12,2) NULL DEFAULT 0,
	MEMPRICE decimal(12,2) NULL DEFAULT 0,
	BATCHPRICE decimal(12,2) null default 0,
	TRADEPRICE decimal(12,2) NULL,
	INCOMETAX DECIMAL(8, 6) DEFAULT 0 NULL,
	PROVIDER char(10) NULL,
	PRODUCER    VARCHAR(30) NULL,						/*产地,蔬菜什么的,要求标注产在*/
	SPELL VARCHAR(50) NOT NULL DEFAULT '',
	STYLE   INT NOT NULL DEFAULT 0,
	NATURE char(10) NULL,
	STATE char(4) NOT NULL DEFAULT '正常',
	IFSALE int NULL DEFAULT 1,
	JJFS INT NULL DEFAULT 1,
	SFLAG INT NOT NULL DEFAULT 1,
	SALEADD numeric(5,2) NULL DEFAULT 0 ,
	MARK  VARCHAR(30) default '' not NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX COMMODITY_CORPID ON COMMODITY(CORPID);
CREATE INDEX COMMODITY_CODE ON COMMODITY(CODE);
CREATE INDEX COMMODITY_MODITIME ON COMMODITY(MODITIME);
CREATE INDEX COMMODITY_SPELL ON COMMODITY(SPELL);
CREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);
CREATE INDEX COMMODITY_SORT ON COMMODITY(SORT);
CREATE INDEX COMMODITY_MARK ON COMMODITY(MARK);
";
                    break;
                // Creates a child list of codes per ID with a composite primary key (CORPID, ID,
                // CODE), so a code appears at most once under a given ID and company. PRESENT_AMOU
                // is NOT NULL with default 0, while AMOUNT may be NULL. Both are NUMERIC(12,4), up
                // to 99999999.9999.
                case "commodity_chi":
                    ls_sql = @"CREATE TABLE COMMODITY_CHI 
(
	CORPID VARCHAR(30) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	AMOUNT  NUMERIC(12, 4)  NULL,
	PRESENT_AMOU    NUMERIC(12, 4)  DEFAULT  0  NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_COMMODITY_CHI PRIMARY KEY  CLUSTERED ( CORPID,ID,CODE )
);
CREATE INDEX CORPID ON COMMODITY_CHI(CORPID);
CREATE INDEX ID ON COMMODITY_CHI(ID);
CREATE INDEX CODE ON COMMODITY_CHI(CODE);
CREATE INDEX MODITIME ON COMMODITY_CHI(MODITIME);";
                    break;
                // Creates size and colour variants per code with a unique index on (CORPID, CODE,
                // SIZE, COLOR). SIZE and COLOR are NOT NULL with empty defaults, so a variant that
                // omits both still has a definite key. Example: for code 1001 in one company, a
                // first row with no size or colour succeeds and a second identical one is
                // rejected. CODE itself is nullable, and a MySQL unique index lets rows with a
                // NULL CODE repeat. The price columns are NUMERIC(12,2), up to 9999999999.99.
                case "commodity_size":
                    ls_sql = @"CREATE TABLE COMMODITY_SIZE
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,						/*公司信息*/
	CODE    VARCHAR(20) NULL,								/*商品编号*/
	BAR_NO VARCHAR(20) NULL,								/*货号*/
	BAR_SPEC    VARCHAR(20) NULL,							/*规格*/
	SIZE    VARCHAR(20) NOT NULL DEFAULT '',								/*尺码*/
	COLOR   VARCHAR(30) NOT NULL DEFAULT '',								/*颜色*/
	COSTPRICE NUMERIC(12,2) DEFAULT 0 NULL,				/**/
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,					/*允许不同型号不同定价*/
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NULL,				/*允许不同型号,不同定价*/
	BATCH_PRICE NUMERIC(12,2) DEFAULT 0 NULL,				/*允许不同型号不同定价*/
	REMARK  VARCHAR(30) NULL,							/*备注*/
	STATE VARCHAR(20) DEFAULT '正常' NULL,					/*状态(已发生帐务规格码,不允许删除)*/
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP	/*修改日期*/
);
CREATE UNIQUE INDEX PK_COMMODITY_SIZE ON COMMODITY_SIZE(CORPID,CODE,SIZE,COLOR);
CREATE INDEX COMMODITY_SIZE_CORPID ON COMMODITY_SIZE(CORPID);
CREATE INDEX COMMODITY_SIZE_CODE ON COMMODITY_SIZE(CODE);
CREATE INDEX COMMODITY_SIZE_MODITIME ON COMMODITY_SIZE(MODITIME);";
                    break;
                // Creates a list of items per commodity, unique on (CORPID, CODE, ITEM, TYPE,
                // BILL_TYPE). TYPE and BILL_TYPE have fixed literal defaults, so rows inserted
                // without them share those two key parts and differ only by CORPID, CODE and ITEM.
                // RECDATE defaults to the insert time but has no ON UPDATE clause, unlike
                // MODITIME, so it keeps the creation time when the row is edited later.
                case "commodity_acc":
                    ls_sql = @"CREATE TABLE COMMODITY_ACC 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,	
	CORPID VARCHAR(16) NOT NULL,	
	BILLID VARCHAR(20) NOT NULL DEFAULT '',	
	CODE VARCHAR(20) NOT NULL,	
	NO INT NOT NULL DEFAULT 0,	
	ITEM VARCHAR(30) NOT NULL DEFAULT '',	
	MESSAGE VARCHAR(200) NULL,	
	SPEC VARCHAR(20) NULL,                                                                                           
	DOSEAGE VARCHAR(200) NULL,                                                                                 
	STORAGE VARCHAR(200) NULL,                                                                                  
	EATING VARCHAR(200) NULL,                                                                                     
	PRODUCER VARCHAR(30) NULL,                                                                                 
	PROVIDER VARCHAR(30) NULL,                                                                                   
	OPERATOR VARCHAR(30) NULL,                                                                                  
	VERIFIER VARCHAR(30) NULL,                                                                                     
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',	
	TYPE VARCHAR(10) NOT NULL DEFAULT '商品',	
	BILL_TYPE VARCHAR(30) NOT NULL DEFAULT '商品资料配料表',	
	RECDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,	
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMMODITY_ACC ON COMMODITY_ACC(CORPID,CODE,ITEM,TYPE,BILL_TYPE);
CREATE INDEX CORPID ON COMMODITY_ACC(CORPID);
CREATE INDEX BILLID ON COMMODITY_ACC(BILLID);
CREATE INDEX CODE ON COMMODITY_ACC(CODE);
CREATE INDEX BILL_TYPE on COMMODITY_ACC(BILL_TYPE);";
                    break;
                // Creates specifications per code with a unique index on (CORPID, CODE, AMOUNT).
                // AMOUNT is NUMERIC(12,4), so 6 and 6.0000 are the same stored value and the same
                // key: a second spec for the same code and amount is rejected. KD is separately
                // UNIQUE and NOT NULL with a constant default, so each insert needs its own KD or
                // only the first defaulted row is accepted.
                case "commodity_spec":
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
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_COMMODITY_SPEC ON COMMODITY_SPEC(CORPID,CODE,AMOUNT);
CREATE INDEX CORPID ON COMMODITY_SPEC(CORPID);
CREATE INDEX CODE ON COMMODITY_SPEC(CODE);";
                    break;
                // Creates a lookup with one row per CODE, enforced by the unique index named CODE.
                // SPELL and NUM are indexed but may repeat across codes. There is no CORPID
                // column, so the entries are shared by every company.
                case "commodity_spell":
                    ls_sql = @"CREATE TABLE COMMODITY_SPELL
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CODE VARCHAR(30) NOT NULL,
	SPELL VARCHAR(30) NOT NULL,
	NUM VARCHAR(30) NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX CODE ON COMMODITY_SPELL(CODE);
CREATE INDEX SPELL ON COMMODITY_SPELL(SPELL);
CREATE INDEX NUM ON COMMODITY_SPELL(NUM);
";
                    break;
                // Creates the barcode table with BARCODE as primary key, so a barcode string maps
                // to at most one row across all companies. CODE is nullable and only indexed, so
                // many barcodes may point at the same commodity code, for example one per SIZE and
                // COLOR pair.
                case "comm_barcode":
                    ls_sql = @"create table COMM_BARCODE
(
	CORPID VARCHAR(16) NOT NULL,						
	BARCODE varchar(20) not null PRIMARY KEY,						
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
                // Follows the COMM_BARCODE pattern keyed on UNCODE, a primary key of up to thirty
                // characters, with CODE as a nullable, indexed link. MODITIME comes before
                // BAR_SPEC, SIZE and COLOR in the column order, which matters to an INSERT that
                // gives no column list.
                case "comm_uncode":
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
CREATE INDEX COMM_UNCODE_CODE ON COMM_UNCODE(CODE);
CREATE INDEX COMM_UNCODE_MODITIME ON COMM_UNCODE(MODITIME);
";
                    break;
                // Creates a header table in which ID is unique through the unique index named ID,
                // while ND is the auto-increment primary key; COMMAND is also required. MySQL
                // treats -- as a comment only when whitespace follows it, which is true of every
                // inline note here, and each note ends at the line break inside the verbatim
                // string. BILL_TYPE is NOT NULL with an empty default. MODITIME is nullable but
                // still set on insert and on update.
                case "datachange_fath":
                    ls_sql = @"CREATE TABLE DATACHANGE_FATH
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NULL,
	ID VARCHAR(30) NOT NULL,			-- 单据号，由盘点机产生，唯一
	COMMAND VARCHAR(30) NOT NULL,			-- 命令
	BILLID VARCHAR(40) NULL,					-- 收货时为订单号，盘点时为货架号
	ORGAN VARCHAR(16) NULL,					-- 门店
	DEPART VARCHAR(16) NULL,					-- 部门
	EXPORT VARCHAR(16) NULL,					-- 出货部门
	IMPORT VARCHAR(16) NULL,					-- 收货部门
	CLIENT VARCHAR(16) NULL,					-- 供应商(收货时使用)
	PARM VARCHAR(50) NULL,					-- 参数
	MAC VARCHAR(30) NULL,					-- 机器MAC地址					
	RECDATE DATETIME NULL,					-- 录入时间
	VER_DATE DATETIME NULL,
	OPERATOR VARCHAR(30) NULL,				-- 操作员(现在只有一家客户,现阶段不存在)
	VERIFIER VARCHAR(30) NULL,
	TREASURER VARCHAR(30) NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	REMARK VARCHAR(50) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP					-- 时间(基础资料传输时,从MODITIME之后的开始传输)
);
CREATE INDEX CORPID ON DATACHANGE_FATH(CORPID);
CREATE UNIQUE INDEX ID ON DATACHANGE_FATH(ID);
CREATE INDEX ORGAN ON DATACHANGE_FATH(ORGAN);
CREATE INDEX DEPART ON DATACHANGE_FATH(DEPART);";
                    break;

                // Creates a column-for-column copy of DATACHANGE_FATH, including its own
                // auto-increment ND and the unique index on ID. Because the copy generates its own
                // ND values, a row moved here keeps its ID but gets a new ND unless the insert
                // lists ND explicitly.
                case "datachange_fath_bak":
                    ls_sql = @"CREATE TABLE DATACHANGE_FATH_BAK
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NULL,
	ID VARCHAR(30) NOT NULL,			-- 单据号，由盘点机产生，唯一
	COMMAND VARCHAR(30) NOT NULL,			-- 命令
	BILLID VARCHAR(40) NULL,					-- 收货时为订单号，盘点时为货架号
	ORGAN VARCHAR(16) NULL,					-- 门店
	DEPART VARCHAR(16) NULL,					-- 部门
	EXPORT VARCHAR(16) NULL,					-- 出货部门
	IMPORT VARCHAR(16) NULL,					-- 收货部门
	CLIENT VARCHAR(16) NULL,					-- 供应商(收货时使用)
	PARM VARCHAR(50) NULL,					-- 参数
	MAC VARCHAR(30) NULL,					-- 机器MAC地址					
	RECDATE DATETIME NULL,					-- 录入时间
	VER_DATE DATETIME NULL,
	OPERATOR VARCHAR(30) NULL,				-- 操作员(现在只有一家客户,现阶段不存在)
	VERIFIER VARCHAR(30) NULL,
	TREASURER VARCHAR(30) NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	REMARK VARCHAR(50) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP					-- 时间(基础资料传输时,从MODITIME之后的开始传输)
);
CREATE INDEX CORPID ON DATACHANGE_FATH_BAK(CORPID);
CREATE UNIQUE INDEX ID ON DATACHANGE_FATH_BAK(ID);
CREATE INDEX ORGAN ON DATACHANGE_FATH_BAK(ORGAN);
CREATE INDEX DEPART ON DATACHANGE_FATH_BAK(DEPART);";
                    break;

                // Creates detail lines that share the ID column with DATACHANGE_FATH. Here ID has
                // only an ordinary index, so one ID may own many lines; LINE_NO defaults to 0.
                // Uniqueness rests on KD, a NOT NULL UNIQUE column with a constant default, so
                // every line needs its own KD. Prices differ in precision: COSTPRICE and
                // SALE_PRICE carry four decimals, while PRICE, MEMPRICE and SPEC_PRICE carry two.
                // KEEPDAY is NUMERIC(12,0) and holds whole numbers only.
                case "datachange_chi":
                    ls_sql = @"CREATE TABLE DATACHANGE_CHI 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NULL,
	ID  VARCHAR(30) NOT NULL,
	LINE_NO INTEGER NOT NULL DEFAULT 0,
	BILLID  VARCHAR(20) NULL,
	ORGAN   VARCHAR(16) NULL,
	DEPART  VARCHAR(16) NULL,
	CLIENT  VARCHAR(16) NULL,
	CODE    VARCHAR(16) NULL,
	BARCODE VARCHAR(20) NULL,
	UNCODE  VARCHAR(30) NULL,
	NUM_ROW INT NULL,
	NUM_COLUMN INT NULL,
	NAME    VARCHAR(50) NULL,
	SPEC    VARCHAR(20) NULL,
	UNIT    VARCHAR(10) NULL,
	ACCEPTID    VARCHAR(16) NULL,
	AMOUNT  NUMERIC(12, 4)  NULL,
	STOCK_AMOU  NUMERIC(12, 4)  NULL,
	COSTPRICE   NUMERIC(12, 4)  NULL,
	PRICE   NUMERIC(12, 2)  NULL,
	MEMPRICE    NUMERIC(12, 2)  NULL,
	SALE_PRICE NUMERIC(12,4) NULL,
	SPEC_PRICE  NUMERIC(12, 2)  NULL,
	KEEPDAY NUMERIC(12, 0)  NULL,
	STARTDATE   DATETIME    NULL,
	ENDDATE DATETIME    NULL,
	NATURE  VARCHAR(16) NULL,
	STATE   VARCHAR(10) NULL,
	CLIENT_NAME VARCHAR(50) NULL,
	ADDRESS VARCHAR(30) NULL,
	PHONE   VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	HANDSET VARCHAR(16) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	MAKEDATE DATETIME NULL,
	EXPIREDATE DATETIME NULL,
	REMARK VARCHAR(50) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE
);
CREATE INDEX CORPID ON DATACHANGE_CHI(CORPID);
CREATE INDEX BARCODE ON DATACHANGE_CHI (BARCODE);
CREATE INDEX BILLID ON DATACHANGE_CHI (BILLID);
CREATE INDEX CLIENT ON DATACHANGE_CHI (CLIENT);
CREATE INDEX CODE ON DATACHANGE_CHI (CODE);
CREATE INDEX DEPART ON DATACHANGE_CHI (DEPART);
CREATE INDEX ID ON DATACHANGE_CHI (ID);
CREATE INDEX MODITIME ON DATACHANGE_CHI (MODITIME);
CREATE INDEX NAME ON DATACHANGE_CHI (NAME);
CREATE INDEX ORGAN ON DATACHANGE_CHI (ORGAN);";
                    break;

                // Column-for-column copy of DATACHANGE_CHI with the same indexes and the same
                // UNIQUE KD, so a line copied here twice is rejected on the second insert.
                case "datachange_chi_bak":
                    ls_sql = @"CREATE TABLE DATACHANGE_CHI_BAK 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NULL,
	ID  VARCHAR(30) NOT NULL,
	LINE_NO INTEGER NOT NULL DEFAULT 0,
	BILLID  VARCHAR(20) NULL,
	ORGAN   VARCHAR(16) NULL,
	DEPART  VARCHAR(16) NULL,
	CLIENT  VARCHAR(16) NULL,
	CODE    VARCHAR(16) NULL,
	BARCODE VARCHAR(20) NULL,
	UNCODE  VARCHAR(30) NULL,
	NUM_ROW INT NULL,
	NUM_COLUMN INT NULL,
	NAME    VARCHAR(50) NULL,
	SPEC    VARCHAR(20) NULL,
	UNIT    VARCHAR(10) NULL,
	ACCEPTID    VARCHAR(16) NULL,
	AMOUNT  NUMERIC(12, 4)  NULL,
	STOCK_AMOU  NUMERIC(12, 4)  NULL,
	COSTPRICE   NUMERIC(12, 4)  NULL,
	PRICE   NUMERIC(12, 2)  NULL,
	MEMPRICE    NUMERIC(12, 2)  NULL,
	SALE_PRICE NUMERIC(12,4) NULL,
	SPEC_PRICE  NUMERIC(12, 2)  NULL,
	KEEPDAY NUMERIC(12, 0)  NULL,
	STARTDATE   DATETIME    NULL,
	ENDDATE DATETIME    NULL,
	NATURE  VARCHAR(16) NULL,
	STATE   VARCHAR(10) NULL,
	CLIENT_NAME VARCHAR(50) NULL,
	ADDRESS VARCHAR(30) NULL,
	PHONE   VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	HANDSET VARCHAR(16) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	MAKEDATE DATETIME NULL,
	EXPIREDATE DATETIME NULL,
	REMARK VARCHAR(50) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE
);
CREATE INDEX CORPID ON DATACHANGE_CHI_BAK(CORPID);
CREATE INDEX BARCODE ON DATACHANGE_CHI_BAK (BARCODE);
CREATE INDEX BILLID ON DATACHANGE_CHI_BAK (BILLID);
CREATE INDEX CLIENT ON DATACHANGE_CHI_BAK (CLIENT);
CREATE INDEX CODE ON DATACHANGE_CHI_BAK (CODE);
CREATE INDEX DEPART ON DATACHANGE_CHI_BAK (DEPART);
CREATE INDEX ID ON DATACHANGE_CHI_BAK (ID);
CREATE INDEX MODITIME ON DATACHANGE_CHI_BAK (MODITIME);
CREATE INDEX NAME ON DATACHANGE_CHI_BAK (NAME);
CREATE INDEX ORGAN ON DATACHANGE_CHI_BAK (ORGAN);";
                    break;
                // Creates stock balances keyed only by KD, a NOT NULL primary key with no default,
                // so every insert must supply it. CORPID, ORGAN, DEPART and CODE are each indexed
                // but have no combined uniqueness. AMOUNT is NUMERIC(12,4), SUM_COST and SUM_PRICE
                // are NUMERIC(12,2), and all three default to 0; NUMS starts at 0. The MIN_ and
                // MAX_ date pairs are plain nullable DATETIME columns that the table does not keep
                // in order.
                case "shop_stock":
                    ls_sql = @"CREATE TABLE SHOP_STOCK
(
	CORPID VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL,
	DEPART VARCHAR(20) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	ACCDATE DATETIME NULL,
	AMOUNT NUMERIC(12,4) NOT NULL DEFAULT 0,
	SUM_COST NUMERIC(12,2) NOT NULL DEFAULT 0,
	SUM_PRICE NUMERIC(12,2) NOT NULL DEFAULT 0,
	NUMS INT NOT NULL DEFAULT 0,
	VALIDATE DATETIME NULL,
	MIN_ACCDATE DATETIME NULL,
	MAX_ACCDATE DATETIME NULL,
	MIN_VALIDATE DATETIME NULL,
	MAX_VALIDATE DATETIME NULL,
	PROVIDER VARCHAR(20) NOT NULL DEFAULT '',
	JYFS VARCHAR(20) NOT NULL DEFAULT '',
	STATE VARCHAR(20) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	KD VARCHAR(40) NOT NULL PRIMARY KEY
);
CREATE INDEX CORPID ON SHOP_STOCK(CORPID);
CREATE INDEX ORGAN ON SHOP_STOCK(ORGAN);
CREATE INDEX DEPART  ON SHOP_STOCK(DEPART);
CREATE INDEX CODE ON SHOP_STOCK(CODE);
CREATE INDEX MODITIME ON SHOP_STOCK(MODITIME);
";
                    break;
                // Creates promotion rows with KD as the UNIQUE business key and ND as the
                // auto-increment primary key. STARTTIME and ENDTIME are VARCHAR(5), so a value
                // such as 08:30 fits but 08:30:00 does not. AGIO, MINAMOU_BUY and MAXAMOU_BUY
                // default to 0. LOW_AGIO is NUMERIC(5,2), up to 999.99. Eleven single-column
                // indexes, among them the dates, TYPE and BILL_TYPE, let each field be searched on
                // its own.
                case "pop_info":
                    ls_sql = @"CREATE TABLE POP_INFO
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	ORGAN VARCHAR(10) DEFAULT '' NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	COSTPRICE NUMERIC(12,4) DEFAULT 0 NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,
	MEMPRICE NUMERIC(12,2) DEFAULT 0 NULL,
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
	SPFW VARCHAR(20) DEFAULT '' NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	STATE VARCHAR(20) NOT NULL DEFAULT '正常',
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	ID VARCHAR(50) NULL,
	REMARK VARCHAR(100) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX POP_INFO_CORPID ON POP_INFO(CORPID);
CREATE INDEX POP_INFO_BILLID ON POP_INFO(BILLID);
CREATE INDEX POP_INFO_VIP_TYPE ON POP_INFO(VIP_TYPE);
CREATE INDEX POP_INFO_ORGAN ON POP_INFO(ORGAN);
CREATE INDEX POP_INFO_DEPART ON POP_INFO(DEPART);
CREATE INDEX POP_INFO_CODE ON POP_INFO(CODE);
CREATE INDEX POP_INFO_STARTDATE ON POP_INFO(STARTDATE);
CREATE INDEX POP_INFO_ENDDATE ON POP_INFO(ENDDATE);
CREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);
CREATE INDEX POP_INFO_BILL_TYPE ON POP_INFO(BILL_TYPE);
CREATE INDEX POP_INFO_MODITIME ON POP_INFO(MODITIME);";
                    break;
                // Shares most of POP_INFO's columns but drops the cost, sale and member prices,
                // STATE and ID, and adds MOREITEM and a NOT NULL REMARK. AGIO defaults to 100 here
                // instead of 0, so a row inserted without AGIO carries 100. ORGAN is VARCHAR(30)
                // instead of ten characters and, unlike in POP_INFO, has no index.
                case "integral_info":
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
	SPFW VARCHAR(20) DEFAULT '' NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	MOREITEM VARCHAR(200) DEFAULT '' NOT NULL,
	REMARK VARCHAR(50) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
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
                // Creates rows unique on (CORPID, BILLID, DEPART, CODE) and separately on KD.
                // Besides the key columns, ORGAN, STARTDATE, ENDDATE, SEND_CODE and BILL_TYPE are
                // NOT NULL with no default, so an insert that misses any of them fails. AMOUNT,
                // SUM_SELL, MAX_AMOU and TICK default to 0. PARM is VARCHAR(3000), the widest text
                // column in the table.
                case "getfree_info"://赠券赠送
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
                // Creates rule rows with a UNIQUE KD and no composite key, so several rows may
                // share CORPID, BILLID and CODE. The time columns are VARCHAR(8) text that default
                // to 00:00:00 and 23:59:59, so a row inserted with only dates gets that span in
                // its time columns. SPFW and STATE default to the same status literal. SUM_SELL
                // and MONEY_PRE are NOT NULL with default 0, while MAX_AMOU is nullable with no
                // default.
                case "salefq_info":
                    ls_sql = @"create table SALEFQ_INFO 
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	ID  VARCHAR(20) NOT NULL,
	BILLID VARCHAR(20) DEFAULT '' NOT NULL, 
	ORGAN VARCHAR(30) DEFAULT '' NOT NULL,
	DEPART VARCHAR(20) DEFAULT '' NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	VIP_TYPE    VARCHAR(30) DEFAULT '' NULL,
	STYPE VARCHAR(20) DEFAULT '' NOT NULL,
	TTYPE VARCHAR(20) DEFAULT '' NOT NULL,
	UNIT VARCHAR(10) DEFAULT '' NOT NULL,
	SUM_SELL NUMERIC(12,2) NOT NULL DEFAULT 0,
	MONEY_PRE NUMERIC(12,2) NOT NULL DEFAULT 0,
	MAX_AMOU NUMERIC(12,2) NULL,
	STARTDATE   DATETIME    NULL,
	STARTTIME   VARCHAR(8)  DEFAULT '00:00:00'         NULL,
	ENDDATE DATETIME    NULL,
	ENDTIME VARCHAR(8)  DEFAULT   '23:59:59'         NULL,
	PARM VARCHAR(500) NULL,
	STATE VARCHAR(30) DEFAULT '正常' NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	SPFW VARCHAR(20) DEFAULT '正常' not null,   /*或禁用*/
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(30) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CORPID ON SALEFQ_INFO(CORPID);
CREATE INDEX ID ON SALEFQ_INFO(ID);
CREATE INDEX BILLID ON SALEFQ_INFO(BILLID);
CREATE INDEX CODE ON SALEFQ_INFO(CODE);
CREATE INDEX VIP_TYPE ON SALEFQ_INFO(VIP_TYPE);
CREATE INDEX TTYPE ON SALEFQ_INFO(TTYPE);
CREATE INDEX STARTDATE ON SALEFQ_INFO(STARTDATE);
CREATE INDEX ENDDATE ON SALEFQ_INFO(ENDDATE);
CREATE INDEX STATE ON SALEFQ_INFO(STATE);
CREATE INDEX TYPE ON SALEFQ_INFO(TYPE);
CREATE INDEX BILL_TYPE ON SALEFQ_INFO(BILL_TYPE);
CREATE INDEX MODITIME ON SALEFQ_INFO(MODITIME);";
                    break;
                // Maps a PLU number to a commodity CODE through two separate unique indexes, one
                // on CODE and one on PLU, which makes the mapping one-to-one across all companies.
                // Example: with PLU 12 already assigned to code A, inserting PLU 12 for code B
                // fails, and so does a second PLU for code A. JJFS, GJBZ and DZBZ are NOT NULL
                // with default 0.
                case "sh_tld":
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
                // Creates per-department commodity settings with ID as primary key and a unique
                // index on (CORPID, DEPART, CODE), which allows one row per code in each
                // department of a company. modiprice, ordersite, ordertype, style and SFLAG
                // default to 1, and Emphases to 0. The server sets MODITIME, while moditime_fd is
                // a separate nullable DATETIME that the server does not change on its own. SALEADD
                // is NUMERIC(5,2), up to 999.99.
                case "sell_data":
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
	SFLAG INT DEFAULT 1 NOT NULL,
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

                // Creates contract headers unique on (CORPID, ID), with ND as auto-increment
                // primary key. CORPID, ID, OPSTYLE, PROVIDER and KEEP_TYPE, a BIT, are NOT NULL
                // with no default, so every insert must set them. Several period and rate fields
                // are REAL, which MySQL stores as approximate floating point, unlike exact DECIMAL
                // money columns such as KEEP_MONEY and ZGZJ. XPRC and IFCREDIT default to 1,
                // DEDUCT_TAX to 4 and COST_FS to a fixed text literal.
                case "contract":
                    ls_sql = @"CREATE TABLE CONTRACT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	OPSTYLE VARCHAR(10) NOT NULL,
	COST_FS VARCHAR(10) DEFAULT '统一调价' NOT NULL,
	PROVIDER    VARCHAR(10) NOT NULL,
	BALANCE VARCHAR(20) NULL,
	PAYTIME REAL    NULL,
	KEEP_TYPE   BIT NOT NULL,
	KEEP_MONEY  DECIMAL(12, 2)  NULL,
	RATE_LY DECIMAL(5, 2)   NULL,
	BALATIME    REAL    NULL,
	CHECKSTART  REAL    NULL,
	CHECKEND REAL    NULL,
	PAYSTART    REAL    NULL,
	PAYEND REAL    NULL,
	BUSDATE DATETIME NULL,
	STARTDATE   DATETIME NULL,
	ENDDATE DATETIME NULL,
	SHOP    VARCHAR(10) DEFAULT  ''     NOT NULL,
	DEPART  VARCHAR(10) DEFAULT  ''     NOT NULL,
	ZGCODE  VARCHAR(10) DEFAULT  ''     NOT NULL,
	MARK    VARCHAR(40) NULL,
	PZS REAL    NULL,
	BIGSORT VARCHAR(10) NULL,
	PRICETYPE   VARCHAR(20) NULL,
	POSITION    VARCHAR(20) NULL,
	AREA_USE    DECIMAL(7, 2)   NULL,
	AREA_PUB    DECIMAL(7, 2)   NULL,
	ZGZJ    DECIMAL(12, 2)  NULL,
	ACC_FIRST   DECIMAL(12, 2)  NULL,
	KEEP_SALE   DECIMAL(12, 2)  NULL,
	KEEP_ML DECIMAL(12, 2)  NULL,
	JHDD    VARCHAR(20) NULL,
	SELLER_JF   REAL    NULL,
	SELLER_YF   REAL    NULL,
	SKFS    VARCHAR(20) NULL,
	FKFS    VARCHAR(10) NULL,
	MANAGER_PROV    VARCHAR(10) NULL,
	MANAGER1    VARCHAR(10) NULL,
	MANAGER2    VARCHAR(10) NULL,
	MANAGER3    VARCHAR(10) NULL,
	MANAGER4    VARCHAR(10) NULL,
	MANAGER5    VARCHAR(10) NULL,
	OPERATOR    VARCHAR(10) NULL,
	VERIFIER    VARCHAR(10) NULL,
	RECDATE DATETIME NULL,
	REMARK  VARCHAR(60) NULL,
	STATE   VARCHAR(4)  DEFAULT '正常' NOT NULL,
	VER_DATE    DATETIME NULL,
	BALADAY REAL    NULL,
	ACCTYPE VARCHAR(1)  NULL,
	TAX DECIMAL(5, 2)   NULL,
	XPRC    int DEFAULT 1 NOT NULL,
	IFCREDIT INT DEFAULT 1 NOT NULL,
	REGION  VARCHAR(1)  NULL,
	MODITIME  TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	BARCODE_FEE INT DEFAULT  1  NULL,
	BALANCE_FS  INT DEFAULT  0  NULL,
	IFDEDUCT_TAX    INT DEFAULT  0  NULL,
	DEDUCT_TAX  INT DEFAULT  4  NULL,
	JSDD    VARCHAR(10) NULL,
	DIV_JS  INT DEFAULT  0  NULL,
	RATE_BD NUMERIC(12, 4)  NULL,
	ACCOUNT VARCHAR(50) NULL,
	BANK    VARCHAR(50) NULL,
	BP  VARCHAR(40) NULL,
	OTHERRATE   NUMERIC(6, 2)   DEFAULT  0  NULL
);
CREATE UNIQUE INDEX PK_CONTRACT ON CONTRACT( CORPID,ID );
CREATE INDEX CONTRACT_CORPID ON CONTRACT(CORPID);
CREATE INDEX CONTRACT_ID ON CONTRACT(ID);
CREATE INDEX CONTRACT_PROVIDER ON CONTRACT(PROVIDER);";
                    break;
                // Creates per-organ rows of a contract, unique on (CORPID, ID, ORGAN), so a
                // contract ID lists each organ at most once per company. STYLE, ACCPRICE and XPRC
                // default to 1, and MODIPRICE and PZS to 0.
                case "contract_organ":
                    ls_sql = @"CREATE TABLE CONTRACT_ORGAN 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ID  VARCHAR(16) NOT NULL,
	ORGAN   VARCHAR(10) NOT NULL,
	STARTDATE DATETIME NULL,
	ENDDATE DATETIME NULL,						/*有效期*/
	BALANCE VARCHAR(20) NULL,						/*结算方式(允许每个门店结算方式不一样)*/
	STYLE INT DEFAULT 1 NULL,						/*送货方式*/
	MODIPRICE INT DEFAULT 0 NULL,					/*是否允许自动变价*/
	ACCPRICE INT DEFAULT 1 NULL,					/*自采供应商,允许验收时验收价比合同价格高*/
	XPRC INT DEFAULT 1 NULL,						/*控制商品,不允许在不产品目录的商品验收*/
	PZS INT DEFAULT 0 NULL,
	STATE VARCHAR(10) DEFAULT '正常' NOT NULL,		/*状态*/
	REMARK  VARCHAR(100)    NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_CONTRACT_ORGAN ON CONTRACT_ORGAN( CORPID,ID,ORGAN );
CREATE INDEX CONTRACT_ORGAN_CORPID ON CONTRACT_ORGAN(CORPID);
CREATE INDEX CONTRACT_ORGAN_ID ON CONTRACT_ORGAN(ID);
CREATE INDEX CONTRACT_ORGAN_ORGAN ON CONTRACT_ORGAN(ORGAN);";
                    break;
                // Creates a card list in which CARD_FACE is UNIQUE and NOT NULL with an empty
                // default, so every row needs a distinct CARD_FACE. CORPID also defaults to empty
                // text. MODITIME is the only column indexed apart from those keys.
                case "campus_list":
                    ls_sql = @"create table CAMPUS_LIST 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '' UNIQUE,
	NAME VARCHAR(30) NULL,
	MOBILE VARCHAR(30) NULL,
	STATE VARCHAR(30) NOT NULL DEFAULT '正常',
	REMARK VARCHAR(50) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX MODITIME ON CAMPUS_LIST(MODITIME);";
                    break;
                // Creates a table whose composite primary key (TYPE, DEPART, TBNAME) allows one
                // row per table name per department and type. MODITIME is set on insert and on
                // update, so rewriting a row refreshes its time. The third index is named TBNMAE,
                // and any later DROP INDEX must use that name as written.
                case "ms_updown":
                    ls_sql = @"create table MS_UPDOWN 
(
	TYPE VARCHAR(20) NOT NULL,
	DEPART  VARCHAR(10) NOT NULL,
	TBNAME  VARCHAR(30) NOT NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	CONSTRAINT PK_MS_UPDOWN PRIMARY KEY  CLUSTERED ( TYPE,DEPART,TBNAME )
);
CREATE INDEX TYPE ON MS_UPDOWN(TYPE);
CREATE INDEX DEPART ON MS_UPDOWN(DEPART);
CREATE INDEX TBNMAE ON MS_UPDOWN(TBNAME);";
                    break;
                // Creates operator entries unique on (CORPID, CODE, ORGAN, NATURE), so one
                // operator code may hold one row per organ and per NATURE value. ORGAN is CHAR(4)
                // with an empty default and NATURE defaults to a fixed literal, so rows inserted
                // without them share those two key parts. Example: code 01 can exist once for a
                // company with the default NATURE and again with a different NATURE.
                case "operator_pass":
                    ls_sql = @"CREATE TABLE OPERATOR_PASS
(
	ND  INT AUTO_INCREMENT  PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	CODE VARCHAR(20) DEFAULT '' NOT NULL,
	ORGAN CHAR(4) DEFAULT '' NOT NULL,
	PASSWORD VARCHAR(30) NOT NULL DEFAULT '',
	NATURE VARCHAR(30) NOT NULL DEFAULT '收银员',
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
		
);
CREATE UNIQUE INDEX PK_OPERATOR_PASS ON OPERATOR_PASS( CORPID,CODE,ORGAN,NATURE);
CREATE INDEX CODE ON OPERATOR_PASS(CODE);";
                    break;
                // Creates the POS terminal list keyed on PosID alone, so a terminal ID is unique
                // across all companies. MAC and GUID are required with no default. Type defaults
                // to a fixed literal, Statu to the status literal and Down to 1. U_POSLIST below
                // uses the same columns under its own index names.
                case "poslist":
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
                // Stores one setting per (POSID, ITEM) through a composite primary key, so writing
                // the same item for a terminal a second time needs an UPDATE or a replace instead
                // of another INSERT. VALUE is NVARCHAR(250) and nullable.
                case "posetup":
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
                // Creates configuration rows unique on (CORPID, ORGAN, CODE). ORGAN defaults to
                // empty text, so rows without an organ share one key per company and code. MESSAGE
                // holds up to 500 characters, and STATE defaults to the status literal.
                case "pos_config"://POS参数表
                    ls_sql = @"CREATE TABLE POS_CONFIG		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(20) NOT NULL DEFAULT '',
	CODE    VARCHAR(30) NOT NULL,
	TITLE VARCHAR(50) NOT NULL DEFAULT '',
	MESSAGE VARCHAR(500) NULL,
	STATE VARCHAR(20) NOT NULL DEFAULT '正常',
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_POS_CONFIG ON POS_CONFIG(CORPID,ORGAN,CODE);
CREATE INDEX ORGAN ON POS_CONFIG(ORGAN);
CREATE INDEX CODE ON POS_CONFIG(CODE);
";
                    break;
                // Creates sellers with the composite primary key (CORPID, CODE). ORGAN is required
                // but not part of the key, so a seller code is unique within a company whatever
                // the organ. Example: code S1 recorded for organ A cannot be added again for organ
                // B under the same CORPID.
                case "seller":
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
                // Creates receivers with CODE as primary key and a unique index on (CORPID, CODE).
                // PUR_ORDER holds up to twenty characters and MOREITEM up to 200. STATE defaults
                // to the status literal.
                case "receiver":
                    ls_sql = @"create table RECEIVER 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE    varchar(20) not null PRIMARY KEY,
	NAME    varchar(20) null,
	PASSWORD    varchar(20) null,
	PUR_ORDER   varchar(20)  null,
	ADMI_DEPART varchar(20) null,
	MOREITEM VARCHAR(200) NULL,
	REMARK  varchar(40) null,
	STATE   varchar(4)  DEFAULT  '正常'     not null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_RECEIVER_KEY ON RECEIVER(CORPID,CODE);
CREATE INDEX RECEIVER_CORPID ON RECEIVER(CORPID);
CREATE INDEX RECEIVER_CODE ON RECEIVER(CODE);
CREATE INDEX RECEIVER_MODITIME ON RECEIVER(MODITIME);";
                    break;
                // Mirrors RECEIVER with two differences: PUR_ORDER is only four characters and
                // there is no MOREITEM column, so copying rows from RECEIVER needs an explicit
                // column list and values that fit. Its index names repeat RECEIVER's, which MySQL
                // allows because index names are scoped to their table.
                case "u_receiver":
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
                // Keeps one PUR_GRADE text of up to 500 characters per CODE, the primary key,
                // instead of one row per grade.
                case "receiver_pur":
                    ls_sql = @"create table RECEIVER_PUR 
(
	CORPID VARCHAR(20) NOT NULL,
	CODE   varchar(20)  not null PRIMARY KEY,
	PUR_GRADE   varchar(500)    null,
	REMARK  varchar(40) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX RECEIVER_PUR_CORPID ON RECEIVER_PUR(CORPID);
CREATE INDEX RECEIVER_PUR_CODE ON RECEIVER_PUR(CODE);
";
                    break;
                // Same columns, types and defaults as POSLIST, with index names prefixed
                // U_POSLIST_; PosID again is the only primary key.
                case "u_poslist":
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
                // Creates client records unique on (CORPID, CODE) beside the auto-increment ND
                // key. KEEP_AMOU, CREDIT_AMOU and REG_MONEY are NUMERIC(12,0) and hold whole
                // numbers only, so a value such as 1500.75 is rounded on insert. RATE is
                // NUMERIC(12,2) and IFADD_COMM defaults to 1. No column besides CORPID and CODE is
                // indexed.
                case "batch_client":
                    ls_sql = @"CREATE TABLE BATCH_CLIENT 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(20) NOT NULL,
	CODE    VARCHAR(10) NOT NULL,
	NAME    VARCHAR(60) NULL,
	BALANCE VARCHAR(60) NULL,
	PAYTIME INT NULL,
	BALATIME    INT NULL,
	BALADAY VARCHAR(20) NULL,
	KEEP_AMOU   NUMERIC(12, 0)  NULL,
	CREDIT_AMOU NUMERIC(12, 0)  NULL,
	CREDIT  VARCHAR(10) NULL,
	ADDRESS VARCHAR(60) NULL,
	REG_MONEY   NUMERIC(12, 0)  NULL,
	LIENCE  VARCHAR(20) NULL,
	SENDTO  VARCHAR(40) NULL,
	CORPORATION VARCHAR(10) NULL,
	LINKMAN VARCHAR(10) NULL,
	POSTCODE    VARCHAR(6)  NULL,
	FAX VARCHAR(20) NULL,
	PHONE   VARCHAR(20) NULL,
	HANDSET VARCHAR(20) NULL,
	BP  VARCHAR(20) NULL,
	EMAIL   VARCHAR(30) NULL,
	BANK    VARCHAR(60) NULL,
	ACCOUNT VARCHAR(20) NULL,
	DOMAIN  VARCHAR(20) NULL,
	RATEPAYING  VARCHAR(20) NULL,
	TAXNUM  VARCHAR(20) NULL,
	MANAGER VARCHAR(10) NULL,
	ENT_TYPE    VARCHAR(10) NULL,
	ENT_NATURE  VARCHAR(10) NULL,
	NOTE    VARCHAR(60) NULL,
	SALETO  VARCHAR(60) NULL,
	MARKETS INT NULL,
	BATCHES INT NULL,
	SALES   INT NULL,
	AREA1   INT NULL,
	AREA2   INT NULL,
	TRUCKS  INT NULL,
	CANSEND VARCHAR(60) NULL,
	REQUIRER VARCHAR(60) NULL,
	REMARK  VARCHAR(60) NULL,
	OPERATOR    VARCHAR(10) NULL,
	RECDATE DATETIME NULL,
	STATE   VARCHAR(4)  DEFAULT  '正常'     NOT NULL,
	DEPART  VARCHAR(10) NULL,
	THFS    VARCHAR(20) NULL,
	KPJ VARCHAR(10) NULL,
	SEND_TAX    VARCHAR(20) NULL,
	IFADD_COMM  INT DEFAULT  1  NULL,
	SORT    VARCHAR(4)  NULL,
	GRADE VARCHAR(10) NULL,
	RATE numeric(12,2) NULL,
	PROVIDER VARCHAR(20) NULL,
	ORGAN_CODE  VARCHAR(4)  NULL,
	MODITIME  TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_PF_BATCH_CLIENT ON BATCH_CLIENT(CORPID, CODE );
CREATE INDEX CORPID ON BATCH_CLIENT(CORPID);
CREATE INDEX CODE ON BATCH_CLIENT(CODE);
";
                    break;
                // Creates client-specific prices per code with a UNIQUE KD and no composite key.
                // ORGAN defaults to the literal ALL when not given. PRICE and LAST_PRICE are
                // NUMERIC(12,4), default to 0 and hold up to 99999999.9999.
                case "client_comm":
                    ls_sql = @"create table CLIENT_COMM
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(20) DEFAULT 'ALL' NOT NULL,
	CLIENT VARCHAR(20) NOT NULL,
	CODE VARCHAR(16) NOT NULL,
	PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL,
	LAST_PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL,
	REMARK VARCHAR(50) DEFAULT '' NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX CLIENT_COMM_CORPID ON CLIENT_COMM(CORPID);
CREATE INDEX CLIENT_COMM_CLIENT ON CLIENT_COMM(CLIENT);
CREATE INDEX CLIENT_COMM_CODE ON CLIENT_COMM(CODE);
CREATE INDEX CLIENT_COMM_MODITIME ON CLIENT_COMM(MODITIME);
";
                    break;
                // Creates rows that place a CODE on a FRAME with row, column and position numbers;
                // STARTDATE and ENDDATE are required. KD is UNIQUE with a constant default, so
                // each row must carry its own KD.
                case "framecomm_info":
                    ls_sql = @"CREATE TABLE FRAMECOMM_INFO
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	ORGAN VARCHAR(30) NOT NULL,
	BILLID VARCHAR(30) NOT NULL,
	CODE VARCHAR(20) NOT NULL,
	FRAME VARCHAR(30) NOT NULL,
	NUM_ROW INT NULL,
	NUM_COLUMN INT NULL,
	NO INT NULL,
	STARTDATE DATETIME NOT NULL,
	ENDDATE DATETIME NOT NULL,
	MANAGER VARCHAR(30) NULL,
	BILL_TYPE   VARCHAR(20) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	REMARK   VARCHAR(50) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX ORGAN ON FRAMECOMM_INFO(ORGAN);
CREATE INDEX BILLID ON FRAMECOMM_INFO(BILLID);
CREATE INDEX CODE ON FRAMECOMM_INFO(CODE);
CREATE INDEX STARTDATE ON FRAMECOMM_INFO(STARTDATE);
CREATE INDEX ENDDATE ON FRAMECOMM_INFO(ENDDATE);
CREATE INDEX MODITIME ON FRAMECOMM_INFO(MODITIME);
";
                    break;
                // Creates key definitions unique on (CORPID, CODE), with CODE, PROGRAM, KEYTAG and
                // TYPE as CHAR columns that MySQL pads with spaces on storage and trims on read.
                // STATE is an INT, NOT NULL with no default, and NOTES and TYPE are also required.
                case "key_function":
                    ls_sql = @"CREATE TABLE KEY_FUNCTION
(
	CORPID VARCHAR(20) NOT NULL,
	CODE CHAR(10) NOT NULL,
	PROGRAM CHAR(30) DEFAULT '' NOT NULL,
	NOTES VARCHAR(40) NOT NULL,
	KEYCODE INT NULL DEFAULT 0,
	KEYTAG CHAR(10) NULL,
	TYPE CHAR(20) NOT NULL,
	STATE INT NOT NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_KEY_FUNCTION ON KEY_FUNCTION( CORPID,CODE );
CREATE INDEX CORPID ON KEY_FUNCTION(CORPID);
CREATE INDEX MODITIME ON KEY_FUNCTION(MODITIME);";
                    break;
                // Creates per-terminal key entries keyed on ID alone, with POSID, CODE, PROGRAM,
                // NOTES and TYPE required. It uses VARCHAR where KEY_FUNCTION uses CHAR, and
                // KEYTAG is thirty characters wide, so a KEYTAG longer than ten characters fits
                // here but not in KEY_FUNCTION.
                case "keymap":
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
                // Creates rows that name a table in TBNAME together with a DEPART and CODE. ID is
                // the primary key, up to 100 characters, and KD is separately UNIQUE with a
                // constant default. STATE is an INT defaulting to 0, and the single-column indexes
                // let TBNAME, DEPART, CODE and STATE each be searched alone.
                case "d_datadel":
                    ls_sql = @"CREATE TABLE D_DATADEL 
(
	ID VARCHAR(100) NOT NULL PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	TBNAME  varchar(30) not null,
	DEPART varchar(10) DEFAULT  ''     not null,
	CODE    varchar(50) not null,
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
                // Creates rows of sale fields with an auto-increment ND primary key placed in the
                // middle of the column list; the column's position has no effect on the key. KD is
                // NOT NULL with no default and has a unique index, so each insert must supply a
                // distinct KD. SELLDATE is required, most amounts default to 0, and AGIO is
                // NUMERIC(5,2), up to 999.99.
                case "rec_clea":
                    ls_sql = @"create table REC_CLEA 
(
    CORPID VARCHAR(30) NOT NULL,
    SELLDATE    datetime    not null,
    POSID   varchar(20) null,
    RECEIPT varchar(20) null,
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
    BARCODE varchar(20) null,
    UNCODE VARCHAR(18) NULL,								
    ZG_AGIO numeric(12, 2)   null,
    SELLTYPE    int null,
	KD VARCHAR(40) NOT NULL
);
CREATE INDEX REC_CLEA_CORPID ON REC_CLEA(CORPID);
CREATE INDEX REC_CLEA_SELLDATE ON REC_CLEA(SELLDATE);
CREATE INDEX REC_CLEA_POSID ON REC_CLEA(POSID);
CREATE INDEX REC_CLEA_RECEIPT ON REC_CLEA(RECEIPT);
CREATE INDEX REC_CLEA_CODE ON REC_CLEA(CODE);
CREATE UNIQUE INDEX REC_CLEA_KD ON REC_CLEA(KD);";
                    break;
                // Creates rows in which BUSDATE, BOOK_ID, CARD_ID, RESUME, SUM_PRICE, INTEGRAL and
                // STATE are required with no defaults, along with KD, which has no default and is
                // unique through the KD index. STATUS defaults to 0, and CODE and PROVIDER to
                // empty text. BUSDATE is plain DATETIME, whole seconds only, so 12:00:00.750 is
                // stored rounded to the nearest second.
                case "account_integral":
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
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

                // Same columns as ACCOUNT_INTEGRAL except BUSDATE, which is DATETIME(3) and keeps
                // milliseconds; a row copied from ACCOUNT_INTEGRAL brings its whole-second value
                // unchanged. ND is again auto-increment, so a copy keeps the source ND only when
                // the insert lists it. The unique KD index is created last here rather than first,
                // which does not change the result.
                case "account_integral_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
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
                // Column-for-column twin of ACCOUNT_INTEGRAL under its own name, with the same
                // required fields, the unique KD index and a whole-second BUSDATE.
                case "account_integral_comm":
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_COMM
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(50) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_COMM(KD);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_COMM(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_COMM(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_COMM(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_COMM(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_COMM(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_COMM(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_COMM(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_COMM(ORGAN_CODE);
";
                    break;

                // Backup layout of ACCOUNT_INTEGRAL_COMM with a millisecond BUSDATE and a KD of up
                // to forty characters, unique through the KD index created at the end.
                case "account_integral_comm_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_INTEGRAL_COMM_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
	BOOK_ID VARCHAR(30) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NULL,
	ORGAN VARCHAR(16) NULL,
	DEPART VARCHAR(10) NULL,
	ORDERID VARCHAR(32) NULL,
	BILLID  VARCHAR(32) NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	RESUME  VARCHAR(10) NOT NULL,
	SUM_PRICE   NUMERIC(12,2)   NOT NULL,
	INTEGRAL    NUMERIC(12,2)   NOT NULL,
	STATE   INT NOT NULL,
	STATUS	INT NOT NULL DEFAULT 0,
	POSID   VARCHAR(20) NULL,
	RECEID VARCHAR(20) NULL,
	RECEIPT VARCHAR(20) NULL,
	PROVIDER VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN_CODE  VARCHAR(10)  NULL,
	KD VARCHAR(40) NOT NULL,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_INTEGRAL_COMM_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_INTEGRAL_COMM_BAK(BOOK_ID);
CREATE INDEX CARD_ID ON ACCOUNT_INTEGRAL_COMM_BAK(CARD_ID);
CREATE INDEX CARD_FACE ON ACCOUNT_INTEGRAL_COMM_BAK(CARD_FACE);
CREATE INDEX BILLID ON ACCOUNT_INTEGRAL_COMM_BAK(BILLID);
CREATE INDEX POSID ON ACCOUNT_INTEGRAL_COMM_BAK(POSID);
CREATE INDEX RECEIPT ON ACCOUNT_INTEGRAL_COMM_BAK(RECEIPT);
CREATE INDEX ORGAN_CODE ON ACCOUNT_INTEGRAL_COMM_BAK(ORGAN_CODE);
CREATE UNIQUE INDEX KD ON ACCOUNT_INTEGRAL_COMM_BAK(KD);
";
                    break;
                // Creates rows in which CARD_NUM, CARD_TYPE, NATURE, ACCEPTID, BUSDATE and STATE
                // are required. BOOK_ID, CARD_ID and CARD_FACE are NOT NULL but default to empty
                // text. KD is UNIQUE with a constant default, so each row must carry its own KD.
                // SUM_SELL and MONEY are NUMERIC(12,2) with default 0. Index names mix cases, such
                // as card_face and CARD_id; MySQL index and column names are case-insensitive, so
                // these still resolve to the declared columns.
                case "account_wkq":
                    ls_sql = @"CREATE TABLE ACCOUNT_WKQ
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_WKQ(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_WKQ(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_WKQ(card_face);
CREATE INDEX CARD_id ON ACCOUNT_WKQ(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_WKQ(BILLID);
CREATE INDEX NATURE ON ACCOUNT_WKQ(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_WKQ(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_WKQ(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_WKQ(CARD_NUM);";
                    break;
                // Same columns, defaults and indexes as ACCOUNT_WKQ under the _BAK name, with its
                // own auto-increment ND and UNIQUE KD, so a row copied here twice is rejected on
                // the second insert.
                case "account_wkq_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_WKQ_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_WKQ_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_WKQ_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_WKQ_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_WKQ_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_WKQ_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_WKQ_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_WKQ_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_WKQ_BAK(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_WKQ_BAK(CARD_NUM);";
                    break;
                // Same shape as ACCOUNT_WKQ plus a STATU column, NOT NULL with default 0, and a KD
                // widened to fifty characters. An insert that lists only the ACCOUNT_WKQ columns
                // still succeeds here because STATU has a default.
                case "account_coup":
                    ls_sql = @"CREATE TABLE ACCOUNT_COUP
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_COUP(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_COUP(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_COUP(card_face);
CREATE INDEX CARD_id ON ACCOUNT_COUP(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_COUP(BILLID);
CREATE INDEX NATURE ON ACCOUNT_COUP(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_COUP(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_COUP(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_COUP(CARD_NUM);";
                    break;
                // Backup twin of ACCOUNT_COUP with the same STATU column, the same KD width and
                // the same nine indexes.
                case "account_coup_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_COUP_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT DEFAULT 0 NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_COUP_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_COUP_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_COUP_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_COUP_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_COUP_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_COUP_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_COUP_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_COUP_BAK(ORDERID);
CREATE INDEX CARD_NUM ON ACCOUNT_COUP_BAK(CARD_NUM);";
                    break;
                // Same columns as ACCOUNT_COUP, STATU included, but KD is forty characters as in
                // ACCOUNT_WKQ. Its nine indexes match those of the other card tables.
                case "wkq_process":
                    ls_sql = @"CREATE TABLE WKQ_PROCESS
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID VARCHAR(30) NOT NULL DEFAULT '',
	CARD_FACE VARCHAR(30) NOT NULL DEFAULT '',
	CARD_NUM VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(32) NULL,
	RESUME  VARCHAR(10) NULL,
	CARD_TYPE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   DEFAULT  0  NOT NULL,
	STATE   INT NOT NULL,
	STATU INT NOT NULL DEFAULT 0,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	POSID VARCHAR(30) NULL,
	RECEID VARCHAR(30) NULL,
	RECEIPT VARCHAR(30) NULL,
	ORDERID VARCHAR(30) NULL,
	KD VARCHAR(40) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON WKQ_PROCESS(BUSDATE);
CREATE INDEX BOOK_ID ON WKQ_PROCESS(BOOK_ID);
CREATE INDEX card_face ON WKQ_PROCESS(card_face);
CREATE INDEX CARD_id ON WKQ_PROCESS(CARD_ID);
CREATE INDEX BILLID ON WKQ_PROCESS(BILLID);
CREATE INDEX NATURE ON WKQ_PROCESS(NATURE);
CREATE INDEX ORGAN ON WKQ_PROCESS(ORGAN);
CREATE INDEX ORDERID ON WKQ_PROCESS(ORDERID);
CREATE INDEX CARD_NUM ON WKQ_PROCESS(CARD_NUM);";
                    break;
                // Creates rows with a millisecond BUSDATE and a BALANCE column, NOT NULL with
                // default 0, next to MONEY and SUM_SELL. There is no CARD_NUM or CARD_TYPE here,
                // and CS is an optional text of up to forty characters. KD is UNIQUE with a
                // constant default. Columns are written in mixed case, such as book_id and
                // card_FACE, and the index lists use other cases; MySQL column names are
                // case-insensitive, so both refer to the same columns.
                case "account_card":
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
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
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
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
                // Same columns, defaults and eight indexes as ACCOUNT_CARD. Because KD is UNIQUE,
                // copying the same source row twice fails on the second insert.
                case "account_card_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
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
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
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
                // Another copy of the ACCOUNT_CARD layout under the _TMP name, with its own
                // auto-increment ND, so its ND values do not follow those in ACCOUNT_CARD.
                case "account_card_tmp":
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD_TMP
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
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
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD_TMP(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD_TMP(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD_TMP(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD_TMP(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD_TMP(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD_TMP(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD_TMP(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD_TMP(ORDERID);
";
                    break;
                // Backup twin of ACCOUNT_CARD_TMP with the same columns and indexes.
                case "account_card_tmp_bak":
                    ls_sql = @"CREATE TABLE ACCOUNT_CARD_TMP_BAK
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	BUSDATE DATETIME(3) NOT NULL,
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
	CS VARCHAR(40) NULL,
	KD VARCHAR(50) NOT NULL DEFAULT '' UNIQUE,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON ACCOUNT_CARD_TMP_BAK(BUSDATE);
CREATE INDEX BOOK_ID ON ACCOUNT_CARD_TMP_BAK(BOOK_ID);
CREATE INDEX card_face ON ACCOUNT_CARD_TMP_BAK(card_face);
CREATE INDEX CARD_id ON ACCOUNT_CARD_TMP_BAK(CARD_ID);
CREATE INDEX BILLID ON ACCOUNT_CARD_TMP_BAK(BILLID);
CREATE INDEX NATURE ON ACCOUNT_CARD_TMP_BAK(NATURE);
CREATE INDEX ORGAN ON ACCOUNT_CARD_TMP_BAK(ORGAN);
CREATE INDEX ORDERID ON ACCOUNT_CARD_TMP_BAK(ORDERID);
";
                    break;
                // Creates rows of sale fields in which SELLDATE and SELLTIME are DATETIME(3) and
                // keep milliseconds. KD is NOT NULL and UNIQUE with no default, so an insert
                // without KD fails at once instead of taking a shared value. There is no MODITIME
                // column. SELLTYPE defaults to 1 and STATE to 0. Eight indexes cover company,
                // code, department, the two times, RECEID, RECEIPT and TYPE.
                case "sell_waste_day":
                    ls_sql = @"create table SELL_WASTE_DAY 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(20) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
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
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(20) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(30) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_DAY_CORPID ON SELL_WASTE_DAY(CORPID);
create index SELL_WASTE_DAY_CODE on SELL_WASTE_DAY (CODE);
create index SELL_WASTE_DAY_DEPART on SELL_WASTE_DAY (DEPART);
create index SELL_WASTE_DAY_SELLDATE on SELL_WASTE_DAY (SELLDATE);
create index SELL_WASTE_DAY_RECEID ON SELL_WASTE_DAY(RECEID);
create index SELL_WASTE_DAY_RECEIPT ON SELL_WASTE_DAY(RECEIPT);
create index SELL_WASTE_DAY_TYPE ON SELL_WASTE_DAY(TYPE);
create index SELL_WASTE_DAY_SELLTIME ON SELL_WASTE_DAY(SELLTIME);
";
                    break;
                // Extends the SELL_WASTE_DAY layout with LINE_NO, NOT NULL and without a default,
                // and with a MODITIME set by the server. An insert written for SELL_WASTE_DAY
                // therefore needs a LINE_NO value before it works here. KD stays UNIQUE with no
                // default.
                case "sell_waste_disc":
                    ls_sql = @"create table SELL_WASTE_DISC 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(20) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
	CODE    varchar(16) null,
	LINE_NO INT NOT NULL,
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
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(20) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(30) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX SELL_WASTE_DISC_CORPID ON SELL_WASTE_DISC(CORPID);
create index SELL_WASTE_DISC_CODE on SELL_WASTE_DISC (CODE);
create index SELL_WASTE_DISC_DEPART on SELL_WASTE_DISC (DEPART);
create index SELL_WASTE_DISC_SELLDATE on SELL_WASTE_DISC (SELLDATE);
create index SELL_WASTE_DISC_RECEID ON SELL_WASTE_DISC(RECEID);
create index SELL_WASTE_DISC_RECEIPT ON SELL_WASTE_DISC(RECEIPT);
create index SELL_WASTE_DISC_TYPE ON SELL_WASTE_DISC(TYPE);
create index SELL_WASTE_DISC_SELLTIME ON SELL_WASTE_DISC(SELLTIME);
";
                    break;
                // Keeps the LINE_NO of SELL_WASTE_DISC but has no MODITIME column, so a copy from
                // SELL_WASTE_DISC must list its columns instead of selecting all of them.
                case "sell_waste_disc_bak":
                    ls_sql = @"create table SELL_WASTE_DISC_BAK 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3) not null,
	POSID   varchar(20) null,
	RECEIPT varchar(20) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) default '' null,
	CODE    varchar(16) null,
	LINE_NO INT NOT NULL,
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
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(20) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(30) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10,2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_DISC_BAK_CORPID ON SELL_WASTE_DISC_BAK(CORPID);
create index SELL_WASTE_DISC_BAK_CODE on SELL_WASTE_DISC_BAK (CODE);
create index SELL_WASTE_DISC_BAK_DEPART on SELL_WASTE_DISC_BAK (DEPART);
create index SELL_WASTE_DISC_BAK_SELLDATE on SELL_WASTE_DISC_BAK (SELLDATE);
create index SELL_WASTE_DISC_BAK_RECEID ON SELL_WASTE_DISC_BAK(RECEID);
create index SELL_WASTE_DISC_BAK_RECEIPT ON SELL_WASTE_DISC_BAK(RECEIPT);
create index SELL_WASTE_DISC_BAK_TYPE ON SELL_WASTE_DISC_BAK(TYPE);
create index SELL_WASTE_DISC_BAK_SELLTIME ON SELL_WASTE_DISC_BAK(SELLTIME);
";
                    break;
                // Backup layout of SELL_WASTE_DAY without LINE_NO or MODITIME. Unlike
                // SELL_WASTE_DAY, KD here has a constant default, so one insert without KD is
                // accepted and the next such insert collides on the UNIQUE constraint.
                case "sell_waste_bak":
                    ls_sql = @"create table SELL_WASTE_BAK 
(
	CORPID VARCHAR(30) NOT NULL,
	SELLDATE    datetime(3)    not null,
	POSID   varchar(20) null,
	RECEIPT varchar(20) null,
	RECEID  varchar(20) null,
	CLASS	VARCHAR(20) DEFAULT '' null,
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
	CARD_FACE VARCHAR(30) NULL,
	PAYMENT varchar(20) null,
	ND  INTEGER PRIMARY KEY  AUTO_INCREMENT,
	STATE   int DEFAULT  0  not null,
	BARCODE varchar(30) DEFAULT  ''     null,
	UNCODE VARCHAR(30) NULL,
	ZG_AGIO numeric(10, 2)   null,
	SELLTYPE    int DEFAULT  1  null,
	CLIENT VARCHAR(30) NULL,
	BILLID VARCHAR(40) NULL,
	KD VARCHAR(40) DEFAULT '' NOT NULL UNIQUE,
	SELLTIME DATETIME(3) NULL
);
CREATE INDEX SELL_WASTE_BAK_CORPID ON SELL_WASTE_BAK(CORPID);
create index SELL_WASTE_BAK_CODE on SELL_WASTE_BAK (CODE);
create index SELL_WASTE_BAK_DEPART on SELL_WASTE_BAK (DEPART);
create index SELL_WASTE_BAK_SELLDATE on SELL_WASTE_BAK (SELLDATE);
create index SELL_WASTE_BAK_RECEID ON SELL_WASTE_BAK(RECEID);
create index SELL_WASTE_BAK_RECEIPT ON SELL_WASTE_BAK(RECEIPT);
create index SELL_WASTE_BAK_TYPE ON SELL_WASTE_BAK(TYPE);
create index SELL_WASTE_BAK_SELLTIME ON SELL_WASTE_BAK(SELLTIME);
";
                    break;
                // Creates the sale header with an auto-increment integer ID as primary key and a
                // millisecond SELLDATE. ReturnGoods is NOT NULL with default 1, Discount defaults
                // to 100, and Rebate and RuleCut default to 0, all DECIMAL(18,2). RECEIPT is
                // CHAR(8), so a receipt number longer than eight characters does not fit.
                // SALESITEMS and SALESTENDER also have an ID column but no auto-increment of their
                // own, so their ID values are whatever the insert supplies.
                case "sales":
                    ls_sql = @"CREATE TABLE SALES (
	ID INTEGER not null AUTO_INCREMENT PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CLIENT VARCHAR(20) NULL,
	CARDID char(30) NULL,
	CARD_FACE varchar(30) null,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	RuleCut decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	INTEGRAL decimal(12,2) null,
	INTEGRAL_ALL decimal(12,2) null,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	LINE_NO int NOT NULL DEFAULT 0,
	XJ decimal(12,2) null,
	roomid varchar(10) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_SELLDATE ON SALES(SELLDATE);
 CREATE INDEX SALES_POSID ON SALES(POSID);
 CREATE INDEX SALES_RECEIPT ON SALES(RECEIPT);
 CREATE INDEX SALES_CARDID ON SALES(CARDID);";
                    break;

                // Same columns as SALES, except that ID is a plain INT primary key without
                // AUTO_INCREMENT, so every insert must supply it. A row copied from SALES keeps
                // its ID, and copying the same row twice fails on the key.
                case "sales_bak":
                    ls_sql = @"CREATE TABLE SALES_BAK (
	ID int NOT NULL PRIMARY KEY,
	SELLDATE datetime(3) NOT NULL,
	POSID char(20) NULL,
	RECEIPT char(8) NULL,
	RECEID char(10) NULL,
	SELLER char(10) NULL,
	CLIENT VARCHAR(20) NULL,
	CARDID char(30) NULL,
	CARD_FACE varchar(30) null,
	CARDTYPE char(2) NULL,
	Suspend smallint NULL DEFAULT 0,
	Rebate decimal(18,2) NULL DEFAULT 0,
	RuleCut decimal(18,2) NULL DEFAULT 0,
	Discount decimal(18,2) NULL DEFAULT 100,
	REGION char(4) NULL,
	INTEGRAL decimal(12,2) null,
	INTEGRAL_ALL decimal(12,2) null,
	ReturnGoods smallint NOT NULL DEFAULT 1,
	LINE_NO int NOT NULL DEFAULT 0,
	XJ decimal(12,2) null,
	roomid varchar(10) NULL,
	VIP_HANDSET varchar(10) NULL DEFAULT 'NO' 
 );
 CREATE INDEX SALES_BAK_SELLDATE ON SALES_BAK(SELLDATE);
 CREATE INDEX SALES_BAK_POSID ON SALES_BAK(POSID);
 CREATE INDEX SALES_BAK_RECEIPT ON SALES_BAK(RECEIPT);
 CREATE INDEX SALES_BAK_CARDID ON SALES_BAK(CARDID);";
                    break;
                // Creates sale lines unique on (ID, LINE_NO), so each line number appears once per
                // ID; the separate indexes on ID and LINE_NO let either be searched alone.
                // SELLDATE is TIMESTAMP(3) and defaults to the current time with milliseconds, but
                // has no ON UPDATE, so it keeps the insert time. SUM_SELL, SUM_PRICE and PRICE are
                // NUMERIC(10,2), up to 99999999.99. ISPLU and SELLTYPE default to 0.
                case "salesitems":
                    ls_sql = @"CREATE TABLE SALESITEMS 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	SELL_PRICE NUMERIC(12,2) NULL,
	AGIO numeric(8,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	DISC_NUM NUMERIC(12,2) NULL,/*用于存储满省金额*/
	TYPE char(12) NULL,
	SELLTYPE INT NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	TARE NUMERIC(12,4) DEFAULT 0 NULL,
	SPECFLAG varchar(20) NULL,
	QFLAG VARCHAR(10) null,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL,
	DISC_INFO VARCHAR(100) NULL,
	POSID VARCHAR(30) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_KEY ON SALESITEMS(ID,LINE_NO);
 CREATE INDEX SALESITEMS_ID ON SALESITEMS(ID);
 CREATE INDEX SALESITEMS_LINE_NO ON SALESITEMS(LINE_NO);
 CREATE INDEX SALESITEMS_SELLDATE ON SALESITEMS(SELLDATE);
 CREATE INDEX SALESITEMS_CODE ON SALESITEMS(CODE);";
                    break;

                // Column-for-column copy of SALESITEMS with the same (ID, LINE_NO) uniqueness,
                // under index names prefixed SALESITEMS_BAK.
                case "salesitems_bak":
                    ls_sql = @"CREATE TABLE SALESITEMS_BAK 
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	CODE char(16) NULL,
	AMOUNT numeric(12,4) NULL,
	SUM_SELL numeric(10,2) NULL,
	SUM_PRICE numeric(10,2) null,
	DEPART char(10) NULL,
	DISCOUNT numeric(10,2) NULL,
	PRICE numeric(10,2) NULL,
	SELL_PRICE NUMERIC(12,2) NULL,
	AGIO numeric(8,2) NULL,
	ZG_AGIO numeric(8,2) NULL,
	DISC_NUM NUMERIC(12,2) NULL,/*用于存储满省金额*/
	TYPE char(12) NULL,
	SELLTYPE int NOT NULL DEFAULT 0,
	ISPLU INT NOT NULL DEFAULT 0,
	TARE NUMERIC(12,4) DEFAULT 0 NULL,
	SPECFLAG varchar(20) NULL,
	QFLAG VARCHAR(10) null,
	BARCODE varchar(40) NULL,
	UNCODE VARCHAR(30) NULL,
	SELLER varchar(10) NULL,
	PAY_INFO varchar(100) NULL,
	DISC_INFO VARCHAR(100) NULL,
	POSID VARCHAR(30) NULL
 );
 CREATE UNIQUE INDEX PK_SALESITEMS_BAK_KEY ON SALESITEMS_BAK(ID,LINE_NO);
 CREATE INDEX SALESITEMS_BAK_ID ON SALESITEMS_BAK(ID);
 CREATE INDEX SALESITEMS_BAK_LINE_NO ON SALESITEMS_BAK(LINE_NO);
 CREATE INDEX SALESITEMS_BAK_SELLDATE ON SALESITEMS_BAK(SELLDATE);
 CREATE INDEX SALESITEMS_BAK_CODE ON SALESITEMS_BAK(CODE);";
                    break;

                // Creates rows with PAYMENT and card fields, unique on (ID, LINE_NO), with
                // SELLDATE set to the insert time in milliseconds. STATE defaults to 1 and STATUS
                // to 0. CARD_MONEY and the sum columns are NUMERIC(12,2).
                case "salestender":
                    ls_sql = @"CREATE TABLE SALESTENDER
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	SUM_PRICE NUMERIC(12,2) NULL,
	DISCOUNT numeric(12,2) NULL,
	CARDTYPE char(10) NULL,
	CARDID varchar(30) NULL,
	CARD_FACE varchar(30) NULL,
	ACCEPTID VARCHAR(30) NULL,
	CARD_MONEY NUMERIC(12,2) NUll,
	ORGAN varchar(10) NULL,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL,
	STATE INT DEFAULT 1 NOT NULL
);
CREATE UNIQUE INDEX PK_SALESTENDER_KEY ON SALESTENDER(ID,LINE_NO);
CREATE INDEX SALESTENDER_ID ON SALESTENDER(ID);
CREATE INDEX SALESTENDER_LINE_NO ON SALESTENDER(LINE_NO);
CREATE INDEX SALESTENDER_SELLDATE ON SALESTENDER(SELLDATE);
CREATE INDEX SALESTENDER_CARDID ON SALESTENDER(CARDID);";
                    break;
                // Same layout as SALESTENDER. DISCOUNT is declared DECIMAL(12,2) here and
                // NUMERIC(12,2) there, and MySQL treats the two as the same type.
                case "salestender_bak":
                    ls_sql = @"CREATE TABLE SALESTENDER_BAK
(
	ID int NOT NULL,
	LINE_NO int NOT NULL,
	SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	PAYMENT char(10) NULL,
	SUM_SELL numeric(12,2) NULL,
	SUM_PRICE NUMERIC(12,2) NULL,
	DISCOUNT decimal(12,2) NULL,
	CARDTYPE char(10) NULL,
	CARDID varchar(30) NULL,
	CARD_FACE varchar(30) NULL,
	ACCEPTID VARCHAR(30) NULL,
	CARD_MONEY NUMERIC(12,2) NUll,
	ORGAN varchar(10) NULL ,
    BILLID VARCHAR(40) NULL,
    STATUS INT DEFAULT 0 NULL,
	STATE INT DEFAULT 1 NOT NULL
);
CREATE UNIQUE INDEX PK_SALESTENDER_BAK_KEY ON SALESTENDER_BAK(ID,LINE_NO);
CREATE INDEX SALESTENDER_BAK_ID ON SALESTENDER_BAK(ID);
CREATE INDEX SALESTENDER_BAK_LINE_NO ON SALESTENDER_BAK(LINE_NO);
CREATE INDEX SALESTENDER_BAK_SELLDATE ON SALESTENDER_BAK(SELLDATE);
CREATE INDEX SALESTENDER_BAK_CARDID ON SALESTENDER_BAK(CARDID);";
                    break;
                // Creates the type list keyed on a two-character TYPE, the same width as the
                // vip_type column in vip_cards. DISC defaults to 0. The script is one CREATE TABLE
                // with no extra indexes.
                case "vip_type":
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
                // Creates types unique on ID through the index named ID. ID defaults to empty
                // text, so only one row may omit it. STARTDATE and ENDDATE are required,
                // CARD_MONEY defaults to 0 and NATURE to a fixed literal.
                case "wkq_type":
                    ls_sql = @"CREATE TABLE WKQ_TYPE 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	ID VARCHAR(30) NOT NULL DEFAULT '',
	NAME    VARCHAR(30) NULL,
	NATURE VARCHAR(30) NOT NULL DEFAULT '代金券',
	CARD_MONEY DECIMAL(12,2) NOT NULL DEFAULT 0,
	STARTDATE DATETIME NOT NULL,
	ENDDATE DATETIME NOT NULL,
	TYPE VARCHAR(30) NOT NULL DEFAULT '',
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX ID ON WKQ_TYPE(ID);";
                    break;
                // Creates rule rows that are unique both on (CORPID, BILLID, ORGAN, CODE) and on
                // KD. CODE defaults to empty text, so for one company, bill and organ only one row
                // can omit it. SEND_AMOU is an INT and INTEGRAL_PRE is NUMERIC(12,2), and both
                // default to 0.
                case "wkq_rule":
                    ls_sql = @"CREATE TABLE WKQ_RULE 
(
	ND INT  AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	ORGAN VARCHAR(30) NOT NULL,
	CODE VARCHAR(30) NOT NULL DEFAULT '',
	NAME    VARCHAR(30) NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	AGIO    INT DEFAULT  0  NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	INTEGRAL_PRE NUMERIC(12,2) DEFAULT 0 NULL,
	PRICE NUMERIC(12,2) DEFAULT 0 NULL,
	SUM_SELL    NUMERIC(12, 2)  DEFAULT  0      NULL,
	SEND_AMOU INT DEFAULT 0 NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(40) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(100) NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_WKQ_RULE ON WKQ_RULE(CORPID,BILLID,ORGAN,CODE);
CREATE INDEX BILLID ON WKQ_RULE(BILLID);";
                    break;
                // Creates rows keyed per (ORGAN, SORT), the composite primary key. INTEGRAL_LINE
                // and INTEGRAL are NUMERIC(12,2) with default 0, and STATE is required with no
                // default. There is no CORPID column, so a row is identified by organ code and
                // sort alone.
                case "vip_integral_set":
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
                // Creates customer records keyed on ID, with NAME, OPERATOR and MOBILE required.
                // MOBILE, ID_CARD, the phone columns and the other contact columns are indexed for
                // lookup but not unique, so two records may share a mobile number. remark is NOT
                // NULL with an empty default.
                case "vip_customers"://客户档案
                    ls_sql = @"CREATE TABLE vip_customers 
(
	ID VARCHAR(20) NOT NULL PRIMARY KEY,
	NAME    VARCHAR(40) NOT NULL,
	ID_TYPE VARCHAR(10) NULL,
	ID_CARD VARCHAR(30) NULL,
	OPERATOR    VARCHAR(10) NOT NULL,
	STATE   VARCHAR(4)  NULL,
	SEX VARCHAR(2)  NULL,
	BIRTHDAY    DATETIME    NULL,
	MARRIED INT DEFAULT   0    NULL,
	MOBILE  VARCHAR(30) NOT NULL,
	HOMEPHONE   VARCHAR(20) NULL,
	WORKPHONE   VARCHAR(20) NULL,
	FAX VARCHAR(20) NULL,
	EMAIL   VARCHAR(40) NULL,
	PLATE_NO varchar(100) NULL,
	POSTCODE    VARCHAR(6)  NULL,
	PROVINCE    VARCHAR(10) NULL,
	CITY    VARCHAR(10) NULL,
	DISTRICT    VARCHAR(10) NULL,
	ADDRESS VARCHAR(60) NULL,
	JOB VARCHAR(10)  NULL,
	INCOME  VARCHAR(4)  NULL,
	MANAGER VARCHAR(10) NULL,
	RECDATE DATETIME    NULL,
	VIP_CARD    VARCHAR(20) NULL,
	ENGLISH_NAME    VARCHAR(16) NULL,
	EMPLOYER    VARCHAR(60) NULL,
	OCCUPATION  VARCHAR(20) NULL,
	AGENTS_NAME VARCHAR(16) NULL,
	HOBBY   VARCHAR(60) NULL,
	QUALIFICATION   VARCHAR(4)  NULL,
	QQ  VARCHAR(20) NULL,
	WechatNo VARCHAR(40) NULL,
	OpenID varchar(40) NULL,
	ORGAN   VARCHAR(10) NULL,
	DEPART  VARCHAR(16) NULL,
	remark VARCHAR(200) NOT NULL DEFAULT '',
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX NAME ON vip_customers(NAME);
CREATE INDEX ID_CARD ON vip_customers(ID_CARD);
CREATE INDEX MOBILE ON vip_customers(MOBILE);
CREATE INDEX HOMEPHONE ON vip_customers(HOMEPHONE);
CREATE INDEX WORKPHONE ON vip_customers(WORKPHONE);
CREATE INDEX QQ ON vip_customers(QQ);
CREATE INDEX WechatNO on vip_customers(WechatNO);";
                    break;
                // Creates one row per card. CARD_ID and CARD_FACE are each declared UNIQUE, so
                // neither may repeat in any row, and ND, declared last, is the auto-increment
                // primary key. BOOK_ID is indexed but not unique, so several cards can share one
                // BOOK_ID. INTEGRAL_STATE defaults to Y and CARD_MONEY to 0. VALITIME is a
                // nullable TIMESTAMP with no default or ON UPDATE clause, while MODITIME changes
                // on every update.
                case "vip_cards"://VIP卡资料表，每一张卡都一条记录,BOOK代表VIP_BAGS表中的主键作为关联		
                    ls_sql = @"CREATE TABLE vip_cards
(
	BOOK_ID VARCHAR(32) NOT NULL,				
	CARD_ID VARCHAR(30) NOT NULL UNIQUE,						
	CARD_FACE VARCHAR(30) NOT NULL UNIQUE,						
	customer_id VARCHAR(20) NOT NULL,		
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
	AUTHCODE VARCHAR(20) NULL,
	MANAGER VARCHAR(30) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY
);
CREATE INDEX BOOK_ID ON vip_cards(book_id);
CREATE INDEX CUSTOMER_ID ON VIP_CARDS(customer_id);
CREATE INDEX MODITIME ON vip_cards(moditime);
";
                    break;
                // Creates entries unique on (book_id, NATURE, ACCEPTID), so under one book a
                // NATURE value appears once per ACCEPTID. ACCEPTID defaults to empty text, so only
                // one entry per book and NATURE may omit it. CARD_MONEY defaults to 0 and CRYPT
                // holds up to 255 characters.
                case "vip_bags"://VIP卡上册表											
                    ls_sql = @"CREATE TABLE vip_bags
(
	book_id VARCHAR(32) NOT NULL, 
	NATURE VARCHAR(10) NOT NULL,
	NATURE_NAME VARCHAR(20) NOT NULL,
	UNIT VARCHAR(4) DEFAULT '' NOT NULL,
	state VARCHAR(10) NOT NULL DEFAULT '正常',
	CARD_MONEY NUMERIC(12,2) NOT NULL DEFAULT 0,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	STARTDATE DATETIME NULL,
	LOSEDATE DATETIME NULL,
	ORGAN VARCHAR(16) NULL,
	CRYPT VARCHAR(255) NULL,
	remark VARCHAR(80) NULL,
	nd INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX UQ_vip_bags ON vip_bags(book_id,NATURE,ACCEPTID);
CREATE INDEX BOOK_ID ON VIP_BAGS(BOOK_ID)";
                    break;
                // Extends the VIP_BAGS layout with ID, CARD_ID and CARD_FACE, all required, and
                // widens the unique key to (ID, book_id, NATURE, ACCEPTID), so the same book entry
                // can be stored again under a different ID. Its auto-increment ND counts
                // separately from the one in VIP_BAGS.
                case "vip_bags_his"://VIP卡上册表											
                    ls_sql = @"CREATE TABLE vip_bags_his
(
	ID int NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL,
	CARD_ID VARCHAR(30) NOT NULL,
	CARD_FACE VARCHAR(30) NOT NULL,
	NATURE VARCHAR(10) NOT NULL,
	NATURE_NAME VARCHAR(20) NOT NULL,
	UNIT VARCHAR(4) DEFAULT '' NOT NULL,
	state VARCHAR(10) NOT NULL DEFAULT '正常',
	CARD_MONEY NUMERIC(12,2) NOT NULL DEFAULT 0,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	STARTDATE DATETIME NULL,
	LOSEDATE DATETIME NULL,
	ORGAN VARCHAR(16) NULL,
	CRYPT VARCHAR(255) NULL,
	remark VARCHAR(80) NULL,
	nd INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	moditime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX UQ_vip_bags_his ON vip_bags_his(ID,book_id,NATURE,ACCEPTID);
CREATE INDEX ID ON vip_bags_his(ID);
CREATE INDEX BOOK_ID ON vip_bags_his(BOOK_ID);
CREATE INDEX CARD_ID ON VIP_BAGS_HIS(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_BAGS_HIS(CARD_FACE);
";
                    break;
                // Creates rows keyed only on an auto-increment ND, with no uniqueness on the card
                // columns, so a card may appear more than once. ACTIVE_DATE keeps milliseconds and
                // STATU defaults to 0.
                case "vip_active"://卡激活表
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
                // Creates a single-column table with a nullable RECDATE and no key or index, so it
                // accepts any number of rows, duplicates included.
                case "sys_lock":
                    ls_sql = @"CREATE TABLE SYS_LOCK(RECDATE DATETIME NULL);";
                    break;

                // Creates order rows in which BILLID is required and UNIQUE, and PAYTYPE, CARD_ID
                // and CARD_FACE are also required. BUSDATE defaults to the insert time and,
                // without an ON UPDATE clause, keeps it. PARM and MONEY_INFO are TEXT and
                // PRORESULT is LONGTEXT, so they hold far more than the VARCHAR columns. STATE
                // defaults to 1, STATUS and ISUPLOAD to 0, and REFUND_SN to empty text.
                case "vip_orders":
                    ls_sql = @"create table VIP_ORDERS
(
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    PAYTYPE VARCHAR(20) NOT NULL,
	BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	BILLID VARCHAR(30) NOT NULL UNIQUE,
	ORGAN VARCHAR(20) DEFAULT '' NOT NULL,
	DEPART VARCHAR(20) DEFAULT '' NOT NULL,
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
	ISUPLOAD INT DEFAULT 0 NOT NULL,
	PROCTIME DATETIME NULL,
	PRORESULT LONGTEXT NULL,
	REFUND_SN VARCHAR(50) NOT NULL DEFAULT '',
	MONEY_INFO TEXT NULL,
	REMARK VARCHAR(50) NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON VIP_ORDERS(BUSDATE);
CREATE INDEX DEPART ON VIP_ORDERS(DEPART);
CREATE INDEX RECEIPT ON VIP_ORDERS(RECEIPT);
CREATE INDEX PROCTIME ON VIP_ORDERS(PROCTIME);
CREATE INDEX REFUND_SN ON VIP_ORDERS(REFUND_SN);
CREATE INDEX MODITIME ON VIP_ORDERS(MODITIME);";
                    break;
                // Creates headers keyed on a sixteen-character ID, with BUSDATE, OPERATOR and
                // BILL_TYPE required. MONEY and MONEY_PRE default to 0 and MONEY_TYPE to a fixed
                // code. RECDATE, VER_DATE and TRE_DATE are nullable and have no defaults, so they
                // stay NULL until something writes them.
                case "supply_fath"://充值表
                    ls_sql = @"CREATE TABLE SUPPLY_FATH
(
	ID  VARCHAR(16) NOT NULL PRIMARY KEY,
	BUSDATE DATETIME    NOT NULL,
	ORGAN   VARCHAR(10) NULL,
	CLIENT VARCHAR(40) NULL,
	MONEY_TYPE VARCHAR(10) DEFAULT '00' NOT NULL,
	MONEY   NUMERIC(12,2)  DEFAULT 0 NOT  NULL,
	MONEY_PRE NUMERIC(12,2) DEFAULT 0 NOT NULL,
	PAYMENT VARCHAR(20) NULL,
	OPERATOR    VARCHAR(20) NOT NULL,
	VERIFIER    VARCHAR(20) NULL,
	TREASURER VARCHAR(20) NULL,
	RECDATE DATETIME NULL,
	VER_DATE    DATETIME    NULL,
	TRE_DATE DATETIME NULL,
	ORGAN_CODE VARCHAR(20) NULL,
	REMARK  VARCHAR(240)   NULL,
	ORDERID VARCHAR(30) NULL,
	BILL_TYPE VARCHAR(20) NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON SUPPLY_FATH(BUSDATE);
CREATE INDEX ORGAN ON SUPPLY_FATH(ORGAN);
CREATE INDEX ORGAN_CODE ON SUPPLY_FATH(ORGAN_CODE);
CREATE INDEX RECDATE ON SUPPLY_FATH(RECDATE);
CREATE INDEX BILL_TYPE ON SUPPLY_FATH(BILL_TYPE);
CREATE INDEX ORDERID ON SUPPLY_FATH(ORDERID);";
                    break;
                // Creates detail rows unique on (ID, CARD_ID, ACCEPTID) and separately on KD, with
                // ND as the auto-increment primary key. ID has the same sixteen-character width as
                // the key of SUPPLY_FATH. TICK is NOT NULL with no default, so every insert must
                // supply it. MONEY_OLD and MONEY_PREOLD are nullable NUMERIC(12,2) columns next to
                // MONEY and MONEY_PRE. KD is at most thirty-six characters.
                case "supply_chi"://充值金额表
                    ls_sql = @"CREATE TABLE SUPPLY_CHI
(
	ID  VARCHAR(16) NOT NULL,
	BOOK_ID VARCHAR(32) NOT NULL DEFAULT '',
	CARD_ID  VARCHAR(32) NOT NULL,
	CARD_FACE   VARCHAR(20) NOT NULL,
	ACCEPTID VARCHAR(30) NOT NULL DEFAULT '',
	AMOUNT NUMERIC(12,4) DEFAULT 0 NOT NULL,
	MONEY   NUMERIC(12,2)   NULL,
	MONEY_PRE  NUMERIC(12,2)   NULL,
	MONEY_OLD NUMERIC(12,2) NULL,
	MONEY_PREOLD NUMERIC(12,2) NULL,
	REGULAR VARCHAR(20) NULL,
	NATURE VARCHAR(30) NULL,
	INTEGRAL_BL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	INTEGRAL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	INTEGRAL_ALL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	TICK_PRE NUMERIC(12,2) default 0 not null,
	STARTDATE DATETIME NULL,
	ENDDATE DATETIME NULL,
	NAME VARCHAR(30) NULL,
	ID_CARD VARCHAR(30) NULL,
	ADDRESS VARCHAR(50) NULL,
	TYPE VARCHAR(30) NULL,
	REMARK VARCHAR(240) NULL,
	KD VARCHAR(36) NOT NULL DEFAULT '' UNIQUE,
	TICK INT NOT NULL,
	ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SUPPLY_CHI ON SUPPLY_CHI( ID,CARD_ID,ACCEPTID);
CREATE INDEX ID ON SUPPLY_CHI(ID);
CREATE INDEX CARD_ID ON SUPPLY_CHI(CARD_ID);
CREATE INDEX CARD_FACE ON SUPPLY_CHI(CARD_FACE);";
                    break;
                // Creates order headers with an auto-increment ID primary key; webid defaults to 0
                // and is indexed but not unique. order_status, shipping_status and pay_status are
                // INT with default 0, and freight is NUMERIC(12,2) with default 0. Every inline --
                // note has whitespace after the dashes, so MySQL reads each one as a comment up to
                // the line break.
                case "weborder_fath":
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
	jsstr text null,				-- js字符串
	remark varchar(100) null,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
create index webid on weborder_fath(webid);
create index orderid on weborder_fath(orderid);
create index busdate on weborder_fath(busdate);
create index moditime on weborder_fath(moditime);";
                    break;
                // Creates order lines linked by ID, which is indexed but has no primary key or
                // unique index, so identical lines may be stored more than once. SELLDATE is a
                // nullable DATETIME(3) here, unlike the defaulted TIMESTAMP(3) in SALESITEMS.
                case "weborder_chi":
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
                // Creates one row per ID, a primary key without auto-increment. RECDATE is set on
                // insert and moves to the current time on each update, so updating STATUS also
                // refreshes RECDATE.
                case "weborder_proclog":
                    ls_sql = @"create table WebOrder_Proclog
(
	ID int NOT NULL PRIMARY KEY,
	STATUS INT NOT NULL DEFAULT 0,
	RECDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);";
                    break;
                // Creates settings unique on (CORPID, CODE) with no MODITIME column, so the table
                // records no change time of its own. STATE defaults to the status literal, and
                // every other column outside the key is nullable.
                case "system_config":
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
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	TYPE    VARCHAR(10) NULL
);
CREATE UNIQUE INDEX PK_SYSTEM_CONFIG ON SYSTEM_CONFIG(CORPID,CODE);";
                    break;
                // Creates rows describing a location and server, with WORKSTATION, PATH, DBMS and
                // SERVERNAME required and APPNAME defaulting to a fixed literal. MODITIME has a
                // default but no ON UPDATE clause, so unlike most tables here it keeps the insert
                // time. ConnectionString is declared with neither NULL nor NOT NULL, so MySQL
                // makes it nullable.
                case "sys_backup":
                    ls_sql = @"CREATE TABLE SYS_BACKUP		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	BUSDATE timestamp NULL DEFAULT CURRENT_TIMESTAMP,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(10) NOT NULL,
	APPNAME VARCHAR(30) NOT NULL DEFAULT 'Tiger',
	WORKSTATION VARCHAR(50) NOT NULL,
	PATH VARCHAR(200) NOT NULL,
	DBMS VARCHAR(10) NOT NULL,
	SERVERNAME VARCHAR(30) NOT NULL,
	LogID varchar(30) null,
	LogPass varchar(50) null,
	ConnectionString varchar(200),
	REMARK VARCHAR(200) NULL,
	MODITIME timestamp not null default CURRENT_TIMESTAMP not null
);
CREATE INDEX BUSDATE ON SYS_BACKUP(BUSDATE);
CREATE INDEX CORPID ON SYS_BACKUP(CORPID);
CREATE INDEX ORGAN ON SYS_BACKUP(ORGAN);
CREATE INDEX APPNAME ON SYS_BACKUP(APPNAME);
CREATE INDEX MODITIME ON SYS_BACKUP(MODITIME);";
                    break;
                // Creates rows unique on (CORPID, ORGAN, TYPE), so each organ keeps one row per
                // TYPE. PartnerID, SecretKey and LRC are NOT NULL with empty defaults, the other
                // identifier columns are nullable, and PRIVATE_KEY, PUBLIC_KEY and Parm are TEXT
                // or LONGTEXT.
                case "sys_token"://支付密钥表
                    ls_sql = @"CREATE TABLE SYS_TOKEN		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(16) NOT NULL,
	ORGAN VARCHAR(10) NOT NULL,
	TYPE VARCHAR(30) NOT NULL,
	PartnerID VARCHAR(50) NOT NULL DEFAULT '',
	SecretKey VARCHAR(50) NOT NULL DEFAULT '',
	AppID VARCHAR(50) NULL DEFAULT NULL,
	AgentID VARCHAR(50) NULL DEFAULT NULL,
	OpenID VARCHAR(50) NULL DEFAULT NULL,
	LogID VARCHAR(50) NULL DEFAULT NULL,
	LogPass VARCHAR(50) NULL DEFAULT NULL,
	PRIVATE_KEY TEXT NULL,
	PUBLIC_KEY TEXT NULL,
	Parm LONGTEXT NULL,
	STATE VARCHAR(10) NOT NULL DEFAULT '正常',
	LRC VARCHAR(50) NOT NULL DEFAULT '',
	REMARK VARCHAR(200) NULL DEFAULT NULL,
	MODITIME TIMESTAMP NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE UNIQUE INDEX PK_SYS_TOKEN ON SYS_TOKEN(CORPID,ORGAN,TYPE);
CREATE INDEX CORPID ON SYS_TOKEN(CORPID);
CREATE INDEX ORGAN ON SYS_TOKEN(ORGAN);
CREATE INDEX TYPE ON SYS_TOKEN(TYPE);";
                    break;
                // Creates log rows under two separate uniqueness rules: ID is UNIQUE, and (CORPID,
                // ORGAN, POSID) has a unique index. The second rule allows one row per terminal
                // per organ per company, so a terminal that logs again needs an UPDATE or a
                // replace of its row. CORPID, ORGAN and POSID default to empty text, so rows that
                // omit all three share one key. MODITIME has no ON UPDATE and keeps the insert
                // time.
                case "sys_logs":
                    ls_sql = @"CREATE TABLE SYS_LOGS		
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NOT NULL DEFAULT '',
	ORGAN VARCHAR(30) NOT NULL DEFAULT '',
	POSID VARCHAR(30) NOT NULL DEFAULT '',
	OS VARCHAR(250) NOT NULL DEFAULT '',
	ID VARCHAR(40) NOT NULL UNIQUE,
	RESULT TEXT NULL,
	MODITIME timestamp not null default CURRENT_TIMESTAMP not null
);
CREATE INDEX CORPID ON SYS_LOGS(CORPID);
CREATE INDEX ORGAN ON SYS_LOGS(ORGAN);
CREATE INDEX POSID ON SYS_LOGS(POSID);
CREATE UNIQUE INDEX PK_SYS_LOGS ON SYS_LOGS(CORPID,ORGAN,POSID);
";
                    break;
                // Creates rows with an auto-increment ND key and no uniqueness on the other
                // columns. BUSDATE is set on insert and reset on every update, so it holds the
                // time of the last change, not of creation. AMOUNT is NUMERIC(12,4) with default
                // 0.
                case "xxywl":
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

                // Creates operator log rows keyed on an auto-increment ND, with OPRTIME and
                // MODITIME at millisecond precision; OPRTIME keeps the insert time, while MODITIME
                // follows each update. POSID is required. The script contains only the CREATE
                // TABLE, so no column except ND is indexed. OPRINFO holds up to 2000 characters.
                case "operator_log":
                    ls_sql = @"create table OPERATOR_LOG 
(
	ND INT AUTO_INCREMENT PRIMARY KEY,
	CORPID VARCHAR(30) NULL,
	ID INT NOT NULL DEFAULT 0,
	LINE_NO INT NOT NULL DEFAULT 0,
	OPRTIME TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3),
	POSID VARCHAR(30) NOT NULL,
	OPRCODE varchar(20) null,
	OPRNAME varchar(30) null,
	TXTINFO VARCHAR(30) NULL,
	CMD VARCHAR(30) NULL,
	CMDNAME VARCHAR(200) NULL,
	OPRINFO varchar(2000)    null,
	MODITIME TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3) ON UPDATE CURRENT_TIMESTAMP(3)
);";
                    break;
                // Creates rule rows with BUSDATE set at insert and a UNIQUE KD that has a constant
                // default. CARD_ID and CARD_FACE are NOT NULL but default to empty text, so a rule
                // saved without a card keeps them empty. AGIO, the amount limits and STATU default
                // to 0. Thirteen single-column indexes cover the dates, card, code and type
                // fields.
                case "vip_hmcx":
                    ls_sql = @"CREATE TABLE VIP_HMCX
(
	ND  INT AUTO_INCREMENT PRIMARY KEY,
	BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	CORPID VARCHAR(30) NOT NULL,
	BILLID  VARCHAR(20) NOT NULL,
	VIP_TYPE    VARCHAR(30)  DEFAULT  '' NOT NULL,
	DEPART  VARCHAR(20) DEFAULT  ''  NOT NULL,
	CODE    VARCHAR(16) NOT NULL,
	SPEC_PRICE  NUMERIC(12, 2)  DEFAULT  0  NULL,
	AGIO    INT DEFAULT 0 NULL,
	STARTDATE   DATETIME NULL,
	STARTTIME   VARCHAR(5)  NULL,
	ENDDATE DATETIME NULL,
	ENDTIME VARCHAR(5)  NULL,
	MINAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	MAXAMOU_BUY NUMERIC(12, 4)  DEFAULT  0  NULL,
	CARD_ID VARCHAR(30) DEFAULT '' NOT NULL,
	CARD_FACE VARCHAR(30) DEFAULT '' NOT NULL,
	AMOUNT  NUMERIC(12, 4)  DEFAULT  0  NULL,
	SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL,
	TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	BILL_TYPE VARCHAR(20) DEFAULT '' NOT NULL,
	KD VARCHAR(50) DEFAULT '' NOT NULL UNIQUE,
	REMARK VARCHAR(30) NULL,
	STATU INT DEFAULT 0 NOT NULL,
	MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON VIP_HMCX(BUSDATE);
CREATE INDEX CORPID ON VIP_HMCX(CORPID);
CREATE INDEX BILLID ON VIP_HMCX(BILLID);
CREATE INDEX VIP_TYPE ON VIP_HMCX(VIP_TYPE);
CREATE INDEX DEPART ON VIP_HMCX(DEPART);
CREATE INDEX CODE ON VIP_HMCX(CODE);
CREATE INDEX STARTDATE ON VIP_HMCX(STARTDATE);
CREATE INDEX ENDDATE ON VIP_HMCX(ENDDATE);
CREATE INDEX CARD_ID ON VIP_HMCX(CARD_ID);
CREATE INDEX CARD_FACE ON VIP_HMCX(CARD_FACE);
CREATE INDEX TYPE ON VIP_HMCX(TYPE);
CREATE INDEX BILL_TYPE ON VIP_HMCX(BILL_TYPE);
CREATE INDEX MODITIME ON VIP_HMCX(MODITIME);";
                    break;
            }
            // Returns whatever the switch chose, or the empty string set at the start when no case
            // matched. Every case assigns a string literal, so the method does no formatting and
            // returns the same text each time it is called with a given name.
            return ls_sql;

        }

    }
}
