/*
 * Exposes a COM-creatable class, located by its ProgId or GUID, whose one method returns a fixed
 * string.
 */
using System;
using System.Runtime.InteropServices;

namespace CPActiveX1
{
    /// <summary>
    /// AutoDual lets COM clients call test through late binding or early binding.
    /// </summary>
    [ProgId("CPActiveX1.CPActiveX1")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8DA16EFA-87CC-40C3-A1DC-420593C622DD")]
    [ComVisible(true)]
    public class CPActiveX1
    {
        [ComVisible(true)]
        public string test()
        {
            return "test";
        }
    }
}
