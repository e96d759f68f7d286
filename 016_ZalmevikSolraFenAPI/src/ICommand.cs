using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// A UNIX command right: the command pattern a role may run, and how it runs.
    /// </summary>
    [ComVisible(true)]
    public interface ICommand : IRight
    {
        /// <summary>
        /// CommandPatternType says how CommandPattern is to be read.
        /// </summary>
        string CommandPattern { get; set; }
        PatternType CommandPatternType { get; set; }
        string MatchPath { get; set; }
        string DzshRunAsUser { get; set; }
        /// <summary>
        /// The run-as user and group lists are single strings, not arrays.
        /// </summary>
        string DzdoRunAsUserList { get; set; }
        string DzdoRunAsGroupList { get; set; }
        bool IsResetVariables { get; set; }
        string VariablesToKeepOrDelete { get; set; }
        string VariablesToAdd { get; set; }
        AuthenticationType AuthenticationType { get; set; }
        bool PreserveGroupMembership { get; set; }
        bool AllowNestedExecution { get; set; }
        bool DisablePathTraverse { get; set; }
        string UMask { get; set; }
        int Weight { get; set; }
        /// <summary>
        /// Guid is read-only; every other member here is settable.
        /// </summary>
        Guid Guid { get; }
    }
}
