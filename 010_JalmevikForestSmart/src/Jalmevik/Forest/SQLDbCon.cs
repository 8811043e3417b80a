/*
 * Local database connection class that inherits all of its behaviour from Jalmevik.Data.SQLite and
 * adds nothing.
 */
using System.Windows.Forms;

namespace Jalmevik.Forest
{
    internal class SQLDbCon:Jalmevik.Data.SQLite
    {
        public SQLDbCon()
        {
        }
    }
}
