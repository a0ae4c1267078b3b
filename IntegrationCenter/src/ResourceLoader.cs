/*
 * Reads resources embedded in the assembly that holds Resources.ResourceText, named "Resources."
 * plus the given name. Icons are built from a bitmap, or null when no resource has that name. RTF
 * text is loaded into a rich text box.
 */
using System.IO;

namespace IntegrationCenter
{
    public static class ResourceLoader
    {
        public static System.Drawing.Icon LoadIcon(string iconName)
        {
            using (Stream s = System.Reflection.Assembly.GetAssembly(typeof(Resources.ResourceText))
                .GetManifestResourceStream("Resources." + iconName))
            {
                if (s != null)
                {
                    using (System.Drawing.Bitmap myBitmap = new System.Drawing.Bitmap(s))
                    {
                        // The temporary bitmap is disposed when the using block ends, after
                        // GetHicon has made the icon handle from it.
                        return System.Drawing.Icon.FromHandle(myBitmap.GetHicon());
                    }
                }
            }
            return null;
        }

        public static void LoadRtfToRichText(string rtfName, System.Windows.Controls.RichTextBox rtb)
        {
            using (Stream s = System.Reflection.Assembly.GetAssembly(typeof(Resources.ResourceText))
                .GetManifestResourceStream("Resources." + rtfName))
            {
                // Loading into the selection replaces the selected text, or inserts at the caret
                // when nothing is selected.
                rtb.Selection.Load(s, System.Windows.DataFormats.Rtf);
            }
        }
    }
}
