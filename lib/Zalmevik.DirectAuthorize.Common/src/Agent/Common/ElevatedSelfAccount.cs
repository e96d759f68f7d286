using System;
using System.Collections.Generic;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Runs as the user itself, with extra groups.
    /// </summary>
    [Serializable]
    public class ElevatedSelfAccount : ElevatedAccount
    {
        public List<SerializableSid> AdditionalGroupList { get; set; }

        /// <summary>
        /// Never returns null: a missing list yields a fresh empty list, so adding to it leaves
        /// AdditionalGroupList unchanged.
        /// </summary>
        public List<SerializableSid> AdditionalGroups
        {
            get { return AdditionalGroupList ?? new List<SerializableSid>(); }
        }
    }
}
