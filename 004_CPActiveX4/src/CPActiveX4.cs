/*
 * Registers a COM-creatable class whose only method returns a constant string.
 */
using System;
using System.Runtime.InteropServices;

namespace CPActiveX4
{
    /// <summary>
    /// AutoDual exposes test through a dual interface, so both early- and late-bound COM clients
    /// can call it.
    /// </summary>
    [ProgId("CPActiveX4.CPActiveX4")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("6637B813-EB2B-41D3-92B4-6B20209D6421")]
    [ComVisible(true)]
    public class CPActiveX4
    {
        [ComVisible(true)]
        public string test()
        {
            return "test";
        }
    }
}
