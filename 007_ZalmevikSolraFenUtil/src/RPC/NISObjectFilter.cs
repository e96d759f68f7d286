using System.Text.RegularExpressions;
using System.Collections;


namespace Zalmevik.SolraFen.Util.RPC
{
    /// <summary>
    /// NISObjectFilter class to return desired NIS objects
    //  e.g,
    /// you want to export all the NIS passwd records whose username starts
    /// a lowercase 'z'
    /// 
    /// Call
    /// objFilter.includePattern = "^z" ;
    /// objFilter.excludePattern=null ;
    /// objFilter.exclude= null;
    /// object objNisMasterObjectLoader.ExportObjects(NisMasterObjectType.PASSWD)
    /// 
    /// If you want to export all the non root NIS accounts with a gross id
    /// over 500 excluding the NIS account named "bogusaccount" and "anotheraccount".
    /// 
    /// call
    /// 
    /// objFilter.includePattern =null;
    /// objFilter.excludePattern = "(root)|gid:(\\d{4,}))";
    /// string [] entriesToExclude =  "bogusaccount" ,"anotheraccount" 
    /// objFilter.ExcludedEntries = entriesToExclude ;
    /// objNisMasterObjectLoader.ExportObjects(NisMasterObjectType.PASSWD)
    /// </summary>



    public class NISObjectFilter
    {
        //Only include pattern 
        //e.g., objFilter.includePattern ="^z"   ;//all accounts begin with letter 'z'

        protected string m_includePattern;
        //Exclude pattern
        // e.g.,objFilter.excludePattern = "uid:(root)"  //exclude all root accounts

        protected string m_excludePattern;

        //Explicit entries
        //e.g.,objFilter.excludedEntries = ["someuser"] //All accounts but "someuser" will be exported
        protected string[] m_excludedEntries;


        public string IncludePattern
        {
            get
            {
                return m_includePattern;
            }

            set
            {
                m_includePattern = value;
            }
        }


        public string ExcludePattern
        {
            get
            {
                return m_excludePattern;
            }

            set
            {
                m_excludePattern = value;
            }
        }

        public string[] ExcludedEntries
        {
            get
            {
                return m_excludedEntries;
            }

            set
            {
                // Null is stored as an empty array, so the getter never returns null after a set.
                // Before any set, though, the field is still null.
                if (value == null)
                {
                    // create a empty array do not check null everywhere
                    m_excludedEntries = new string[0];
                }
                else
                {
                    m_excludedEntries = value;
                }
            }
        }


        /// <summary>
        /// Filter the objects in the hashtable by the desired rules.
        /// </summary>
        /// <param name="objects">A hashtable with NIS object</param>
        /// <returns></returns>
        public ICollection Filter(Hashtable objects)
        {
            // Null input returns null, not an empty collection.
            if (objects == null)
                return null;

            // A shallow copy: removals never touch the caller's table, but the values are the same
            // objects.
            Hashtable dataHash = new Hashtable(objects);

            // remove explicitly excluded entries
            if (ExcludedEntries != null && ExcludedEntries.Length > 0)
            {
                foreach (string e in ExcludedEntries)
                {
                    // Exact, case-sensitive key match by default; names not in the table are
                    // ignored.
                    dataHash.Remove(e);
                }
            }

            // Iterates the original table because the copy is being modified, and removing from a
            // Hashtable while enumerating it would throw.
            foreach (string key in objects.Keys)
            {
                // remove entries if not in include pattern
                if (IncludePattern != null)
                {
                    // Regex.Match searches anywhere in the key unless the pattern is anchored. For
                    // example, "^z" keeps "zeke" but "z" also keeps "liz". An invalid pattern
                    // throws ArgumentException.
                    if (!Regex.Match(key, IncludePattern).Success)
                    {
                        dataHash.Remove(key); // remove each property
                        // Skips the exclude test because the key is already gone.
                        continue;
                    }
                }

                // remove entries specified in exclude pattern
                if (ExcludePattern != null)
                {  // include all the keys they are not excluded
                    if (Regex.Match(key, ExcludePattern).Success)
                    {
                        dataHash.Remove(key);
                    }
                }
            }
            // The Values view of the filtered copy. Its order follows hashing, not insertion.
            return dataHash.Values;
        }

    } /* NISObjectFilter */

}
