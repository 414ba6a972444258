using System.IO.Compression;
using System.Text;

// Writers for the XNB container (as MonoGame's ContentManager/ContentReader read it) and for plain PNG files.
static class Xnb
{
    // An uncompressed DesktopGL XNB: header, type-reader table, no shared resources, then the primary object written by body.
    public static void Write(string path, string[] readers, Action<BinaryWriter> body)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("XNBd"u8);
        w.Write((byte)5);
        w.Write((byte)0);
        w.Write(0); // file size, patched below
        w.Write7BitEncodedInt(readers.Length);
        foreach (var reader in readers)
        {
            w.Write(reader);
            w.Write(0);
        }
        w.Write7BitEncodedInt(0);
        body(w);
        w.Seek(6, SeekOrigin.Begin);
        w.Write((int)ms.Length);
        File.WriteAllBytes(path, ms.ToArray());
    }

    // Texture2DReader body for one SurfaceFormat.Color level; rgba is premultiplied.
    public static void Texture(BinaryWriter w, int width, int height, byte[] rgba)
    {
        w.Write(0);
        w.Write(width);
        w.Write(height);
        w.Write(1);
        w.Write(rgba.Length);
        w.Write(rgba);
    }

    public static void Png(string path, int width, int height, byte[] rgba)
    {
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                z.Write(rgba, y * width * 4, width * 4);
            }
        using var f = new BinaryWriter(File.Create(path));
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(f, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 6, 0, 0, 0]);
        Chunk(f, "IDAT", idat.ToArray());
        Chunk(f, "IEND", []);
    }

    static void Chunk(BinaryWriter f, string type, byte[] data)
    {
        byte[] typeAndData = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = ~0u;
        foreach (byte b in typeAndData)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        f.Write(BigEndian(data.Length));
        f.Write(typeAndData);
        f.Write(BigEndian((int)~crc));
    }

    static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
