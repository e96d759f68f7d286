/*
 * Looks up branding strings, wizard banner bitmaps and a banner font color by fixed resource
 * names. Each property getter goes through GetString or GetObject, and both of those share one
 * ResourceManager that is created lazily, so callers need no setup step before reading any
 * property.
 */
using System.Resources;
using System.Windows.Forms;
using System.Drawing;
using System.Text;

namespace Zalmevik.SolraFen.Util.Branding
{
    // Gives access to the branded resources (company names, wizard banners)
    // through a single resource manager.

    class Resources
    {
         private static ResourceManager m_gResourceManager = null;

         private static ResourceManager GetResourceManager()
         {
             // Built on first use from the Zalmevik.Resources type and reused for every later
             // lookup.
             if (m_gResourceManager == null)
                 m_gResourceManager = new ResourceManager(typeof(Zalmevik.Resources));
             return m_gResourceManager;
         }

         private static string GetString( string name )
         {
             ResourceManager resources  = GetResourceManager();
             // Passing CurrentCulture explicitly makes the lookup follow the thread's formatting
             // culture instead of CurrentUICulture, which ResourceManager uses by default; a name
             // not found in any culture yields null.
             string   str        = resources.GetString( name, System.Threading.Thread.CurrentThread.CurrentCulture );
             return str;
         }

         private static object GetObject(string name)
         {
             ResourceManager resources = GetResourceManager();
             object obj    = resources.GetObject( name, System.Threading.Thread.CurrentThread.CurrentCulture );
             return obj;
         }
         
         public static string CompanyFullName
         {
            get
            {
                return( GetString("CompanyFullName") );
            }
         }

         public static string CompanyName
         {
            get
            {
                return( GetString("CompanyName") );
            }
         }

         public static string CompanyUrl
         {
            get
            {
                return( GetString("CompanyUrl") );
            }
         }

         public static string SolraFen
         {
            get
            {
                return( GetString("SolraFen") );
            }
         }

         public static string DirectManage
         {
            get
            {
                return( GetString("DirectManage") );
            }
         }

         public static string SupportMail
         {
            get
            {
                return( GetString("SupportMail") );
            }
         }

         #region Wizard Resources

         public static Bitmap WizardPageTopBannerBitmap
         {
            get
            {
                // A missing resource gives null, which the cast passes through, while a resource
                // of another type throws InvalidCastException.
                return( (Bitmap)GetObject("WizardPageTopBanner") );
            }
         }

         public static Bitmap WizardWelcomePageBannerBitmap
         {
             get
             {
                return( (Bitmap)GetObject("WizardWelcomePageBanner") );
             }
         }

         public static Color WizardPageTopBannerFontColor
         {
             get
             {
                // Color is a struct, so if the resource is missing, unboxing the null result
                // throws instead of returning a default color.
                return( (Color)GetObject("WizardPageTopBannerFontColor") );
             }
         }
         #endregion
    }
}
