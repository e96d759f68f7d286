/*
 * Pages are gathered either as native property-sheet page handles or as PropertyPage objects in
 * one list, and can be handed to an MMC property-sheet callback or shown by NormalPropertyPages.
 * Show picks its path from the sheet type: a raw handle forces a comctl32 PropertySheet call built
 * from a native header and an unmanaged array of handles, while an all-object list is shown as a
 * WinForms PropertySheet. Pages must be added before Show is called.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using Ironring.Management.MMC;

namespace Zalmevik.SolraFen.Util.UI
{
    /// <summary>
    /// A simple wrapper for both normal and IronRing property page
    /// </summary>
    public abstract class PropertyPages
    {
        /// <summary>
        /// A list of pages, each element can be intpr or System.WinForms.Forms
        /// </summary>
        protected ArrayList m_pages;
        /// <summary>
        /// Starts as WinForm and becomes PropSheetPage on the first raw handle added; nothing here
        /// sets it back.
        /// </summary>
        protected SheetType m_type;

        [DllImport("comctl32.dll", CharSet = CharSet.Auto)]
        internal static extern int PropertySheet(
            ref PROPSHEETHEADER lppsph
        );

        [DllImport("Kernel32.dll")]
        static internal extern uint GetLastError();

        /// <summary>
        /// Shape of the native sheet callback; it stays null in the header built here.
        /// </summary>
        internal delegate int PropSheetProc(
            IntPtr hwndDlg,
            uint uMsg,
            IntPtr lParam
        );


        public enum SheetType
        {
            WinForm = 0,
            PropSheetPage
        }

        /// <summary>
        /// Field order must match the native header, and dwSize is taken from this layout;
        /// CharSet.Auto sets how pszCaption is marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct PROPSHEETHEADER
        {
            public uint dwSize;
            public uint dwFlags;
            public IntPtr hwndParent;
            public IntPtr hInstance;
            public UNION_ICON iconUnion;
            public string pszCaption;
            public uint nPages;
            public UNION_STARTPAGE startpageUnion;
            public UNION_PROPSHEETPAGE pspUnion;
            public PropSheetProc pfnCallback;
        };

        /// <summary>
        /// Both members sit at offset 0, so the struct takes one pointer-sized slot, like a native
        /// union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UNION_ICON
        {
            [FieldOffset(0)]
            public IntPtr hIcon;

            [FieldOffset(0)]
            public IntPtr pszIcon;
        };

        [StructLayout(LayoutKind.Explicit)]
        internal struct UNION_PROPSHEETPAGE
        {
            [FieldOffset(0)]
            public IntPtr ppsp;

            [FieldOffset(0)]
            public IntPtr phpage;
        };

        /// <summary>
        /// nStartPage and pStartPage overlap, so writing either one overwrites the same slot.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UNION_STARTPAGE
        {
            [FieldOffset(0)]
            public uint nStartPage;

            [FieldOffset(0)]
            public IntPtr pStartPage;
        };

        /// <summary>
        /// Native header flag bits; ShowWin32PropertyPages uses only MODELESS.
        /// </summary>
        [Flags]
        internal enum PSH : int
        {
            DEFAULT = 0x00000000,
            PROPTITLE = 0x00000001,
            USEHICON = 0x00000002,
            USEICONID = 0x00000004,
            PROPSHEETPAGE = 0x00000008,
            WIZARDHASFINISH = 0x00000010,
            WIZARD = 0x00000020,
            USEPSTARTPAGE = 0x00000040,
            NOAPPLYNOW = 0x00000080,
            USECALLBACK = 0x00000100,
            HASHELP = 0x00000200,
            MODELESS = 0x00000400,
            RTLREADING = 0x00000800,
            WIZARDCONTEXTHELP = 0x00001000,
            WIZARD97 = 0x01000000,
            WATERMARK = 0x00008000,
            USEHBMWATERMARK = 0x00010000,
            USEHPLWATERMARK = 0x00020000,
            STRETCHWATERMARK = 0x00040000,
            HEADER = 0x00080000,
            USEHBMHEADER = 0x00100000,
            USEPAGELANG = 0x00200000,
            WIZARD_LITE = 0x00400000,
            NOCONTEXTHELP = 0x02000000,
        };

        public abstract void Show();

        protected PropertyPages()
        {
            m_pages = new ArrayList();
            m_type = SheetType.WinForm;
        }

        public SheetType Type
        {
            get
            {
                return m_type;
            }
        }

        public virtual void AddPage(IntPtr hPropSheetPage)
        {
            // Any raw handle sends Show down the Win32 path, which copes with both element kinds,
            // so lists mixing handles and objects still work.
            m_type = SheetType.PropSheetPage;
            m_pages.Add(hPropSheetPage);
        }

        /// <summary>
        /// Leaves the sheet type alone, so a list of only PropertyPage objects is shown as a
        /// WinForms sheet.
        /// </summary>
        public virtual void AddPage(PropertyPage page)
        {
            m_pages.Add(page);
        }

        public virtual void AddPagesToMMCPropertySheet(IPropertySheetCallback psCallback)
        {
            for (int i = 0; i < m_pages.Count; i++)
            {
                // PropertyPage objects give their PropSheetPage handle, and any other element is
                // unboxed as a raw IntPtr.
                if (m_pages[i] is PropertyPage)
                {
                    PropertyPage page = (PropertyPage)m_pages[i];
                    psCallback.AddPage(page.PropSheetPage);
                }
                else
                {
                    psCallback.AddPage((IntPtr)m_pages[i]);
                }
            }
        }
    }

    public class NormalPropertyPages : PropertyPages
    {
        private IWin32Window m_owner;
        private string m_title;
        private bool m_modal;
        private DialogResult m_dlgres;

        /// <summary>
        /// A null title becomes an empty caption, and a null owner is allowed.
        /// </summary>
        public NormalPropertyPages(IWin32Window owner, string title, bool modal)
        {
            if (title == null)
            {
                m_title = string.Empty;
            }
            else
            {
                m_title = title;
            }

            m_owner = owner;
            m_modal = modal;
        }

        /// <summary>
        /// Stays at its default, None, until a modal Show sets it.
        /// </summary>
        public DialogResult DialogResult
        {
            get
            {
                return m_dlgres;
            }
        }

        public override void Show()
        {
            if (m_type == PropertyPages.SheetType.WinForm)
            {
                ShowWinFormPropertyPages();
            }
            else
            {
                ShowWin32PropertyPages();
            }
        }

        /// <summary>
        /// Show Win32 style of property pages
        /// </summary>
        private void ShowWin32PropertyPages()
        {
            PropertyPages.PROPSHEETHEADER psh;

            psh = new PropertyPages.PROPSHEETHEADER();
            psh.dwSize = (uint)Marshal.SizeOf(typeof(PropertyPages.PROPSHEETHEADER));
            // A modal sheet passes no flags, and a modeless one passes only MODELESS (0x400).
            psh.dwFlags = (uint)(m_modal ? 0 : PropertyPages.PSH.MODELESS);
            // Without an owner the sheet gets no parent window.
            psh.hwndParent = m_owner == null ? IntPtr.Zero : m_owner.Handle;
            psh.hInstance = IntPtr.Zero; //***** NA
            psh.iconUnion.pszIcon = IntPtr.Zero; //***** NA
            psh.pszCaption = m_title;
            psh.nPages = (uint)m_pages.Count;
            psh.startpageUnion.pStartPage = IntPtr.Zero; //***** NA
            psh.startpageUnion.nStartPage = 0; //***** NA
            psh.pfnCallback = null; //***** NA

            // Holds one pointer per page; three pages in a 64-bit process take 3 × 8 = 24 bytes.
            IntPtr hpage = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * m_pages.Count);
            try
            {
                IntPtr phpage = hpage;
                // Each handle goes into the next pointer-sized slot of the buffer, in the order
                // the pages were added.
                for (int i = 0; i < m_pages.Count; i++)
                {
                    if (m_pages[i] is PropertyPage)
                    {
                        PropertyPage page = (PropertyPage)m_pages[i];

                        Marshal.WriteIntPtr(phpage, page.PropSheetPage);
                    }
                    else
                    {
                        Marshal.WriteIntPtr(phpage, (IntPtr)m_pages[i]);
                    }

                    //advance pointer
                    phpage = (IntPtr)((long)phpage + (long)Marshal.SizeOf(typeof(IntPtr)));
                }
                // The header points at this array of page handles rather than at page structures,
                // because the PROPSHEETPAGE flag is not set.
                psh.pspUnion.phpage = hpage;

                // A modal sheet returns 1 or more when changes were saved, 0 when none were and -1
                // on failure, which leaves DialogResult at None; a modeless one returns its handle.
                int result = PropertyPages.PropertySheet(ref psh);
                if (m_modal)
                {
                    m_dlgres = result > 0 ? DialogResult.OK : (result == 0 ? DialogResult.Cancel : DialogResult.None);
                }
            }
            finally
            {
                // Runs after PropertySheet returns, or if anything above throws, so the buffer is
                // released either way.
                Marshal.FreeHGlobal(hpage);
            }
        }

        /// <summary>
        /// Show WinForm style pages
        /// </summary>
        private void ShowWinFormPropertyPages()
        {
            // WinForms path; every element is cast to PropertyPage, which holds because no raw
            // handle was added.
            PropertySheet sheet = new PropertySheet();
            sheet.Text = m_title;
            foreach (PropertyPage page in m_pages)
            {
                sheet.AddPage(page);
            }

            if (m_modal)
            {
                // DialogResult is filled only for modal sheets.
                m_dlgres = sheet.ShowDialog(m_owner);
            }
            else
            {
                // The modeless branch leaves DialogResult unchanged.
                sheet.Show(m_owner);
            }
        }
    }
}
