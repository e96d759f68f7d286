using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.Cfw.DirectoryServices.ActiveDirectory;
using Zalmevik.DirectAuthorize.Agent.Common;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
    public partial class MemoryRoleProvider: IRoleProvider, IDisposable
    {
        /// <summary>
        /// Caches the application properties for one request so that rights sharing filter property
        /// names look them up only once. It ignores the application passed on later calls, so one
        /// instance must serve a single application/arguments pair.
        /// </summary>
        private class PropertiesCache
        {
            public PropertiesCache()
            {
                criteria = new HashSet<string>();
                possibleProperties = null;
            }

            /// <summary>
            /// Verifies if the application and parameter match the right
            /// </summary>
            /// <param name="application">Application</param>
            /// <param name="arguments">Parameters</param>
            /// <param name="associateApplication">The application associated with this application, typically the parent of the application.</param>
            /// <param name="associateArguments">The usage of associateApplication.</param>
            /// <param name="right">Application right in the role</param>
            /// <returns>
            /// Whether the application and parameter match the right
            /// </returns>
            public bool IsApplicationMatch(
                string application, string arguments,
                string associateApplication, string associateArguments,
                ApplicationRight right)
            {
                // Flattens the key lists of every parsed criterion into one list of property names
                // the filter refers to. The same name may appear more than once here.
                var criteriaLocal = (
                    from placeholder in
                        ExpressionParser.GetCriteriaList(right.ApplicationFilter, dict => (dict.Keys.ToList()))
                    from item in placeholder
                    select item).ToList();
                // Only names not seen by an earlier right are requested. A name used by ten rights
                // is therefore fetched once.
                var newCriteria = new List<string>();
                foreach (var c in criteriaLocal)
                {
                    if (!criteria.Contains(c))
                    {
                        newCriteria.Add(c);
                        criteria.Add(c);
                    }
                }
                // The first call builds the property sets. Later calls extend them in place, and
                // only when a right refers to names not yet fetched.
                if (possibleProperties == null)
                {
                    possibleProperties = ApplicationHelper.GetApplicationProperties(
                        application, arguments, associateApplication, associateArguments, newCriteria);
                }
                else if (newCriteria.Any())   // there are properties need to be added
                {
                    ApplicationHelper.UpdateApplicationProperties(
                        application, arguments, associateApplication, associateArguments, newCriteria,
                        possibleProperties);
                }

                // The right matches if any one candidate property set passes. If the helper
                // returns no sets, no right matches, not even one without a filter.
                return possibleProperties.Values.Any(p => MemoryRoleProvider.IsApplicationMatch(
                    application, arguments, associateApplication, associateArguments, p, right));
            }

            private HashSet<string> criteria;
            private Dictionary<string, Dictionary<string, object>> possibleProperties;
        }

        /// <summary>
        /// Checks up to three parts in order: application path, then arguments, then filter. Any
        /// part the right leaves unset passes. Path and arguments are compared with
        /// associateApplication and associateArguments; target and targetArguments are used only in
        /// log output.
        /// </summary>
        private static bool IsApplicationMatch(
            string target, string targetArguments,
            string associateApplication, string associateArguments,
            Dictionary <string, object> properties, ApplicationRight right)
        {
            Log.Verbose("Check if target '{0}' with arguments '{1}' match {2}", target, targetArguments ?? "<none>", right);
            Log.Verbose("Associated application '{0}', arguments '{1}'", associateApplication, associateArguments ?? "<none>");
            if (!string.IsNullOrEmpty(right.Application))
            {
                // Compare application if not empty. 
                // (application not specified means applications in the role assignment is prohibited to run.) 
                try
                {
                    // A rooted right must equal the associate path as a whole, ignoring case. No
                    // normalization is done, so "C:\Windows\.\notepad.exe" does not match
                    // "C:\Windows\notepad.exe".
                    if (Path.IsPathRooted(right.Application))
                    {
                        //
                        // symbolic path should not be resolved. 
                        // e.g. `sysprep` in system32 should not match `c:\windows\system32\sysprep\sysprep.exe`
                        // 
                        Log.Verbose("Right has rooted path");

                        if (!string.Equals(associateApplication, right.Application, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Verbose("Application doesn't match");
                            return false;
                        }
                    }
                    else
                    {
                        var match = false;
                        // A relative application needs a path list. This generic Exception is not
                        // caught by the ArgumentException handler below, so it leaves the method.
                        if(right.Path == null)
                        {
                            throw new Exception(SafeFormat.Format("Invalid application right: {0}", right));
                        }
                        foreach (var p in right.Path)
                        {
                            //
                            // expand to all the paths specified, e.g. application=calc.exe, path=%system32%;%windir%;%program files%
                            // calc.exe must match one of
                            //      c:\windows\system32\calc.exe
                            //      c:\windows\calc.exe
                            //      c:\progrma files\calc.exe
                            //
                            var p2 = Path.Combine(p, right.Application);
                            // For example, with "C:\Windows\System32" and "calc.exe", Path.Combine
                            // gives "C:\Windows\System32\calc.exe". The first entry that matches
                            // ends the loop.
                            Log.Verbose("Checking if application '{0}' matches '{1}'", associateApplication, p2);
                            if (p2.Equals(associateApplication, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Verbose("Application '{0}' matches '{1}'", associateApplication, p2);
                                match = true;
                                break;
                            }
                        }
                        if (!match)
                        {
                            Log.Verbose("Application doesn't match");
                            return false;
                        }
                    }
                }
                catch (ArgumentException)
                {
                    //
                    // invalid application name or path
                    // 
                    Log.Error("Invalid argument found in right: {0}", right);
                    // Invalid path characters make Path.IsPathRooted and Path.Combine throw
                    // ArgumentException. That becomes a non-match instead of an error.
                    return false;
                }
            }

            // A null Arguments accepts any arguments. An empty Arguments requires arguments that
            // are blank after trimming. associateArguments must not be null here, because it is
            // trimmed without a check.
            if (right.Arguments != null)
            {
                //
                // if arguments is specified, verify the arguments as well
                //
                if (!associateArguments.Trim().Equals(right.Arguments.Trim(),
                    right.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                {
                    Log.Verbose("Arguments of '{0}' doesn't match right arguments of '{1}'",
                        associateArguments, right.Arguments);
                    return false;
                }
            }

            //
            // verify the filter if specified
            // if the user has no right to specified application, the target should be denied.
            //
            if (!string.IsNullOrEmpty(right.ApplicationFilter))
            {
                try
                {
                    // The filter is parsed again on every call. Only the property values are
                    // cached.
                    var criteriaList =
                        ExpressionParser.GetCriteriaList(right.ApplicationFilter, dict => ApplicationHelper.CreateFilterDefinition(dict));
                    // if path is specified, need to expand the path
                    var filters = new List<FilterDefinition>();
                    foreach (var criteria in criteriaList)
                    {
                        // A criterion whose Path is empty expands to no paths, so it adds no
                        // filter at all.
                        if (criteria.Path == null)
                        {
                            filters.Add(criteria);
                        }
                        else
                        {
                            // expand "SYSTEMPATH" or a list of paths separated by ';'
                            foreach (var p in PathUtilities.ExpandPath(criteria.Path))
                            {
                                // Each expanded path gets its own cloned criterion, so the
                                // original criterion is never changed. For example, "SYSTEMPATH"
                                // in a 64-bit process yields five filters.
                                var newCriteria = criteria.Clone();
                                //
                                // remove ending '\' since GetParentFolderPath will never return path with ending '\'
                                // 
                                newCriteria.Path = p.TrimEnd(new char[] {'\\'});
                                // TrimEnd removes every trailing backslash. "C:\Windows\" becomes
                                // "C:\Windows", and "C:\" becomes "C:".
                                filters.Add(newCriteria);
                            }
                        }
                    }
                    if (ApplicationHelper.Evaluate(filters, properties))
                    {
                        return true;
                    }

                    Log.Verbose("Target '{0}' with arguments '{1}' doesn't match the filter.", target, targetArguments);
                    return false;
                }
                catch (InvalidOperationException eo)
                {
                    // Only these three exception types turn into a non-match. Any other exception
                    // from parsing or evaluation propagates.
                    Log.Verbose("Invalid operation, not going to match - {0}: {1}", right.ApplicationFilter, eo);
                    return false;
                }
                catch (NotSupportedException es)
                {
                    Log.Verbose("Filter is not supported, not going to match - {0}: {1}", right.ApplicationFilter, es);
                    return false;
                }
                catch (ApplicationException ee)
                {
                    Log.Verbose("Parse filter error, not going to match - {0}: {1}", right.ApplicationFilter, ee);
                    return false;
                }
            }
            // Reached when every part the right specifies has matched, or when the right specifies
            // none.
            return true;

        }

        /// <summary>
        /// Determine whether a role assignment is active or not.
        /// </summary>
        /// <param name="roleAssignment">Role assignment to be checked.</param>
        /// <param name="log">Whether to log the reason an assignment is skipped.</param>
        /// <returns>Whether the role assignment is active.</returns>
        /// <remarks>
        /// * a role assignment is valid when the current time is
        ///   1) more than or equal to the start time, and
        ///   2) less than or equal to the end time
        /// * The time of role assignment is expressed by UTC.
        /// * Role assignment is valid all the time when an assignment doesn't have either start time or end time.
        /// </remarks>
        static private bool IsAssignmentActive(RoleAssignment roleAssignment, bool log)
        {
            // Both bounds are checked even after the first one fails, so both skip reasons can be
            // logged.
            var active = true;
            // StartTime and EndTime must hold UTC values, because DateTime comparison ignores
            // Kind. ToLocalTime is applied only to the logged value.
            var now = DateTime.UtcNow;

            // the assignment usage started on
            if (roleAssignment.StartTime != null
                && roleAssignment.StartTime > now)
            {
                if (log)
                {
                    Log.Verbose("Skipping role assignment because the current time is before the start time of the assignment: {0}",
                        roleAssignment.StartTime.Value.ToLocalTime());
                }
                active = false;
            }

            // the assignment usage expired on
            if (roleAssignment.EndTime != null
                && roleAssignment.EndTime < now)
            {
                if (log)
                {
                    Log.Verbose("Skipping role assignment because the current time is after the end time of the assignment: {0}",
                        roleAssignment.EndTime.Value.ToLocalTime());
                }
                active = false;
            }

            return active;
        }


        /// <summary>
        /// Iterate through role definitions and their rights and return matching roles.
        /// </summary>
        /// <param name="roleDefinitions">Roles to be checked.</param>
        /// <param name="application">
        /// Target application user wants to execute. This parameter is mandatory.
        /// </param>
        /// <param name="arguments">
        /// Arguments of the target application.
        /// </param>
        /// <param name="associateApplication">
        /// The application associated with this application, typically the parent of the application.
        /// e.g. notepad.exe -> explorer.exe, calc.exe -> csrss.exe
        /// This parameter is mandatory.
        /// </param>
        /// <param name="associateArguments">
        /// If no associate application is not required, the value should be an empty string.
        /// </param>
        /// <returns>Role definitions that have a desktop right or a matching application right.</returns>
        private IEnumerable<RoleDefinition> GetMatchingRoles(IEnumerable<RoleDefinition> roleDefinitions,
            string application, string arguments,
            string associateApplication, string associateArguments)
        {
            // One cache serves every role in this lookup, since all of them are matched against
            // the same application. Matching runs lazily as the caller enumerates.
            PropertiesCache cache = new PropertiesCache();
            foreach (var roleDefinition in roleDefinitions)
            {
                // Try to match application and arguments in role assignment.
                var rights = from right in GetRights(roleDefinition)
                             where right is DesktopRight ||
                                    (right is ApplicationRight &&
                                     cache.IsApplicationMatch(
                                        application, arguments,
                                        associateApplication, associateArguments,
                                        (ApplicationRight)right)
                                     )
                             select right;

                // Yields each role at most once, on its first desktop right or matching
                // application right. Because the query is lazy, the remaining rights of that role
                // are never evaluated.
                foreach (var right in rights)
                {
                    yield return roleDefinition;
                    break;
                }
            }
        }

        /// <summary>
        /// Get the best application right which matches application request in given role definition.
        /// </summary>
        /// <param name="roleDefinition">Role definition from which to seek application right.</param>
        /// <param name="application">Application request to match.</param>
        /// <param name="arguments">Application arguments request to match.</param>
        /// <param name="associateApplication">The application associated with this application, typically the parent of the application.</param>
        /// <param name="associateArguments">The usage of associateApplication.</param>
        /// <returns>Best matching application right if found, null otherwise.</returns>
        private Right GetBestApplicationRightInRole(RoleDefinition roleDefinition,
            string application, string arguments,
            string associateApplication, string associateArguments)
        {
            Right bestRight = null;
            PropertiesCache cache = new PropertiesCache();
            foreach (var right in GetRights(roleDefinition).OfType<ApplicationRight>())
            {
                //
                // special case: if the matching right already has high priority (low value), keep that.
                //
                if (bestRight != null && right.Priority >= bestRight.Priority)
                {
                    continue;
                }

                if (!cache.IsApplicationMatch(application, arguments, associateApplication, associateArguments, right))
                {
                    continue;
                }
                bestRight = right;
            }

            if (bestRight == null)
            {
                // With no matching application right, the role falls back to its best desktop
                // right, including service-account ones. The result is null if there is none.
                bestRight = GetBestDesktopRightInRole(roleDefinition, true);
            }

            return bestRight;
        }

        private DesktopRight GetBestDesktopRightInRole(RoleDefinition roleDefinition)
        {
            // Without the flag, only desktop rights that run as ElevatedSelfAccount are
            // considered.
            return GetBestDesktopRightInRole(roleDefinition, false);
        }

        private DesktopRight GetBestDesktopRightInRole(RoleDefinition roleDefinition, bool includeServiceAccount)
        {
            DesktopRight bestRight = null;
            var currentPriority = int.MaxValue;
            foreach (var right in GetRights(roleDefinition))
            {
                // The strict < keeps the first right among equal priorities. A right whose
                // Priority is int.MaxValue is never selected.
                if (right is DesktopRight &&
                    (includeServiceAccount || (right.ElevatedAccount is ElevatedSelfAccount)) &&
                    right.Priority < currentPriority)
                {
                    currentPriority = right.Priority;
                    bestRight = (DesktopRight)right;
                }
            }
            return bestRight;
        }

        private NetworkRight GetBestNetworkRightInRole(RoleDefinition roleDefinition)
        {
            NetworkRight bestRight = null;
            var currentPriority = int.MaxValue;
            foreach (var right in GetRights(roleDefinition))
            {
                // Same selection rule as for desktop rights: lowest Priority wins, the first one
                // wins ties, and int.MaxValue is never picked.
                if (right is NetworkRight && right.Priority < currentPriority)
                {
                    currentPriority = right.Priority;
                    bestRight = (NetworkRight)right;
                }
            }
            return bestRight;
        }

        static private void ReplaceFile(string sourceFileName, string destinationFileName)
        {
            // A missing source means the destination should not exist either. File.Delete does not
            // throw when the destination is already absent.
            if (string.IsNullOrEmpty(sourceFileName) || !File.Exists(sourceFileName))
            {
                //
                // if null or empty, or not exists anymore, simply delete the destination
                //
                File.Delete(destinationFileName);
            }
            else
            {
                //
                // either exists or not
                //
                if (File.Exists(destinationFileName))
                {
                    // File.Move throws when the destination exists, so an existing file is swapped
                    // with File.Replace instead. The null argument means no backup is kept.
                    File.Replace(sourceFileName, destinationFileName, null);
                }
                else
                {
                    File.Move(sourceFileName, destinationFileName);
                }
            }
        }

        #region Dispose()

        /// <summary>
        /// Internal method to prevent the instance is used after being disposed.
        /// </summary>
        /// <exception cref="ObjectDisposedException">When accessed after disposed.</exception>
        private void ThrowIfDisposed()
        {
            if
                (m_disposed)
                throw(new ObjectDisposedException("MemoryRoleProvider"));
        }

        /// <summary>
        /// The real disposing method, derived from IDisposable.
        /// </summary>
        /// <param name="disposing">
        /// Parameter indicates whether the memory managed by the collect method _or_ this
        /// Dispose() is called first. Also, we do not require a Finalize() method because
        /// we do not use any unmanaged resources ourselves, all resources we hold are
        /// already wrapped in a managed object.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first. Owned members are released only when
            // disposing is true, because a finalizer must not touch other managed objects that may
            // already have been finalized.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Each member is set to null after disposal so it cannot be disposed again.
                    if (m_accessTokenInfo != null)
                    {
                        m_accessTokenInfo.Dispose();
                        m_accessTokenInfo = null;
                    }
                    if (m_sids != null)
                    {
                        m_sids.Dispose();
                        m_sids = null;
                    }

                    if (m_names != null)
                    {
                        m_names.Dispose();
                        m_names = null;
                    }

                    if (m_assignees != null)
                    {
                        m_assignees.Dispose();
                        m_assignees = null;
                    }

                    if (m_roleAssignments != null)
                    {
                        m_roleAssignments.Dispose();
                        m_roleAssignments = null;
                    }

                    if (m_roleDefinitions != null)
                    {
                        m_roleDefinitions.Dispose();
                        m_roleDefinitions = null;
                    }

                    if (m_rights != null)
                    {
                        m_rights.Dispose();
                        m_rights = null;
                    }
                }

                // Indicate that we've been disposed
                m_disposed = true;
            }
        }

        /// <summary>
        /// Release resources with the class.
        /// <para>
        /// Save the cache to disk for future use.
        /// </para>
        /// </summary>
        public void Dispose()
        {
            // Dispose ourselves
            Dispose(true);

            // No need to run finalizer later
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor in case Dispose() is not called.
        /// </summary>
        /// <see cref="Dispose"/>
        ~MemoryRoleProvider()
        {
            // We don't have managed memory to release because they are released by collector.
            // Dispose with false to prevent access those pointer instance again
            Dispose(false);
        }
    
        #endregion
    }
}
