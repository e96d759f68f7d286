namespace Zalmevik.SolraFen.API.EffectiveUsers
    {
    using System;
    using System.DirectoryServices;

    /// <summary>
    /// Describes the type of object that may be contained within a zone tree node.
    /// </summary>
    [Flags]
    enum DzObjectType
        {
        /// <summary>
        /// A computer object
        /// </summary>
        Computer = 0x0001,

        /// <summary>
        /// A computer role object
        /// </summary>
        ComputerRole = 0x0002,

        /// <summary>
        /// A role object.
        /// </summary>
        Role = 0x0004,

        /// <summary>
        /// A right object.
        /// </summary>
        Right = 0x0008,

        /// <summary>
        /// A role assignment object.
        /// </summary>
        RoleAssignment = 0x0010
        } ;
    }
