using System;


namespace Zalmevik.DirectAuthorize.Agent.Service
{
    /// <summary>
    /// Holds one set of matching criteria. Most values are paired with an operator string that says
    /// how that value is compared. FileType has no operator of its own. Every member is a plain
    /// string with no validation, so any of them, including an operator, may be null or empty. How
    /// such values are treated is left to the code that evaluates the filter. The ICloneable
    /// support lets a caller take a separate copy of a definition before altering it, leaving the
    /// original untouched.
    /// </summary>
    internal class FilterDefinition : ICloneable
    {
        #region Data members

        /// <summary>
        /// the type of the file, such as EXE, MSI, SCRIPT, etc...
        /// </summary>
        public string FileType { get; set; }
        /// <summary>
        /// the file name
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// operator for the FileName parts, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string FileNameOperator { get; set; }
        /// <summary>
        /// the full path to the file
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// operator for the Path part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string PathOperator { get; set; }
        /// <summary>
        /// arguments being passed to the executable/script
        /// </summary>
        public string Argument { get; set; }
        /// <summary>
        /// operator for the Argument part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string ArgumentOperator { get; set; }
        /// <summary>
        /// the name of the publishing company, from the file metadata
        /// </summary>
        public string CompanyName { get; set; }
        /// <summary>
        /// operator for the CompanyName part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string CompanyNameOperator { get; set; }
        /// <summary>
        /// the description of the file, from the file metadata
        /// </summary>
        public string FileDescription { get; set; }
        /// <summary>
        /// operator for the FileDescription part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string FileDescriptionOperator { get; set; }
        /// <summary>
        /// the name of the product this file belongs to, from the file metadata
        /// </summary>
        public string ProductName { get; set; }
        /// <summary>
        /// operator for the ProductName part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string ProductNameOperator { get; set; }
        /// <summary>
        /// the version of the product this file belongs to, from the file metadata
        /// </summary>
        public string ProductVersion { get; set; }
        /// <summary>
        /// operator for the ProductVersion part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string ProductVersionOperator { get; set; }
        /// <summary>
        /// the version of the file, from the file metadata
        /// </summary>
        public string FileVersion { get; set; }
        /// <summary>
        /// operator for the FileVersion part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string FileVersionOperator { get; set; }
        /// <summary>
        /// the hash value of the file
        /// </summary>
        public string FileHash { get; set; }
        /// <summary>
        /// operator for the FileHash part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string FileHashOperator { get; set; }
        /// <summary>
        /// owner of the file in AD/LDUP format
        /// </summary>
        public string Owner { get; set; }
        /// <summary>
        /// operator for the Owner part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string OwnerOperator { get; set; }
        /// <summary>
        /// the publisher of the file from file metadata when available
        /// </summary>
        public string Publisher { get; set; }
        /// <summary>
        /// operator for the Publisher part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string PublisherOperator { get; set; }
        /// <summary>
        /// the serial number of the file
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// operator for the SerialNumber part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string SerialNumberOperator { get; set; }
        /// <summary>
        /// the execution level of the file
        /// </summary>
        public string ExecutionLevel { get; set; }
        /// <summary>
        /// operator for the ExecutionLevel part, such as Contains, NotContains, BeginsWith, etc...
        /// </summary>
        public string ExecutionLevelOperator { get; set; }
        #endregion

        #region Clone
        /// <summary>
        /// This returns the copy already typed as FilterDefinition, so callers need no cast. Its
        /// result is whatever the ICloneable implementation produces.
        /// </summary>
        public FilterDefinition Clone()
        {
            // The cast is required: inside the class, calling Clone() without it would bind to the
            // public typed method and recurse into itself until the stack overflows. Through the
            // interface, it reaches the explicit implementation below.
            var instance = (ICloneable)this;
            return (FilterDefinition)instance.Clone();
        }
        
        /// <summary>
        /// This is the only place the copy is actually built, so both the typed Clone and callers
        /// holding an ICloneable end up here and always get the same result.
        /// </summary>
        object ICloneable.Clone()
        {
            // Every property must be listed here. A property added to the class but left out of
            // this initializer will silently come back as null in every copy. All members are
            // strings, which are immutable, so copying the references gives a duplicate that
            // shares no mutable state with the source. Changing either object's properties
            // afterwards never affects the other. Null values are copied as null.
            return new FilterDefinition
            {
                FileType = this.FileType,
                FileName = this.FileName,
                FileNameOperator = this.FileNameOperator,
                Path = this.Path,
                PathOperator = this.PathOperator,
                Argument = this.Argument,
                ArgumentOperator = this.ArgumentOperator,
                CompanyName = this.CompanyName,
                CompanyNameOperator = this.CompanyNameOperator,
                FileDescription = this.FileDescription,
                FileDescriptionOperator = this.FileDescriptionOperator,
                ProductName = this.ProductName,
                ProductNameOperator = this.ProductNameOperator,
                ProductVersion = this.ProductVersion,
                ProductVersionOperator = this.ProductVersionOperator,
                FileVersion = this.FileVersion,
                FileVersionOperator = this.FileVersionOperator,
                FileHash = this.FileHash,
                FileHashOperator = this.FileHashOperator,
                Owner = this.Owner,
                OwnerOperator = this.OwnerOperator,
                Publisher = this.Publisher,
                PublisherOperator = this.PublisherOperator,
                SerialNumber = this.SerialNumber,
                SerialNumberOperator = this.SerialNumberOperator,
                ExecutionLevel = this.ExecutionLevel,
                ExecutionLevelOperator = this.ExecutionLevelOperator,
            };
        }
        #endregion
    } // class FilterDefinition
} // namespace Zalmevik.DirectAuthorize.Agent.Service
