namespace Jalmevik
{
    public static class ServerInfo
    {
        /// <summary>
        /// Fixed address; unlike the two below, it is not read from xcfg.json.
        /// </summary>
        public static string ElephantHost { get; } = "http://dc.service.example:3000";
        // The vendor's cloud: settings vendor.apihost and vendor.api in xcfg.json, the real hosts by default.
        public static string ApiHost { get; } = g.xcfg.Default.GetString("vendor.apihost", "http://api2.service.example:3000");
        public static string VendorApi { get; } = g.xcfg.Default.GetString("vendor.api", "http://api.vendor.example");
    }
}
