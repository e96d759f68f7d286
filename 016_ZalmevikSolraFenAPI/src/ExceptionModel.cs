namespace Zalmevik.SolraFen.API
{
   using System;
   using System.Runtime.InteropServices;
   using System.Runtime.Serialization;
   using System.Text;

   using Zalmevik.SolraFen.Interface;
   using Zalmevik.SolraFen.Util;
   using Zalmevik.SolraFen.Util.AD;

   /// <summary>
   /// Exception when object is duplicated when creating.
   /// </summary>
   [Serializable]
   public class DuplicatedSfuZoneException : System.ApplicationException
   {
      #region private properties
      /// <summary>
      /// These fields are written by GetObjectData but never read back by the serialization
      /// constructor, so they come back null after deserialization.
      /// </summary>
      private string m_nisDomain;
      private string m_zonePath;
      #endregion private properties

      #region public properties
      /// <summary>
      /// Nis domain of the zone causing the exception.
      /// </summary>
      public string NisDomain
      {
         get { return m_nisDomain; }
      }

      /// <summary>
      /// Ldap path of the zone causing the exception.
      /// </summary>
      public string ZonePath
      {
         get { return m_zonePath; }
      }
      #endregion public properties

      #region public constructors
      /// <summary>
      /// Create a new <see cref="DuplicatedSfuZoneException"/> with root cause exception.
      /// </summary>
      /// <param name="zonePath">Zone ldap path</param>
      /// <param name="nisDomain">Zone nis domain</param>
      public DuplicatedSfuZoneException(string zonePah, string nisDomain)
      {
         m_zonePath = zonePah;
         m_nisDomain = nisDomain;
      }

      /// <summary>
      /// Create a new <see cref="DuplicatedSfuZoneException"/> with root cause exception.
      /// </summary>
      /// <param name="zonePath">Zone ldap path</param>
      /// <param name="nisDomain">Zone nis domain</param>
      /// <param name="message">The error message.</param>
      public DuplicatedSfuZoneException(string zonePah, string nisDomain, string message)
         : base(message)
      {
         m_zonePath = zonePah;
         m_nisDomain = nisDomain;
      }

      /// <summary>
      /// Create a new <see cref="DuplicatedSfuZoneException"/> with root cause exception.
      /// </summary>
      /// <param name="zonePath">Zone ldap path</param>
      /// <param name="nisDomain">Zone nis domain</param>
      /// <param name="message">The error message.</param>
      /// <param name="inner">Inner exception object.</param>
      public DuplicatedSfuZoneException(string zonePah, string nisDomain, string message, Exception inner)
         : base(message, inner)
      {
         m_zonePath = zonePah;
         m_nisDomain = nisDomain;
      }

      /// <summary>
      /// Create a new <see cref="DuplicatedSfuZoneException"/> with root cause exception.
      /// </summary>
      public DuplicatedSfuZoneException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
      #endregion public constructors

      #region public methods
      /// <summary>
      /// Get object informaiton via serialization.
      /// </summary>
      /// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data about the exception being thrown.</param>
      /// <param name="context">A System.Runtime.Serialization.StreamingContext object that contains contextual information about the source or destination.</param>
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         info.AddValue("m_zonePath", m_zonePath);
         info.AddValue("m_nisDomain", m_nisDomain);
         base.GetObjectData(info, context);
      }      
      #endregion
   }

   /// <summary>
   /// Exception when object is duplicated when creating.
   /// </summary>
   [Serializable]
   public class ObjectAlreadyExistsException : System.ApplicationException
   {
      #region private properties
      /// <summary>
      /// Like the zone exception, these fields are serialized but not restored, so Name and
      /// Container are null after deserialization.
      /// </summary>
      private string m_container;
      private string m_name;
      #endregion private properties

      #region public properties
      /// <summary>
      /// Name of the object causing the exception.
      /// </summary>
      public string Name
      {
         get { return m_name; }
      }

      /// <summary>
      /// Container of the object causing the exception.
      /// </summary>
      public string Container
      {
         get { return m_container; }
      }
      #endregion public properties

      #region public constructors
      /// <summary>
      /// Create a new <see cref="ObjectAlreadyExistsException"/> with root cause exception.
      /// </summary>
      /// <param name="name">Object name</param>
      /// <param name="container">Object container</param>
      public ObjectAlreadyExistsException(string name, string container)
      {
         m_name = name;
         m_container = container;
      }

      /// <summary>
      /// Create a new <see cref="ObjectAlreadyExistsException"/> with root cause exception.
      /// </summary>
      /// <param name="name">Object name</param>
      /// <param name="container">Object container</param>
      /// <param name="message">The error message.</param>
      public ObjectAlreadyExistsException(string name, string container, string message)
         : base(message)
      {
         m_name = name;
         m_container = container;
      }

      /// <summary>
      /// Create a new <see cref="ObjectAlreadyExistsException"/> with root cause exception.
      /// </summary>
      /// <param name="name">Object name</param>
      /// <param name="container">Object container</param>
      /// <param name="message">The error message.</param>
      /// <param name="inner">Inner exception object.</param>
      public ObjectAlreadyExistsException(string name, string container, string message, Exception inner)
         : base(message, inner)
      {
         m_name = name;
         m_container = container;
      }

      /// <summary>
      /// Create a new <see cref="ObjectAlreadyExistsException"/> with root cause exception.
      /// </summary>
      /// <param name="info"></param>
      /// <param name="context"></param>
      public ObjectAlreadyExistsException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
      #endregion public constructors

      #region public methods
      /// <summary>
      /// Get object informaiton via serialization.
      /// </summary>
      /// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data about the exception being thrown.</param>
      /// <param name="context">A System.Runtime.Serialization.StreamingContext object that contains contextual information about the source or destination.</param>
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         info.AddValue("m_name", m_name);
         info.AddValue("m_container", m_container);
         base.GetObjectData(info, context);
      }
      #endregion
   }

   /// <summary>
   /// Base class for exceptions: ProfileNotFoundException, CollisionZoneException and DelegationException which are associated with Unix profile paths.
   /// </summary>
   [Serializable]
   public abstract class ADsPathException : System.ApplicationException
   {
      /// <summary>
      /// The AD container object which is causing the exception.
      /// </summary>
      public string ADsPath
      {
         // The setter is public, so the reported path can be changed after the exception has been
         // constructed.
         set { m_adsPath = value; }
         get { return m_adsPath; }
      }

      public ADsPathException(string adsPath)
      {
         m_adsPath = adsPath;
      }

      public ADsPathException(string adsPath, string message)
         : base(message)
      {
         m_adsPath = adsPath;
      }

      public ADsPathException(string adsPath, string message, Exception inner)
         : base(message, inner)
      {
         m_adsPath = adsPath;
      }
      
      /// <summary>
      /// This constructor does not read m_adsPath back, so ADsPath is null on a deserialized
      /// instance even though GetObjectData writes it.
      /// </summary>
      protected ADsPathException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }

      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         info.AddValue("m_adsPath", m_adsPath);
         base.GetObjectData(info, context);
      }

      private string m_adsPath;
   }

   /// <summary>
   /// Exceptions when profile is not found.
   /// </summary>
   [Serializable]
   public class ProfileNotFoundException : ADsPathException
   {
      /// <summary>
      /// Null constructor
      /// </summary>
      public ProfileNotFoundException(string adsPath) : base(adsPath) { }

      /// <summary>
      /// Constructor with error message
      /// </summary>
      public ProfileNotFoundException(string adsPath, string message) : base(adsPath, message) { }

      /// <summary>
      /// Constructor with error message and inner exception
      /// </summary>
      public ProfileNotFoundException(string adsPath, string message, Exception inner) : base(adsPath, message, inner) { }

      protected ProfileNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
   }

   /// <summary>
   /// Exceptions when trying to add an unix profile when a computer has already been managed by a different zone.
   /// </summary>
   [Serializable]
   public class MutliZonedComputerException : ADsPathException
   {
      /// <summary>
      /// Null constructor
      /// </summary>
      public MutliZonedComputerException(string adsPath) : base(adsPath) { }

      /// <summary>
      /// Constructor with error message
      /// </summary>
      public MutliZonedComputerException(string adsPath, string message) : base(adsPath, message) { }

      /// <summary>
      /// Constructor with error message and inner exception
      /// </summary>
      public MutliZonedComputerException(string adsPath, string message, Exception inner) : base(adsPath, message, inner) { }

      protected MutliZonedComputerException(SerializationInfo info, StreamingContext context) : base(info, context) { }
   }

   /// <summary>
   /// SolraFen delegation exception.
   /// This is used to indicate the error caused by permission setting when work with different SolraFen
   /// components.
   /// </summary>
   [Serializable]
   [CLSCompliant(false)]
   public class DelegationException : ADsPathException
   {
      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="permission">Permission that caused the exception</param>
      /// <param name="sid">Sid of the trustee who is the object permission setting applied on</param>
      public DelegationException(IPermission permission, string sid)
         : base(permission.TargetObject == null ? "" : permission.TargetObject.Path)
      {
         m_permission = permission;
         m_sid = sid;
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="permission">Permission that caused the exception</param>
      /// <param name="sid">Sid of the trustee who is the object permission setting applied on</param>
      /// <param name="message">Error message for the exception</param>
      public DelegationException(IPermission permission, string sid, string message)
         : base(permission.TargetObject == null ? "" : permission.TargetObject.Path, message)
      {
         m_permission = permission;
         m_sid = sid;
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="permission">Permission that caused the exception</param>
      /// <param name="sid">Sid of the trustee who is the object permission setting applied on</param>
      /// <param name="message">Error message for the exception</param>
      /// <param name="inner">Root cause exception</param>
      public DelegationException(IPermission permission, string sid, string message, Exception inner)
         : base(permission.TargetObject == null ? "" : permission.TargetObject.Path, message, inner)
      {
         m_permission = permission;
         m_sid = sid;
      }

      /// <summary>
      /// m_permission is not restored here; the sid and the permission values written by
      /// GetObjectData are read back into fields used by the permission-based properties.
      /// </summary>
      protected DelegationException(SerializationInfo info, StreamingContext context) : base(info, context)
      {
         m_sid = info.GetString("m_sid");
         m_accessMask = (AccessMask)info.GetValue("AccessMask", typeof(AccessMask));
         m_accessMode = (AccessMode)info.GetValue("AccessMode", typeof(AccessMode));
         m_inheritFlags = (InheritFlags)info.GetValue("InheritFlag", typeof(InheritFlags));
         m_objectTypeGuid = (Guid)info.GetValue("ObjectTypeGuid", typeof(Guid));
         m_inheritObjectTypeGuid = (Guid)info.GetValue("InheritObjectTypeGuid", typeof(Guid));
      }

      /// <summary>
      /// Permission's access mask which associated with the exception
      /// </summary>
      public AccessMask AccessMask
      {
         // The permission properties below read through m_permission, or through the restored
         // values when the instance was deserialized.
         get { return m_permission != null ? m_permission.AccessMask : m_accessMask; }
      }

      /// <summary>
      /// Permission's access mode which associated with the exception
      /// </summary>
      public AccessMode AccessMode
      {
         get { return m_permission != null ? m_permission.AccessMode : m_accessMode; }
      }

      /// <summary>
      /// Permission's inherit flags which associated with the exception
      /// </summary>
      public InheritFlags InheritFlag
      {
         get { return m_permission != null ? m_permission.InheritFlags : m_inheritFlags; }
      }

      /// <summary>
      /// Permission's object type guid which associated with the exception
      /// </summary>
      public Guid ObjectTypeGuid
      {
         get { return m_permission != null ? m_permission.ObjectTypeGuid : m_objectTypeGuid; }
      }

      /// <summary>
      /// Permission's inherited object type gui which associated with the exception
      /// </summary>
      public Guid InheritObjectTypeGuid
      {
         get { return m_permission != null ? m_permission.InheritObjectTypeGuid : m_inheritObjectTypeGuid; }
      }

      /// <summary>
      /// Trustee sid which associated with the exception
      /// </summary>
      public string Sid
      {
         get { return m_sid; }
      }

      /// <summary>
      /// Get object informaiton via serialization.
      /// </summary>
      /// <param name="info">A System.Runtime.Serialization.SerializationInfo object that holds the serialized object data about the exception being thrown.</param>
      /// <param name="context">A System.Runtime.Serialization.StreamingContext object that contains contextual information about the source or destination.</param>
      public override void GetObjectData(SerializationInfo info, StreamingContext context)
      {
         // The permission values are written one by one because the IPermission object itself is
         // not stored.
         info.AddValue("m_sid", m_sid);
         info.AddValue("AccessMask", AccessMask);
         info.AddValue("AccessMode", AccessMode);
         info.AddValue("InheritFlag", InheritFlag);
         info.AddValue("ObjectTypeGuid", ObjectTypeGuid);
         info.AddValue("InheritObjectTypeGuid", InheritObjectTypeGuid);
         base.GetObjectData(info, context);
      }

      /// <summary>
      /// Exception information
      /// </summary>
      /// <returns>Exception information</returns>
      public override string ToString()
      {
         // Each field goes on its own line after the base exception text, which already contains
         // the message and the stack trace.
         StringBuilder msgBuf = new StringBuilder();
         msgBuf.AppendLine(base.ToString());
         msgBuf.AppendFormat("AD Object Path: {0}{1}", ADsPath, Environment.NewLine);
         msgBuf.AppendFormat("Trustee Sid: {0}{1}", Sid, Environment.NewLine);
         msgBuf.AppendFormat("AccessMask: {0}{1}", AccessMask, Environment.NewLine);
         msgBuf.AppendFormat("AccessMode: {0}{1}", AccessMode, Environment.NewLine);
         msgBuf.AppendFormat("InheritFlag: {0}{1}", InheritFlag, Environment.NewLine);
         msgBuf.AppendFormat("ObjectTypeGuid: {0}{1}", ObjectTypeGuid, Environment.NewLine);
         msgBuf.AppendFormat("InheritObjectTypeGuid: {0}{1}", InheritObjectTypeGuid, Environment.NewLine);
         
         return msgBuf.ToString();
      }

      private string m_sid;
      private IPermission m_permission;
      private AccessMask m_accessMask;
      private AccessMode m_accessMode;
      private InheritFlags m_inheritFlags;
      private Guid m_objectTypeGuid;
      private Guid m_inheritObjectTypeGuid;
   }
}
