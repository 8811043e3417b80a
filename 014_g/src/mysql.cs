/*
 * Adapts the xda base to MySQL by supplying MySqlConnection and MySqlDataAdapter objects through
 * the overridden factory methods; the string constructor opens the connection straight away.
 */
using System.Data.Common;
using System.Xml.XPath;

using MySql.Data;
using MySql.Data.MySqlClient;

namespace g
{
    public class mysql : xda
    {
		/// <summary>
		/// LAST_INSERT_ID() reports the auto-increment id last generated on the connection that
		/// get_int32 runs the query on.
		/// </summary>
		public override int LastInsertID { get { return get_int32("SELECT LAST_INSERT_ID()"); } }

        public mysql()
        {
        }

        /// <summary>
        /// The default connection: connection string "default" of the program's .config file.
        /// </summary>
        public static mysql cnn()
        {
            return new mysql(xapiwin.cnnstr("default"));
        }

        public mysql(string cnnstr)
            : this()
        {
            Open(cnnstr);
        }

		protected override DbConnection GetConnection()
		{
			return new MySqlConnection();
		}

		protected override DbDataAdapter GetDataAdapter(DbCommand command)
		{
			return new MySqlDataAdapter(command as MySqlCommand);
		}
    }
}
