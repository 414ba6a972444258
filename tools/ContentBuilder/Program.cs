// The content builder: writes the Content folder that the game, the GUISystem example and the tests load.
// MonoGame's content tools can't run here, so the assets are written directly in the layouts MonoGame's readers read.
// Usage: ContentBuilder <output>/Content [<levels folder>]
static class Program
{
    static int Main(string[] args)
    {
        string outDir = args[0];
        Directory.CreateDirectory(outDir);
        RenderSystemAsset.Write(Path.Combine(outDir, "RenderSystem.xnb"));
        Effects.Write(outDir);
        if (args.Length > 1 && args[1] != "")
            WriteLevels(args[1], outDir);
        XactWriter.Write(Path.Combine(outDir, "Sounds"));
        return 0;
    }

    // levels.xnb is the List<string> of "Levels/<name>" that LevelLoader reads; the level files themselves are read as plain text.
    static void WriteLevels(string levelsDir, string outDir)
    {
        var names = File.ReadAllLines(Path.Combine(levelsDir, "levels.txt")).Select(l => l.Trim()).Where(l => l != "").ToList();
        Xnb.Write(Path.Combine(outDir, "levels.xnb"),
            ["Microsoft.Xna.Framework.Content.ListReader`1[[System.String, mscorlib]]", "Microsoft.Xna.Framework.Content.StringReader"],
            w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(names.Count);
                foreach (var name in names)
                {
                    w.Write7BitEncodedInt(2);
                    w.Write("Levels/" + name);
                }
            });
        string levelsOut = Path.Combine(outDir, "Levels");
        Directory.CreateDirectory(levelsOut);
        foreach (var file in Directory.GetFiles(levelsDir))
        {
            string ext = Path.GetExtension(file);
            if ((ext == ".txt" || ext == ".csv") && Path.GetFileName(file) != "levels.txt")
                File.Copy(file, Path.Combine(levelsOut, Path.GetFileName(file)), true);
        }
    }
}
