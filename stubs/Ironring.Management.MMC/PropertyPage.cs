// Stand-in for the MMC snap-in library's property page: a Windows Forms control whose native
// page handle is only made by the Microsoft Management Console, which cannot be had here.
using System;
using System.Windows.Forms;

namespace Ironring.Management.MMC
{
    /// <summary>
    /// A property page: shown as a tab of a Windows Forms property sheet, or handed to MMC
    /// through its native page handle.
    /// </summary>
    public class PropertyPage : UserControl
    {
        /// <summary>
        /// The native property sheet page handle; zero until a console creates the page.
        /// </summary>
        public IntPtr PropSheetPage { get; protected set; }
    }
}
