/*
 * Paints a preview beside a skin name in the property grid, using the startup folder's
 * skins/<name>.gif. The image is made transparent in its default color and stretched into the
 * cell. A name with no such image gets no preview.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Design;

namespace VirtualV1
{
    public class SkinEditor : System.Drawing.Design.UITypeEditor
    {
        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
            string imageName = Application.StartupPath + "/skins/" + e.Value.ToString() + ".gif";
            if (File.Exists(imageName))
            {
                using (Bitmap skinImage = new Bitmap(imageName))
                {
                    Rectangle rectangle = e.Bounds;
                    skinImage.MakeTransparent();
                    e.Graphics.DrawImage(skinImage, rectangle);
                }
            }
        }
    }
}
