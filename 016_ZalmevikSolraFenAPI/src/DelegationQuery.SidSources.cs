/*
 * Combines optional SID sets for a delegation query. A null array means the source is unused, and
 * a false flag switches the source off.
 */
namespace Zalmevik.SolraFen.API
{
   using System.Linq;
   using System.DirectoryServices;
   using System.Security.Principal;

   using Zalmevik.SolraFen.API.Dz;
   using Zalmevik.SolraFen.Util;
   using Zalmevik.SolraFen.Util.AD;
   using Zalmevik.SolraFen.Util.ActiveDirectory;
   using Zalmevik.SolraFen.Interface;

   public partial class DelegationQuery
   {
      #region private methods
      /// <summary>
      /// Returns null when flag is false or source is null. If sids is null, it returns source as
      /// is. Otherwise it returns the intersection, so sids {A,B} and source {B,C} give {B}. A
      /// disjoint pair gives an empty array, not null.
      /// </summary>
      private SecurityIdentifier[] IntersectSource(bool flag, SecurityIdentifier[] sids, SecurityIdentifier[] source)
      {
         SecurityIdentifier[] src = null;

         if(flag && source != null) {
            if(sids == null)
               src = source;
            else
               src = sids.Intersect(source).ToArray();
         }

         return src;
      }

      /// <summary>
      /// Either input alone is returned unchanged, and both give their distinct union, so {A,B} and
      /// {B,C} give {A,B,C}. A false flag, or two nulls, gives null.
      /// </summary>
      private SecurityIdentifier[] UnionSource(bool flag, SecurityIdentifier[] srcForResource, SecurityIdentifier[] srcForSd)
      {
         SecurityIdentifier[] src = null;

         if(flag && srcForResource != null && srcForSd != null)
            src = srcForResource.Union(srcForSd).ToArray();
         else if(flag && srcForSd != null)
            src = srcForSd;
         else if(flag && srcForResource != null)
            src = srcForResource;

         return src;
      }
      #endregion private methods
   }
}
