/*
 * Writes a delegation task's collected permissions to directory objects through AclUIAdapter over
 * one connection. The constructor stores the connection and an empty permission list. Commit then
 * walks that list in order. An owner-right permission is written once for a fixed SID. Every other
 * permission is written once per SID in userSids. A failure is logged and rethrown as a
 * DelegationException that names the failing permission and SID.
 */
namespace Zalmevik.SolraFen.API
{
   using System;
   using System.CodeDom.Compiler;
   using System.Collections.Generic;
   using System.DirectoryServices;
   using System.Runtime.InteropServices;

   using Zalmevik.SolraFen.API.Dz;
   using Zalmevik.SolraFen.Interface;
   using Zalmevik.SolraFen.Util;
   using Zalmevik.SolraFen.Util.AD;
   using Zalmevik.SolraFen.Util.ActiveDirectory;

   /// <summary>
   /// Delegation task.
   /// </summary>
   [CLSCompliant(false)]
   public class DelegationTask : Zalmevik.SolraFen.Util.AD.Delegation.TaskBase
   {
      #region public methods
      /// <summary>
      /// Initializes a new instance of the DelegationTask class.
      /// </summary>
      /// <param name="conn">Directory connection.</param>
      public DelegationTask(Connection conn)
      {
         m_permissionList = new List<IPermission>();
         // Every SetPermission call in Commit goes through this connection.
         m_conn = conn;
      }

      /// <summary>
      /// Commit task's permission list settings.
      /// </summary>
      /// <param name="userSids">User sid list, if PermissionType is Owner permission, this is not used.</param>
      public override void Commit(System.Collections.ArrayList userSids)
      {
         // perm and sid hold the permission and trustee being written, so the catch blocks can
         // report the exact failing pair.
         IPermission perm = null;
         String sid = String.Empty;
         try {
            foreach(IPermission p in m_permissionList) {   
               OwnerRightPermission owner = p as OwnerRightPermission;            
               perm = p;
               if(owner != null) {
                  // Owner-right permissions go to this fixed SID, and userSids is ignored for
                  // them.
                  sid = "S-1-3-4";

                  AclUIAdapter.SetPermission(m_conn, 
                                          owner.TargetObject.Path, 
                                          sid,
                                          owner.AccessMask, 
                                          owner.AccessMode, 
                                          owner.ObjectTypeGuid, 
                                          owner.InheritFlags, 
                                          owner.InheritObjectTypeGuid);

               } else {
                  // Makes one SetPermission call per SID, so two SIDs and three ordinary
                  // permissions give six calls. A null userSids throws NullReferenceException
                  // here, which the SystemException handler wraps.
                  foreach(string s in userSids) {
                     sid = s;
                     AclUIAdapter.SetPermission(m_conn, 
                                             p.TargetObject.Path, 
                                             s,
                                             p.AccessMask, 
                                             p.AccessMode, 
                                             p.ObjectTypeGuid, 
                                             p.InheritFlags, 
                                             p.InheritObjectTypeGuid);
                  }
               }
            }
         } catch(System.Runtime.InteropServices.COMException e) {
            // Permissions written before the failure stay in place, because nothing here undoes
            // them.
            Trace.Error(String.Format("DelegationTask.Commit Failed for {0}", Description), e);
            throw new DelegationException(perm, sid, String.Format("DelegationTask.Commit Failed for {0}", Description), e);
         } catch(System.SystemException e) {
            // Exceptions that do not derive from SystemException are not caught and pass through
            // unwrapped.
            Trace.Error(String.Format("DelegationTask.Commit Failed for {0}", Description), e);
            throw new DelegationException(perm, sid, String.Format("DelegationTask.Commit Failed for {0}", Description), e);
         }      
      }

      #endregion public methods
   }

}
