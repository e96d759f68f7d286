// Stand-in for the MMC snap-in library's property sheet callback, through which the console
// (which cannot be had here) takes the pages of a snap-in's property sheet.
using System;

namespace Ironring.Management.MMC
{
    public interface IPropertySheetCallback
    {
        void AddPage(IntPtr hPage);
    }
}
