// Stand-in for the ImageMagick API (Magick.NET), which crashes under Mono on Linux (see README).
// Only what Processing.ConvertImageToJpegAsync calls, doing the work with System.Drawing:
// load a picture, shrink it to fit a geometry, and encode it in the chosen format.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace ImageMagick
{
    public enum MagickFormat
    {
        Unknown,
        Bmp
    }

    public class MagickGeometry
    {
        public MagickGeometry(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public bool IgnoreAspectRatio { get; set; }

        /// <summary>
        /// Resize only an image that is larger than the geometry.
        /// </summary>
        public bool Greater { get; set; }
    }

    public sealed class MagickImage : IDisposable
    {
        private Bitmap _bitmap;
        private readonly ImageFormat _readFormat;

        public MagickImage(string fileName)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
            using (var read = System.Drawing.Image.FromStream(stream))
            {
                _readFormat = read.RawFormat;
                _bitmap = new Bitmap(read);
            }
        }

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;

        /// <summary>
        /// Unknown keeps the format the image was read in.
        /// </summary>
        public MagickFormat Format { get; set; }

        public void Resize(MagickGeometry geometry)
        {
            if (geometry.Greater && Width <= geometry.Width && Height <= geometry.Height)
            {
                return;
            }

            int width = geometry.Width, height = geometry.Height;
            if (!geometry.IgnoreAspectRatio)
            {
                var scale = Math.Min((double)geometry.Width / Width, (double)geometry.Height / Height);
                width = Math.Max(1, (int)Math.Round(Width * scale));
                height = Math.Max(1, (int)Math.Round(Height * scale));
            }

            var resized = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(_bitmap, 0, 0, width, height);
            }
            _bitmap.Dispose();
            _bitmap = resized;
        }

        public async Task WriteAsync(string fileName)
        {
            var bytes = ToByteArray();
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                _bitmap.Save(stream, Format == MagickFormat.Bmp ? ImageFormat.Bmp : _readFormat);
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }
}
