namespace Zalmevik.SolraFen.API
{   
   using Zalmevik.SolraFen.Util;
   using Zalmevik.SolraFen.Util.AD;
   using Zalmevik.SolraFen.API.Properties;

   /// <summary>
   /// Extensions
   /// </summary>
   public static class Extensions
   {
      /// <summary>
      /// A user's profile might be in three different states in DALRIVIK:
      /// 1) Profile enabled: the states is active
      /// 2) Profile disabled, but the Unix user information is still available on the server's /etc/passwd
      /// 3) Profile disabled and the Unix user information is no longer available on the server's /etc/passwd
      /// </summary>
      public static string ToDisplayString(this UserProfileState profileState)
      {
         // Any value not listed below, including a cast that is not a defined member, produces an
         // empty string rather than an exception.
         switch (profileState)
         {
            case UserProfileState.Enable:
               return Resources.ProfileStateEnable;
            case UserProfileState.Disable:
               return Resources.ProfileStateDisable;
            case UserProfileState.Remove:
               return Resources.ProfileStateRemoveUser;
         }

         return string.Empty;
      }

      /// <summary>
      /// A group's profile might be in three different states in DALRIVIK:
      /// 1) Profile enabled: the states is active
      /// 2) Profile disabled, but the Unix group information is still available on the server's /etc/group
      /// 3) Profile disabled and the Unix group information is no longer available on the server's /etc/group
      /// </summary>
      public static string ToDisplayString(this GroupProfileState profileState)
      {
         // Only Enable and Remove are mapped; every other group state, including Disable if it
         // exists, produces an empty string.
         switch (profileState)
         {
            case GroupProfileState.Enable:
               return Resources.ProfileStateEnable;
            case GroupProfileState.Remove:
               return Resources.ProfileStateRemoveGroup;
         }

         return string.Empty;
      }
   }
}
