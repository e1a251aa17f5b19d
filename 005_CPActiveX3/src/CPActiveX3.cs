/*
 * Exposes a COM-creatable class, registered under its ProgId, whose one method returns a fixed
 * string that COM clients can call.
 */
using System;

namespace CPActiveX3
{
    /// <summary>
    /// AutoDual lets clients bind early or late, but changing or reordering public members changes
    /// the vtable that early-bound callers depend on.
    /// </summary>
    [System.Runtime.InteropServices.ProgId("CPActiveX3.CPActiveX3")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.Guid("B5DCF0D8-90AC-4560-8A1A-69A1885CDB36")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class CPActiveX3
    {
        [System.Runtime.InteropServices.ComVisible(true)]
        public string test()
        {
            return "test";
        }
    }
}
