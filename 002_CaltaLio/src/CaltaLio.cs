/*
 * Exposes a class to COM clients under a fixed ProgId and GUID, with one method returning a
 * constant string.
 */
using System.Runtime.InteropServices;

namespace CaltaLio
{
    /// <summary>
    /// AutoDual builds a dual interface from public members, so clients may bind early or through
    /// IDispatch.
    /// </summary>
    [ProgId("CaltaLio.CaltaLio")]
    [GuidAttribute("7045C736-CDA2-470E-9F12-871829EC35F0"),
    ClassInterface(ClassInterfaceType.AutoDual),
    ComVisible(true)]
    public class CaltaLio
    {

        [ComVisible(true)]
        public string test()
        {
            return "test";
        }
    }
}
