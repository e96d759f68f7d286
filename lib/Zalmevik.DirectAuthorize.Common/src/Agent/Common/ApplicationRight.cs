using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// A right to run an application: by path, arguments and an application filter.
    /// </summary>
    [Serializable]
    public class ApplicationRight : Right
    {
        public string Application { get; set; }

        public List<string> Path { get; set; }

        public string Arguments { get; set; }

        public bool MatchCase { get; set; }

        public string ApplicationFilter { get; set; }

        public string ApplicationSource { get; set; }
    }
}
