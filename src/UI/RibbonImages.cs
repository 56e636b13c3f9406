using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MelvaTix.WordAddIn.UI
{
    /// <summary>
    /// Images embedded as MelvaTix.WordAddIn.Resources.&lt;name&gt;.png. Derives from AxHost only to
    /// reach its protected picture conversion.
    /// </summary>
    internal class RibbonImages : AxHost
    {
        private const string Prefix = "MelvaTix.WordAddIn.Resources.";

        private RibbonImages() : base(null)
        {
        }

        /// <summary>The named image as an OLE picture for the ribbon, or null where there is none.</summary>
        internal static stdole.IPictureDisp Picture(string name)
        {
            using (Image image = Load(name))
            {
                return image == null ? null : (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }

        internal static Image Load(string name)
        {
            using (Stream stream = typeof(RibbonImages).Assembly.GetManifestResourceStream(Prefix + name + ".png"))
            {
                if (stream == null) { return null; }
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
        }
    }
}
