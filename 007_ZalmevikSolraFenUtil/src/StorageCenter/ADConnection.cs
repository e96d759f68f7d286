using System;
using System.Text;
using System.DirectoryServices;
using System.Data;
using Zalmevik.SolraFen.Util.AD;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
    using DirectoryServices = Zalmevik.SolraFen.Util.AD.DirectoryServices;

    public class ADConnection : Connection, IConnection, IDisposable, ICloneable
    {
        #region constructor
        public ADConnection()
        {}

        public ADConnection(string server, string username, string password)
        {
            this.m_StorageType = StorageTypes.ActiveDirectory;
            this.m_server = server;
            this.m_username = username;
            this.m_password = password;
        }
        #endregion

        public object Clone()
        {
         return new ADConnection()  {
            Server = this.m_server,
            UserName = m_username,
            Password = this.m_password,
            }; 
        }

        #region public paths
        private string GetLDAPHeader()
        {
            StringBuilder path = new StringBuilder("LDAP://");
            if (m_server != null && m_server != String.Empty)
            {
                path.Append(m_server);
                path.Append("/");
            }
            return path.ToString();
        }

        /// <summary>
        ///  Using Root to look up shcmea
        /// </summary>
        /// <returns>Root DirectoryEntry</returns>
        public DirectoryEntry GetRootDse() 
        {
            string header = GetLDAPHeader();
            DirectoryEntry root = new DirectoryEntry(header + @"RootDSE", m_username, m_password);
            return root;
        }

        public DirectoryEntry GetConfigurationContainer()
        {
            // The RootDSE entry is disposed when this method returns. Only the naming-context
            // string read from it is used for the returned entry.
            using (DirectoryEntry root = GetRootDse())
            {
                string header = GetLDAPHeader();
                string config = (string)root.GetProperties("configurationNamingContext").Value;
                return DirectoryServices.GetDirectoryEntryNoBind(header + config,
                            this.m_username,
                            this.m_password);
            }
        }
        
        public DirectoryEntry GetSchemaContainer()
        {
            using (DirectoryEntry root = GetRootDse())
            {
                string header = GetLDAPHeader();
                string schema = (string)root.GetProperties("schemaNamingContext").Value;
                return DirectoryServices.GetDirectoryEntryNoBind(header + schema,
                            this.m_username,
                            this.m_password);
            }
        }
        #endregion


        public override void SaveEntry()
        {
        }

        public override void SaveEntry(DataSet ds)
        {
        }

        #region operations on storage datasets and storage objects
        

		//
		// Summary:
		//     Check if the given DirectoryEntry object is created by hidden 
		//	   schema attribute.
		//
		// Parameters:
		//   myDirectoryEntry:
		//     System.DirectoryServices.DirectoryEntry contains a system entity.
		//
		// Returns:
		//     true if the given DirectoryEntry is belong to hidden schema attribute.
		//
		// Remarks
		//	   A few of DirectoryEntry has been implicitly hidden from AD/DS

        public bool CheckDisplayName(DirectoryEntry myDirectoryEntry)
        {
            string strInfo;
            strInfo = GetPropertyAttributeValue(myDirectoryEntry.Properties, "displayName");

            // A missing displayName comes back as the empty string, so this returns false instead
            // of throwing.
            if (strInfo.StartsWith("$Cims"))
                return true;
            else
                return false;
        }

        public static string GetPropertyValue(PropertyValueCollection property)
        {
            return GetPropertyValue(property, string.Empty);
        }

		public static string GetPropertyValue(PropertyValueCollection property,
                      string defaultValue)
		{
			string result = defaultValue;
			if (property != null && property.Count > 0 && 
					property.Value != null)
			{
				result = property.Value.ToString();
			}
			return result;
		}

        public static string GetPropertyAttributeValue(System.DirectoryServices.PropertyCollection property, string AttributeName)
        {
            return GetPropertyAttributeValue(property, AttributeName, string.Empty);
        }

		public static string GetPropertyAttributeValue(System.DirectoryServices.PropertyCollection property,
                      string AttributeName, string defaultValue)
		{
			string result = defaultValue;
			// Only an empty collection gets the default value. A null collection throws on Count,
			// and an attribute that is present but empty also yields the default because its Value
			// is null.
			if (property != null && 
					property.Count > 0 && 
					property[AttributeName].Value != null)
			{
				result = property[AttributeName].Value.ToString();
			}
			return result;
		}

        //
		// Summary:
		//     Creates a dataset filled with data from the given AD/DS entry.
		//
		public ZalmevikStorage DirectoryEntryToDataSet(DirectoryEntry myDirectoryObject)
        {
            ZalmevikStorage cds = new ZalmevikStorage();
            DirectoryEntryToDataSet(myDirectoryObject, cds, 1);
            return cds;
        }

        //
		// Summary:
		//     Creates datasets containing data from our storage.
		//     
		// Parameters:
		//   myDirectoryObject:
		//     System.DirectoryServices.DirectoryEntry contains a system entity.
		//
		// Returns:
		//     Datasets filled with data from AD/DS directory.
		//
		// Remarks
		//	   Creates a datasets containing all the data passed to it from the AD/DS.
		//	   
		public ZalmevikStorage DirectoryEntryToDataSet(DirectoryEntry myDirectoryObject, ZalmevikStorage myDataSet)
		{
            DirectoryEntryToDataSet(myDirectoryObject, myDataSet, 1);
            return myDataSet;
        }
        
        //
		// Summary:
		//     Creates datasets containing data from our storage.
		//     
		// Parameters:
		//   myDirectoryObject:
		//     System.DirectoryServices.DirectoryEntry contains a system entity.
		//     
		//   myDataSet:
		//     System.Data.DataSet contatins overall storage information.
		//   
		//   parentID:
		//     The ID of the parent 
		//
		// Returns:
		//     Datasets filled with data from AD/DS directory.
		//
		// Remarks
		//	   Creates a datasets containing all the data passed to it from the AD/DS.
		//
        public ZalmevikStorage DirectoryEntryToDataSet(DirectoryEntry myDirectoryObject, ZalmevikStorage myDataSet,
                                          int parentID)
		{
            string type, name;
            ZalmevikStorage cds = myDataSet;
            string dn = GetPropertyAttributeValue(myDirectoryObject.Properties, "displayName");
            
            // Only entries whose displayName starts with "$Cims" and has a known type become rows.
            // Every other entry is still walked for its children.
            if (dn.StartsWith("$Cims"))
            {
                type = getTypeFromDisplayName(dn);
                if (type.Length > 0)
                {
                    name = GetValueFromDNComponent(myDirectoryObject.Name);

                    DataRow drow = cds.Tables[type].NewRow();
                    int rowParentID = parentID;

                    if (type == "Zones")
                    {
                        // The zone row's own ZoneID becomes the parent of everything below it.
                        // This relies on the ZoneID column producing a value as soon as NewRow is
                        // called.
                        parentID = (int)drow["ZoneID"];
                    }
                    drow["Name"] = name;
                    drow["DisplayName"] = dn;
                    string strDN = GetPropertyAttributeValue(myDirectoryObject.Properties, 
                                             "DistinguishedName");
                    drow["DistinguishedName"] = DirectoryServices.GetCanonicalNameFromDN(strDN);
                    // Every row, a zone row too, records the parentID handed down from the nearest
                    // zone above it; with no zone above, the starting value of 1.
                    drow["parentID"] = rowParentID;
                    cds.Tables[type].Rows.Add(drow);
                }
            }

            // The walk is recursive and depth-first, and every child is bound in turn. Very deep
            // trees mean deep recursion, and the child entries are not disposed here.
            foreach (DirectoryEntry child in myDirectoryObject.Children)
            {
                cds = DirectoryEntryToDataSet(child, cds, parentID);
            }
            return cds;
        }
        #endregion

        public override void Load()
        {
        }
        #region IDisposable Members

        public void Dispose()
        {
            // Calling Dispose always throws, so a using block around an ADConnection throws when
            // it exits.
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
