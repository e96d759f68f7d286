namespace Zalmevik.SolraFen.API.EffectiveUsers
    {
    /// <summary>
    /// Identifies the type of a zone tree node.
    /// </summary>
    enum ZoneTreeNodeType
        {
        /// <summary>
        /// The node represents a zone or a computer.
        /// </summary>
        ZoneOrComputer = 0x00,

        /// <summary>
        /// This node represents an ancestor zone that has explicit user role
        /// assignments or and ancestor zone with inherited user role assignments.
        /// </summary>
        UserAncestor = 0x01,

        /// <summary>
        /// This node represents a zone that has effective user role assignments.
        /// </summary>
        UserEffective = 0x02,

        /// <summary>
        /// This node represents a computer (within the zone specified by
        /// <see cref="UserAncestor"/> or <see cref="UserEffective"/>) that has
        /// effective user role assignments.
        /// </summary>
        UserEffectiveComputer = 0x03
        } ;
    }
