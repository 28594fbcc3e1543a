/*
 * Wraps a PDFium bitmap with its pixel size and encodes its pixels as in-memory BMP files. The
 * formats are 1-bit black and white, 8-bit grayscale with a palette, and 24- or 32-bit colour.
 * Each encoder reads the native buffer using PDFium's row stride and writes rows bottom-up with
 * BMP's 4-byte row padding. Only 3- and 4-byte-per-pixel source formats are accepted, since every
 * encoder reads blue, green and red bytes.
 */
using PDFiumCore;
using System.Runtime.InteropServices;

namespace BrineRex.Support;

public class PdfBitmap(FpdfBitmapT fpdfBitmap, int width, int height)
{
    public readonly FpdfBitmapT FpdfBitmap = fpdfBitmap;
    public int Width { get; } = width;
    public int Height { get; } = height;

    public int GetStride() => fpdfview.FPDFBitmapGetStride(FpdfBitmap);

    /// <summary>
    /// Maps PDFium format codes to bytes per pixel: gray to 1, BGR to 3, and BGRx or BGRA to 4. An
    /// unknown format code, including zero, throws.
    /// </summary>
    public int GetBytesPerPixel()
    {
        int format = fpdfview.FPDFBitmapGetFormat(FpdfBitmap);
        return format switch
        {
            1 => 1,
            2 => 3,
            3 or 4 => 4,
            _ => throw new Exception("Unsupported bitmap format: " + format)
        };
    }

    public unsafe byte[] GetBmpMonochromeByteArray()
    {
        // Gray sources are rejected because the loop below reads three channel bytes per pixel.
        int bpp = GetBytesPerPixel();
        if (bpp < 3)
        {
            throw new NotSupportedException("Unsupported PDF bitmap format");
        }

        nint buffer = fpdfview.FPDFBitmapGetBuffer(FpdfBitmap);
        if (buffer == IntPtr.Zero)
        {
            throw new Exception("Failed to get bitmap buffer");
        }

        // Rows of 1-bit pixels are padded to whole 32-bit words. For example, a Width of 100 gives
        // (131 / 32) * 4 = 16 bytes per row.
        int stride = checked((Width + 31) / 32 * 4);
        int pixelDataSize = checked(stride * Height);

        // Total file size: 14 (BITMAPFILEHEADER) + 40 (BITMAPINFOHEADER) + 8 (2 color entries) + data
        byte[] result = new byte[checked(62 + pixelDataSize)];

        // BITMAPFILEHEADER (14 bytes)
        using (MemoryStream ms = new MemoryStream(result, true))
        using (BinaryWriter writer = new BinaryWriter(ms, System.Text.Encoding.ASCII))
        {
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(result.Length);
            writer.Write(0);      // Reserved
            writer.Write(62);     // Offset to pixel data

            // BITMAPINFOHEADER (40 bytes)
            writer.Write(40);         // Header size
            // A positive height marks the layout as bottom-up, which matches the row reversal in
            // the loop below.
            writer.Write(Width);
            writer.Write(Height);
            writer.Write((ushort)1);  // Planes
            writer.Write((ushort)1);  // 1 bit per pixel
            writer.Write(0);      // Compression = BI_RGB
            writer.Write(pixelDataSize);
            writer.Write(0);      // XPelsPerMeter
            writer.Write(0);      // YPelsPerMeter
            writer.Write(2);      // ColorsUsed
            writer.Write(0);      // ColorsImportant

            // Color table (2 entries, 8 bytes total)
            writer.Write((uint)0x000000); // Black
            writer.Write((uint)0xFFFFFF); // White
        }

        // PDFium's stride can exceed Width * bpp, so source rows are located by that stride and
        // not by the width.
        int stridePdf = GetStride();

        unsafe
        {
            byte* src = (byte*)buffer;
            for (int y = 0; y < Height; y++)
            {
                // Source row 0 goes to the last BMP row, because BMP stores its rows bottom-up.
                int dstRow = 62 + (Height - 1 - y) * stride;
                for (int x = 0; x < Width; x++)
                {
                    int srcIndex = y * stridePdf + x * bpp;
                    byte b = src[srcIndex + 0];
                    byte g = src[srcIndex + 1];
                    byte r = src[srcIndex + 2];

                    // Luma weights. The threshold of 100 makes mid-gray 128 white, while pure red
                    // gives about 76 and becomes black.
                    double gray = 0.299 * r + 0.587 * g + 0.114 * b;
                    bool isWhite = gray > 100;

                    if (isWhite)
                    {
                        // Bit 7 is the leftmost pixel of each byte. For example, x = 10 sets mask
                        // 0x20 in byte 1 of the row. The array starts zeroed, so pixels that are
                        // not set keep palette index 0, which is black.
                        result[dstRow + x / 8] |= (byte)(1 << (7 - (x % 8)));
                    }
                }
            }
        }

        return result;
    }

    public unsafe byte[] GetBmpGrayscaleByteArray()
    {
        int bpp = GetBytesPerPixel();
        if (bpp < 3)
        {
            throw new NotSupportedException("Unsupported PDF bitmap format");
        }

        nint buffer = fpdfview.FPDFBitmapGetBuffer(FpdfBitmap);
        if (buffer == IntPtr.Zero)
        {
            throw new Exception("Failed to get bitmap buffer");
        }

        // Rounds the row length up to a multiple of 4. For example, a Width of 101 gives 104 bytes
        // per row.
        int stride = (Width + 3) & ~3; // Align Width to 4 bytes
        int pixelDataSize = checked(stride * Height);

        // Total file size: 14 (BITMAPFILEHEADER) + 40 (BITMAPINFOHEADER) + 1024 (palette) + data
        byte[] result = new byte[checked(1078 + pixelDataSize)];

        using (MemoryStream ms = new MemoryStream(result, writable: true))
        {
            using (BinaryWriter writer = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
            {
                // BITMAPFILEHEADER (14 bytes)
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(result.Length); // File size
                writer.Write(0);             // Reserved
                writer.Write(14 + 40 + 1024); // Pixel data offset

                // BITMAPINFOHEADER (40 bytes)
                writer.Write(40);                // Header size
                writer.Write(Width);             // Width
                writer.Write(Height);            // Height
                writer.Write((ushort)1);         // Planes
                writer.Write((ushort)8);         // 8 bpp grayscale
                writer.Write(0);                 // No compression
                writer.Write(pixelDataSize);     // Image size
                writer.Write(0);                 // XPelsPerMeter
                writer.Write(0);                 // YPelsPerMeter
                writer.Write(256);               // ColorsUsed (full grayscale palette)
                writer.Write(0);                 // ColorsImportant

                // Grayscale palette (256 entries * 4 bytes = 1024 bytes)
                for (int i = 0; i < 256; i++)
                {
                    // Entry i is the gray level i, so each pixel byte can store its luma value
                    // directly.
                    writer.Write((byte)i); // Blue
                    writer.Write((byte)i); // Green
                    writer.Write((byte)i); // Red
                    writer.Write((byte)0); // Reserved
                }
            }
        }

       

        // This is the source stride from PDFium, which is separate from the padded destination
        // stride used for writing.
        int stridePdf = GetStride();

        unsafe
        {
            byte* src = (byte*)buffer;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int i = y * stridePdf + x * bpp;
                    byte b = src[i + 0];
                    byte g = src[i + 1];
                    byte r = src[i + 2];

                    // The weights add up to 1, so the result stays within 0 to 255. The cast
                    // truncates any fraction.
                    byte gray = (byte)(0.299 * r + 0.587 * g + 0.114 * b);
                    // 1078 is the header size plus the palette size (14 + 40 + 1024), where the
                    // pixel data begins.
                    result[1078 + (Height - 1 - y) * stride + x] = gray;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// With withAlpha set and a 4-byte source, this writes 32-bit BGRA. Otherwise it writes 24-bit
    /// BGR and adds no palette.
    /// </summary>
    public byte[] GetBmpByteArray(bool withAlpha = true)
    {
        var buffer = fpdfview.FPDFBitmapGetBuffer(FpdfBitmap);      // pointer to start of pixel data
        int stride = GetStride();                                   // bytes per row, incl padding
        int bpp = GetBytesPerPixel();                               // usually 4 for BGRA
        if (bpp < 3)
        {
            throw new NotSupportedException("Unsupported PDF bitmap format");
        }

        // A 3-byte source gives 3 channels even when withAlpha is true.
        int channels = withAlpha ? bpp : 3;
        int bufferSize = checked(stride * Height);

        // copy raw pixels out of native memory
        byte[] src = new byte[bufferSize];
        // Copies the entire native buffer, padding included, so the rows below are read from
        // managed memory.
        Marshal.Copy(buffer, src, 0, bufferSize);
        using (var ms = new MemoryStream())
        {
            // write BMP
            int rowSize = checked((Width * channels + 3) / 4 * 4);
            int pixelDataSize = checked(rowSize * Height);
            // 54 is the file header plus the info header, with no palette.
            int fileSize = checked(54 + pixelDataSize);
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((byte)'B');
                bw.Write((byte)'M');
                bw.Write(fileSize);
                bw.Write(0);      // reserved
                bw.Write(54);     // data offset
                bw.Write(40);     // DIB header size
                bw.Write(Width);    // width
                bw.Write(Height);   // height (bottom-up!)
                bw.Write((short)1);
                bw.Write((short)(channels * 8));
                bw.Write(0);      // compression = BI_RGB
                bw.Write(pixelDataSize);
                // Resolution, colours used and colours important are all zero.
                bw.Write(0);
                bw.Write(0);
                bw.Write(0);
                bw.Write(0);

                // row-by-row copy (true bottom-up)
                for (int y = Height - 1; y >= 0; y--)
                {
                    // Iterating from the last source row writes the bottom of the image first.
                    int srcRow = y * stride;
                    
                    if (!withAlpha && bpp == 4)
                    {
                        // strip alpha → BGR
                        for (int x = 0; x < Width; x++)
                        {
                            // Keeps the first three bytes (B, G, R) of each 4-byte pixel and drops
                            // the alpha byte.
                            bw.Write(src, srcRow + x * 4, 3);
                        }
                    }
                    else
                    {
                        // Here channels equals bpp, so each row is copied unchanged apart from its
                        // padding.
                        bw.Write(src, srcRow, Width * channels);
                    }

                    // row padding
                    int pad = rowSize - Width * channels;
                    for (int i = 0; i < pad; i++)
                    {
                        bw.Write((byte)0);
                    }
                }

                return ms.ToArray();
            }
        }
    }
}
