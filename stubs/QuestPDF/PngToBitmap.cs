// Plain stand-in for the unserved QuestPDF layout engine: PDFsharp imports only some PNG colour types (not the
// 1-bit grayscale that QRCoder writes), so a PNG it refuses is redrawn as a 24-bit BMP, which it imports.
using System.IO.Compression;

namespace QuestPDF.Elements;

internal static class PngToBitmap
{
    public static byte[] Convert(byte[] png)
    {
        int width = 0, height = 0, depth = 0, colorType = 0;
        byte[] palette = [];
        using var compressed = new MemoryStream();
        for (var at = 8; at + 8 <= png.Length;)
        {
            var length = BigEndian(png, at);
            var type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            switch (type)
            {
                case "IHDR":
                    (width, height, depth, colorType) = (BigEndian(png, at + 8), BigEndian(png, at + 12), data[8], data[9]);
                    if (data[12] != 0)
                    {
                        throw new NotSupportedException("Interlaced PNG images are not supported.");
                    }
                    break;
                case "PLTE":
                    palette = data.ToArray();
                    break;
                case "IDAT":
                    compressed.Write(data);
                    break;
            }
            at += 12 + length;
        }

        compressed.Position = 0;
        using var inflated = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
        {
            zlib.CopyTo(inflated);
        }
        var raw = inflated.ToArray();
        var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException($"PNG colour type {colorType}.") };
        var bitsPerPixel = depth * channels;
        var stride = (width * bitsPerPixel + 7) / 8;
        var unit = Math.Max(1, bitsPerPixel / 8);
        var rowPadding = (4 - width * 3 % 4) % 4;
        var bmp = new byte[54 + (width * 3 + rowPadding) * height];
        WriteHeader(bmp, width, height);

        var previous = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            var row = raw.AsSpan(y * (stride + 1) + 1, stride).ToArray();
            for (var i = 0; i < stride; i++)
            {
                int left = i >= unit ? row[i - unit] : 0, up = previous[i], corner = i >= unit ? previous[i - unit] : 0;
                row[i] += (byte)(filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => Paeth(left, up, corner), _ => 0 });
            }
            var target = 54 + (height - 1 - y) * (width * 3 + rowPadding);
            for (var x = 0; x < width; x++)
            {
                int Sample(int channel)
                {
                    var bit = (x * channels + channel) * depth;
                    return depth switch
                    {
                        16 => row[bit / 8],
                        8 => row[bit / 8],
                        _ => (row[bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1)) * 255 / ((1 << depth) - 1),
                    };
                }
                var (r, g, b, a) = colorType switch
                {
                    0 => (Sample(0), Sample(0), Sample(0), 255),
                    4 => (Sample(0), Sample(0), Sample(0), Sample(1)),
                    2 => (Sample(0), Sample(1), Sample(2), 255),
                    6 => (Sample(0), Sample(1), Sample(2), Sample(3)),
                    _ => PaletteColor(palette, depth < 8 ? Sample(0) * ((1 << depth) - 1) / 255 : Sample(0)),
                };
                bmp[target + x * 3] = OverWhite(b, a);
                bmp[target + x * 3 + 1] = OverWhite(g, a);
                bmp[target + x * 3 + 2] = OverWhite(r, a);
            }
            previous = row;
        }
        return bmp;
    }

    private static (int, int, int, int) PaletteColor(byte[] palette, int index) => (palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], 255);

    private static byte OverWhite(int value, int alpha) => (byte)((value * alpha + 255 * (255 - alpha)) / 255);

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];

    private static void WriteHeader(byte[] bmp, int width, int height)
    {
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), width);
        BitConverter.TryWriteBytes(bmp.AsSpan(22), height);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        BitConverter.TryWriteBytes(bmp.AsSpan(34), bmp.Length - 54);
    }
}
