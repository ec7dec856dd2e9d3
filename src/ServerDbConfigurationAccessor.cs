/*
 * Reads and writes configuration values kept in the B_CZCS table and grouped by a zmlm name.
 * LoadConfiguration gathers values for one or more groups under keys of the form group.CSDM.
 * SaveDBConfiguration changes one value and writes the table back.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Smis.Common;
using Smis.Core;

namespace Smis.Server.Service
{
    public class ServerDbConfigurationAccessor : IDbConfigurationAccessor
    {
        private IDataAccessor dataAccessor;
        public ServerDbConfigurationAccessor(IDataAccessor da)
        {
            dataAccessor = da;
        }
        #region IDbConfigurationAccessor 成员

        public SortedList<string, string> LoadConfiguration(string zmlm)
        {
            SortedList<string, string> conf = new SortedList<string, string>();
            // Groups are comma-separated, so "A,B" yields keys like "A.x" and "B.y", with any
            // spaces kept as part of the name; naming a group twice makes SortedList.Add throw on
            // the duplicate keys.
            string[] zmlm_id_split = zmlm.Split(',');
            DataTable table = dataAccessor.GetDataTable("B_CZCS", "", "PK");
            for (int i = 0; i < zmlm_id_split.Length; i++)
            {
                // Doubling single quotes keeps a name that contains one valid inside the filter
                // expression.
                DataRow[] rows = table.Select("zmlm='" + zmlm_id_split[i].Replace("'", "''") + "'", "CSDM");
                foreach (DataRow r in rows)
                {
                    conf.Add(zmlm_id_split[i]+"." +(string)r["CSDM"], (string)r["CSZ"]);
                }
            }
            return conf;
        }
        public bool SaveDBConfiguration(string zmlm, string key, string value)
        {
            bool b = true;
            DataTable table = dataAccessor.GetDataTable("B_CZCS", "", "");
            try
            {
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    // Only the first row matching both the key and the group is changed. When no
                    // row matches, the table is still written and true is returned; any exception
                    // gives false.
                    if ((table.Rows[i]["CSDM"].ToString() == key)
                        && (table.Rows[i]["ZMLM"].ToString() == zmlm))
                    {
                        table.Rows[i]["CSZ"] = value;
                        break;
                    }
                }
                dataAccessor.UpdateDB(false, table);
            }
            catch { b = false; }
            return b;
        }
        #endregion
    }
}
