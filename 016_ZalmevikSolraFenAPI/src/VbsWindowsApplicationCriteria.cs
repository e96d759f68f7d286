using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// VBScript wrapper object for <see cref="Zalmevik.SolraFen.API.Dz.WindowsApplication.WindowsApplicationCriteria"/>.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VbsWindowsApplicationCriteria
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VbsWindowsApplicationCriteria"/> class.
        /// </summary>
        internal VbsWindowsApplicationCriteria(VbsCims cims, IWindowsApplicationCriteria criteria)
        {
            // The wrapper keeps the script's CIMS object so the owner DN members can resolve names
            // through it, and so objects created from this one share the same connection.
            m_cims = cims;
            m_criteria = criteria;
        }

        /// <summary>
        /// Exposes the wrapped criteria to other classes in the assembly so they can pass it back
        /// into the API without unwrapping the COM object.
        /// </summary>
        internal IWindowsApplicationCriteria WindowsApplicationCriteria { get { return m_criteria; } }
        private readonly VbsCims m_cims;
        private readonly IWindowsApplicationCriteria m_criteria;

        /// <summary>
        /// Gets or sets the file type of the windows application.
        /// </summary>
        /// <value>
        /// The type of the file.
        /// </value>
        public WindowsFileType FileType
        {
            // There is no defined/undefined state for the file type: reads and writes always go
            // straight to the criteria.
            get { return m_criteria.FileType; }
            set { m_criteria.FileType = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file name criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the file name criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsFileNameDefined
        {
            // Every criterion in this class uses the same rule: it counts as defined exactly when
            // the underlying value is non-null. An empty string is still defined.
            get { return m_criteria.FileName != null; }
            set
            {
                // A script cannot make a criterion defined without giving it a value. It does that
                // by assigning FileName. Setting true throws, and setting false clears the value
                // to null.
                if (value)
                    throw new InvalidOperationException("Cannot set IsFileNameDefined to true. Please set a value to FileName instead.");
                m_criteria.FileName = null;
            }
        }

        /// <summary>
        /// Gets or sets the file name of the windows application.
        /// </summary>
        /// <value>
        /// The file name.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="FileName"/> is not defined yet.</exception>
        public string FileName
        {
            get
            {
                // The check makes scripts see a clear error instead of a null value. Scripts
                // should test IsFileNameDefined before reading this property.
                if (!IsFileNameDefined)
                    throw new InvalidOperationException("FileName is not defined.");
                return m_criteria.FileName;
            }
            // Assigning null here has the same effect as setting IsFileNameDefined to false. No
            // check is needed before writing.
            set { m_criteria.FileName = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file path criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the file path criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsPathDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.Path != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to Path is the way to define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsPathDefined to true. Please set a value to Path instead.");
                m_criteria.Path = null;
            }
        }

        /// <summary>
        /// Gets or sets the file path of the windows application.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="Path"/> is not defined yet.</exception>
        public string Path
        {
            get
            {
                // Reading an undefined path throws, so scripts should guard the read with
                // IsPathDefined.
                if (!IsPathDefined)
                    throw new InvalidOperationException("Path is not defined.");
                return m_criteria.Path;
            }
            set { m_criteria.Path = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether communication program arguments criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if communication program arguments criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsArgumentDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.Argument != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to Argument is the way to define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsArgumentDefined to true. Please set a value to Argument instead.");
                m_criteria.Argument = null;
            }
        }

        /// <summary>
        /// Gets or sets the argument of the windows application.
        /// </summary>
        /// <value>
        /// The argument.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="Argument"/> is not defined yet.</exception>
        public string Argument
        {
            get
            {
                // Reading an undefined argument throws, so scripts should guard the read with
                // IsArgumentDefined.
                if (!IsArgumentDefined)
                    throw new InvalidOperationException("Argument is not defined.");
                return m_criteria.Argument;
            }
            set { m_criteria.Argument = value; }
        }

        /// <summary>
        /// Passed straight through with no defined check. The flag keeps its value even while
        /// Argument is undefined.
        /// </summary>
        public bool IsArgumentCaseSensitive
        {
            get { return m_criteria.IsArgumentCaseSensitive; }
            set { m_criteria.IsArgumentCaseSensitive = value; }
        }

        /// <summary>
        /// Passed straight through with no defined check, like IsArgumentCaseSensitive.
        /// </summary>
        public bool IsArgumentExactMatch
        {
            get { return m_criteria.IsArgumentExactMatch; }
            set { m_criteria.IsArgumentExactMatch = value; }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether the product name criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the product name is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsProductNameDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.ProductName != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to ProductName is the way to define
                // it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsProductNameDefined to true. Please set a value to ProductName instead.");
                m_criteria.ProductName = null;
            }
        }

        /// <summary>
        /// Gets or sets the product name of the windows application.
        /// </summary>
        /// <value>
        /// The product name.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="ProductName"/> is not defined yet.</exception>
        public string ProductName
        {
            get
            {
                // Reading an undefined product name throws, so scripts should guard the read with
                // IsProductNameDefined.
                if (!IsProductNameDefined)
                    throw new InvalidOperationException("ProductName is not defined.");
                return m_criteria.ProductName;
            }
            set { m_criteria.ProductName = value; }
        }

        /// <summary>
        /// Gets or sets product name match option of the windows application. 
        /// This option has no effect when using first-class CIMS. 
        /// The CIMS client stores only the original long name value without any conversion.
        /// </summary>
        /// <value>
        /// The match option of the product name.
        /// </value>
        public StringMatchOption ProductNameMatchOption
        {
            // The match option is stored separately from ProductName and stays set even when the
            // name is cleared.
            get { return m_criteria.ProductNameMatchOption; }
            set { m_criteria.ProductNameMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the company name criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the company name criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsCompanyNameDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.CompanyName != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to CompanyName is the way to define
                // it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsCompanyNameDefined to true. Please set a value to CompanyName instead.");
                m_criteria.CompanyName = null;
            }
        }

        /// <summary>
        /// Gets or sets the company name of the windows application.
        /// </summary>
        /// <value>
        /// The company name.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="CompanyName"/> is not defined yet.</exception>
        public string CompanyName
        {
            get
            {
                // Reading an undefined company name throws, so scripts should guard the read with
                // IsCompanyNameDefined.
                if (!IsCompanyNameDefined)
                    throw new InvalidOperationException("CompanyName is not defined.");
                return m_criteria.CompanyName;
            }
            set { m_criteria.CompanyName = value; }
        }

        /// <summary>
        /// Gets or sets company name match option of the windows application. 
        /// This option has no effect when using first-class CIMS. 
        /// The CIMS client stores only the original long name value without any conversion.
        /// </summary>
        /// <value>
        /// The match option of the company name.
        /// </value>
        public StringMatchOption CompanyNameMatchOption
        {
            // The match option stays set even when CompanyName is cleared.
            get { return m_criteria.CompanyNameMatchOption; }
            set { m_criteria.CompanyNameMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file description criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the file description criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsFileDescriptionDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.FileDescription != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to FileDescription is the way to
                // define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsFileDescriptionDefined to true. Please set a value to FileDescription instead.");
                m_criteria.FileDescription = null;
            }
        }

        /// <summary>
        /// Gets or sets the file description of the windows application.
        /// </summary>
        /// <value>
        /// The file description.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="FileDescription"/> is not defined yet.</exception>
        public string FileDescription
        {
            get
            {
                // Reading an undefined file description throws, so scripts should guard the read
                // with IsFileDescriptionDefined.
                if (!IsFileDescriptionDefined)
                    throw new InvalidOperationException("FileDescription is not defined.");
                return m_criteria.FileDescription;
            }
            set { m_criteria.FileDescription = value; }
        }


        /// <summary>
        /// Gets or sets file description match option of the windows application. 
        /// This option has no effect when using first-class CIMS. The CIMS client stores only
        /// the original long name value without any conversion.
        /// </summary>
        /// <value>
        /// The match option of the file description.
        /// </value>
        public StringMatchOption FileDescriptionMatchOption
        {
            // The match option stays set even when FileDescription is cleared.
            get { return m_criteria.FileDescriptionMatchOption; }
            set { m_criteria.FileDescriptionMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the owner criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the owner type is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsOwnerTypeDefined
        {
            // The underlying owner type is nullable, and null means the owner criterion is
            // undefined.
            get { return m_criteria.OwnerType != null; }
            set
            {
                // Only clearing is allowed. Assigning OwnerType is the way to define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsOwnerTypeDefined to true. Please set a value to OwnerType instead.");
                m_criteria.OwnerType = null;
            }
        }

        /// <summary>
        /// Gets or sets type of the owner for the owner criteria of the owner.
        /// </summary>
        /// <value>
        /// The type of the owner.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="OwnerType"/> is not defined yet.</exception>
        public WindowsFileOwnerType OwnerType
        {
            get
            {
                // This check must come before the cast below. Casting a null nullable enum value
                // would throw InvalidOperationException with a less helpful message.
                if (!IsOwnerTypeDefined)
                    throw new InvalidOperationException("OwnerType is not defined.");
                return (WindowsFileOwnerType)m_criteria.OwnerType;
            }
            // Assigning a value here defines the owner criterion.
            set { m_criteria.OwnerType = value; }
        }

        /// <summary>
        /// Gets or sets local owner for the owner criteria of the owner;
        /// Only accessable when owner type is local group or local user; 
        /// </summary>
        /// <value>
        /// The local owner.
        /// </value>
        /// <exception cref="System.InvalidOperationException">When OwnerType is not local, the exception is triggered.</exception>
        /// <exception cref="System.InvalidOperationException">Property <see cref="OwnerType"/> is not defined yet.</exception>
        public string LocalOwner
        {
            get
            {
                // Both checks read OwnerType, so the defined check must come first. Otherwise the
                // OwnerType getter would throw its own message.
                if (!IsOwnerTypeDefined)
                    throw new InvalidOperationException("OwnerType is not defined.");
                // Only local users and local groups carry a local owner name. Any other owner type
                // is rejected on read.
                if (!(OwnerType == WindowsFileOwnerType.LocalUser || OwnerType == WindowsFileOwnerType.LocalGroup))
                    throw new InvalidOperationException("Owner is not of local type.");
                return m_criteria.LocalOwner;
            }
            // The setter does not check the owner type, so a script can store a local owner under
            // a non-local type. Reading it back will then throw.
            set { m_criteria.LocalOwner = value; }
        }

        /// <summary>
        /// Gets or sets owner's distinguished name for the criteria, only accessible when the owner is of SID type;
        /// </summary>
        /// <value>
        /// The owner dn.
        /// </value>
        /// <exception cref="System.InvalidOperationException">When OwnerType is not of SID type, the exception is triggered.</exception>
        /// <exception cref="System.InvalidOperationException">Property <see cref="OwnerType"/> is not defined yet.</exception>
        public string OwnerDN
        {
            get
            {
                // The defined check has to come first, because the cast on the next line would
                // fail on a null value.
                if (!IsOwnerTypeDefined)
                    throw new InvalidOperationException("OwnerType is not defined.");
                // The SID owner type is the enum's default value, so any other value means this
                // criterion has no DN.
                if ((WindowsFileOwnerType)m_criteria.OwnerType != default(WindowsFileOwnerType))
                    throw new InvalidOperationException("Owner is not of SID type.");
                // The DN lives in the concrete criteria class rather than the interface. The cast
                // throws InvalidCastException if the criteria is some other implementation. The
                // CIMS object is passed so the DN can be resolved.
                return ((Dz.WindowsApplication.WindowsApplicationCriteria)m_criteria).GetOwnerDNString(m_cims);
            }
            // The setter does not check the owner type and relies on the same cast to the concrete
            // class as the getter.
            set { ((Dz.WindowsApplication.WindowsApplicationCriteria)m_criteria).SetOwnerDNString(m_cims, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the product version is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the product version is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsProductVersionDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.ProductVersion != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to ProductVersion is the way to
                // define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsProductVersionDefined to true. Please set a value to ProductVersion instead.");
                m_criteria.ProductVersion = null;
            }
        }

        /// <summary>
        /// Gets or sets the product version of the windows application.
        /// </summary>
        /// <value>
        /// The product version.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="ProductVersion"/> is not defined yet.</exception>
        public string ProductVersion
        {
            get
            {
                // Reading an undefined product version throws, so scripts should guard the read
                // with IsProductVersionDefined.
                if (!IsProductVersionDefined)
                    throw new InvalidOperationException("ProductVersion is not defined.");
                return m_criteria.ProductVersion;
            }
            set { m_criteria.ProductVersion = value; }
        }

        /// <summary>
        /// Gets or sets the product versions match option of the windows application. 
        /// </summary>
        /// <value>
        /// The product versions match option.
        /// </value>
        public VersionMatchOption ProductVersionMatchOption
        {
            // The version match option stays set even when ProductVersion is cleared.
            get { return m_criteria.ProductVersionMatchOption; }
            set { m_criteria.ProductVersionMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file version is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the file version is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsFileVersionDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.FileVersion != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to FileVersion is the way to define
                // it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsFileVersionDefined to true. Please set a value to FileVersion instead.");
                m_criteria.FileVersion = null;
            }
        }

        /// <summary>
        /// Gets or sets the file version of the windows application.
        /// </summary>
        /// <value>
        /// The file version.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="FileVersion"/> is not defined yet.</exception>
        public string FileVersion
        {
            get
            {
                // Reading an undefined file version throws, so scripts should guard the read with
                // IsFileVersionDefined.
                if (!IsFileVersionDefined)
                    throw new InvalidOperationException("FileVersion is not defined.");
                return m_criteria.FileVersion;
            }
            set { m_criteria.FileVersion = value; }
        }

        /// <summary>
        /// Gets or sets the file versions match option of the windows application. 
        /// </summary>
        /// <value>
        /// The match option of the file versions.
        /// </value>
        public VersionMatchOption FileVersionMatchOption
        {
            // The version match option stays set even when FileVersion is cleared.
            get { return m_criteria.FileVersionMatchOption; }
            set { m_criteria.FileVersionMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file hash criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the file hash criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsFileHashDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.FileHash != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to FileHash is the way to define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsFileHashDefined to true. Please set a value to FileHash instead.");
                m_criteria.FileHash = null;
            }
        }

        /// <summary>
        /// Gets or sets the file hash of the windows application.
        /// </summary>
        /// <value>
        /// The file hash.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="FileHash"/> is not defined yet.</exception>
        public string FileHash
        {
            get
            {
                // Reading an undefined file hash throws, so scripts should guard the read with
                // IsFileHashDefined.
                if (!IsFileHashDefined)
                    throw new InvalidOperationException("FileHash is not defined.");
                return m_criteria.FileHash;
            }
            // The string is passed through as given, with no format check here.
            set { m_criteria.FileHash = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the publisher criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the publisher criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsPublisherDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.Publisher != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to Publisher is the way to define
                // it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsPublisherDefined to true. Please set a value to Publisher instead.");
                m_criteria.Publisher = null;
            }
        }

        /// <summary>
        /// Gets or sets the publisher of the windows application.
        /// </summary>
        /// <value>
        /// The publisher.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="Publisher"/> is not defined yet.</exception>
        public string Publisher
        {
            get
            {
                // Reading an undefined publisher throws, so scripts should guard the read with
                // IsPublisherDefined.
                if (!IsPublisherDefined)
                    throw new InvalidOperationException("Publisher is not defined.");
                return m_criteria.Publisher;
            }
            set { m_criteria.Publisher = value; }
        }

        /// <summary>
        /// Gets or sets publisher match option of the windows application. 
        /// </summary>
        /// <value>
        /// The match option of the publisher.
        /// </value>
        public StringMatchOption PublisherMatchOption
        {
            // The match option stays set even when Publisher is cleared.
            get { return m_criteria.PublisherMatchOption; }
            set { m_criteria.PublisherMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the serial number criteria is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if the serial number criteria is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsSerialNumberDefined
        {
            // Same null-means-undefined rule as FileName.
            get { return m_criteria.SerialNumber != null; }
            set
            {
                // Only clearing is allowed. Assigning a value to SerialNumber is the way to define
                // it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsSerialNumberDefined to true. Please set a value to SerialNumber instead.");
                m_criteria.SerialNumber = null;
            }
        }

        /// <summary>
        /// Gets or sets the serial number of the windows application.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="SerialNumber"/> is not defined yet.</exception>
        public string SerialNumber
        {
            get
            {
                // Reading an undefined serial number throws, so scripts should guard the read with
                // IsSerialNumberDefined.
                if (!IsSerialNumberDefined)
                    throw new InvalidOperationException("SerialNumber is not defined.");
                return m_criteria.SerialNumber;
            }
            set { m_criteria.SerialNumber = value; }
        }

        /// <summary>
        /// Gets or sets serial number match option of the windows application. 
        /// </summary>
        /// <value>
        /// The match option of the serial number.
        /// </value>
        public StringMatchOption SerialNumberMatchOption
        {
            // The match option stays set even when SerialNumber is cleared.
            get { return m_criteria.SerialNumberMatchOption; }
            set { m_criteria.SerialNumberMatchOption = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the command requires the application be run with the administrator rights.
        /// </summary>
        /// <value>
        /// <c>true</c> if the command requires the application run with the administrator rights; otherwise, <c>false</c>.
        /// </value>
        public bool RequireAdministrator
        {
            get { return m_criteria.RequireAdministrator; }
            set { m_criteria.RequireAdministrator = value; }
        }

       
        /// <summary>
        /// Gets or sets the description of the windows application.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            // Unlike the criteria above, Description has no defined check and can return null.
            get { return m_criteria.Description; }
            set { m_criteria.Description = value; }
        }

        /// <summary>
        /// Gets or sets the source file type of the windows application.
        /// </summary>
        /// <value>
        /// The type of the source file.
        /// </value>
        public WindowsFileType SourceFileType
        {
            // The Source* members below have no defined checks. They return the stored value,
            // which may be null, and they never throw for a missing value.
            get { return m_criteria.SourceFileType; }
            set { m_criteria.SourceFileType = value; }
        }

        /// <summary>
        /// Gets or sets the source file name of the windows application.
        /// </summary>
        /// <value>
        /// The source file name.
        /// </value>
        public string SourceFileName
        {
            get { return m_criteria.SourceFileName; }
            set { m_criteria.SourceFileName = value; }
        }

        /// <summary>
        /// Gets or sets the source file path of the windows application.
        /// </summary>
        /// <value>
        /// The source file path.
        /// </value>
        public string SourcePath
        {
            get { return m_criteria.SourcePath; }
            set { m_criteria.SourcePath = value; }
        }

        /// <summary>
        /// Gets or sets the communication program source argument of the windows application.
        /// </summary>
        /// <value>
        /// The source argument.
        /// </value>
        public string SourceArgument
        {
            get { return m_criteria.SourceArgument; }
            set { m_criteria.SourceArgument = value; }
        }

        /// <summary>
        /// Gets or sets the source product name of the windows application.
        /// </summary>
        /// <value>
        /// The source product name.
        /// </value>
        public string SourceProductName
        {
            get { return m_criteria.SourceProductName; }
            set { m_criteria.SourceProductName = value; }
        }

        /// <summary>
        /// Gets or sets the source company name of the windows application.
        /// </summary>
        /// <value>
        /// The source company name.
        /// </value>
        public string SourceCompanyName
        {
            get { return m_criteria.SourceCompanyName; }
            set { m_criteria.SourceCompanyName = value; }
        }

        /// <summary>
        /// Gets or sets the source file description of the windows application.
        /// </summary>
        /// <value>
        /// The source file description.
        /// </value>
        public string SourceFileDescription
        {
            get { return m_criteria.SourceFileDescription; }
            set { m_criteria.SourceFileDescription = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether source owner type is defined.
        /// </summary>
        /// <value>
        /// <c>true</c> if owner source type is defined; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Setting <paramref name="value"/> to <c>true</c> is not supported.</exception>
        public bool IsSourceOwnerTypeDefined
        {
            // Source owner type is the only Source* member with a defined flag, because it is a
            // nullable enum that the getter must cast.
            get { return m_criteria.SourceOwnerType != null; }
            set
            {
                // Only clearing is allowed. Assigning SourceOwnerType is the way to define it.
                if (value)
                    throw new InvalidOperationException("Cannot set IsSourceOwnerTypeDefined to true. Please set a value to SourceOwnerType instead.");
                m_criteria.SourceOwnerType = null;
            }
        }


        /// <summary>
        /// Gets or sets type of the owner for the source owner of the windows application.
        /// </summary>
        /// <value>
        /// Type of the source owner.
        /// </value>
        /// <exception cref="System.InvalidOperationException">Property <see cref="SourceOwnerType"/> is not defined yet.</exception>
        public WindowsFileOwnerType SourceOwnerType
        {
            get
            {
                // This check must come before the cast, which would fail on a null value.
                if (!IsSourceOwnerTypeDefined)
                    throw new InvalidOperationException("SourceOwnerType is not defined.");
                return (WindowsFileOwnerType)m_criteria.SourceOwnerType;
            }
            set { m_criteria.SourceOwnerType = value; }
        }

        /// <summary>
        /// Gets or sets local source owner for the owner criteria of the owner;
        /// Only accessible when source owner type is local group or local user; 
        /// </summary>
        /// <value>
        /// The source local owner.
        /// </value>
        /// <exception cref="System.InvalidOperationException">When OwnerType isn't Local, the exception is triggered.</exception>
        /// <exception cref="System.InvalidOperationException">Property <see cref="SourceOwnerType"/> is not defined yet.</exception>
        public string SourceLocalOwner
        {
            get
            {
                // The defined check comes first, because the SourceOwnerType getter would
                // otherwise throw its own message.
                if (!IsSourceOwnerTypeDefined)
                    throw new InvalidOperationException("SourceOwnerType is not defined.");
                // Only local users and local groups carry a local source owner name.
                if (!(SourceOwnerType == WindowsFileOwnerType.LocalUser || SourceOwnerType == WindowsFileOwnerType.LocalGroup))
                    throw new InvalidOperationException("Source owner is not of local type.");
                return m_criteria.SourceLocalOwner;
            }
            // The setter does not check the source owner type.
            set { m_criteria.SourceLocalOwner = value; }
        }

        /// <summary>
        /// Gets or sets source owner's distinguished name for the criteria, only accessible when the source owner is of SID type;
        /// </summary>
        /// <value>
        /// The owner dn.
        /// </value>
        /// <exception cref="System.InvalidOperationException">When SourceOwnerType is not of SID type, the exception is triggered.</exception>
        /// <exception cref="System.InvalidOperationException">Property <see cref="SourceOwnerType"/> is not defined yet.</exception>
        public string SourceOwnerDN
        {
            get
            {
                if (!IsSourceOwnerTypeDefined)
                    throw new InvalidOperationException("SourceOwnerType is not defined.");
                // The SID type is the enum's default value, so any other value means there is no
                // DN.
                if (SourceOwnerType != default(WindowsFileOwnerType))
                    throw new InvalidOperationException("Source owner is not of SID type.");
                // This needs the concrete criteria class and the CIMS object, as OwnerDN does. The
                // cast throws for other implementations.
                return ((Dz.WindowsApplication.WindowsApplicationCriteria)m_criteria).GetSourceOwnerDNString(m_cims);
            }
            set { ((Dz.WindowsApplication.WindowsApplicationCriteria)m_criteria).SetSourceOwnerDNString(m_cims, value); }
        }

        /// <summary>
        /// Gets or sets the product version of the source windows application.
        /// </summary>
        /// <value>
        /// The source product version.
        /// </value>
        public string SourceProductVersion
        {
            get { return m_criteria.SourceProductVersion; }
            set { m_criteria.SourceProductVersion = value; }
        }

        /// <summary>
        /// Gets or sets the file version of the source windows application.
        /// </summary>
        /// <value>
        /// The source file version.
        /// </value>
        public string SourceFileVersion
        {
            get { return m_criteria.SourceFileVersion; }
            set { m_criteria.SourceFileVersion = value; }
        }

        /// <summary>
        /// Gets or sets the file hash of the source windows application.
        /// </summary>
        /// <value>
        /// The source file hash.
        /// </value>
        public string SourceFileHash
        {
            get { return m_criteria.SourceFileHash; }
            set { m_criteria.SourceFileHash = value; }
        }

        /// <summary>
        /// Gets or sets the source publisher of the windows application.
        /// </summary>
        /// <value>
        /// The source publisher.
        /// </value>
        public string SourcePublisher
        {
            get { return m_criteria.SourcePublisher; }
            set { m_criteria.SourcePublisher = value; }
        }

        /// <summary>
        /// Gets or sets the source file serial number of the windows application.
        /// </summary>
        /// <value>
        /// The source serial number.
        /// </value>
        public string SourceSerialNumber
        {
            get { return m_criteria.SourceSerialNumber; }
            set { m_criteria.SourceSerialNumber = value; }
        }
    }
}
