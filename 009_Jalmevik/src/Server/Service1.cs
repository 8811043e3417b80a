/*
 * Handles requests for a cashier service on a per-connection token, and registers that service
 * with Windows. Token keeps a per-request database name and opens, reopens or switches a shared
 * SQL connection when it is read or the name changes. The Options and MisType settings are static
 * and shared across all tokens. UpdateOrderStatus merges posted and stored VIP orders, passes them
 * to the configured eShop interfaces, and writes settled orders back in one transaction. Installer
 * fixes the service name, display name and description.
 */
namespace Server
{
    using g;
    using Server;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.ServiceProcess;
    using System.Text;
    using System.Timers;
    using System.Web;
    using System.Web.UI;
    using Jalmevik;
    using Jalmevik.Forest;
    using Jalmevik.Forest.n_BusiType;
    using Jalmevik.Forest.n_eShop;
    using Jalmevik.Forest.n_Pos;
    using Jalmevik.Forest.n_RetailBusi;
    using Jalmevik.Forest.n_Syscertificate;
    using Jalmevik.Mass;

    /// <summary>
    /// Request token that chooses a database from the posted Database field and builds the SQL
    /// connection on demand through the cnn property.
    /// </summary>
    internal class Token : ForestToken
    {
        private static readonly string __sign_key = "<sign-key>";
        private string __Database = string.Empty;
        public string Errmsg = string.Empty;
        public string iniFile = string.Empty;
        public string DataPath = string.Empty;
        public string PackagePath = string.Empty;
        public string TempPath = string.Empty;
        /// <summary>
        /// Set by any read of cnn. While it is false, setting Database only stores the name and
        /// does not touch the connection.
        /// </summary>
        public bool DbRequired = false;
        public string Connected = "NO";

        /// <summary>
        /// Escapes text for a single-quoted SQL literal by doubling backslashes and single quotes,
        /// so O'Br\x becomes O''Br\\x. Null becomes an empty string.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Always ends by writing an empty response, whether orders were updated or not. Errors
        /// from each step are saved through xerr and not rethrown.
        /// </summary>
        public void UpdateOrderStatus()
        {
            string sMake_Up_Order = base.Request.Form["vip_order"];
            string asql = string.Empty;
            IForestConnection cnn_Readonly = null;
            string eShopType = string.Empty;
            string exists_id = string.Empty;
            StringBuilder sql = new StringBuilder();

            eShopType = UnimassService<ForestServer<Token>>.sys_config["eShopType"];
            // A configured eShopType shorter than 3 characters counts as having no shop
            // configured.
            if (eShopType.Length < 3)
            {
                base.Write("");
                return;
            }

            List<xdic> rows_src = new List<xdic>();
            // Only a single posted JSON object is used. Any other parsed value leaves the list
            // empty.
            object jsons = xjson.to_object(sMake_Up_Order);
            if (jsons is xdic)
            {
                rows_src.Add(jsons as xdic);
            }
            if (rows_src == null)
            {
                base.Write("");
                return;
            }

            try
            {
                // Only the puma module opens a database connection here. It loads today's orders
                // that are not yet at status 9.
                if (Jalmevik.NoName.ModuleFileName.ToLower() == "puma")
                {
                    cnn_Readonly = new VeldavioConnection();
                    cnn_Readonly.Database = "db" + UnimassService<ForestServer<Token>>.sys_config["corpid"];
                    cnn_Readonly.Open(UnimassService<ForestServer<Token>>.sys_config["iniFile"], "ServerConfig");

                    asql = "select * from vip_orders where busdate>=date_format(now(),'%Y-%m-%d') and paytype='paytype' and status<>9";
                    List<xdic> rows_api = cnn_Readonly.GetSQLJSon(asql);
                    foreach (xdic row in rows_api)
                    {
                        // Rows are matched by billid. A stored row is added only when no posted
                        // row has the same billid, so posted rows take precedence.
                        List<xdic> rows = rows_src.FindAll(row2 => row2.GetString("billid") == row.GetString("billid"));
                        if (rows == null || rows.Count <= 0)
                            rows_src.Add(row);
                    }
                }
            }
            catch (Exception ex01)
            {
                xerr.save_exception(ex01);
            }

            // eShopType is a comma-separated list. Entries shorter than 2 characters, such as the
            // blank item in "x,,y", are skipped.
            string[] rows2 = eShopType.Split(',');
            foreach (string type_item in rows2)
            {
                if (type_item.Length < 2) continue;
                try
                {
                    n_eShop eshop = n_eShop.CreateInterFace(type_item, "jalmevik");
                    if (eshop == null) continue;

                    // The type name is lowercased before matching, so only n_eshop_xsk reaches
                    // UpdateOrderStatus. Any other interface type closes the connection and ends
                    // the whole request, and later list entries are not processed.
                    switch (eshop.GetType().Name.ToLower())
                    {
                        case "n_eShop_xsk":
                        case "n_eshop_xsk":
                            eshop.UpdateOrderStatus(rows_src);
                            break;
                        default:
                            if (cnn_Readonly != null) cnn_Readonly.Close();
                            base.Write("");
                            return;
                    }

                    // Status 9 marks orders that the interface has settled. These are the only
                    // rows persisted.
                    var rows_saved = rows_src.FindAll(row => row.GetInt32("status") == 9);
                    foreach (xdic row_saved in rows_saved)
                    {
                        asql = string.Format("select 1 from vip_orders where billid='{0}'", SqlQuote(row_saved.GetString("billid")));
                        exists_id = cnn_Readonly.GetString(asql);
                        // An empty result means no row with this billid exists. The full row is
                        // then written with a replace statement over the listed columns. Otherwise
                        // only its status is set to 9.
                        if (exists_id == string.Empty)
                        {
                            asql = ForestJson.to_sql(row_saved, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status", "", ";", 0);
                        }
                        else
                        {
                            asql = string.Format("update vip_orders set status=9 where billid='{0}';", SqlQuote(row_saved.GetString("billid")));
                        }
                        sql.AppendLine(asql);
                    }
                    // Runs the collected statements as one transaction, and only when at least one
                    // was appended.
                    if (sql.Length > 1)
                        cnn_Readonly.ExecuteSQLTransaction(sql.ToString());
                }
                catch (Exception ex) { xerr.save_exception(ex); }
            }

            if (cnn_Readonly != null) cnn_Readonly.Close();
            base.Write("");
        }

        /// <summary>
        /// Proxies the static service-wide Options, so assigning it affects every token.
        /// </summary>
        public OptionCarry Options
        {
            get { return Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Token>>.Options; }
            set { Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Token>>.Options = value; }
        }
        public string MisType
        {
            get { return Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Token>>.MisType; }
            set { Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Token>>.MisType = value; }
        }
        public string Database
        {
            get { return __Database; }
            // Stores the name first. When a database is required and the name is not empty, it
            // opens a new connection on it or switches the current one. Connection errors are
            // swallowed, so the stored name can differ from the connection's actual database.
            set
            {
                __Database = value;
                if (value != null && value != string.Empty&& DbRequired)
                {
                    try
                    {
                        if (base.__cnn == null)
                        {
                            base.__cnn = new SQLDbConnection("Main");
                            base.__cnn.Database = __Database;
                            base.__cnn.Open();
                        }
                        else if (base.__cnn.Database != __Database)
                        {
                            (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(__Database);
                        }
                    }
                    catch { }
                }
            }
        }

        protected override void OnConnected()
        {
            base.OnConnected();

            // Defaults the ini file to ModuleFileName.ini in the application folder. The shared
            // Options are created only if none exist yet.
            if (iniFile == string.Empty) iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            if (Options == null) Options = new OptionCarry(iniFile);

            DataPath = NoName.ApplicationPath + @"\";
            PackagePath = NoName.ApplicationPath + @"\Package\";
            TempPath = NoName.ApplicationPath + @"\Temp\";

            // An unauthorized service rejects every connection with the service's own error
            // message.
            if (!UnimassService<ForestServer<Token>>.IsAuthorizated)
                throw new ServerWarningException(UnimassService<ForestServer<Token>>.Errmsg);

            if (DbRequired || Database != string.Empty)
            {
                try
                {
                    if (base.__cnn == null)
                    {
                        // Assigning cnn goes through the setter and stores the new connection in
                        // base.__cnn, which the following lines then use.
                        cnn = new SQLDbConnection("Main");
                        if (Database != null && Database != string.Empty)
                        {
                            base.__cnn.Database = Database;
                        }
                        else if (base.__cnn.Logid != "jalrirex" && NoName.ModuleFileName.ToLower() == "tiger")
                        {
                            Database = "db" + UnimassService<ForestServer<Token>>.sys_config["corpid"];
                            base.__cnn.Database = ("db" + UnimassService<ForestServer<Token>>.sys_config["corpid"]);
                        }
                        cnn.Open();
                    }
                    else
                    {
                        // For the tiger module, a login other than jalrirex with no database
                        // chosen falls back to "db" plus the configured corpid.
                        if ((Database == null || Database == string.Empty) && (base.__cnn.Logid != "jalrirex" && NoName.ModuleFileName.ToLower() == "tiger"))
                        {
                            Database = "db" + UnimassService<ForestServer<Token>>.sys_config["corpid"];
                            cnn.BaseConnection.ChangeDatabase(Database);
                        }
                        else if (Database != null && Database != string.Empty && Database.ToLower() != "default" && Database != cnn.Database)
                        {
                            cnn.BaseConnection.ChangeDatabase(Database);
                        }
                        // A connection that reports itself as disconnected is closed and reopened
                        // rather than replaced.
                        if (!cnn.IsConnected)
                        {
                            cnn.Close();
                            cnn.Open();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any connection failure becomes a ServerWarningException carrying a fixed
                    // prefix and the original message.
                    throw new ServerWarningException("数据库连接失败:" + ex.Message);
                }
            }
        }

        public SQLDbConnection cnn
        {
            // Reading this marks the token as needing a database. That makes later Database
            // assignments switch the connection.
            get
            {
                DbRequired = true;
                // Names that are just "db", end in ".tmp", or are 16 or more characters long are
                // replaced with "db" plus corpid. For example, with corpid 1001, "db" becomes
                // "db1001".
                if (Database == "db" || (Database ?? "").ToLower().EndsWith(".tmp") || (Database ?? "").Length >= 16)
                    Database = "db" + UnimassService<ForestServer<Token>>.sys_config["corpid"];
                // Builds and opens a new connection when none exists or the wrapper has no
                // underlying connection.
                if (base.__cnn == null || (base.__cnn as SQLDbConnection).BaseConnection == null)
                {
                    base.__cnn = new SQLDbConnection("Main");
                    try
                    {
                        if (Database != null && Database != string.Empty)
                            base.__cnn.Database = Database;
                        (base.__cnn as SQLDbConnection).Open();
                    }
                    catch (Exception ex)
                    {
                        throw new ServerWarningException("数据库连接失败:" + ex.Message);
                    }
                }
                // Both the wrapper's and the underlying connection's database names are compared.
                // A mismatch in either one triggers a switch.
                if (base.__cnn != null && Database != null && Database != string.Empty
                    && (Database != base.__cnn.Database || Database != (base.__cnn as SQLDbConnection).BaseConnection.Database))
                {
                    try
                    {
                        (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(Database);
                    }
                    catch (NullReferenceException)
                    {
                        (base.__cnn as SQLDbConnection).Open();
                        (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(Database);
                    }
                }
                return base.__cnn as SQLDbConnection;
            }
            set { base.__cnn = value; }
        }

        protected override void OnClosed()
        {
            base.OnClosed();
            // Reading cnn here goes through the getter, so it may switch the database before
            // closing. Assigning null then clears base.__cnn.
            if (base.__cnn != null && cnn != null)
            {
                cnn.Close();
                cnn = null;
            }
        }

        protected override bool NeedCheckAuthen()
        {
            string token = string.Empty;
            bool lOk = false;
            try
            {
                // The posted Database field is applied before the base authentication check.
                // Failures reading the form are ignored.
                token = base.Request.Form["Database"];
                if (token != null && token != string.Empty)
                    Database = token;
            }
            catch { }
            lOk = base.NeedCheckAuthen();
            // Opening the connection here is a best-effort step. Errors are swallowed, and the
            // result is the base check's result only.
            if (DbRequired || Database != string.Empty)
            {
                try
                {
                    if (!cnn.IsConnected) cnn.Open();
                }
                catch { }
            }

            return lOk;
        }
    }

    [RunInstaller(true)]
    public class Installer : MassInstaller
    {
        /// <summary>
        /// Keeps the base settings and then overrides the name, display name and description under
        /// which Windows lists the service.
        /// </summary>
        protected override void SetServiceProperty(ServiceInstaller si)
        {
            base.SetServiceProperty(si);
            si.ServiceName = "Puma";
            si.DisplayName = "收银服务程序";
            si.Description = "正禾超市系统收银服务";
        }
    }
}
