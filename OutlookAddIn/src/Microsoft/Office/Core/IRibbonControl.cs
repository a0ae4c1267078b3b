/*
 * Declares a local COM definition of the Office ribbon control interface. It exposes only Tag, at
 * dispatch ID 3, which ribbon callbacks use to read the tag set in ribbon XML.
 */
namespace Microsoft.Office.Core {
    /// <summary>
    /// IRibbonControl Interface
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("000C0395-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface IRibbonControl {
        
        /// <summary>
        /// Gets Tag
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        string Tag {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispIdAttribute(3)]
            get;
        }
    }
}
