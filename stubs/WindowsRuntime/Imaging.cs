/*
 * Stand-in for the parts of Windows.Graphics.Imaging that LorviRia's WinOcr calls: decoding a
 * picture, its size, and a scaled, turned copy that respects the EXIF orientation. Off Windows
 * this is done by System.Drawing (libgdiplus under Mono).
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapRotation { None, Clockwise90Degrees, Clockwise180Degrees, Clockwise270Degrees }
    public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant }
    public enum BitmapPixelFormat { Unknown, Bgra8 }
    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }
    public enum ExifOrientationMode { IgnoreExifOrientation, RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage, ColorManageToSRgb }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
        public BitmapRotation Rotation { get; set; }
    }

    /// <summary>A decoded picture, as 32-bit pixels.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Bitmap;
        internal SoftwareBitmap(Bitmap bitmap) { Bitmap = bitmap; }
        public void Dispose() { Bitmap.Dispose(); }
    }

    public sealed class BitmapDecoder
    {
        const int ExifOrientation = 0x0112;
        readonly byte[] data;

        public uint PixelWidth { get; private set; }
        public uint PixelHeight { get; private set; }

        BitmapDecoder(byte[] bytes)
        {
            data = bytes;
            using (var img = Image.FromStream(new MemoryStream(data)))
            {
                PixelWidth = (uint)img.Width;
                PixelHeight = (uint)img.Height;
            }
        }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            // Only an InMemoryRandomAccessStream is accepted here, and any other stream fails with
            // InvalidCastException, unlike Windows, which decodes from any IRandomAccessStream.
            return new Done<BitmapDecoder>(() => new BitmapDecoder(((InMemoryRandomAccessStream)stream).ReadAll()));
        }

        /// <summary>Scales to the transform's size first, then applies the EXIF orientation (when
        /// asked) and the transform's rotation.</summary>
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
            BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode color)
        {
            return new Done<SoftwareBitmap>(() =>
            {
                using (var img = Image.FromStream(new MemoryStream(data)))
                {
                    int w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : img.Width;
                    int h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : img.Height;
                    var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        // The format, alpha and color arguments are ignored: the result is always
                        // 32-bit ARGB drawn over white, so transparent areas come out white,
                        // unlike Windows, which keeps transparency for the Premultiplied and
                        // Straight alpha modes.
                        g.Clear(System.Drawing.Color.White);
                        g.InterpolationMode = transform.InterpolationMode == BitmapInterpolationMode.NearestNeighbor
                            ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                            : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, w, h);
                    }
                    if (exif == ExifOrientationMode.RespectExifOrientation && img.PropertyIdList.Contains(ExifOrientation))
                        bmp.RotateFlip(FromExif(BitConverter.ToUInt16(img.GetPropertyItem(ExifOrientation).Value, 0)));
                    bmp.RotateFlip(transform.Rotation == BitmapRotation.Clockwise90Degrees ? RotateFlipType.Rotate90FlipNone
                        : transform.Rotation == BitmapRotation.Clockwise180Degrees ? RotateFlipType.Rotate180FlipNone
                        : transform.Rotation == BitmapRotation.Clockwise270Degrees ? RotateFlipType.Rotate270FlipNone
                        : RotateFlipType.RotateNoneFlipNone);
                    return new SoftwareBitmap(bmp);
                }
            });
        }

        /// <summary>EXIF orientation 1 to 8 as the turn that shows the picture upright.</summary>
        static RotateFlipType FromExif(int orientation)
        {
            switch (orientation)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }
    }
}
