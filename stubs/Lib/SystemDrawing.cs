/*
 * Stand-in for the GDI+ bitmap types of System.Drawing (Windows only): a managed bitmap in 24-bit
 * RGB or 8-bit indexed form whose pixels LockBits exposes, and that Save writes as a real PNG. As
 * in GDI+, a new indexed bitmap has a colour palette, not a grey ramp (here a 6 x 6 x 6 colour
 * cube), and Graphics refuses an indexed bitmap; it only copies pixels between 24-bit bitmaps
 * (nearest pixel when sizes differ).
 * PrinterSettings.InstalledPrinters lists the stand-in spooler's queues.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Buffers.Binary;

namespace System.Drawing.Imaging
{
    public enum PixelFormat { Format24bppRgb, Format8bppIndexed }
    public enum ImageLockMode { ReadOnly, WriteOnly, ReadWrite }

    public sealed class ImageFormat
    {
        public static ImageFormat Png { get; } = new();
    }

    public sealed class ColorPalette
    {
        internal ColorPalette(Color[] entries) => Entries = entries;
        public Color[] Entries { get; }

        internal static ColorPalette ColourCube() => new([.. Enumerable.Range(0, 256)
            .Select(i => i < 216 ? Color.FromArgb(i / 36 * 51, i / 6 % 6 * 51, i % 6 * 51) : Color.Black)]);

        internal ColorPalette Copy() => new((Color[])Entries.Clone());
    }

    public sealed class BitmapData
    {
        public IntPtr Scan0 { get; init; }
        public int Stride { get; init; }
    }
}

namespace System.Drawing
{
    using System.Drawing.Imaging;

    public sealed class Bitmap : IDisposable
    {
        readonly byte[] _pixels;
        GCHandle _pin;

        /// <summary>
        /// Width and height are not checked, and a zero or negative size gives an empty or failing
        /// pixel array, where GDI+ throws an ArgumentException.
        /// </summary>
        public Bitmap(int width, int height, PixelFormat format)
        {
            Width = width;
            Height = height;
            PixelFormat = format;
            BytesPerPixel = format == PixelFormat.Format24bppRgb ? 3 : 1;
            Stride = (width * BytesPerPixel + 3) & ~3;
            _pixels = new byte[Stride * height];
        }

        public int Width { get; }
        public int Height { get; }
        public PixelFormat PixelFormat { get; }
        public float HorizontalResolution { get; private set; } = 96;
        public float VerticalResolution { get; private set; } = 96;
        int BytesPerPixel { get; }
        int Stride { get; }
        ColorPalette _palette = ColorPalette.ColourCube();

        /// <summary>A copy, as in GDI+; setting it takes a copy of the given entries.</summary>
        public ColorPalette Palette { get => _palette.Copy(); set => _palette = value.Copy(); }

        public void SetResolution(float x, float y) => (HorizontalResolution, VerticalResolution) = (x, y);

        /// <summary>
        /// The rectangle, mode and format are ignored apart from the rectangle's offset, and the
        /// pointer goes straight into the one pixel array. GDI+ converts to the asked format and
        /// throws if the bitmap is already locked. Here a second LockBits reuses the same pin, so
        /// the first UnlockBits unpins the array for both.
        /// </summary>
        public BitmapData LockBits(Rectangle rect, ImageLockMode mode, PixelFormat format)
        {
            if (!_pin.IsAllocated) _pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
            var start = _pin.AddrOfPinnedObject() + rect.Y * Stride + rect.X * BytesPerPixel;
            return new BitmapData { Scan0 = start, Stride = Stride };
        }

        public void UnlockBits(BitmapData data)
        {
            if (_pin.IsAllocated) _pin.Free();
        }

        /// <summary>Writes a PNG: RGB rows are stored in B, G, R order like GDI+, indexed rows as is
        /// after their palette.</summary>
        public void Save(Stream stream, ImageFormat format)
        {
            // The format argument is ignored and a PNG is always written, where GDI+ encodes
            // whichever format it is given.
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            header[8] = 8;
            header[9] = (byte)(BytesPerPixel == 3 ? 2 : 3);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[Width * BytesPerPixel];
                for (var y = 0; y < Height; y++)
                {
                    Array.Copy(_pixels, y * Stride, row, 0, row.Length);
                    if (BytesPerPixel == 3)
                        for (var x = 0; x < row.Length; x += 3) (row[x], row[x + 2]) = (row[x + 2], row[x]);
                    z.WriteByte(0);
                    z.Write(row);
                }
            }
            stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            WriteChunk(stream, "IHDR", header);
            if (BytesPerPixel == 1) WriteChunk(stream, "PLTE", [.. _palette.Entries.SelectMany(c => new[] { c.R, c.G, c.B })]);
            WriteChunk(stream, "IDAT", raw.ToArray());
            WriteChunk(stream, "IEND", []);
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, buffer.AsSpan(4));
            data.CopyTo(buffer, 8);
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8 + data.Length), System.IO.Hashing.Crc32.HashToUInt32(buffer.AsSpan(4, data.Length + 4)));
            stream.Write(buffer);
        }

        public void Dispose()
        {
            if (_pin.IsAllocated) _pin.Free();
        }

        internal void Fill(Color color)
        {
            byte[] value = BytesPerPixel == 3 ? [color.B, color.G, color.R] : [(byte)((color.R + color.G + color.B) / 3)];
            for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                value.CopyTo(_pixels, y * Stride + x * BytesPerPixel);
        }

        internal void CopyFrom(Bitmap source, Rectangle dest, Rectangle src)
        {
            for (var y = 0; y < dest.Height; y++)
            for (var x = 0; x < dest.Width; x++)
            {
                int sx = src.X + x * src.Width / dest.Width, sy = src.Y + y * src.Height / dest.Height;
                int dx = dest.X + x, dy = dest.Y + y;
                if (sx < 0 || sy < 0 || sx >= source.Width || sy >= source.Height || dx < 0 || dy < 0 || dx >= Width || dy >= Height)
                    continue;
                Array.Copy(source._pixels, sy * source.Stride + sx * BytesPerPixel, _pixels, dy * Stride + dx * BytesPerPixel, BytesPerPixel);
            }
        }
    }

    public enum GraphicsUnit { Pixel }

    public sealed class Graphics : IDisposable
    {
        readonly Bitmap _target;

        Graphics(Bitmap target) => _target = target;

        public static Graphics FromImage(Bitmap image) => image.PixelFormat == PixelFormat.Format8bppIndexed
            ? throw new Exception("a Graphics object cannot be created from an indexed image")
            : new(image);

        /// <summary>
        /// The unit is ignored, and pixels are copied by nearest pixel with no interpolation or
        /// blending, unlike GDI+ drawing.
        /// </summary>
        public void DrawImage(Bitmap image, Rectangle destRect, Rectangle srcRect, GraphicsUnit unit) =>
            _target.CopyFrom(image, destRect, srcRect);

        public void DrawImage(Bitmap image, int x, int y, int width, int height) =>
            _target.CopyFrom(image, new Rectangle(x, y, width, height), new Rectangle(0, 0, image.Width, image.Height));

        public void Clear(Color color) => _target.Fill(color);

        public void Dispose() { }
    }
}

namespace System.Drawing.Printing
{
    public class PrinterSettings
    {
        public static IReadOnlyList<string> InstalledPrinters =>
            System.Printing.LocalPrintServer.Queues.Select(q => q.Name).ToList();
    }
}
