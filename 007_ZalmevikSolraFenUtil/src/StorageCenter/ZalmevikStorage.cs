using System;
using System.Data;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
    /// <summary>
    /// The data set a storage connection fills: one table per kind of entry (Zones, Users, Groups,
    /// Computers), each row naming its entry and the zone it belongs to.
    /// </summary>
    [Serializable]
    public class ZalmevikStorage : DataSet
    {
        public ZalmevikStorage()
        {
            DataSetName = "ZalmevikStorage";
            DataTable zones = AddTable("Zones");
            // A zone row gets its ID as soon as it is created, so its children can point at it.
            DataColumn zoneId = zones.Columns.Add("ZoneID", typeof(int));
            zoneId.AutoIncrement = true;
            zoneId.AutoIncrementSeed = 1;
            zones.PrimaryKey = new DataColumn[] { zoneId };
            AddTable("Users");
            AddTable("Groups");
            AddTable("Computers");
        }

        private DataTable AddTable(string name)
        {
            DataTable table = Tables.Add(name);
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("DisplayName", typeof(string));
            table.Columns.Add("DistinguishedName", typeof(string));
            table.Columns.Add("parentID", typeof(int));
            return table;
        }
    }
}
