/*
 * Wraps a bitmap with two rectangles: the source area read from the bitmap and the target area it
 * is drawn into. Drawing stretches the source area onto the target. The target can be set from
 * skin text and scaled.
 */
using System.Drawing;

namespace VirtualV1
{
    public class ImageInfo
    {
        #region protected data members
        protected Bitmap bitmap;        
        protected Color transparentColor_;
        #endregion

        #region private data members
        private Rectangle sourceRectangle;
        private Rectangle targetRectangle;
        #endregion

        #region constructor

        /// <summary>
        /// Both rectangles start as the whole bitmap at the origin, or as empty when the bitmap is
        /// null. An image drawn with no further setup is therefore copied at its own size.
        /// </summary>
        public ImageInfo(Bitmap bmp)
        {
            bitmap = bmp;
            sourceRectangle.X = 0;
            sourceRectangle.Y = 0;

            if (bitmap != null)
            {
                sourceRectangle.Width = bitmap.Width;
                sourceRectangle.Height = bitmap.Height;
            }
            else
            {
                sourceRectangle.Width = 0;
                sourceRectangle.Height = 0;
            }
            targetRectangle = sourceRectangle;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Clearing the field makes later DrawImage calls draw nothing and makes a second Dispose
        /// harmless.
        /// </summary>
        public void Dispose()
        {
            if (bitmap != null)
                bitmap.Dispose();
            bitmap = null;
        }
        #endregion

        #region properties
        public Color TransparentColor
        {
            set 
            {
                // MakeTransparent changes the bitmap's pixels in place. A color set earlier stays
                // transparent after a new one is set.
                transparentColor_ = value;
                if (bitmap != null)
                    this.bitmap.MakeTransparent(value);
            }
            get { return transparentColor_; }
        }

        public void DrawImage(Graphics offScreenGraphics)
        {
            if(bitmap != null)
                offScreenGraphics.DrawImage(bitmap, targetRectangle, sourceRectangle, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Width and Height report the target size, not the bitmap's, so they follow SetTarget and
        /// ScaleTarget.
        /// </summary>
        public int Width { get { return targetRectangle.Width; } }
        public int Height { get { return targetRectangle.Height; } }

        public Bitmap Bitmap { get { return bitmap; } }

        public Rectangle SourceRectangle
        {
            get { return sourceRectangle; }
            set { sourceRectangle = value; }
        }

        public Rectangle TargetRectangle
        {
            get { return targetRectangle; }
            set { targetRectangle = value; }
        }

        /// <summary>
        /// The skin writes a rectangle as "x, y, width, height".
        /// </summary>
        public void SetSource(string rectangle)
        {
            sourceRectangle = (Rectangle)new RectangleConverter().ConvertFromInvariantString(rectangle);
        }

        public void SetTarget(string rectangle)
        {
            targetRectangle = (Rectangle)new RectangleConverter().ConvertFromInvariantString(rectangle);
        }

        /// <summary>
        /// Each part is multiplied and then truncated. Target (10, 20, 100, 50) scaled by 1.5 and 2
        /// becomes (15, 40, 150, 100), and a width of 3 scaled by 0.5 becomes 1.
        /// </summary>
        public void ScaleTarget(float widthMultiplier, float heightMultiplier)
        {
            targetRectangle = new Rectangle((int)(targetRectangle.X * widthMultiplier), (int)(targetRectangle.Y * heightMultiplier),
                (int)(targetRectangle.Width * widthMultiplier), (int)(targetRectangle.Height * heightMultiplier));
        }
        #endregion
    }
}
