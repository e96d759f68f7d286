/*
 * Works out which trustee SIDs no longer appear in a new set of ACEs, and removes their user
 * accounts if no permission still names them. GetExistingTrusteeSids passes each existing
 * permission row to an action supplied by the caller, which gathers the SIDs.
 * GetRemovedTrusteeSids compares that list with the new ACEs. RemoveUserAccounts takes the SIDs
 * left over and drops each account that holds no other assigned permission.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
    /// <summary>
    /// Base class for stored procedure implementations
    /// </summary>
    /// <typeparam name="T">Implementing class</typeparam>
    /// <typeparam name="TInput">Stored procedure input</typeparam>
    /// <typeparam name="TOutput">Stored procedure output</typeparam>
    /// <typeparam name="TVariables">Stored procedure variables</typeparam>
    public partial class GatewayStoredProcedure<T, TInput, TOutput, TVariables>
    {
        protected class Permission
        {
            [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
            public static void GetExistingTrusteeSids<TPermissionOutput>(
                IEnumerable<TPermissionOutput> existingPermissionOutputs,
                Action<TPermissionOutput> getPermissionTrusteeSidAction)
                where TPermissionOutput : struct
            {
                // Nothing is collected here; the action decides what to keep from each row.
                foreach (TPermissionOutput existingPermission in existingPermissionOutputs)
                {
                    getPermissionTrusteeSidAction.Invoke(existingPermission);
                }
            }

            [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
            public static IList<byte[]> GetRemovedTrusteeSids(AceEntry[] newAces, IList<byte[]> existingTrusteeSids)
            {
                //Remove all permission sids in existingTrustees which does not occur in newAces. The remained are removed Trusteesids
                var result = new List<byte[]>(existingTrusteeSids);
                // Runs on a copy, so existingTrusteeSids is unchanged. SIDs are compared as
                // hyphenated hex strings, so a match means equal bytes; e.g. existing {A, B} with
                // an ACE for B leaves {A}.
                result.RemoveAll(
                        p =>
                        Array.Exists(newAces,
                                     e=>BitConverter.ToString(e.TrusteeSid).Equals(BitConverter.ToString(p), StringComparison.InvariantCultureIgnoreCase)));
                return result;
            }

            [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes")]
            public static void RemoveUserAccounts(IList<byte[]> trusteeSids)
            {
                foreach (var removedTrusteeSid in trusteeSids)
                {
                    // An account that is still granted any permission is kept.
                    if (AnyAssignedPermission(removedTrusteeSid))
                    {
                        continue;
                    }

                    StoredProcedures.UserAccountRemove.Process(removedTrusteeSid);
                }
            }
        }
    }
}
