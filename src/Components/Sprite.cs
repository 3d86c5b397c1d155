using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Liquid;

namespace Jewel.Components
{
    /// <summary>
    /// Wraps a WriteableBitmap. Pixels are packed ARGB ints in row-major order, where the index is
    /// x + y * PixelWidth.
    /// </summary>
    public class Sprite
    {
        //Public members and so forth//
        public int X { get; set; }
        public int Y { get; set; }
        public WriteableBitmap Bitmap { get; set; }
        public List<int> PixelIndices { get; set; }

        public string Source { get; set; }
        /// <summary>
        /// Width and Height throw if Bitmap is null, as after the default constructor or Dispose.
        /// </summary>
        public int Width { get { return Bitmap.PixelWidth; } }
        public int Height { get { return Bitmap.PixelHeight; } }

        //Constants and colors//
        public const string EmbeddedImagePath   = "Jewel;component/images/";
        public const string ImagePath           = "images/"; 

        /// <summary>
        /// Fully transparent black, which packs to the int 0.
        /// </summary>
        public static Color MaskColor           = Color.FromArgb(0, 0,    0,      0   );
        public static Color BitmapMaskColor     = Colors.Black;
        public static Color NonMaskColor        = Colors.Red;
        public static Color PlatformColor       = Colors.Red;
        public static Color DisappearColor      = Colors.Yellow;

        public static Color BitmapSandColor     = Color.FromArgb(255, 0,    255,    0   );
        public static Color BitmapFillColor     = Color.FromArgb(255, 128,  128,    128 );
        public static Color BitmapWallColor     = Colors.White;

        public static Color BitmapFillRedColor     = Color.FromArgb(255, 255,  0,      0   );
        public static Color BitmapFillGreenColor   = Color.FromArgb(255, 0,    255,    0   );
        public static Color BitmapFillBlueColor    = Color.FromArgb(255, 0,    0,      255 );
        public static Color BitmapFillMagentaColor = Color.FromArgb(255, 255,  0,      255 );
        public static Color BitmapFillBlackColor   = Color.FromArgb(255, 32,   32,     32  );
        public static Color BitmapFillWhiteColor   = Color.FromArgb(255, 240,  240,    240  );

        public static Color WallColor           = Color.FromArgb(255, 255,  255,    255 );

        /// <summary>
        /// Platform codes run from 1 to 7.
        /// </summary>
        public const int PlatformDefaultCode    = 1;
        public const int PlatformRedCode        = 2;
        public const int PlatformGreenCode      = 3;
        public const int PlatformBlueCode       = 4;
        public const int PlatformBlackCode      = 5;
        public const int PlatformWhiteCode      = 6;
        public const int PlatformMagentaCode    = 7;

        /// <summary>
        /// Replaces partially transparent pixels of the sprite with opaque black.
        /// </summary>
        public void RemoveAllAlphaPixels()
        {
            // Any pixel with alpha below 255 becomes opaque black, including fully transparent
            // ones.
            for (int i = 0; i < Bitmap.Pixels.Length; i++)
            {
                // The mask is needed because >> on a negative int copies the sign bit into the
                // high bits.
                int alpha = (Bitmap.Pixels[i] >> 24) & 0xff;

                if (alpha != 255)
                {
                    // 255 << 24 sets the sign bit, so the stored value is 0xFF000000 read as a
                    // negative int.
                    Bitmap.Pixels[i] = ((255 << 24) | (   0 << 16) | (   0 << 8) | (   0));
                }
            }
        }

        /// <summary>
        /// Any pixel with a nonzero colour channel becomes white and keeps its alpha. For example,
        /// 0x80102030 becomes 0x80FFFFFF. Pure black pixels stay unchanged.
        /// </summary>
        public void ConvertToBW()
        {
            for (int i = 0; i < Bitmap.Pixels.Length; i++)
            {
                int alpha = (Bitmap.Pixels[i] >> 24) & 0xff;
                int red   = (Bitmap.Pixels[i] >> 16) & 0xff;
                int green = (Bitmap.Pixels[i] >> 8) & 0xff;
                int blue  = (Bitmap.Pixels[i]) & 0xff;

                if (red != 0 || green != 0 || blue != 0)
                {
                    Bitmap.Pixels[i] = ((alpha << 24) | (255 << 16) | (255 << 8) | (255));
                }
            }
        }

        /// <summary>
        /// Default constructor for sprite
        /// </summary>
        public Sprite()
        {
            Source = "";
            X = 0;
            Y = 0;
        }

        /// <summary>
        /// Constructor that spawns a created WriteableBitmap
        /// </summary>
        /// <param name="width">Width of the sprite</param>
        /// <param name="height">Height of the sprite</param>
        public Sprite(int width, int height)
        {
            Source = "";
            X = 0;
            Y = 0;

            Bitmap = new WriteableBitmap(width, height);
        }

        /// <summary>
        /// Constructor by Url.
        /// </summary>
        /// <param name="url">Including the file extension and path</param>
        public Sprite(string url)
        {
            Source = "";

            BitmapImage bi = new BitmapImage();
            // None makes the image decode during SetSource, so the stream can be closed straight
            // after and WriteableBitmap receives pixels.
            bi.CreateOptions = BitmapCreateOptions.None;
            // The url is resolved as a relative resource URI.
            System.IO.Stream stream = Application.GetResourceStream(new Uri(url, UriKind.Relative)).Stream; 
            bi.SetSource(stream);
            stream.Close();
            Bitmap = new WriteableBitmap(bi);
            X = 0;
            Y = 0;
        }

        /// <summary>
        /// Constructor by WriteableBitmap
        /// </summary>
        /// <param name="bmp">WriteableBitmap to construct from</param>
        public Sprite(WriteableBitmap bmp)
        {
            Source = "";
            // The caller's bitmap is shared by reference, not copied.
            Bitmap = bmp;
            X = 0;
            Y = 0;
        }
        
        /// <summary>
        /// Called when an instance of this object is being destroyed
        /// </summary>
        public virtual void Dispose()
        {
            Bitmap = null;
            PixelIndices = null;
        }

        public virtual void Update(SandSprite source)
        {
        }

        /// <summary>
        /// Clears a section of the sprite with a color.
        /// </summary>
        /// <param name="x">The X coordinate of the top left corner to clear</param>
        /// <param name="y">The Y coordinate of the top left corner to clear</param>
        /// <param name="width">The width of the area to clear</param>
        /// <param name="height">The height of the area to clear</param>
        /// <param name="color">The color to clear with</param>
        public void ClearArea(int x, int y, int width, int height, Color color)
        {
            // Packs the colour as ARGB. For example, Colors.Red gives 0xFFFF0000. The rectangle
            // must lie inside the bitmap: a cx past the width wraps into the next row, and past
            // the end it throws.
            int color_val = color.A << 24 | color.R << 16 | color.G << 8 | color.B;
            int i;

            for (int cy = y; cy < y + height; cy++)
            {
                for (int cx = x; cx < x + width; cx++)
                {
                    i = cx + cy * Bitmap.PixelWidth;
                    Bitmap.Pixels[i] = color_val;
                }
            }
        }

        /// <summary>
        /// Clears the sprite with a color.
        /// </summary>
        /// <param name="color">The color to clear with</param>
        public void Clear(Color color)
        {
            int depth = 0;
            int color_val = color.A << 24 | color.R << 16 | color.G << 8 | color.B;

            for (int y = 0; y < Bitmap.PixelHeight; y++)
            {
                for (int x = 0; x < Bitmap.PixelWidth; x++)
                {
                    Bitmap.Pixels[(depth) + x] = color_val;
                }

                depth += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Finds all distinct 32-Bit color values in the image
        /// </summary>
        /// <returns>A list of distinct colors in an ARGB representation.</returns>
        public List<int> GetDistinctColors()
        {
            // Uses List.Contains, so the cost is pixels times distinct colours. The result is in
            // order of first appearance.
            int depth = 0;
            List<int> list = new List<int>();

            for (int y = 0; y < Bitmap.PixelHeight; y++)
            {
                for (int x = 0; x < Bitmap.PixelWidth; x++)
                {
                    int pixel = Bitmap.Pixels[(depth) + x];

                    if (!list.Contains(pixel)) { list.Add(pixel); }
                }

                depth += Bitmap.PixelWidth;
            }

            return list;
        }

        /// <summary>
        /// Blits directly onto the bitmap
        /// </summary>
        /// <param name="x">The X coordinate to blit at</param>
        /// <param name="y">The Y coordinate to blit at</param>
        /// <param name="sprite">The sprite to blit with</param>
        public void Blit(int x, int y, Sprite sprite)
        {
            int depth = 0;
            // i is the start of the destination row. The whole source is copied, alpha included,
            // and it must fit inside this bitmap at x, y.
            int i = (y) * Bitmap.PixelWidth + x;

            for (int cy = 0; cy < sprite.Bitmap.PixelHeight; cy++)
            {
                for (int cx = 0; cx < sprite.Bitmap.PixelWidth; cx++, depth++)
                {
                    Bitmap.Pixels[i + cx] = sprite.Bitmap.Pixels[depth];
                }

                i += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Blits a sprite around a given color
        /// </summary>
        /// <param name="x"> X position to blit on</param>
        /// <param name="y"> Y position to blit on</param>
        /// <param name="sprite">The Sprite that we want to blit</param>
        /// <param name="mask">The color to keep by not blitting around it</param>
        /// <param name="nonMask">The color to blit with in non-mask areas</param>
        public void Blit(int x, int y, Sprite sprite, Color mask, Color nonMask)
        {
            int depth = 0;
            int i = (y) * Bitmap.PixelWidth + x;
            // The comparison is exact int equality, so alpha must match as well.
            int mask_color= mask.A << 24 | mask.R << 16 | mask.G << 8 | mask.B;
            int nonMask_color = nonMask.A << 24 | nonMask.R << 16 | nonMask.G << 8 | nonMask.B;

            for (int cy = 0; cy < sprite.Bitmap.PixelHeight; cy++)
            {
                for (int cx = 0; cx < sprite.Bitmap.PixelWidth; cx++, depth++)
                {
                    if(sprite.Bitmap.Pixels[depth] == mask_color)
                    {
                        //We don't blit anything here
                    }
                    else
                    {
                        // Writes nonMask, not the source colour, wherever the source differs from
                        // mask.
                        Bitmap.Pixels[i + cx] = nonMask_color;
                    }
                }

                i += Bitmap.PixelWidth;
            }
        }

        /// <summary>
        /// Erases a given image from a spot.
        /// </summary>
        /// <param name="x">The X coordinate to erase at</param>
        /// <param name="y">The Y coordinate to erase at</param>
        /// <param name="sprite">The sprite to erase with</param>
        public void BlitErase(int x, int y, Sprite sprite, Color erase)
        {
            int i = (y) * Bitmap.PixelWidth + x;
            int erase_color = erase.A << 24 | erase.R << 16 | erase.G << 8 | erase.B;

            // Each index in sprite.PixelIndices is written straight into this bitmap, so the
            // indices must already be positions in it. PixelIndices must be set, or Count throws.
            for (int k = 0; k < sprite.PixelIndices.Count; k++)
            {
                Bitmap.Pixels[sprite.PixelIndices[k]] = erase_color;
            }
        }
    }
}
