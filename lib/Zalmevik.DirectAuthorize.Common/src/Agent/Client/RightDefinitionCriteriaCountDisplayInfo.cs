using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Heads the application criteria of a right: how many follow.
    /// </summary>
    public class RightDefinitionCriteriaCountDisplayInfo
    {
        public int Count { get; set; }
    }
}
