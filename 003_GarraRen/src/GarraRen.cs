/*
 * Exposes a COM-registered class whose one method returns a constant string to COM clients.
 */
using System;
using System.Runtime.InteropServices;

namespace GarraRen
{
    /// <summary>
    /// AutoDual lets COM clients bind early or through IDispatch, and the fixed Guid keeps the
    /// class identity stable across builds.
    /// </summary>
    [ProgId("GarraRen.GarraRen"), 
    ClassInterface(ClassInterfaceType.AutoDual), 
    Guid("66736A68-A262-465A-AD95-1E09A216EBA4"), 
    ComVisible(true)]
    public class GarraRen
    {
        [ComVisible(true)]
            public string test()
        {
            return "test";
        }
    }
}
