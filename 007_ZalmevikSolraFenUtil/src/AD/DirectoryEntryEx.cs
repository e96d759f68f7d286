/*
 * Subclass of DirectoryEntry whose constructors adjust the bind flags, and whose static helpers
 * each run one directory operation on any DirectoryEntry and trace the elapsed milliseconds
 * measured with DateTime.Now. The flag changes happen after the base constructor runs and are
 * layered: the public constructor may add ServerBind, then both constructors add Secure and
 * Sealing unless the bind is anonymous. Exists turns three specific bind failures into false, and
 * Invoke rethrows the inner exception of a reflection failure.
 */
using System;
using System.DirectoryServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace Zalmevik.SolraFen.Util.AD
{
    /// <summary>
    /// DirectoryEntry that adds signing and encryption when ZalmevikSettings.EncryptData is on. Its
    /// static helpers wrap common calls with timing trace output.
    /// </summary>
    public class DirectoryEntryEx : DirectoryEntry
    {
        #region Constructors
        /// <summary>
        /// Takes explicit flags. Example: with EncryptData on, passing Secure|ServerBind gives
        /// Secure|ServerBind|Sealing; if Anonymous is among the flags, they are kept exactly as
        /// passed.
        /// </summary>
        internal DirectoryEntryEx(String path, string username, string password,
            AuthenticationTypes authenticationType)
            : base(path, username, password, authenticationType)
        {
            if (ZalmevikSettings.EncryptData && ((authenticationType & AuthenticationTypes.Anonymous) == 0))
            {
                authenticationType = authenticationType |
                                     AuthenticationTypes.Secure |
                                     AuthenticationTypes.Sealing;
            }

            // Assigned after the base constructor so that the final value includes any added
            // flags.
            AuthenticationType = authenticationType;
        }

        public DirectoryEntryEx(String path, string username, string password)
            : base(path, username, password)
        {
            string server = DirectoryServices.GetServer(path);
            string domainName = null;
            // A domain name is derived only from paths that contain a DC= component and no WKGUID=
            // binding, both checked case-insensitively. Otherwise it stays null and ServerBind is
            // never added.
            if (path != null && path.ToLower().IndexOf("dc=") >= 0 && path.ToLower().IndexOf("wkguid=") < 0)
            {
                domainName = DirectoryServices.GetDomainNameFromDN(path);
            }

            //if the server has a domain name and the server is not the in the same domain as the path
            //this will throw an exceptio.Need to disallow this.
            if (!String.IsNullOrEmpty(server) && !String.IsNullOrEmpty(domainName) &&
                   (String.Compare(server, domainName, true) != 0))
            {
                // ServerBind is added when the path names a server that differs, ignoring case,
                // from the domain name taken from its DN. A path without a server leaves the flags
                // unchanged.
                this.AuthenticationType = this.AuthenticationType |
                                    AuthenticationTypes.ServerBind;
            }

            // Runs after the ServerBind step so that both additions combine on the same value.
            if (ZalmevikSettings.EncryptData && ((AuthenticationType & AuthenticationTypes.Anonymous) == 0))
            {
                AuthenticationType = AuthenticationType |
                                     AuthenticationTypes.Secure |
                                     AuthenticationTypes.Sealing;
            }
        }
        #endregion


        #region Wrapper Methods
        /// <summary>
        /// The timed span covers only the Properties indexer lookup. Because DateTime.Now has
        /// coarse resolution, very short calls can report 0 ms.
        /// </summary>
        public static PropertyValueCollection GetProperties(DirectoryEntry de, string propertyName)
        {
            DateTime beginTime = DateTime.Now;

            PropertyValueCollection properties = de.Properties[propertyName];

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: Load property '{0}' on Entry '{1}' [Time: {2} (ms)].", propertyName, de.Path, deltaTime.TotalMilliseconds.ToString());

            return properties;
        }

        public static ResultPropertyValueCollection GetProperties(SearchResult result, string propertyName)
        {
            //The call to Trace.Verbose causes the property collection
            //to be iterated which causes extra work by the system.  Just
            //leave the logging out in this case since the time to load
            //a property in this case is miniscule.

            return result.Properties[propertyName];
        }

        /// <summary>
        /// The trace is written only when CommitChanges returns; an exception skips it and
        /// propagates unchanged. The other timed wrappers follow the same pattern.
        /// </summary>
        public static void CommitChanges(DirectoryEntry de)
        {
            DateTime beginTime = DateTime.Now;

            de.CommitChanges();

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: CommitChanges on Entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());
        }

        /// <summary>
        /// Removes the entry through its parent's child collection, so this needs the Parent object
        /// of de.
        /// </summary>
        public static void Remove(DirectoryEntry de)
        {
            DateTime beginTime = DateTime.Now;

            de.Parent.Children.Remove(de);

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: Remove Child entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());
        }

        public static void RefreshCache(DirectoryEntry de)
        {
            DateTime beginTime = DateTime.Now;

            de.RefreshCache();

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: RefreshCache on Entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());
        }

        /// <summary>
        /// Reloads only the named attributes instead of the whole property cache.
        /// </summary>
        public static void RefreshCache(DirectoryEntry de, params string[] propertyNames)
        {
            DateTime beginTime = DateTime.Now;

            de.RefreshCache(propertyNames);

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: RefreshCache on Entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());
        }

        /// <summary>
        /// Removes the entry together with all of its children in one call.
        /// </summary>
        public static void DeleteTree(DirectoryEntry de)
        {
            DateTime beginTime = DateTime.Now;

            de.DeleteTree();

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            Trace.Verbose("Directory Access: DeleteTree on Entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());
        }

        /// <summary>
        /// Creates the entry without binding, then reads NativeObject to force the bind; a
        /// successful bind means the object exists.
        /// </summary>
        public static bool Exists(string path)
        {
            DateTime beginTime = DateTime.Now;

            bool result = false;
            DirectoryEntry de = DirectoryServices.GetDirectoryEntryNoBind(path);

            try
            {
                if (de.NativeObject != null)
                {
                    result = true;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // These three COM error codes yield false. Any other COMException is rethrown, and
                // other exception types pass through untouched.
                if ((ex.ErrorCode != unchecked((int)0x80072030))
                    &&
                    (ex.ErrorCode != unchecked((int)0x80070003))
                    &&
                    (ex.ErrorCode != unchecked((int)0x800708AC)))
                {
                    throw;
                }

                result = false;
            }
            finally
            {
                // Disposed in every case: when the bind succeeds, when it fails with a listed
                // code, and when the exception is rethrown.
                de.Dispose();
            }

            DateTime endTime = DateTime.Now;
            TimeSpan deltaTime = endTime.Subtract(beginTime);
            // Reached only when nothing was rethrown, so probes that end in an exception are not
            // traced.
            Trace.Verbose("Directory Access: Exists on Entry '{0}' [Time: {1} (ms)].", de.Path, deltaTime.TotalMilliseconds.ToString());

            return result;
        }

        /// <summary>
        /// Calls an ADSI method by name and traces its timing only on success. A
        /// TargetInvocationException is replaced by its inner exception, and any other exception
        /// propagates as is.
        /// </summary>
        public static object Invoke(DirectoryEntry de, string methodName, params object[] args)
        {
            try
            {
                DateTime beginTime = DateTime.Now;
                object result = de.Invoke(methodName, args);
                DateTime endTime = DateTime.Now;
                TimeSpan deltaTime = endTime.Subtract(beginTime);
                Trace.Verbose("Directory Access: Invoke({0}), '{1}' [Time: {2} (ms)].", methodName, de.Path, deltaTime.TotalMilliseconds.ToString());
                return result;
            }
            catch (TargetInvocationException e)
            {
                //Make the stack trace viewable to the uesr
                throw e.InnerException;
            }
        }
        #endregion
    }
}
