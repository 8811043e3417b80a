/*
 * Brings an existing MySQL schema up to the layout the rest of the program expects, through one
 * static method that takes an open SQLDbConnection. Every step works in two phases: a probe
 * against information_schema (column existence, length, precision, nullability, data type, or an
 * InnoDB index entry) decides whether work is needed, and only then is the ALTER, CREATE INDEX or
 * UPDATE sent through Execute. Because each probe reads the current state, a second run skips most
 * changes that already took effect. Steps run strictly in source order, and many depend on
 * columns, widths or indexes that earlier steps create, so blocks should not be reordered
 * casually.
 */
using System;
using Welteza.Jalmevik.Function;

namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// 数据库升级
        /// </summary>
        public static void ue_maxpos_database_upgrade(SQLDbConnection data)
        {
            // Single reusable buffer: each step overwrites it first with a probe query and then
            // with the DDL batch, so nothing carries over between steps.
            string lsql = string.Empty;
            // Holds numeric probe results (datetime precision or character length) read through
            // GetInt64; it is reassigned before every use.
            long li_lenmax = 0;
            // Receives the IS_NULLABLE text for pop_info.ID; it is used only by the
            // drop-and-recreate step further down.
            string ls_nullable = string.Empty;

            #region 修改为毫秒级字段

            // salesitems.selldate stands in for all eleven timestamp columns below: only its
            // fractional-second precision is read, and the whole batch is decided by that single
            // value.
            lsql = "select datetime_precision from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='selldate'";
            li_lenmax = data.GetInt64(lsql);
            // Precision 3 (milliseconds) or 6 (microseconds) counts as already upgraded, so a 6 is
            // not reduced to 3. A plain TIMESTAMP reports 0, which fails both tests and triggers
            // the batch; any other value read here does the same.
            if (li_lenmax != 3 && li_lenmax != 6)
            {
                // Each CHANGE COLUMN redefines the column as TIMESTAMP(3) NOT NULL, and its
                // CURRENT_TIMESTAMP(3) default carries the same millisecond precision as the
                // column.
                lsql = "ALTER TABLE salesitems CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                // Each live table and its _bak counterpart are altered in the same batch, so both
                // end up with identical SELLDATE definitions.
                lsql += "ALTER TABLE salesitems_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE salestender CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE salestender_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE sales CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE sales_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE sell_waste_day CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE sell_waste_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                // The account_integral pair and ACCOUNT_CARD_BAK use BUSDATE rather than SELLDATE
                // but get the same TIMESTAMP(3) definition.
                lsql += "ALTER TABLE account_integral CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE account_integral_bak CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                lsql += "ALTER TABLE ACCOUNT_CARD_BAK CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                // All eleven statements are joined with semicolons and sent in one Execute call,
                // so the connection has to accept multi-statement batches; the same holds for
                // every later batch built with +=.
                data.Execute(lsql);
            }
            #endregion

            #region d_datadel
            //界别 端位数加长
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='code' and CHARACTER_MAXIMUM_LENGTH>40";
            // The probe matches only when CODE is already wider than 40; a width of 40 or less
            // leads to the widening. Example: VARCHAR(30) returns no row and becomes VARCHAR(50);
            // on the next run 50 > 40 and the step is skipped.
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE d_datadel CHANGE COLUMN CODE CODE VARCHAR(50) NOT NULL;";
                data.Execute(lsql);
            }
            #endregion

            #region 增加前台优惠查询
            // Existence probes like this one select a constant 1 for a matching column row; only
            // whether a row comes back matters.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='QFLAG'";
            if (!data.Exists(lsql))
            {
                // QFLAG is added nullable with no value for existing rows, placed after SPECFLAG;
                // the placement affects column order only, not data.
                lsql = "ALTER TABLE salesitems ADD COLUMN QFLAG VARCHAR(10) null DEFAULT NULL AFTER SPECFLAG;";
                data.Execute(lsql);
            }
            // Each salesitems change is repeated for salesitems_bak with its own probe, so the two
            // tables are upgraded independently and one being current does not skip the other.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='QFLAG'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN QFLAG VARCHAR(10) null DEFAULT NULL AFTER SPECFLAG;";
                data.Execute(lsql);
            }
            // DISC_INFO has to exist before POSID is added, because the POSID statements below
            // place POSID AFTER DISC_INFO; keep these steps in this order.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='DISC_INFO'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems ADD COLUMN DISC_INFO VARCHAR(100) null AFTER PAY_INFO;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='DISC_INFO'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN DISC_INFO VARCHAR(100) null AFTER PAY_INFO;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='POSID'";
            if (!data.Exists(lsql))
            {
                // POSID is positioned using the DISC_INFO column handled just above.
                lsql = "ALTER TABLE salesitems ADD COLUMN POSID VARCHAR(20) null AFTER DISC_INFO;";
                data.Execute(lsql);
            }
            // Only existence is probed here, so a POSID column that is already present keeps
            // whatever width it has.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='POSID'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN POSID VARCHAR(30) null AFTER DISC_INFO;";
                data.Execute(lsql);
            }
            // SELL_PRICE uses NUMERIC(12,2): up to 10 digits before the decimal point and 2 after,
            // placed after PRICE.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='SELL_PRICE'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems ADD COLUMN SELL_PRICE NUMERIC(12,2) NULL AFTER PRICE;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='SELL_PRICE'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN SELL_PRICE NUMERIC(12,2) NULL AFTER PRICE;";
                data.Execute(lsql);
            }
            // TARE gets four decimals (NUMERIC(12,4)) instead of the two used for money columns,
            // and its AFTER ISPLU clause needs ISPLU to be present in the table.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='tare'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems ADD COLUMN TARE NUMERIC(12,4) NULL AFTER ISPLU;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='tare'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN TARE NUMERIC(12,4) NULL AFTER ISPLU;";
                data.Execute(lsql);
            }
            // Length probe: CHARACTER_MAXIMUM_LENGTH of SELL_WASTE_DAY.CARDID is read as a number,
            // and this one column decides the batch for all four CARDID columns.
            lsql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='SELL_WASTE_DAY' and column_name='CARDID'";
            li_lenmax = data.GetInt64(lsql);
            // A length under 20 triggers the widening to 20. Example: 16 < 20, so all four tables
            // move to VARCHAR(20); a length of 20 skips. Later steps widen the salestender and
            // sell_waste CARDID columns again to 30.
            if (li_lenmax < 20)
            {
                // The trailing \r\n after each statement is only whitespace between the
                // semicolon-separated statements of the batch.
                lsql = "ALTER TABLE SELL_WASTE_DAY CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n";
                lsql += "ALTER TABLE SELL_WASTE_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n";
                lsql += "ALTER TABLE SALESTENDER CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n";
                lsql += "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n";
                data.Execute(lsql);
            }
            // Same numeric length pattern: receiver.password is widened to VARCHAR(20) only when
            // it is currently under 20 characters.
            lsql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver' and column_name='password'";
            li_lenmax = data.GetInt64(lsql);
            if (li_lenmax < 20)
            {
                lsql = "ALTER TABLE receiver CHANGE COLUMN PASSWORD PASSWORD VARCHAR(20) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            lsql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver_pur' and column_name='PUR_GRADE'";
            li_lenmax = data.GetInt64(lsql);
            // Threshold and target differ: anything under 300 jumps straight to 500, so a column
            // of 300 to 499 is left alone. Example: 255 < 300 becomes VARCHAR(500); 400 is kept.
            if (li_lenmax < 300)
            {
                lsql = "ALTER TABLE receiver_pur CHANGE COLUMN PUR_GRADE PUR_GRADE VARCHAR(500) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            lsql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='keymap' and column_name='KEYTAG'";
            li_lenmax = data.GetInt64(lsql);
            // KEYTAG under 20 is widened to 30; a column already between 20 and 29 is not changed.
            if (li_lenmax < 20)
            {
                lsql = "ALTER TABLE KEYMAP CHANGE COLUMN KEYTAG KEYTAG VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // CLIENT goes after SELLER in both sales and sales_bak as a nullable VARCHAR(20), each
            // table probed on its own.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales' and column_name='client'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sales add CLIENT VARCHAR(20) NULL after SELLER";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='client'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sales_bak add CLIENT VARCHAR(20) NULL after SELLER";
                data.Execute(lsql);
            }
            // Length-guarded probe: it returns a row only when roomid exists and is at least 10
            // wide, so a narrower roomid is redefined as VARCHAR(10) and a wider one is left
            // untouched.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sales CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                data.Execute(lsql);
            }
            // The trailing space inside this and similar probe strings is just whitespace in the
            // SQL.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sales_bak CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                data.Execute(lsql);
            }
            // BILLID is widened when it is below 30 but set to 40, so a column of 30 to 39 stays
            // as it is while, for example, a 20 becomes 40.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=30 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=30 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            // CARDTYPE below 10 becomes VARCHAR(10); on the next run the >=10 probe matches and
            // nothing happens.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='cardtype' and CHARACTER_MAXIMUM_LENGTH>=10 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER CHANGE COLUMN CARDTYPE CARDTYPE VARCHAR(10) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='cardtype' and CHARACTER_MAXIMUM_LENGTH>=10 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDTYPE CARDTYPE VARCHAR(10) NULL DEFAULT NULL;";
                data.Execute(lsql);
            }
            // Runs after the earlier step that widened SALESTENDER.CARDID to 20. Trace on an old
            // database: 16 becomes 20 above, then 20 is not greater than 20, so this step widens
            // it again to 30; a second run sees 30 > 20 and skips.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>20 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER CHANGE COLUMN CARDID CARDID VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>20 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDID CARDID VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // Existence probes from here on often select column_name instead of 1; the outcome
            // depends only on whether a row is returned.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='sum_price'";
            if (!data.Exists(lsql))
            {
                // SUM_PRICE is added as DECIMAL(10,2) after SUM_SELL, which has to be present in
                // salesitems.
                lsql = "ALTER TABLE salesitems ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='sum_price'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_BAK ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                data.Execute(lsql);
            }
            // SPECFLAG wider than 10 counts as done; 10 or less becomes VARCHAR(20). A CHANGE
            // COLUMN without AFTER keeps the column's position, so QFLAG, placed after SPECFLAG
            // earlier, stays where it is.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='SPECFLAG' and CHARACTER_MAXIMUM_LENGTH>10";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems CHANGE COLUMN SPECFLAG SPECFLAG VARCHAR(20) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='SPECFLAG' and CHARACTER_MAXIMUM_LENGTH>10";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_BAK CHANGE COLUMN SPECFLAG SPECFLAG VARCHAR(20) NULL;";
                data.Execute(lsql);
            }
            // STATE is added to d_datadel with default 0, so existing rows read 0 at once, and an
            // index named STATE is built in the same batch.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='STATE'";
            if (!data.Exists(lsql))
            {
                // Column and index share one batch: the CREATE INDEX needs the column just added,
                // so the ALTER has to come first in the string.
                lsql = "ALTER TABLE d_datadel ADD COLUMN STATE INT NOT NULL DEFAULT 0 AFTER CODE;\r\n";
                lsql += "CREATE INDEX STATE ON D_DATADEL(STATE);";
                data.Execute(lsql);
            }

            #endregion

            #region 升级

            // vip_orders steps begin here. PAYTYPE is added with a literal default, and the UPDATE
            // in the same batch sets that same value on any row where PAYTYPE is still NULL.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='paytype'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE vip_orders ADD COLUMN PAYTYPE VARCHAR(20) NULL DEFAULT '储值卡' AFTER ND;update vip_orders set paytype='储值卡' where paytype is null;";
                data.Execute(lsql);
            }
            // Type probe: a row comes back only when PRORESULT is already LONGTEXT; any other type
            // leads to the conversion.
            lsql = "select data_type from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='PRORESULT' and data_type='longtext'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE vip_orders CHANGE COLUMN PRORESULT PRORESULT LONGTEXT NULL;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='moditime'";
            if (!data.Exists(lsql))
            {
                // MODITIME is maintained by MySQL itself: it takes the insert time and is
                // refreshed on each row update through ON UPDATE CURRENT_TIMESTAMP, and an index
                // on it is built in the same batch.
                lsql = "alter table vip_orders add MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP after remark;";
                lsql += "create index MODITIME ON VIP_ORDERS(MODITIME);";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='money_info'";
            if (!data.Exists(lsql))
            {
                // MONEY_INFO is placed after PRORESULT as nullable TEXT.
                lsql = "alter table vip_orders add MONEY_INFO TEXT NULL after PRORESULT;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='parm'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE VIP_ORDERS ADD COLUMN PARM TEXT NULL AFTER CARD_FACE;";
                data.Execute(lsql);
            }
            // REFUND_SN is created NOT NULL with an empty-string default, so existing rows get ''
            // rather than NULL.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='REFUND_SN'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE VIP_ORDERS ADD COLUMN REFUND_SN VARCHAR(50) NOT NULL DEFAULT '' after PRORESULT;";
                data.Execute(lsql);
            }
            // This width check runs right after the add: a freshly added REFUND_SN is 50 wide, so
            // 50 > 40 matches and the CHANGE is skipped; only a column of 40 or less that was
            // already present is redefined to 50.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='REFUND_SN' and CHARACTER_MAXIMUM_LENGTH>40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE VIP_ORDERS CHANGE COLUMN REFUND_SN REFUND_SN VARCHAR(50) NOT NULL default '';";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='IsUpload'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE VIP_ORDERS ADD COLUMN ISUPLOAD INT DEFAULT 0 NOT NULL AFTER STATUS;";
                data.Execute(lsql);
            }
            // Inverted test: here Exists being true means work is needed, because the probe
            // matches only while ORGAN is still nullable. The \t in the string is just whitespace
            // inside the WHERE clause.
            lsql = "select IS_NULLABLE from information_schema.columns where table_schema=database()\tand table_name='vip_orders' and COLUMN_NAME='ORGAN' and IS_NULLABLE='YES'";
            if (data.Exists(lsql))
            {
                // NULLs are replaced with '' before the column becomes NOT NULL, so no existing
                // row holds a NULL when the ALTER runs; the UPDATE has to stay ahead of the ALTER
                // in the batch.
                lsql = "update vip_orders set organ='' where organ is null;";
                lsql += "ALTER TABLE vip_orders CHANGE COLUMN ORGAN ORGAN VARCHAR(20) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            // DEPART goes through the same sequence as ORGAN above: probe IS_NULLABLE='YES', blank
            // out NULLs, then redefine as NOT NULL with '' default.
            lsql = "select IS_NULLABLE from information_schema.columns where table_schema=database()\tand table_name='vip_orders' and COLUMN_NAME='DEPART' and IS_NULLABLE='YES'";
            if (data.Exists(lsql))
            {
                lsql = "update vip_orders set depart='' where depart is null;";
                lsql += "ALTER TABLE vip_orders CHANGE COLUMN DEPART DEPART VARCHAR(20) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='RUNNINGINFO' and column_name='organ'";
            if (!data.Exists(lsql))
            {
                // RUNNINGINFO.ORGAN is added NOT NULL with '' default, so existing rows receive
                // the empty string.
                lsql = "alter table RUNNINGINFO add ORGAN VARCHAR(10) NOT NULL DEFAULT '' after CORPID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='client_comm' and column_name='LAST_PRICE'";
            if (!data.Exists(lsql))
            {
                // LAST_PRICE carries four decimals and defaults to 0, so existing client_comm rows
                // start at 0.
                lsql = "alter table client_comm add LAST_PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL after price;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='name' and CHARACTER_MAXIMUM_LENGTH>=30 ";
            if (!data.Exists(lsql))
            {
                // The backquoted identifiers are equivalent to the bare names used elsewhere. NAME
                // under 30 becomes VARCHAR(40) NOT NULL and is kept right after ID.
                lsql = "ALTER TABLE `vip_customers` CHANGE COLUMN `NAME` `NAME` VARCHAR(40) NOT NULL AFTER `ID`;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='WORKPHONE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table vip_customers add WORKPHONE VARCHAR(20) NULL after HOMEPHONE;";
                data.Execute(lsql);
            }
            // ID_CARD below 30 is set to exactly 30, after which the probe matches and the step
            // stops repeating.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='id_card' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE vip_customers CHANGE COLUMN ID_CARD ID_CARD VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // OpenID is placed after WechatNo, so WechatNo has to be present in vip_customers.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='OpenID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table vip_customers add OpenID varchar(40) NULL after WechatNo;";
                data.Execute(lsql);
            }
            // Index probe: InnoDB's dictionary views store table names as 'schema/table', so the
            // query rebuilds that key with concat(database(),'/table') and joins to the index list
            // by table_id. Format slot {0} receives the table name and {1} the index name; the
            // same template recurs for later index checks.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "vip_customers", "workphone");
            if (!data.Exists(lsql))
            {
                // The index is created only when the probe found no index of that name on
                // vip_customers; WORKPHONE is added a few steps earlier, so that step has to stay
                // ahead of this one.
                lsql = "CREATE INDEX WORKPHONE ON vip_customers(WORKPHONE);";
                data.Execute(lsql);
            }
            // KD is placed AFTER STATE, the d_datadel column created in an earlier step, so this
            // step has to stay after that one.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=50 ";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE d_datadel CHANGE COLUMN KD KD VARCHAR(50) NOT NULL AFTER STATE;";
                data.Execute(lsql);
            }
            // The sell_waste CARDID columns, set to 20 near the top, are widened again to 30 while
            // still under 30. Trace: 20 fails the >=30 probe and becomes 30; the next run matches
            // and skips.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_day CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_bak CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // BARCODE under 30 becomes VARCHAR(30) in sell_waste_day, sell_waste_bak and, below,
            // both sell_waste_disc tables, each with its own probe.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='barcode' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_day CHANGE COLUMN BARCODE BARCODE VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='barcode' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_bak CHANGE COLUMN BARCODE BARCODE VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // CLIENT is added after selltype in both sell_waste tables as a nullable VARCHAR(30).
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='client'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_day add CLIENT VARCHAR(30) NULL after selltype;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='client'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_bak add CLIENT VARCHAR(30) NULL after selltype;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_disc' and column_name='barcode' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_disc CHANGE COLUMN BARCODE BARCODE VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_disc_bak' and column_name='barcode' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sell_waste_disc_bak CHANGE COLUMN BARCODE BARCODE VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // When pop_info.KD is under 40 wide, the table is emptied before KD is redefined, so
            // no existing rows are left when the unique index is built on KD.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40 ";
            if (!data.Exists(lsql))
            {
                // Every row of pop_info is deleted here, not only duplicates; this batch runs only
                // when the width probe returns no row.
                lsql = "delete from pop_info;\r\n";
                lsql += "ALTER TABLE `pop_info` CHANGE COLUMN `KD` `KD` VARCHAR(50) NOT NULL DEFAULT '' AFTER `BILL_TYPE`;";
                data.Execute(lsql);
                // The unique index is sent as a separate Execute after the batch, so the DELETE
                // and CHANGE COLUMN have already run when it is attempted.
                lsql = "ALTER TABLE `pop_info` ADD UNIQUE INDEX `KD` (`KD`); ";
                // Any exception from creating the index is swallowed, so a failure here does not
                // stop the rest of the upgrade.
                try
                {
                    data.Execute(lsql);
                }
                catch { }
            }
            // ID is added nullable with '' default; the next step checks that nullability
            // explicitly.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='id'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE POP_INFO ADD COLUMN ID VARCHAR(60) DEFAULT '' NULL AFTER KD;";
                data.Execute(lsql);
            }
            // The IS_NULLABLE text of pop_info.ID is read as a string and compared after ToUpper,
            // so the case of the returned text does not matter; it runs after the add above.
            lsql = "select IS_NULLABLE from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='id'";
            ls_nullable = data.GetString(lsql);
            // Any value other than YES means ID is NOT NULL, and the column is then dropped and
            // re-added with the nullable definition. A freshly added ID reports YES and skips
            // this.
            if (ls_nullable.ToUpper() != "YES")
            {
                // Drop and re-add sit in separate try blocks: a failed drop does not prevent the
                // add attempt, and an exception from either is discarded.
                try
                {
                    lsql = "ALTER TABLE `pop_info` DROP COLUMN `ID`";
                    data.Execute(lsql);
                }
                catch { }
                try
                {
                    lsql = "ALTER TABLE POP_INFO ADD COLUMN ID VARCHAR(60) DEFAULT '' NULL AFTER KD;";
                    data.Execute(lsql);
                }
                catch { }
            }
            // ORGAN goes after VIP_TYPE in pop_info, NOT NULL with '' default.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='organ'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE POP_INFO ADD COLUMN ORGAN VARCHAR(10) DEFAULT '' NOT NULL AFTER VIP_TYPE;";
                data.Execute(lsql);
            }
            // TYPE and its index POP_INFO_TYPE are created in one batch; the STATE column added
            // below is placed after TYPE, so this step has to come first.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='type'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE POP_INFO ADD COLUMN TYPE VARCHAR(20) DEFAULT '' NOT NULL AFTER SUM_SELL;\r\n";
                lsql += "CREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);";
                data.Execute(lsql);
            }
            // BILLID under 20 is redefined as VARCHAR(20) NOT NULL with no default clause.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=20";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE pop_info CHANGE COLUMN BILLID BILLID VARCHAR(20) NOT NULL;";
                data.Execute(lsql);
            }
            // VIP_TYPE under 20 becomes VARCHAR(30); a column of 20 to 29 is kept.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='vip_type' and CHARACTER_MAXIMUM_LENGTH>=20";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE pop_info CHANGE COLUMN VIP_TYPE VIP_TYPE VARCHAR(30) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            // A second KD check with a higher bar than the delete-and-rebuild step above. Trace: a
            // KD of 45 passes >=40 there, so no rows are deleted, but fails >=50 here and is
            // widened to 50 with its data kept; after the earlier step KD is already 50 and this
            // is skipped.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=50";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE pop_info CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='remark'";
            if (!data.Exists(lsql))
            {
                // Adding REMARK AFTER KD puts it between KD and the ID column added earlier.
                lsql = "ALTER TABLE POP_INFO ADD COLUMN REMARK VARCHAR(100) NULL AFTER KD;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='spfw'";
            if (!data.Exists(lsql))
            {
                // SPFW defaults to '' NOT NULL, placed after sum_sell; the same column is added to
                // integral_info below.
                lsql = "ALTER TABLE POP_INFO ADD COLUMN SPFW VARCHAR(20) DEFAULT '' NOT NULL after sum_sell;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='state'";
            if (!data.Exists(lsql))
            {
                // STATE is placed after TYPE with a literal text default that existing rows take,
                // so it relies on the TYPE step above.
                lsql = "ALTER TABLE POP_INFO ADD COLUMN STATE VARCHAR(20) DEFAULT '正常' NOT NULL after type;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='spfw'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE INTEGRAL_INFO ADD COLUMN SPFW VARCHAR(20) DEFAULT '' NOT NULL after sum_sell;";
                data.Execute(lsql);
            }
            // Positive probe: FS is dropped only when present, and any exception from the drop is
            // discarded so the upgrade goes on.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='fs'";
            if (data.Exists(lsql))
            {
                try
                {
                    lsql = "ALTER TABLE `integral_info` DROP COLUMN `FS`";
                    data.Execute(lsql);
                }
                catch { }
            }
            // First of two MESSAGE widenings. Trace from VARCHAR(100): 100 < 200, so it becomes
            // 200 here; the later check at >=300 then raises it to 500 in the same run.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='message' and CHARACTER_MAXIMUM_LENGTH>=200";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE pos_config CHANGE COLUMN message message VARCHAR(200) NULL;";
                data.Execute(lsql);
            }
            // SERVERIP under 30 becomes VARCHAR(30).
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sys_organ' and column_name='serverip' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sys_organ CHANGE COLUMN SERVERIP SERVERIP VARCHAR(30) NULL;";
                data.Execute(lsql);
            }
            // BRANCH_ID is added NOT NULL with '' default right after CORPID in sys_organ.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='sys_organ' and column_name='branch_id'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sys_organ add BRANCH_ID VARCHAR(20) NOT NULL DEFAULT '' AFTER CORPID;";
                data.Execute(lsql);
            }
            // ISPLU is an int flag defaulting to 0 and NOT NULL, so every existing row reads 0
            // after the add.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='IsPlu'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='IsPlu'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                data.Execute(lsql);
            }
            // DISC_NUM is positioned after ZG_AGIO, which has to be present in the table.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='DISC_NUM'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems ADD COLUMN DISC_NUM NUMERIC(12,2) NULL AFTER ZG_AGIO;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='DISC_NUM'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE salesitems_bak ADD COLUMN DISC_NUM NUMERIC(12,2) NULL AFTER ZG_AGIO;";
                data.Execute(lsql);
            }
            // pos_config.STATE goes after MESSAGE with a literal text default that existing rows
            // take.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='state'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table pos_config add STATE VARCHAR(20) NOT NULL DEFAULT '正常' after message;";
                data.Execute(lsql);
            }
            // INTEGRAL is a nullable DECIMAL(12,2) after region; INTEGRAL_ALL is placed after it
            // further down, so this step has to run first.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='integral'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales add INTEGRAL decimal(12,2) null after region;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='integral'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales_bak add INTEGRAL decimal(12,2) null after region;";
                data.Execute(lsql);
            }
            // RuleCut uses DECIMAL(18,2) with default 0 but stays nullable, so explicit NULLs are
            // still accepted.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='RuleCut'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales add RuleCut decimal(18, 2) NULL DEFAULT 0 after rebate;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='RuleCut'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales_bak add RuleCut decimal(18, 2) NULL DEFAULT 0 after rebate;";
                data.Execute(lsql);
            }
            // LINE_NO is NOT NULL with default 0; the XJ column added later is positioned after
            // it.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='LINE_NO'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales add LINE_NO int NOT NULL DEFAULT 0 after ReturnGoods;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='LINE_NO'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales_bak add LINE_NO int NOT NULL DEFAULT 0 after ReturnGoods;";
                data.Execute(lsql);
            }
            // CARD_FACE is added after CARDID in sales and sales_bak, each probed separately.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='card_face'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales add CARD_FACE VARCHAR(30) NULL after CARDID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='card_face'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sales_bak add CARD_FACE VARCHAR(30) NULL after CARDID;";
                data.Execute(lsql);
            }
            // salestender.SUM_PRICE has to come first, because DISCOUNT is added AFTER SUM_PRICE a
            // few steps below.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='SUM_PRICE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER add SUM_PRICE NUMERIC(12,2) NULL after sum_sell;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='SUM_PRICE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER_BAK add SUM_PRICE NUMERIC(12,2) NULL after sum_sell;";
                data.Execute(lsql);
            }
            // STATE in salestender defaults to 1 and is NOT NULL, so existing rows get 1.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='state'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER add STATE INT DEFAULT 1 NOT NULL after status;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='state'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER_BAK add STATE INT DEFAULT 1 NOT NULL after status;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='discount'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER ADD DISCOUNT NUMERIC(12,2) NULL AFTER SUM_PRICE;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='discount'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE SALESTENDER_BAK ADD DISCOUNT NUMERIC(12,2) NULL AFTER SUM_PRICE;";
                data.Execute(lsql);
            }
            // ACCEPTID follows CARD_FACE and then anchors CARD_MONEY just below, so these two
            // steps have to stay in order.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='ACCEPTID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER add ACCEPTID VARCHAR(30) NULL after CARD_FACE;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='ACCEPTID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER_BAK add ACCEPTID VARCHAR(30) NULL after CARD_FACE;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='CARD_MONEY'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER add CARD_MONEY NUMERIC(12,2) NULL after ACCEPTID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='CARD_MONEY'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALESTENDER_BAK add CARD_MONEY NUMERIC(12,2) NULL after ACCEPTID;";
                data.Execute(lsql);
            }
            // SELLTIME is a plain DATETIME, unlike the TIMESTAMP(3) SELLDATE columns converted at
            // the top, and is placed after KD.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='SELLTIME'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_day add SELLTIME DATETIME NULL after KD;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='SELLTIME'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_bak add SELLTIME DATETIME NULL after KD;";
                data.Execute(lsql);
            }
            // CARD_FACE and CLASS are added to sell_waste_day first and then to sell_waste_bak;
            // each table is probed on its own.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='card_face'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_day add CARD_FACE VARCHAR(30) NULL after CARDID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='class'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_day add CLASS VARCHAR(30) NULL after RECEID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='card_face'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_bak add CARD_FACE VARCHAR(30) NULL after CARDID;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='class'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_bak add CLASS VARCHAR(30) NULL after RECEID;";
                data.Execute(lsql);
            }
            // When OPTION1_C is missing, all five OPTIONn_C columns are added in one batch. Each
            // goes AFTER OPTION2 in the order 5, 4, 3, 2, 1, and each new column pushes the
            // earlier ones right, giving OPTION2, OPTION1_C, OPTION2_C, OPTION3_C, OPTION4_C,
            // OPTION5_C.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION1_C'";
            if (!data.Exists(lsql))
            {
                // The \r\n\t\t\t sequences are whitespace between the semicolon-terminated
                // statements; the individual probes below add any of the five that are still
                // absent.
                lsql = "alter table code_list add OPTION5_C varchar(20) null after OPTION2;\r\n\t\t\talter table code_list add OPTION4_C varchar(20) null after OPTION2;\r\n\t\t\talter table code_list add OPTION3_C varchar(20) null after OPTION2;\r\n\t\t\talter table code_list add OPTION2_C varchar(20) null after OPTION2;\r\n\t\t\talter table code_list add OPTION1_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            // UNIT goes after NAME in code_list.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='UNIT'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add UNIT VARCHAR(10) NULL after NAME;";
                data.Execute(lsql);
            }
            // Per-column steps follow the same 5-to-1 order as the batch above, so columns added
            // here also end up in ascending order after OPTION2.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION5_C'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add OPTION5_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION4_C'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add OPTION4_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION3_C'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add OPTION3_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION2_C'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add OPTION2_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION1_C'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table code_list add OPTION1_C varchar(20) null after OPTION2;";
                data.Execute(lsql);
            }
            // OPTION1_C under 30 is widened to 80; the other four OPTIONn_C columns keep
            // VARCHAR(20).
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION1_C' and CHARACTER_MAXIMUM_LENGTH>=30";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE code_list CHANGE COLUMN OPTION1_C OPTION1_C VARCHAR(80) NULL;";
                data.Execute(lsql);
            }
            // CODE under 10 becomes a nullable VARCHAR(10).
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='code' and CHARACTER_MAXIMUM_LENGTH>=10";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE code_list CHANGE COLUMN CODE CODE VARCHAR(10) NULL;";
                data.Execute(lsql);
            }
            // Index probes reuse the InnoDB dictionary template; here {0} is the table and {1} the
            // index name to look for.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "salestender", "salestender_cardid");
            if (!data.Exists(lsql))
            {
                // CARDID on salestender gains an index; the _bak table gets its own index in the
                // next step after its own probe.
                lsql = "CREATE INDEX SALESTENDER_CARDID ON SALESTENDER(CARDID);;";
                data.Execute(lsql);
            }
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "salestender_bak", "salestender_bak_cardid");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX SALESTENDER_BAK_CARDID ON SALESTENDER_BAK(CARDID);";
                data.Execute(lsql);
            }
            // SELLDATE, converted to TIMESTAMP(3) at the top, is indexed on sales and sales_bak
            // separately.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales", "sales_selldate");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX SALES_SELLDATE ON SALES(SELLDATE);";
                data.Execute(lsql);
            }
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_selldate");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX SALES_BAK_SELLDATE ON SALES_BAK(SELLDATE);";
                data.Execute(lsql);
            }
            // Only sales_bak gets the POSID and RECEIPT indexes here, each behind its own probe.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_posid");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX SALES_BAK_POSID ON SALES_BAK(POSID);";
                data.Execute(lsql);
            }
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_receipt");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX SALES_BAK_RECEIPT ON SALES_BAK(RECEIPT);";
                data.Execute(lsql);
            }
            // The index on VIP_BAGS.BOOK_ID is named BOOK_ID, matching the index name the probe
            // looks for.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "vip_bags", "book_id");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX BOOK_ID ON VIP_BAGS(BOOK_ID);";
                data.Execute(lsql);
            }
            // When the COMMODITY_SPELL index is missing, SPELL is cleaned and indexed, and the
            // same batch also blanks NULL names and creates COMMODITY_NAME.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "commodity", "commodity_spell");
            if (!data.Exists(lsql))
            {
                // Order inside the batch: NULLs become '' before the NOT NULL redefinition, and
                // each index is built after its column is in place. The SPELL CHANGE COLUMN
                // appears twice with the same definition.
                lsql = "UPDATE COMMODITY SET SPELL='' WHERE SPELL IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_SPELL ON COMMODITY(SPELL);\r\nUPDATE COMMODITY SET NAME='' WHERE NAME IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);";
                data.Execute(lsql);
            }
            // Runs after the batch above: if that batch created COMMODITY_NAME, this probe finds
            // it and skips, so this block acts only when the spell index was already present but
            // the name index was not.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "commodity", "commodity_name");
            if (!data.Exists(lsql))
            {
                lsql = "UPDATE COMMODITY SET NAME='' WHERE NAME IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);";
                data.Execute(lsql);
            }
            // Second MESSAGE widening: anything under 300 jumps to 500, so the 200 set by the
            // earlier step becomes 500 here.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='message' and CHARACTER_MAXIMUM_LENGTH>=300";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE pos_config CHANGE COLUMN MESSAGE MESSAGE VARCHAR(500) NULL;";
                data.Execute(lsql);
            }
            // account_card KD under 40 becomes VARCHAR(50) NOT NULL with '' default; the backup
            // table follows with its own probe.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE account_card CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE account_card_bak CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            // The account_card_bak columns below form a chain: ACCEPTID goes after NATURE,
            // SUM_SELL after ACCEPTID, RECEID after POSID, RECEIPT after RECEID, ORDERID after
            // RECEIPT, BALANCE after ORDERID, CS after BALANCE, KD after CS and MODITIME after KD.
            // Each step names a column a previous one may have just created, so they have to run
            // in this order.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='book_id'";
            if (!data.Exists(lsql))
            {
                // book_id is NOT NULL with no default clause, anchored after busdate.
                lsql = "alter table account_card_bak add book_id VARCHAR(32) NOT NULL after busdate;";
                data.Execute(lsql);
            }
            // NATURE is anchored after RESUME and starts the chain; ACCEPTID, added next, is
            // positioned after NATURE.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='NATURE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add NATURE VARCHAR(20) NOT NULL after RESUME;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='ACCEPTID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add ACCEPTID VARCHAR(30) NOT NULL after nature;";
                data.Execute(lsql);
            }
            // SUM_SELL, like BALANCE below, defaults to 0 NOT NULL, so existing rows read zero
            // amounts.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='SUM_SELL'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL after ACCEPTID;";
                data.Execute(lsql);
            }
            // POSID is placed after DEPART and then anchors RECEID, RECEIPT and ORDERID in turn.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='POSID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add POSID VARCHAR(30) NULL after DEPART;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='RECEID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add RECEID VARCHAR(30) NULL after posid;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='RECEIPT'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add RECEIPT VARCHAR(30) NULL after receid;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='ORDERID'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add ORDERID VARCHAR(30) NULL after RECEIPT;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='BALANCE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL after ORDERID;";
                data.Execute(lsql);
            }
            // CS is added at 40 characters directly, so the later >=40 width check on
            // account_card_bak.CS matches without a change.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='CS'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add CS VARCHAR(40) NULL after BALANCE;";
                data.Execute(lsql);
            }
            // KD is added at 50 characters after CS; MODITIME, added next, is anchored after KD.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='KD'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_card_bak add KD VARCHAR(50) NOT NULL DEFAULT '' after cs;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='MODITIME'";
            if (!data.Exists(lsql))
            {
                // MODITIME is set by MySQL on insert and refreshed on each row update, the same
                // definition as on vip_orders.
                lsql = "alter table account_card_bak add MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP after kd;";
                data.Execute(lsql);
            }
            // CS under 40 becomes VARCHAR(40) on account_card and on account_card_bak, each with
            // its own probe.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card' and column_name='cs' and CHARACTER_MAXIMUM_LENGTH>=40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE account_card CHANGE COLUMN CS CS VARCHAR(40) NULL;";
                data.Execute(lsql);
            }
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='cs' and CHARACTER_MAXIMUM_LENGTH>=40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE account_card_bak CHANGE COLUMN CS CS VARCHAR(40) NULL;";
                data.Execute(lsql);
            }
            // wkq_type.NATURE gets a literal text default that existing rows take.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_type' and column_name='nature'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table wkq_type add NATURE VARCHAR(30) NOT NULL DEFAULT '代金券' after name;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_type' and column_name='type'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table wkq_type add TYPE VARCHAR(30) NOT NULL DEFAULT '' after ENDDATE;";
                data.Execute(lsql);
            }
            // SEND_AMOU is a nullable INT defaulting to 0, placed after SUM_SELL.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_rule' and column_name='send_amou'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table wkq_rule add SEND_AMOU INT NULL DEFAULT 0 after SUM_SELL;";
                data.Execute(lsql);
            }
            // SALEFQ_INFO gains STYPE after VIP_TYPE and ORGAN after BILLID, both NOT NULL with ''
            // default.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salefq_info' and column_name='stype'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALEFQ_info ADD STYPE VARCHAR(30) NOT NULL DEFAULT '' AFTER VIP_TYPE;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='salefq_info' and column_name='organ'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALEFQ_INFO ADD ORGAN VARCHAR(20) NOT NULL DEFAULT '' AFTER BILLID;";
                data.Execute(lsql);
            }
            // INTEGRAL_ALL is anchored after the INTEGRAL column added earlier, so it depends on
            // that step.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='integral_all'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALES ADD INTEGRAL_ALL decimal(12,2) null AFTER INTEGRAL";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='integral_all'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALES_BAK ADD INTEGRAL_ALL decimal(12,2) null AFTER INTEGRAL";
                data.Execute(lsql);
            }
            // XJ is placed after LINE_NO, which is added earlier in this method.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='XJ'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALES ADD XJ decimal(12,2) null AFTER LINE_NO";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='XJ'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table SALES_BAK ADD XJ decimal(12,2) null AFTER LINE_NO";
                data.Execute(lsql);
            }
            // PLATE_NO is a nullable VARCHAR(100) after EMAIL.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='PLATE_NO'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE VIP_CUSTOMERS ADD PLATE_NO varchar(100) null AFTER EMAIL;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='batch_client' and column_name='rate'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table batch_client add RATE numeric(12,2) null after GRADE;";
                data.Execute(lsql);
            }
            // system_config.STATE takes a literal text default for existing rows.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='system_config' and column_name='state'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table system_config add STATE VARCHAR(10) NOT NULL DEFAULT '正常' after TITLE;";
                data.Execute(lsql);
            }
            // REMARK and MOREITEM are both added AFTER BILL_TYPE; MOREITEM runs second, so it ends
            // up directly after BILL_TYPE with REMARK following it.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='remark'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table INTEGRAL_INFO add REMARK VARCHAR(50) DEFAULT '' NOT NULL after BILL_TYPE;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='moreitem'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table INTEGRAL_INFO add MOREITEM VARCHAR(200)  DEFAULT '' NOT NULL after BILL_TYPE;";
                data.Execute(lsql);
            }
            // sell_waste_disc.LINE_NO is NOT NULL with default 0, placed after CODE.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_disc' and column_name='line_no'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table sell_waste_disc add LINE_NO INT NOT NULL DEFAULT 0 after CODE;";
                data.Execute(lsql);
            }
            // KD on integral_info counts as done above 40; 40 or less becomes VARCHAR(50) NOT NULL
            // with '' default.
            lsql = "select 1 from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>40";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE INTEGRAL_INFO CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                data.Execute(lsql);
            }
            // Positive index probe built without string.Format: it matches when integral_info
            // carries an index named pk_integral_info, and the extra like '%/%' only limits rows
            // to names of the schema/table form.
            lsql = "select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name like '%/%'\r\n \tand INNODB_SYS_TABLES.name like concat(database(),'/integral_info')\r\n\tand INNODB_SYS_INDEXES.name='pk_integral_info';";
            if (data.Exists(lsql))
            {
                // The drop is wrapped so any exception is discarded and the remaining steps still
                // run.
                try
                {
                    lsql = "ALTER TABLE integral_info DROP INDEX PK_INTEGRAL_INFO;";
                    data.Execute(lsql);
                }
                catch { }
            }
            // receiver.MOREITEM is a nullable VARCHAR(200) after REMARK.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='receiver' and column_name='moreitem'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table receiver add MOREITEM VARCHAR(200) NULL after REMARK;";
                data.Execute(lsql);
            }
            // STYLE is an INT defaulting to 0 after spell; SFLAG further down defaults to 1, so
            // existing commodity rows get 1 there.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='commodity' and column_name='style'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table commodity add STYLE INT NOT NULL DEFAULT 0 after spell;";
                data.Execute(lsql);
            }
            // MARK is NOT NULL with '' default; the COMMODITY_MARK index below needs this column,
            // so this step has to precede the index step.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='commodity' and column_name='mark'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table commodity add MARK VARCHAR(30) default '' not NULL after SALEADD;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='commodity' and column_name='sflag'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table commodity add SFLAG INT DEFAULT 1 NOT NULL after JJFS;";
                data.Execute(lsql);
            }
            // Checks for COMMODITY_MARK on COMMODITY with the same dictionary template used for
            // the other index probes.
            lsql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "COMMODITY", "COMMODITY_MARK");
            if (!data.Exists(lsql))
            {
                lsql = "CREATE INDEX COMMODITY_MARK ON COMMODITY(MARK);";
                data.Execute(lsql);
            }
            // sys_token.PARM is converted to LONGTEXT unless the type probe already reports
            // longtext.
            lsql = "select data_type from information_schema.columns where table_schema=database() and table_name='sys_token' and column_name='parm' and data_type='longtext'";
            if (!data.Exists(lsql))
            {
                lsql = "ALTER TABLE sys_token CHANGE COLUMN PARM PARM LONGTEXT NULL;";
                data.Execute(lsql);
            }
            // AUTHCODE is added after LRC, and MANAGER then goes after AUTHCODE, so these two
            // steps have to stay in this order.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_cards' and column_name='AUTHCODE'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table vip_cards add AUTHCODE VARCHAR(20) NULL after LRC;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_cards' and column_name='manager'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table vip_cards add MANAGER VARCHAR(30) NULL after AUTHCODE;";
                data.Execute(lsql);
            }
            // CODE is added NOT NULL with '' default after billid on account_integral and its _bak
            // table, each probed separately.
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_integral' and column_name='code'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_integral add CODE VARCHAR(30) NOT NULL DEFAULT '' after billid;";
                data.Execute(lsql);
            }
            lsql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_integral_bak' and column_name='code'";
            if (!data.Exists(lsql))
            {
                lsql = "alter table account_integral_bak add CODE VARCHAR(30) NOT NULL DEFAULT '' after billid;";
                data.Execute(lsql);
            }

            #endregion

        }

    }
}
