/*
 * Adapts the shared SQL connection base to SQLite: it supplies SQLite connection and adapter
 * objects, builds the connection string from a database file path, and answers schema questions by
 * querying sqlite_master. Lookups place their arguments inside quoted literals escaped by
 * EscapeLiteral. ExecuteSQLFile runs a script line by line inside one transaction.
 */
using System;
using System.Threading;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using Jalmevik.Data;

namespace Jalmevik.Forest {
    public class SQLiteDBConnection : SQLDbConnection {
        private string sqlitedbfile;

        public SQLiteDBConnection() : base() {
            this.DBMS = "SQLite";
            this.ConnectionType = "OLEDB";
        }

        public override string DBFile {
            get { return sqlitedbfile; }
            set {
                sqlitedbfile = value;
                // SQLite's native library opens the file itself, out of reach of Mono's
                // MONO_IOMAP: the callers' backslash paths get the platform's separator.
                this.ConnectionString = "data source=" + (sqlitedbfile == null ? null : sqlitedbfile.Replace('\\', Path.DirectorySeparatorChar));
            }
        }

        protected override DbConnection GetConnection() {
            return new SQLiteConnection();
        }

        protected override DbDataAdapter GetDataAdapter(DbCommand command) {
            // The as cast yields a null command for the adapter when the command passed in is not
            // a SQLiteCommand.
            return new SQLiteDataAdapter(command as SQLiteCommand);
        }

        public bool ExistsObject(string name) {
            return this.ExistsObject(name, "TABLE");
        }

        public override bool ExistsObject(string name, string type) {
            string sql = string.Empty;
            // The name is matched case-insensitively by upper-casing both sides, so "Stand"
            // matches a table stored as "STAND" or "stand"; the type goes through LIKE.
            sql = string.Format("select name from sqlite_master where type like '{0}' and upper(name) = '{1}'", EscapeLiteral(type), EscapeLiteral(name.ToUpper()));
            return Exists(sql);
        }
        
        public virtual void CompressDatabase() {
            this.Execute("VACUUM");
        }
   
        public override bool TBColumnExists(string tbname, string colname) {
            string ret = string.Empty;
            string sql = string.Empty;
            colname = EscapeLiteral(colname.Trim());
            tbname = EscapeLiteral(tbname.Trim());


            // The table name must equal the trimmed input in its given, upper or lower case, and
            // the column is found by searching the table's CREATE text for the name followed by a
            // space; for "Age" the patterns are '%Age %', '%AGE %' and '%age %'.
            sql = string.Format(@"select sql from sqlite_master 
                        where type='table' and (name='{0}' or name='{1}' or name='{2}') 
                            and (sql like '%{3} %' or sql like '%{4} %' or sql like '%{5} %')",
                                     tbname,tbname.ToUpper(),tbname.ToLower(),
                                     colname,colname.ToUpper(),colname.ToLower());
            
            ret = GetString(sql);
            return (ret!=string.Empty);
        }

        public override bool ExecuteSQLFile(string SQLFile) {
            if (!File.Exists(SQLFile)) {
                return false;
            }

            DbTransaction tran = BaseConnection.BeginTransaction();
            DbCommand command = BaseConnection.CreateCommand();
            command.Transaction = tran;
            command.CommandType = CommandType.Text;

            using (StreamReader SQLFileReader = new StreamReader(SQLFile)) {
                try {
                    string execstmt;
                    // Each non-empty line is sent as one whole statement, so a statement spanning
                    // several lines is split at each line break.
                    while ((execstmt = SQLFileReader.ReadLine()) != null) {
                        if (execstmt.Length == 0) continue;
                        command.CommandText = execstmt;
                        command.ExecuteNonQuery();                      
                    }

                    //将执行SQLite的操作时间延长，即睡眠200ms，这样才能真正将SQLite中的操作。
                    //不然导入完就退出。
                    Thread.Sleep(200);
                    tran.Commit();
                } catch (Exception ex) {
                    // A failing statement undoes every earlier line of the file, and the error is
                    // rethrown wrapped as the inner exception.
                    tran.Rollback();
                    throw new Exception("", ex);
                }
            }
            return true;
        }

        private static string EscapeLiteral(string value) {
            // Doubling single quotes keeps a value inside its SQL literal, so O'Neil becomes
            // O''Neil; null passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }
    } //end class
} //end namespace
