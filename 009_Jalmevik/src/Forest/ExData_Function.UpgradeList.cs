using System.Collections.Generic;

namespace Jalmevik.Forest
{
    // DBUpgradeSQL, moved here from 005's ExData_Function copy (which stays out of the build):
    // the columns that Maxpos adds to an older database.
    public partial class ExData_Function
    {
        /// <summary>
        /// 数据库更新结构
        /// </summary>
        public List<DbTable> DBUpgradeSQL()
        {
            DbTable db = new DbTable();
            List<DbTable> list_db = new List<DbTable>();
            db.name = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_type' and column_name='birth_config'";
            db.CreateSQL = "alter table vip_type add BIRTH_CONFIG VARCHAR(30) NULL";
            list_db.Add(db);
            return list_db;
        }
    }
}
