// Writers for the XNB container, as MonoGame's ContentManager/ContentReader read it.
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
}
