// Writes the XACT files that SoundManager opens (Content/Sounds): the engine settings HWSound.xgs (categories and the
// standard XACT variables), the in-memory wave banks Background.xwb and Tutorials.xwb (16-bit mono PCM placeholder tones)
// and the sound banks Background.xsb and Tutorials.xsb (one cue for each name the game plays).
// The layouts are the ones MonoGame 3.8.3's XACT readers read (Audio/Xact: AudioEngine, AudioCategory, WaveBank,
// SoundBank, XactSound, XactClip). Cue number i (in the order of Groups) is a sine of 200 + 20*i Hz, so a recording
// shows which cue played. Looping cues are complex sounds with one PlayWave event of loop count 255 (forever).
using System.Buffers.Binary;
using System.Text;

static class XactWriter
{
    const int Rate = 22050;
    const byte ZeroDb = 0xB4; // XACT volume byte for 0 dB

    // Engine categories: XACT's own Global/Default/Music, then those SoundManager asks for. Max instances 255 = no limit;
    // the single-track music categories replace the oldest instance.
    static readonly (string Name, byte MaxInstances)[] Categories =
    {
        ("Global", 255), ("Default", 255), ("Music", 255), ("paused", 1), ("unpaused", 1),
        ("Tutorials", 255), ("SoundEffects", 255), ("IntroMusic", 1),
    };

    // Engine variables (flags: 1 public, 2 read-only, 4 per cue instance, 8 reserved). Cue.Apply3D needs Distance and OrientationAngle.
    static readonly (string Name, byte Flags, float Init, float Min, float Max)[] Variables =
    {
        ("SpeedOfSound", 1, 343.5f, 0, 1000000), ("NumCueInstances", 15, 0, 0, 1024),
        ("AttackTime", 13, 0, 0, 80000), ("ReleaseTime", 13, 0, 0, 80000), ("Distance", 13, 0, 0, 1000000),
        ("DopplerPitchScalar", 13, 1, 0, 4), ("OrientationAngle", 13, 0, -180, 180),
    };

    // Every cue the game's code plays: bank, category, tone length, whether XACT loops it.
    // paused/unpaused/endingMusic are background loops (played with loop=true and cross-faded by category volume);
    // endingMusic-intro must end, since SoundRecord chains it into endingMusic when it stops.
    static readonly (string Bank, string Category, int Ms, bool Loop, string Names)[] Groups =
    {
        ("Background", "paused", 1000, true, "paused"),
        ("Background", "unpaused", 1000, true, "unpaused"),
        ("Background", "IntroMusic", 1000, false, "intro"),
        ("Background", "Music", 1000, false, "won lost gold endingMusic-intro"),
        ("Background", "Music", 1000, true, "endingMusic"),
        ("Background", "SoundEffects", 400, false,
            "sheep1 sheep2 sheep3 sheep4 zombie1 zombie2 zombie3 zombie4 zombie5 zombieDie peasantDie peasantRunAway-girl " +
            "peasantRunAway-guy towerLost villageLost Burn Flood Blow Rise Sink endingSaw endingHammer endingSaw2 endingCutting " +
            "eg-goldZombie eg-monkies eg-rollerdisco eg-tomato eg-tvshow eg-friends eg-corn eg-newjersey eg-biggercorn " +
            "eg-bathroom eg-bananas"),
        ("Tutorials", "Tutorials", 800, false,
            "tut_basic1 tut_basic2 tut_basic3 tut_basic4 tut_time1 tut_time2 tut_time3 tut_time4 tut_time5 tut_shakey1 " +
            "tut_shakey2 tut_shakey3 tut_shakey4 tut_mazes tut_ropes tut_fuse tut_deltas tut_holiday tut_livefire tut_armies " +
            "tut_breezes tut_combat tut_relay tut_waypoints tut_waterLevel tut_generalwizard tut_invaders tut_surfs " +
            "tut_roadblock tut_tinyislands tut_ending tut_secret tut_secret2 secret-defeated"),
    };

    record Cue(string Name, string Bank, int Category, int Ms, bool Loop, int Hz);

    public static void Write(string soundsDir)
    {
        Directory.CreateDirectory(soundsDir);
        var cues = Groups.SelectMany(g => g.Names.Split(' ').Select(n => (g, n)))
            .Select((x, i) => new Cue(x.n, x.g.Bank, Array.FindIndex(Categories, c => c.Name == x.g.Category), x.g.Ms, x.g.Loop, 200 + 20 * i))
            .ToList();
        File.WriteAllBytes(Path.Combine(soundsDir, "HWSound.xgs"), Engine());
        foreach (var bank in new[] { "Background", "Tutorials" })
        {
            var mine = cues.Where(c => c.Bank == bank).ToList();
            File.WriteAllBytes(Path.Combine(soundsDir, bank + ".xwb"), WaveBank(bank, mine));
            File.WriteAllBytes(Path.Combine(soundsDir, bank + ".xsb"), SoundBank(bank, mine));
        }
    }

    static byte[] Engine()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(0x46534758u); // "XGSF"
        w.Write((ushort)45); w.Write((ushort)42); w.Write((ushort)0); w.Write(0L); w.Write((byte)1); // tool/format version, crc, time, platform
        w.Write((ushort)Categories.Length); w.Write((ushort)Variables.Length);
        w.Write((ushort)0); w.Write((ushort)0); // unknown
        w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); // RPC curves, DSP presets, DSP parameters
        long offsets = Pos(w); // categories, variables, ?, category name index, ?, variable name index, category names, variable names, RPC, DSP presets, DSP parameters
        for (int i = 0; i < 11; i++) w.Write(uint.MaxValue);

        Patch(w, offsets, Pos(w));
        for (int i = 0; i < Categories.Length; i++)
        {
            var (name, max) = Categories[i];
            w.Write(max); w.Write((ushort)0); w.Write((ushort)0); // max instances, fade in/out ms
            w.Write((byte)(max == 255 ? 0 : 2 << 3)); // linear cross-fade; ReplaceOldest when limited
            w.Write((ushort)(i == 0 ? 0xFFFF : 0)); // parent category
            w.Write(ZeroDb); w.Write((byte)(name == "Music" ? 3 : 2)); // volume; public (+ background music)
        }
        Patch(w, offsets + 4, Pos(w));
        foreach (var v in Variables) { w.Write(v.Flags); w.Write(v.Init); w.Write(v.Min); w.Write(v.Max); }
        Patch(w, offsets + 24, Pos(w));
        foreach (var c in Categories) CString(w, c.Name);
        Patch(w, offsets + 28, Pos(w));
        foreach (var v in Variables) CString(w, v.Name);
        return Bytes(w);
    }

    // Wave bank version 46: header, 5 segments (bank data, entry metadata, seek tables, entry names, wave data).
    static byte[] WaveBank(string name, List<Cue> cues)
    {
        var waves = cues.Select(Tone).ToList();
        const int metaAt = 52 + 96;
        int dataAt = metaAt + 24 * waves.Count, dataLength = waves.Sum(x => Align4(x.Length));
        var w = new BinaryWriter(new MemoryStream());
        w.Write(Encoding.ASCII.GetBytes("WBND")); w.Write(46); w.Write(44);
        foreach (var (offset, length) in new[] { (52, 96), (metaAt, 24 * waves.Count), (0, 0), (0, 0), (dataAt, dataLength) })
        {
            w.Write(offset); w.Write(length);
        }
        w.Write(0); w.Write(waves.Count); Fixed(w, name, 64); // flags (in-memory, no entry names), entry count, bank name
        w.Write(24); w.Write(64); w.Write(4); w.Write(0); w.Write(0L); // metadata size, name size, alignment, compact format, build time
        uint format = 0u | 1u << 2 | (uint)Rate << 5 | 2u << 23 | 1u << 31; // PCM, mono, rate, block align 2, 16-bit
        int at = 0;
        foreach (var wave in waves)
        {
            w.Write(wave.Length / 2 << 4); w.Write(format); w.Write(at); w.Write(wave.Length); w.Write(0); w.Write(0);
            at += Align4(wave.Length);
        }
        foreach (var wave in waves) { w.Write(wave); w.Write(new byte[Align4(wave.Length) - wave.Length]); }
        return Bytes(w);
    }

    // Sound bank version 43: header, wave bank name, cue names, sounds, simple cue table (all cues are simple).
    static byte[] SoundBank(string name, List<Cue> cues)
    {
        byte[] names = Encoding.ASCII.GetBytes(string.Concat(cues.Select(c => c.Name + "\0")));
        var w = new BinaryWriter(new MemoryStream());
        w.Write(0x4B424453u); // "SDBK"
        w.Write((ushort)45); w.Write((ushort)43); w.Write((ushort)0); w.Write(0L); w.Write((byte)1); // tool/format version, crc, time, platform
        w.Write((ushort)cues.Count); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)cues.Count); // simple, complex, ?, total cues
        w.Write((byte)1); w.Write((ushort)cues.Count); w.Write((ushort)names.Length); w.Write((ushort)0); // wave banks, sounds, cue name bytes, ?
        long offsets = Pos(w); // simple cues, complex cues, cue names, ?, variations, ?, wave bank names, name hash table, hash values, sounds
        for (int i = 0; i < 10; i++) w.Write(uint.MaxValue);
        Fixed(w, name, 64);

        Patch(w, offsets + 24, Pos(w));
        Fixed(w, name, 64);
        Patch(w, offsets + 8, Pos(w));
        w.Write(names);
        Patch(w, offsets + 36, Pos(w));
        var soundAt = new List<long>();
        for (int track = 0; track < cues.Count; track++)
        {
            var c = cues[track];
            long at = Pos(w);
            soundAt.Add(at);
            w.Write((byte)(c.Loop ? 1 : 0)); w.Write((ushort)c.Category); // complex?, category
            w.Write(ZeroDb); w.Write((short)0); w.Write((byte)0); w.Write((ushort)0); // volume, pitch, priority, filter
            if (!c.Loop) { w.Write((ushort)track); w.Write((byte)0); continue; } // track in wave bank 0
            w.Write((byte)1); // one clip: volume, offset of its events, filter
            w.Write(ZeroDb); w.Write((uint)(at + 19)); w.Write((ushort)0); w.Write((ushort)0);
            w.Write((byte)1); w.Write(1u); w.Write((ushort)0); // one event: PlayWave at 0 ms, no random offset
            w.Write((byte)0); w.Write((byte)0); w.Write((ushort)track); w.Write((byte)0); w.Write((byte)255); // ?, flags, track, bank, loop forever
            w.Write((ushort)0); w.Write((ushort)0); // pan angle, arc
        }
        Patch(w, offsets, Pos(w));
        foreach (long at in soundAt) { w.Write((byte)0); w.Write((uint)at); }
        return Bytes(w);
    }

    // A sine at the cue's pitch; non-looping tones fade in/out over 10 ms, looping ones hold whole cycles.
    static byte[] Tone(Cue c)
    {
        int n = Rate * c.Ms / 1000, fade = c.Loop ? 0 : Rate / 100;
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            double env = fade == 0 ? 1 : Math.Min(1.0, Math.Min(i, n - 1 - i) / (double)fade);
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(i * 2), (short)(12000 * env * Math.Sin(2 * Math.PI * c.Hz * i / Rate)));
        }
        return data;
    }

    static int Align4(int n) => (n + 3) & ~3;
    static long Pos(BinaryWriter w) => w.BaseStream.Position;
    static byte[] Bytes(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();
    static void CString(BinaryWriter w, string s) { w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
    static void Fixed(BinaryWriter w, string s, int size) => w.Write(Encoding.ASCII.GetBytes(s.PadRight(size, '\0')));

    static void Patch(BinaryWriter w, long at, long value)
    {
        long end = Pos(w);
        w.Seek((int)at, SeekOrigin.Begin);
        w.Write((uint)value);
        w.Seek((int)end, SeekOrigin.Begin);
    }
}
