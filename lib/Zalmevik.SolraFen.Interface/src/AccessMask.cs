using System;

namespace Zalmevik.SolraFen.Interface
{
    /// <summary>
    /// Access rights of a permission in the SDK model. The values are the bits of a Windows access
    /// mask, so a combined mask converts bit by bit (AccessRightTransform).
    /// </summary>
    [Flags]
    public enum AccessMask : int
    {
        Object_Create = 0x1,
        Object_Delete = 0x2,
        Object_List = 0x4,
        Property_Self = 0x8,
        Property_Read = 0x10,
        Property_Write = 0x20,
        Object_Delete_Tree = 0x40,
        Driectory_List_Object = 0x80,
        Right_All = 0x100,
        Standard_Delete = 0x10000,
        Standard_Read_Control = 0x20000,
        Standard_Dac = 0x40000,
        Standard_Write_Owner = 0x80000,
        Standard_Synchronize = 0x100000,
        Generic_All = 0x10000000,
        Generic_Execute = 0x20000000,
        Generic_Write = 0x40000000,
        Generic_Read = unchecked((int)0x80000000),
    }
}
