using System;

namespace Zalmevik.SolraFen.Util.ActiveDirectory
{
    /// <summary>
    /// A credential in the database.
    /// </summary>
    public class Credential
    {
        #region Public Properties

        /// <summary>
        /// The name of the user associated with this credential.
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// The scope of the credential.
        /// </summary>
        public CredentialScope Scope { get; private set; }

        /// <summary>
        /// The name of the private object (group, system) OR auth provider.
        /// </summary>
        public string ScopeName { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts a Credential to an AD Connection to the server
        /// specified. Only a few properties are copied over:
        /// <list type="">
        /// <item>UserName</item>
        /// <item>Password</item>
        /// </list>
        /// </summary>
        public AD.Connection ToConnection(String server)
        {
            // Only the user name and password reach the connection; Scope and ScopeName are
            // dropped, so the connection cannot tell which scope the credential came from.
            AD.Connection conn = new AD.Connection(server, UserName, Password);
            return conn;
        }

        #endregion


        #region Utilities

        /// <summary>
        /// Create a credential in the given scope. No error checking
        /// is performed, so validate any data you're getting from any
        /// source before calling this.
        /// </summary>
        internal static Credential Create(
            CredentialScope scope,
            String name,
            String username,
            String password)
        {
            // Values are stored exactly as given, so a null or empty user name or password is kept
            // and passed on to any later connection.
            Credential credential
                = new Credential()
                {
                    UserName = username,
                    Password = password,
                    Scope = scope,
                    ScopeName = name
                };

            return credential;
        }

        /// <summary>
        /// Private so that Create is the only way to build a credential outside this class.
        /// </summary>
        private Credential()
        {
        }

        /// <summary>
        /// Internal so callers outside the assembly cannot read the password; ToConnection is their
        /// only route to using it.
        /// </summary>
        internal String Password { get; private set; }

        /// <summary>
        /// Replaces the user name and password of this credential.
        /// </summary>
        internal void Update(String newUserName, String newPassword)
        {
            // Scope and ScopeName stay the same, so the credential keeps its place while its login
            // changes.
            UserName = newUserName;
            Password = newPassword;
        }

        #endregion
    }
}
