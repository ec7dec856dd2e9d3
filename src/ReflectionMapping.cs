/*
 * Loads every row of the DP_FSYSB mapping table into memory when constructed and answers lookups
 * by id and service type. A serviceType of "*" matches any requested type. Call Assemble again to
 * pick up table changes.
 */
using System.Collections.Generic;
using System.Data;

using Smis.Common;

namespace Smis.Server.Service
{
    public class Mapping
    {
        public string bcid;
        public string serviceType;
        public string description;
        public string fileName;
        public string className;
    }

    public class ReflectMapping
    {
        private List<Mapping> bcList;
        private IDataAccessor dataAccessor;

        public ReflectMapping(IDataAccessor da)
        {
            dataAccessor = da;
            bcList = new List<Mapping>();
            Assemble();
        }
        public void Assemble()
        {
            if (dataAccessor == null) throw new SmisException("数据库访问者没有初始化!", "SmisServer.ReflectMapping");
            // Clearing first makes a reload replace the list rather than append to it; a DBNull in
            // any of the five columns makes its string cast throw.
            bcList.Clear();
            DataTable table = dataAccessor.GetDataTable("DP_FSYSB", "", "");
            foreach (DataRow row in table.Rows)
            {
                Mapping map = new Mapping();
                map.bcid = (string)row["BCID"];
                map.serviceType = (string)row["SERVICETYPE"];
                map.description = (string)row["DESCRIPTION"];
                map.fileName = (string)row["FILENAME"];
                map.className = (string)row["CLASSNAME"];

                bcList.Add(map);
            }
        }
        /// <summary>
        /// Returns the first entry, in table order, whose bcid equals id and whose serviceType is
        /// "*" or type, or null when none matches; if both a "*" row and an exact row exist,
        /// whichever was read first wins.
        /// </summary>
        public Mapping GetById(string id,string type)
        {
            Mapping map = null;
            foreach (Mapping m in bcList)
            {
                if ((m.bcid == id) && ((m.serviceType =="*")|| (m.serviceType == type)))
                {
                    map = m;
                    break;
                }
            }
            return map;
        }
    }
}
