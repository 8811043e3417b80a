/*
 * Handles the service's HTTP commands on a request-scoped Action object derived from Broker.
 * OnLoad runs first on each request: it parses the body, resolves the tenant corpid and its
 * config, checks the client application's version and the service expiry, verifies access_token
 * for some requests, and picks the tenant database. The command methods then read parameters from
 * headers or request JSON, work through the lazily opened cnn property or their own HTTP/SQL
 * connections, and answer through Write or Response. All exchange processing shares the __Locker__
 * lock. OnUnload closes the cached connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Reflection.Emit;
using Jalmevik;
using g;
using Veldavio;

using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Jalmevik.Forest;
using Velvovio.Net;
using Jalmevik.Forest.Tools.ShopExchange;

partial class Action : Broker
{
    /// <summary>
    /// Parses the body into rows and picks a connection by MisType. It checks the access_token
    /// corpid claim, then for each row calls UpdataToServer and, when that succeeds,
    /// DataExchangeProcess under __Locker__. Every row comes back with ReturnCode OK or FAIL, plus
    /// errmsg when an exception occurred, and the whole array is written back as JSON.
    /// </summary>
    public void Open_UpdataToServer()
    {
        string json = this.Request.Body;
        int length = this.Request.Body.Length;
        byte[] bs_body = new byte[length];

        object[] datas = null;

        // GetShopExchange chooses the exchange implementation from the configured MisType; the
        // cast with as yields null when the result is not a ShopExchange.
        var shop_server = (ShopExchange.GetShopExchange(UnimassService<ForestServer<Server.Token>>.sys_config["MisType"]) as ShopExchange);

        shop_server.corpid = UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
        shop_server.organ = UnimassService<ForestServer<Server.Token>>.sys_config["organ"];

        IForestConnection cnn = null;
        // Despite its name, this holds the path of the module's .ini file
        // (ApplicationPath\ModuleFileName.ini), which the connections read their settings from.
        string DataBase = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
        bool rows;

        string id = string.Empty;

        string token = string.Empty;
        string ls_corpid = string.Empty;

        string access_token = Request.Headers["access_token"];
        string devid = Request.Headers["devid"];
        string appname = Request.Headers["appname"];
        string ls_token = string.Empty;

        object data = null;

        try
        {
            // Fills an empty service-wide AppSecrect from cfg; any failure here, such as cfg being
            // null, is swallowed, and the token decode below uses whatever value is present.
            if (String.IsNullOrEmpty(UnimassService<ForestServer<Server.Token>>.sys_config["AppSecrect"]))
                UnimassService<ForestServer<Server.Token>>.sys_config["AppSecrect"] = cfg.GetString("AppSecrect");
        }
        catch { }

        try
        {
            // On a parse failure the raw body is saved in temp under the current tick count, and
            // the original exception is rethrown so the request fails; a failure to write that
            // file is ignored.
            data = xjson.to_object(json);
        }
        catch
        {
            try
            {
                File.WriteAllText(NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".txt", json);
            }
            catch { }

            throw;
        }

        // Normalizes the parsed JSON to an object array: a single object becomes a one-element
        // array, and an array or list is used as is. Any other shape leaves datas null.
        if (data is xdic)
        {
            datas = new object[] { data };
        }
        else if (data is object[])
        {
            datas = data as object[];
        }
        else if (data is List<object>)
        {
            datas = (data as List<object>).ToArray();
        }

        // The MisType comparison is case-insensitive. The three wu types open a local SQL
        // connection from the ini and jump to CONTINUE, skipping the database switch. Every other
        // type uses an HTTP connection from the ServerConfig section and reads CORPID from
        // unpointx.system_config.
        switch (UnimassService<ForestServer<Server.Token>>.sys_config["MisType"].ToLower())
        {
            case "wusoft":
            case "wuerp":
            case "wugenius":
                cnn = new SQLDbConnection(DataBase);
                cnn.Open();

                goto CONTINUE;
            default:
                cnn = new HttpConnection();

                cnn.Open(DataBase, "ServerConfig");

                token = "select message from unpointx.system_config where code='CORPID'";
                ls_corpid = cnn.GetString(token);

                // An empty CORPID aborts the whole request before any row is touched.
                if (ls_corpid == string.Empty) throw new ServerWarningException("用户信息获取失败!");
                break;
        }

        // Reached only on the HTTP path; for example, CORPID 123456 selects database db123456.
        cnn.Database = "db" + ls_corpid;

    CONTINUE:
        if (shop_server != null)
        {
            // Decodes the access_token header with AppSecrect and rejects the request when its
            // corpid claim differs from the configured corpid; what decode does with a bad
            // signature is up to xjwt.
            xdic payload = xjwt.decode(access_token, UnimassService<ForestServer<Server.Token>>.sys_config["AppSecrect"]);
            int ls = 0;
            if (payload.GetString("corpid") != UnimassService<ForestServer<Server.Token>>.sys_config["corpid"])
                throw new WarningException("错误的请求!");
                
            shop_server.hc = cnn;
        }

        foreach (xdic row in datas)
        {
            try
            {
                // Preset to FAIL, so a row for which UpdataToServer returns false stays FAIL
                // without an errmsg.
                row["ReturnCode"] = "FAIL";

                id = row.GetString("id");

                rows = shop_server.UpdataToServer(cnn, row);

                if (rows)
                {
                    // __Locker__ serializes DataExchangeProcess across concurrent requests and is
                    // shared with the public DataExchangeProcess command. A false result becomes
                    // an exception carrying the connection's ErrorMessage, so the catch below
                    // marks the row.
                    lock (__Locker__)
                    {
                        rows = shop_server.DataExchangeProcess(cnn, id);

                        if (!rows)
                            throw new Exception(cnn.ErrorMessage);

                        row["ReturnCode"] = "OK";
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing row is reported in the row itself, printed and saved through xerr, and
                // the loop goes on with the remaining rows.
                row["ReturnCode"] = "FAIL";
                row["errmsg"] = ex.Message;

                Console.WriteLine(ex.Message + ex.StackTrace);
                xerr.save_exception(ex);
            }
            finally
            {
                // detail is removed from every row, whatever the outcome, so the response echoes
                // each row without it.
                row.Remove("detail");
            }
        }

        (cnn as SQLDbConnection)?.Close();

        // Serializes the same datas array, now carrying ReturnCode and errmsg per row. Only an
        // SQLDbConnection was closed just before this; an HttpConnection is left as is.
        json = xjson.to_string(datas);

        Response.Write(json);
        Console.WriteLine(json);
    }

    /// <summary>
    /// Streams the file named in the FileName header. Names starting with data\ or data/ are
    /// resolved under ApplicationPath, copied to a fresh .sdb in temp, sent, and the copy is
    /// deleted in finally even if sending throws. Other names are sent directly. In both branches,
    /// a full path that does not start with ApplicationPath (compared case-insensitively) raises an
    /// exception.
    /// </summary>
    public void Open_GetFile()
    {
        string fileName = Request.Headers["FileName"];

        if (fileName.StartsWith("data\\") || fileName.StartsWith("data/"))
        {
            // The temp name is a GUID with hyphens removed and lowercased, so concurrent downloads
            // do not share a copy.
            string tempFile = NoName.ApplicationPath + "\\temp\\" + base_function.GenerateGUID().Replace("-", "").ToLower() + ".sdb";
            fileName = NoName.ApplicationPath + "\\" + fileName.Replace("/","\\");

            if (!Path.GetFullPath(fileName).ToLower().StartsWith(NoName.ApplicationPath.ToLower()))
                throw new Exception("未被授权的文件！(" + fileName + ")");

            File.Copy(fileName, tempFile, true);

            fileName = tempFile;

            try
            {
                Response.WriteFile(fileName);
            }
            finally
            {
                File.Delete(fileName);
            }
        }
        else {
            // A name outside data is taken as given, so a relative name is resolved by GetFullPath
            // against the process's current directory rather than ApplicationPath.
            if (!Path.GetFullPath(fileName).ToLower().StartsWith(NoName.ApplicationPath.ToLower()))
                throw new Exception("未被授权的文件！(" + fileName + ")");

            Response.WriteFile(fileName);
        }
    }

    /// <summary>
    /// Public command whose output is returned as JSON; all the work is done by RegisterDeviceInfo.
    /// </summary>
    [PublicCommand]
    [ReturnJson]
    public void AuthenDevice()
    { 
        RegisterDeviceInfo();
    }

    /// <summary>
    /// Runs the exchange process for the billid in the request JSON and throws a warning when
    /// billid is empty. For the puma module it opens its own ServerConfig connection to db plus
    /// corpid; otherwise it uses the cnn property. Like Open_UpdataToServer it runs under
    /// __Locker__, writes True on success and otherwise throws with the exchange's Errmsg.
    /// </summary>
    [PublicCommand]
    public void DataExchangeProcess()
    {
        string billid = Request.Json.GetString("billid");
        if (billid == string.Empty) throw new ServerWarningException("单据编号不能为空!");
        IForestConnection cnn = this.cnn;
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = BaseConnection.GetConnection("", "ServerConfig");
            cnn.Database = "db" + corpid;
            cnn.Open(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini", "ServerConfig");
        }
        var sh = ShopExchange.GetShopExchange(UnimassService<ForestServer<Server.Token>>.sys_config["MisType"]) as ShopExchange;
        sh.corpid = corpid;
        sh.organ = organ;
        lock (__Locker__)
        {
            if (!sh.DataExchangeProcess(cnn, billid)) throw new ServerWarningException(sh.Errmsg);
        }
        Write("True");
    }

    /// <summary>
    /// The data field holds a JSON string that is parsed a second time to read ServerFile. Only
    /// errors from the deletion itself are swallowed; an empty string is always written.
    /// </summary>
    public void DeleteTempFile()
    {
        string ls_json = this.Request.Json.GetString("data");

        string file = string.Empty;

        xdic ls_data = xjson.to_object(ls_json) as xdic;

        file = ls_data.GetString("ServerFile");

        try
        {
            // Compares against the full Temp path with its trailing separator, so a name whose
            // path resolves outside Temp, for example through .., is not deleted.
            if (Path.GetFullPath(NoName.ApplicationPath + "\\Temp\\" + file).ToLower().StartsWith(Path.GetFullPath(NoName.ApplicationPath + "\\Temp\\").ToLower()))
                File.Delete(NoName.ApplicationPath + "\\Temp\\" + file);
        }
        catch { }

        Write("");
    }

    /// <summary>
    /// Resolves AppSecrect lazily into __AppSecrect, and only while it is an empty string. It first
    /// looks in this request's system_config for code AppSecrect (case-insensitive); otherwise,
    /// with exactly one service and no cfg, it looks in that service's system_config. When no row
    /// matches, the field becomes null, which no longer equals string.Empty, so later gets return
    /// null without searching again.
    /// </summary>
    public string AppSecrect
    {
        get
        {
            if (__AppSecrect == string.Empty)
            {
                if (this.system_config != null)
                {
                    //如果当前请求提交过SYSTEM_CONFIG,则优先使用,系统一般情况下处理
                    var row = this.system_config?.FirstOrDefault(r => r.GetString("code").ToLower() == "AppSecrect".ToLower());

                    __AppSecrect = row?.GetString("message");
                }
                else if (Server.Service.__ServiceList?.Count() == 1 && cfg == null)
                {
                    var row = Server.Service.__ServiceList?.FirstOrDefault();

                    var system_config = row["system_config"] as List<xdic>;

                    var row_act = system_config?.FirstOrDefault(r => r.GetString("code").ToLower() == "AppSecrect".ToLower());

                    __AppSecrect = row_act?.GetString("message");
                }
            }

            return __AppSecrect;
        }
    }

    /// <summary>
    /// Creates and opens an SQLDbConnection from the module ini on first use, overriding Logid,
    /// LogPass and Database only with non-empty instance values. On every get in the tiger module,
    /// an empty or unpointx database is switched to a tenant database. Exceptions are printed and
    /// swallowed, so a caller can receive null (if construction failed) or a connection whose Open
    /// failed.
    /// </summary>
    Jalmevik.Forest.SQLDbConnection cnn
    {
        get
        {
            try
            {
                if (__cnn == null)
                {
                    __cnn = new SQLDbConnection();
                    __cnn.iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";

                    __cnn.Logid = string.IsNullOrEmpty(Logid) ? __cnn.Logid : Logid;
                    __cnn.LogPass = string.IsNullOrEmpty(LogPass) ? __cnn.LogPass : LogPass;

                    __cnn.Database = string.IsNullOrEmpty(DataBase) ? __cnn.Database : DataBase;

                    __cnn.Open();
                }

                // A six-character corpid wins, so corpid 123456 gives db123456; otherwise a single
                // configured service with a six-character corpid supplies it, and in any other
                // case the database is left unchanged.
                if (NoName.ModuleFileName.ToLower() == "tiger" && (__cnn.Database == string.Empty || __cnn.Database == "unpointx"))
                {
                    if (this.corpid != string.Empty && this.corpid.Length == 6)
                    {
                        __cnn.Database = "db" + this.corpid;
                    }
                    else if (Server.Service.__ServiceList.Count() == 1 && (Server.Service.__ServiceList.FirstOrDefault() ?? new xdic()).GetString("corpid").Length == 6)
                    {
                        __cnn.Database = "db" + (Server.Service.__ServiceList.FirstOrDefault() ?? new xdic()).GetString("corpid");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return __cnn;
        }
        // Replaces the cached connection; OnUnload closes whichever connection is cached at that
        // point.
        set { __cnn = value; }
    }

    /// <summary>
    /// Filters the service-wide window_config to entries whose corpid equals this instance's
    /// corpid, building a new list on each get, or yields null when there is no list.
    /// </summary>
    public List<xdic> window_config
    {
        get
        {
            return Server.Service.window_config?.FindAll(row => row.GetString("corpid") == corpid);
        }
    }

    /// <summary>
    /// Per-request setup that runs before a command. Requests for sAuthen, the update package, or
    /// with an X-File-Name header skip everything after the uuid. Otherwise it parses the body,
    /// resolves corpid and app name, enforces the app's minimum version, loads tenant settings,
    /// enforces the service expiry for maxmis and maxvip, verifies access_token where required, and
    /// sets the tiger database. Each failed check either writes a message and returns or throws.
    /// </summary>
    protected override void OnLoad()
    {
        string ls_database = string.Empty;
        string ls_appsecrect;

        string ls_corpid = string.Empty;
        string ls_sys_no = string.Empty;
        string ls_app = string.Empty;

        string ls_ApplicationModifyDate = string.Empty;
        string ls_ApplicationLimitdate = string.Empty;
        string ls_Message;

        bool isValidate = true;

        xdic row = null;

        base.OnLoad();

        // A uuid that is already set is kept.
        if (uuid == string.Empty)
            uuid = base_function.GenerateGUID();

        if (this.Request.Action == "sAuthen" 
            || this.Request.Action == "/Server/Token/GetUpdatePackage" 
            || this.Request.Headers["X-File-Name"] != null)
        {
            return;
        }

        try
        {
            // A body with & after its first character is parsed as a query string, anything else
            // as JSON. Parse errors leave row null, which sends the lookups below to the headers.
            if (this.Request.Body.IndexOf("&") > 0)
            {
                row = ForestJson.FromQueryString(this.Request.Body) as xdic;
            } 
            else
            {
                row = xjson.to_object(this.Request.Body) as xdic;
            }
        }
        catch { }

        //通过域名查找
        ls_corpid = GetServiceInfo(this.Request.ServerVariables["HTTP_HOST"]);

        // The host-based lookup wins. Only when it yields nothing do corpid, app name and
        // modification date come from the body (when there is no corpid header and the body
        // parsed) or else from the corpid, appname and apptime headers; only the body path presets
        // ls_database.
        if (string.IsNullOrEmpty(ls_corpid))
        {
            if (this.Request.Headers["corpid"] == null && row != null)
            {
                ls_corpid = row.GetString("corpid");

                ls_app = row.GetString("appname") == string.Empty ? this.Request.Headers["appname"] : row.GetString("appname");

                ls_ApplicationModifyDate = row.GetString("ApplicationModifyDate");

                ls_database = "db" + ls_corpid;
            }
            else
            {
                ls_corpid = this.Request.Headers["corpid"];
                ls_app = this.Request.Headers["appname"];
                ls_ApplicationModifyDate = this.Request.Headers["apptime"];
            }
        }

        try
        {
            // Version gate. The first application whose name matches ls_app case-insensitively is
            // used. The client date is cut to 10 characters and replaced by the fallback date when
            // it is not a date, so such a client counts as older than any valid lastdate. An older
            // client gets the app's Message, or the default text, and OnLoad returns before any
            // tenant setup.
            var apps = UnimassService<ForestServer<Server.Token>>.ApplicationList?.FindAll(r => r.GetString("name").ToLower() == ls_app?.ToLower());

            if (apps != null && apps.Count > 0)
            {
                var app = apps?.First();

                ls_ApplicationLimitdate = ls_ApplicationModifyDate;

                if (ls_ApplicationLimitdate?.Length > 10)
                    ls_ApplicationLimitdate = ls_ApplicationLimitdate.Substring(0, 10);

                if (!base_function.IsDateTime(ls_ApplicationLimitdate))
                    ls_ApplicationLimitdate = "1970-01-01"; //如果不是日期格式则，忽略不处理

                ls_Message = app?.GetString("Message");

                if (base_function.IsDateTime(app?.GetString("lastdate"))
                    && DateTime.Parse(ls_ApplicationLimitdate) < app?.GetDateTime("lastdate"))
                {
                    Write(ls_Message == string.Empty ? "应用程序版本太旧，请更新后再使用！" : ls_Message);

                    return;
                }
            }
        }
        catch (Exception ex)
        {
            throw;
        }

        // corpid keeps its earlier value when no corpid was resolved.
        this.corpid = string.IsNullOrEmpty(ls_corpid) ? this.corpid : ls_corpid;

        this.cfg = Server.Service.__ServiceList?.FirstOrDefault(r => r.GetString("corpid") == ls_corpid);

        // With a matching service entry and loaded tokens, organ, system_config, sys_config (an
        // empty xdicstring if absent) and the corpid's sys_token come from it. Otherwise, a local
        // or intranet request with exactly one configured service adopts that service, including
        // its corpid.
        if (cfg != null && Server.Service.__sys_token != null)
        {
            this.organ = cfg.GetString("organ");
            this.system_config = cfg["system_config"] as List<xdic>;
            this.sys_config = cfg["sys_config"] as xdicstring ?? new xdicstring();
            this.sys_token = Server.Service.__sys_token[ls_corpid] as object[];
        }
        else if (Request.From == RequestFrom.Local || Request.From == RequestFrom.IntranetIP)
            if(cfg == null && Server.Service.__ServiceList?.Count() == 1)
            {
                cfg = Server.Service.__ServiceList?.FirstOrDefault() ?? new xdic();

                ls_corpid = cfg.GetString("corpid");
                this.corpid = ls_corpid;
                this.organ = cfg.GetString("organ");
                this.system_config = cfg["system_config"] as List<xdic>;
                this.sys_config = cfg["sys_config"] as xdicstring ?? new xdicstring();
                this.sys_token = Server.Service.__sys_token[ls_corpid] as object[];

                // Records db plus corpid in the entry's Database and in ls_database for the
                // database step at the end of OnLoad.
                cfg["Database"] = "db" + ls_corpid;
                ls_database = "db" + ls_corpid;
            }

        // Applies only to the maxmis and maxvip apps with ServiceInfo present: an OutOfDate
        // already in the past writes the expiry message and returns, while an empty or non-date
        // OutOfDate is ignored.
        if (cfg != null && cfg["ServiceInfo"] != null && (ls_app?.ToLower() == "maxmis" || ls_app?.ToLower() == "maxvip"))
        {
            ls_ApplicationLimitdate = (cfg["ServiceInfo"] as xdic)?.GetString("OutOfDate");

            if(!string.IsNullOrEmpty(ls_ApplicationLimitdate) && xapi.IsDateTime(ls_ApplicationLimitdate) && DateTime.Parse(ls_ApplicationLimitdate) < DateTime.Now)
            {
                Write("软件使用期已到,请联系技术支持！");

                return;
            }
        }

        // Applies only when xapi.islocalip accepts the remote address and the request comes from
        // an intranet or internet IP. It requires a corpid, a cfg, a non-empty AppSecrect in cfg,
        // and an access_token from the header or body that xjwt.decode accepts. isValidate stays
        // true, so a missing token and a failed decode both end in the same verification-failed
        // exception.
        if (xapi.islocalip(Request.RemoteUserAddress))
        {
            switch (Request.From)
            {
                case RequestFrom.IntranetIP:
                case RequestFrom.InternetIP:
                    if (string.IsNullOrEmpty(ls_corpid))
                        throw new WarningException("无效的数据请求!" + Request.Action);

                    if (cfg == null)
                        throw new WarningException("当前服务器连接无效!");

                    ls_appsecrect = cfg?.GetString("AppSecrect");

                    if (ls_appsecrect == string.Empty)
                        throw new WarningException("服务器AppSecrect无效!");

                    try
                    {
                        var ls_token = Request.Headers["access_token"] ?? row?.GetString("access_token");

                        if (string.IsNullOrEmpty(ls_token))
                            throw new WarningException("客户端access_token无效!");

                        xjwt.decode(ls_token, ls_appsecrect);
                    } 
                    catch
                    {
                        if (isValidate)
                            throw new Exception("客户端access_token验证失败!");
                    }

                    break;
                default:
                    break;
            }
        }

        try
        {
            // A database name in the request JSON takes precedence over the database header;
            // errors such as a missing Json are saved through xerr and leave ls_database
            // unchanged.
            if (this.Request?.Headers["database"] != string.Empty || this.Request.Json?.GetString("database") != string.Empty)
                ls_database = this.Request.Json?.GetString("database") == string.Empty ? this.Request?.Headers["database"] : this.Request.Json?.GetString("database");
        }
        catch (Exception ex)
        {
            xerr.save_exception(ex);
        }

        // Applied only in the tiger module and only for an 8-character name, that is db plus a
        // six-character corpid such as db123456. Reading this.cnn opens the connection first if
        // needed.
        if (ls_database != null && ls_database != string.Empty && ls_database.Length == 8 && NoName.ModuleFileName.ToLower() == "tiger")
        {
            this.cnn.Database = string.IsNullOrEmpty(ls_database) ? cfg.GetString("Database") : ls_database;
        }
    }

    /// <summary>
    /// Treats a null host as empty. In the tiger module, a host starting with zg returns the
    /// current corpid untouched. Otherwise, exactly one configured service overwrites corpid with
    /// that service's corpid; with several services, whatever corpid already held is returned.
    /// </summary>
    protected virtual string GetServiceInfo(string sss)
    {
        sss = sss ?? "";

        if (sss.StartsWith("zg") && NoName.ModuleFileName.ToLower() == "tiger")
            return corpid;

        if (Server.Service.__ServiceList.Count() == 1)
        {
            corpid = Server.Service.__ServiceList.FirstOrDefault()?.GetString("corpid");
        }

        return corpid;
    }

    /// <summary>
    /// Closes and drops the cached connection before base unload, so a later get of cnn builds a
    /// new one.
    /// </summary>
    protected override void OnUnload()
    {
        __cnn?.Close();

        __cnn = null;

        base.OnUnload();
    }

    /// <summary>
    /// When conditional is true, a token is built as the MD5 of the thread id, the current ticks
    /// and 16 random bytes in Base64. It is written to the response and stored in
    /// Session["$token"]. Otherwise only errmsg is written.
    /// </summary>
    protected virtual void CheckAuthen(bool conditional, string errmsg = "登录失败")
    {
        if (conditional)
        {
            byte[] nonce = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(nonce);

            var token = (xapi.md5("+." + Thread.CurrentThread.ManagedThreadId + "." + DateTime.Now.Ticks + "." + Convert.ToBase64String(nonce)));

            this.Write(token);

            Session["$token"] = token;
        }
        else
        {
            this.Write(errmsg);
        }
    }    

    /// <summary>
    /// The single response helper used by the commands; the text is written as is.
    /// </summary>
    public void Write(string text)
    {
        Response.Write(text);
    }

    /// <summary>
    /// The data field holds a JSON object string, and anything else is rejected with a warning. The
    /// card interface is fetched with the fixed appid and given ServerIni and this corpid. A string
    /// result is written as is; any other result is serialized to JSON.
    /// </summary>
    public void ExecuteFQ()
    {
        string data = Request.Json.GetString("data");

        string appid = "jalmevik";

        Jalmevik.OnlinePay.n_onlinepay interFace = null;

        object result = null;

        string rows = string.Empty;

        xdic dataJson = xjson.to_object(data) as xdic;

        if(dataJson == null)
            throw new ServerWarningException("传入参数有误!");

        interFace = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", appid, null, null);
        interFace.iniFile = ServerIni;
        interFace.corpid = this.corpid;

        result = interFace.ExecuteFQ(dataJson);

        rows = result is string ? result as string : xjson.to_string(result);

        Write(rows);
    }

    /// <summary>
    /// Runs the request's sql on cnn. Text containing truncate followed by a space, tab or line
    /// break (case-insensitive) is refused. Transaction YES (exact) or EXECUTE (any case) runs as a
    /// transaction; other values use Execute. A failure writes the SQL, message and stack trace to
    /// logs\err under a timestamp-plus-nonce name and rethrows. True is written on success,
    /// including for empty sql.
    /// </summary>
    public void ExecuteSQL()
    {
        string sql = Request.Json.GetString("sql");
        string database = Request.Json.GetString("db");
        string __cmd = Request.Json.GetString("window");
        string is_transaction = Request.Json.GetString("transaction");

        string ls_table = string.Empty;

        StringBuilder ls_value = new StringBuilder();

        if (sql.ToLower().Contains("truncate ") || sql.ToLower().Contains("truncate\t") || sql.ToLower().Contains("truncate\n") || sql.ToLower().Contains("truncate\r"))
            throw new Exception("非法操作语句!");

        // Named by tick count; the file is created only in the oversized-transaction branch and is
        // deleted at the end if it exists.
        string tmpFile = NoName.ApplicationPath + "\\temp\\tmp" + DateTime.Now.Ticks + ".sql";

        if (sql != string.Empty)
        {
            xlog.write("ExecuteCommand Start ......");

            if (is_transaction == "YES" || is_transaction.ToUpper() == "EXECUTE")
            {
                // For example, 60,000,000 characters with transaction YES go through a temp file
                // and ExecuteSQLFile, while the same text with EXECUTE goes straight to
                // ExecuteTransaction.
                if (sql.Length > 51200000 && is_transaction.ToUpper() != "EXECUTE")
                {
                    File.WriteAllText(tmpFile, sql);

                    cnn.ExecuteSQLFile(tmpFile);
                }
                else if (sql.Length > 0)
                {
                    try
                    {
                        cnn.ExecuteTransaction(sql);
                    }
                    catch (Exception ex)
                    {
                        File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\errsql_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + xapi.nonce() + ".sql", sql + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace);
                        throw;
                    }
                }
            }
            else if (sql.Length > 0)
            {
                try
                {
                    cnn.Execute(sql);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\errsql_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + xapi.nonce() + ".sql", sql + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace);
                    throw;
                }

            }

            xlog.write("ExecuteCommand Finished!");
        }

        if (File.Exists(tmpFile))
        {
            try
            {
                File.Delete(tmpFile);
            }
            catch { }
        }

        Write("True");
    }

    /// <summary>
    /// Always throws ServerWarningException, so this command never produces output.
    /// </summary>
    public void GenerateSmartInfo()
    {
        string errmsg = string.Empty;
        string ls_message = string.Empty;
        string __cmd = string.Empty;

        string ini = NoName.ApplicationPath + "\\" + NoName.ModuleFileName.Replace(".exe", "") + ".ini";

        StringBuilder jsstr = new StringBuilder();
        xdic smartinfo = new xdic();

        string ls_json = string.Empty;

        throw new ServerWarningException("方法被暂停");
    }

    /// <summary>
    /// For the puma module, opens an HTTP connection from the iniFile CardServerInfo section, reads
    /// CORPID and switches to db plus that value. Otherwise it clones the service-wide sqlcnn, sets
    /// db plus corpid and opens it. jsstr becomes the head passed to the card interface's
    /// GetCouponList. The serialized result is written before an SQL connection is closed.
    /// </summary>
    public void GetCouponList()
    {
        string ls_jsstr = Request.Json.GetString("jsstr") ;
        string rows = string.Empty;

        string database = string.Empty;
        string token = string.Empty;
        string ls_corpid = string.Empty;

        xdic head = new xdic();

        IForestConnection cnn = null;

        Jalmevik.OnlinePay.n_onlinepay interFace = null;

        //设置http连接的相关数据
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = new HttpConnection();

            cnn.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "CardServerInfo");

            cnn.Database = "db" + this.corpid;

            // The query names unpointx explicitly; the CORPID it returns then selects the final
            // database.
            token = "select message from unpointx.system_config where code='CORPID'";
            ls_corpid = cnn.GetString(token);

            cnn.Database = "db" + ls_corpid;
        }
        else
        {
            cnn = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;

            cnn.Database = "db" + this.corpid;

            cnn.Open();
        }

        head = xjson.to_object(ls_jsstr) as xdic;

        interFace = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
        interFace.sys_config = new xdic("corpid", this.corpid, "organ", this.organ);
        interFace.hc = cnn;

        object ls_obj = interFace.GetCouponList(cnn, head, "");

        rows = xjson.to_string(ls_obj);

        Write(rows);

        (cnn as SQLDbConnection)?.Close();
    }

    /// <summary>
    /// Takes the name and type from the FileName and FileType headers, or from the JSON name and
    /// type when the FileType header is missing. A DATA file is copied from ApplicationPath\DATA
    /// into temp and handled as TEMP. Other names without a colon resolve under
    /// ApplicationPath\FileType, while names with a colon are used as is. The final full path must
    /// start with ApplicationPath.
    /// </summary>
    public void GetFile()
    {
        string fileName = Request.Headers["FileName"];
        string FileType = Request.Headers["FileType"];

        if (FileType == null)
        {
            fileName = Request.Json.GetString("name");
            FileType = Request.Json.GetString("type");
        }

        string file = fileName;

        if (FileType?.ToUpper() == "DATA")
        {
            var SrcFile = NoName.ApplicationPath + "\\" + FileType + "\\" + fileName;

            if (!Path.GetFullPath(SrcFile).ToLower().StartsWith(NoName.ApplicationPath.ToLower()))
                throw new Exception("未被授权的文件！(" + SrcFile + ")");

            // The copy gets a tick suffix, for example a.sdb becomes temp\a.sdb followed by a dot
            // and the tick count, so repeated requests do not overwrite each other.
            file = NoName.ApplicationPath + "\\temp\\" + fileName + "." + DateTime.Now.Ticks;
            // temp is another folder than the timer's Temp where names are case-sensitive.
            Directory.CreateDirectory(NoName.ApplicationPath + "\\temp");

            File.Copy(SrcFile, file, true);

            FileType = "TEMP";
        }
        else
        {
            if (file.IndexOf(":") < 0)
                file = NoName.ApplicationPath + "\\" + FileType + "\\" + fileName;
        }

        //为了避免窥探服务器上的文件,需要判断提取文件的目录                

        if (!Path.GetFullPath(file).ToLower().StartsWith(NoName.ApplicationPath.ToLower()))
            throw new Exception("未被授权的文件！(" + file + ")");

        Response.WriteFile(file);

        try
        {
            // After sending, only TEMP files inside temp are deleted, with exceptions: before a
            // fixed cutoff date, paths containing vip_cards are kept; on machines whose MAC
            // matches either listed value, zip files whose path contains _20 or _19 are kept. Any
            // deletion error is ignored.
            if (FileType?.ToUpper() == "TEMP" && Path.GetFullPath(file).ToLower().StartsWith(Path.GetFullPath(NoName.ApplicationPath + "\\temp\\").ToLower()))
            {
                if(DateTime.Now < new DateTime(2025, 3, 2) && file.IndexOf("vip_cards") >= 0)
                { }
                else if (base_function.GetMac() == "4C-CC-6A-B4-A3-B4" || base_function.GetMac() == "18-31-BF-6D-35-30")
                {
                    if (file.EndsWith(".zip") && (file.IndexOf("_20") > 0 || file.IndexOf("_19") > 0))
                    { }
                    else
                    {
                        File.Delete(file);
                    }
                }
                else
                {
                    File.Delete(file);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Removes dbo. from sql. With empty sql and a JSON-object parm, it runs parm's sql per section
    /// and merges the rows. Otherwise it runs sql once on the tenant-qualified vip_hmcx and returns
    /// a single string. The result always carries ReturnCode, and a failure to open a connection is
    /// reported as FAIL with errmsg.
    /// </summary>
    public void GetHmcxInfo()
    {
        string row = string.Empty;
        string sql = Request.Json.GetString("sql").Replace("dbo.","");
        string parm = Request.Json.GetString("parm");

        string ini = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
        List<string> sections = new List<string>() { "ServerConfig" };

        xdic result = new xdic();
        IForestConnection cnn = null;

        List<xdic> vip_hmcx = new List<xdic>();

        if (sql == string.Empty && parm.StartsWith("{"))
        {
            var data = xjson.to_object(parm) as xdic;

            sql = data.GetString("sql");

            // A non-empty centerid in cfg adds a second pass over CardServerInfo; outside puma
            // both passes use the same this.cnn.
            if (cfg.GetString("centerid") != string.Empty)
                sections.Add("CardServerInfo");

            foreach (var section in sections)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    cnn = new Jalmevik.Forest.HttpConnection();

                    try
                    {
                        cnn.Open(ini, section);
                    }
                    catch (Exception ex)
                    {
                        result["ReturnCode"] = "FAIL";
                        result["errmsg"] = ex.Message;

                        goto Exit;
                    }

                    cnn.Database = "db" + corpid;
                }
                else
                    cnn = this.cnn;

                List<xdic> rc = cnn.GetSQLJSon(sql);

                // Skips rows whose kd an earlier section already supplied, for example kd A,B then
                // A,C adds only C; duplicates within one section's result are kept.
                List<xdic> rd = rc.FindAll(item => !vip_hmcx.Exists(r1 => r1.GetString("kd") == item.GetString("kd")));

                vip_hmcx.AddRange(rd);
            }

            result["ReturnCode"] = "OK";
            result["Result"] = vip_hmcx;
        }
        else
        {
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                cnn = new Jalmevik.Forest.HttpConnection();

                try
                {
                    cnn.Open(ini, "ServerConfig");
                }
                catch (Exception ex)
                {
                    result["ReturnCode"] = "FAIL";
                    result["errmsg"] = ex.Message;

                    goto Exit;
                }

                cnn.Database = "db" + corpid;
            }
            else
                cnn = this.cnn;

            // Only the exact lowercase text " from vip_hmcx" is rewritten. For database db123456
            // it becomes from db123456.vip_hmcx vip_hmcx, and the alias keeps column references by
            // table name valid.
            sql = sql.Replace(" from vip_hmcx", string.Format(" from {0}.vip_hmcx vip_hmcx", cnn.Database));

            row = cnn.GetString(sql);

            result["ReturnCode"] = "OK";
            result["Result"] = row;
        }
    Exit:

        Write(xjson.to_string(result));
    }

    /// <summary>
    /// parm is parsed into jname, which is also the response. The puma module opens its own
    /// ServerConfig connection and switches to db plus CORPID, recording failures in jname. An
    /// empty card_id returns jname without a ReturnCode. Otherwise the matching return orders plus
    /// jname itself each have their sales lines collected into salesitems.
    /// </summary>
    public void GetOrderItems()
    {
        string parm = Request.Json.GetString("parm");

        string database = string.Empty;
        string token = string.Empty;
        string ls_corpid = string.Empty;

        xdic jname = null;
        IForestConnection cnn = null;
        List<xdic> rs;

        jname = xjson.to_object(parm) as xdic ;

        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = new HttpConnection();

            try
            {
                cnn.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "ServerConfig");
            }
            catch (Exception ex)
            {
                jname["ReturnCode"] = "FAIL";
                jname["errmsg"] = ex.Message;

                goto Exit;
            }

            token = "select message from unpointx.system_config where code='CORPID'";
            ls_corpid = cnn.GetString(token);

            if (ls_corpid == string.Empty)
            {
                jname["ReturnCode"] = "FAIL";
                jname["errmsg"] = "系统配置读取失败！";

                goto Exit;
            }

            cnn.Database = "db" + ls_corpid;
        }
        else
            cnn = this.cnn;

        if (jname.GetString("card_id") == string.Empty) { }
        else
        {
            // Selects the card's return orders from busdate onward that have parm equal to billid
            // and a status other than 100 or -1; the text values are escaped with SqlText.
            token = string.Format("select * from vip_orders where busdate>='{0}' and card_id='{1}' and resume='退货' and status not in (100,-1) and parm='{2}' ", 
                                                    jname.GetDateTime("busdate").ToString("yyyy-MM-dd HH:mm:ss"), 
                                                    SqlText(jname["card_id"]), 
                                                    SqlText(jname["billid"]));

            rs = cnn.GetSQLJSon(token);
            // jname is added last so that the original order's own lines are fetched too; it needs
            // busdate, receipt and posid for that.
            rs.Add(jname);

            List<xdic> detail = new List<xdic>();

            foreach (var row in rs)
            {
                // Selects that day's lines for the receipt and posid, from the busdate date up to
                // but excluding the next day through date_add, with state -1 for the return type
                // and 1 otherwise; the three listed types are excluded.
                token = string.Format("select sell_waste_all.*,(case when type='退货' then -1 else 1 end) as state from sell_waste_all where selldate>='{0}' and selldate<date_add('{0}',interval 1 day) and receipt='{1}' and posid='{2}' and type not in ('作废','删除','清除') ", row.GetDateTime("busdate").ToString("yyyy-MM-dd"), SqlText(row["receipt"]), SqlText(row["posid"])); 

                List<xdic> rows = cnn.GetSQLJSon(token);
                detail.AddRange(rows);

                // Replace swaps every occurrence of the table name, including the select list, so
                // the same query then runs against sell_waste_day.
                token = token.Replace("sell_waste_all", "sell_waste_day");
                rows = cnn.GetSQLJSon(token);
                detail.AddRange(rows);
            }

            jname["ReturnCode"] = "OK";
            jname["salesitems"] = detail;
        }

    Exit:
        Write(xjson.to_string(jname));
    }

    /// <summary>
    /// Converts the value to a string, then doubles backslashes and single quotes, for example
    /// O'B\x becomes O''B\\x, for use inside the single-quoted literals of GetOrderItems.
    /// </summary>
    static string SqlText(object value)
    {
        return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
    }
}
