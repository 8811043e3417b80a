/*
 * Fills a DataWindow from a SQL query run on a SQLDbConnection, by importing the result as text.
 */
using System;
using System.Data;
using Sybase.DataWindow;
using Jalmevik.Data;
using Jalmevik;

namespace Jalmevik.Forest
{
    public class n_local_datawindow : n_dwobject
    {
        public int RetrieveData(SQLDbConnection sqlconn)
        {
            return this.RetrieveData(sqlconn, "");
        }
        /// <summary>
        /// A non-empty filter is added to is_sql as a WHERE condition. A filter starting with
        /// "select" replaces the whole query. The connection must be a TalderexDbConnectionBase,
        /// and the method always returns 1.
        /// </summary>
        public int RetrieveData(SQLDbConnection sqlconn, string ls_sqlwhere)
        {
            string sql = this.is_sql;
            if (ls_sqlwhere != string.Empty) sql = base_function.gf_add_where(this.is_sql, ls_sqlwhere);
            if (ls_sqlwhere.ToLower().Trim().StartsWith("select")) sql = ls_sqlwhere;

            sql = sqlconn.FormatSQLSyntax(sql);
            IDataReader reader = null;
            reader = ((Jalmevik.Data.TalderexDbConnectionBase)sqlconn).GetReader(sql);
            string text = sqlconn.ConvertToText(reader, "");
            reader.Close();

            // Redraw stays off while Reset and ImportString run; an empty result leaves the window
            // cleared.
            this.SetRedrawOff();
            this.Reset();
            if (text != string.Empty)
            {
                this.ImportString(text, FileSaveAsType.Text);
            }
            this.SetRedrawOn();

            return 1;
        }
    }
}
