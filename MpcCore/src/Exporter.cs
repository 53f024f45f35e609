using System.Buffers.Binary;
using System.Text;

namespace Mpc.Core;

public static class Exporter
{
    /// <summary>
    /// Writes every plan into a temporary folder in parent, then moves it to the expansion's title,
    /// or "Title (2)", "Title (3)" … when that is taken. Any exception, cancellation included,
    /// deletes the temporary folder, so no incomplete export is kept. Returns the new folder.
    /// </summary>
    public static string Export(IReadOnlyList<Planned> programs, Expansion source, string parent, CancellationToken ct = default, IProgress<(double value, string status)>? progress = null)
    {
        parent = ExpansionReader.PlainPath(parent);
        Binary.Require(!parent.Equals(source.Root, StringComparison.OrdinalIgnoreCase) && !ExpansionReader.Inside(parent, source.Root), "Choose an output parent folder outside the expansion.");
        var temp = Directory.CreateDirectory(Path.Combine(parent, $".export-{Guid.NewGuid():N}")).FullName;
        try
        {
            int total = programs.Sum(p => p.Program.Sounds.Count), done = 0;
            for (var k = 0; k < programs.Count; k++)
            {
                var p = programs[k]; var o = p.Options; var kit = p.Program; var files = new List<(string Name, byte[] Data)>();
                // HFE plans keep the files, PGM first, for the disks; Groups index the sounds.
                void Put(string name, byte[] data) { if (o.IsHfe) files.Add((name, data)); else File.WriteAllBytes(Path.Combine(temp, name), data); }
                Put(kit.Code + ".PGM", o.Wav ? Mpc1000(p) : Classic(p));
                foreach (var s in kit.Sounds)
                {
                    ct.ThrowIfCancellationRequested();
                    Put(s.Output + "." + o.Extension, o.Wav ? Wav(s, o, ct) : Snd(s, o, ct));
                    progress?.Report((100.0 * ++done / total, $"Writing {k + 1} / {programs.Count}: {kit.Name}"));
                }
                for (var g = 0; g < (o.IsHfe ? p.Groups.Count : 0); g++)
                    File.WriteAllBytes(Path.Combine(temp, $"{kit.Code}-{g + 1}.HFE"), Floppy.Hfe(Floppy.Image(files.Take(g == 0 ? 1 : 0).Concat(p.Groups[g].Select(i => files[i + 1])), o.Extended), ct));
            }
            var name = string.Concat(source.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)); var final = Path.Combine(parent, name);
            for (var n = 2; Path.Exists(final); n++) final = Path.Combine(parent, $"{name} ({n})");
            Directory.Move(temp, final); return final;
        }
        catch { Directory.Delete(temp, true); throw; }
    }

    /// <summary>
    /// Classic program: the name list in pad order, then the fixed layout of formats.md with one
    /// 25-byte note block per pad (note 34 + pad). Stock mute assigns hold the notes of the other
    /// pads of a group of at most three: pads 1, 2 and 5 in one group give pad 1 notes 36 and 39.
    /// Native mute puts Planned.Mute[group] in assign 1.
    /// </summary>
    static byte[] Classic(Planned p)
    {
        var o = p.Options; var sounds = p.Program.Sounds.OrderBy(s => s.Pad).ToArray(); var b = new byte[o.ProgramSize(sounds.Length)];
        using var w = new BinaryWriter(new MemoryStream(b));
        w.Write((short)0x0407); w.Write((short)sounds.Length); foreach (var s in sounds) w.Write(Name(s.Output));
        w.Write((short)0x1E); w.Write(Name(p.Program.Code)); w.Write(Convert.FromHexString("0088780C2D0014CE32002340001900"));
        for (var pad = 1; pad <= 64; pad++)
        {
            var block = Convert.FromHexString("FF002C00580000000000000005006400000000640000000000"); var i = Array.FindIndex(sounds, s => s.Pad == pad);
            if (i >= 0)
            {
                var s = sounds[i]; var group = sounds.Where(x => x.Group == s.Group && x.Pad != pad).Select(x => x.Pad + 34).ToArray();
                block[0] = (byte)i; block[6] = (byte)(s.MonoVoice ? 1 : 0); BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(9), (short)o.Tune(s));
                if (s.Group > 0 && o.NativeMute) block[7] = (byte)p.Mute[s.Group];
                else if (s.Group > 0 && group.Length <= 2) for (var m = 0; m < group.Length; m++) block[7 + m] = (byte)group[m];
            }
            w.Write(block);
        }
        w.Write((byte)6); for (var n = 0; n < 64; n++) w.Write(Convert.FromHexString("006432640000"));
        w.Write(Convert.FromHexString("004000")); for (var n = 35; n <= 98; n++) w.Write((byte)n);
        w.Write(Resources.Read("pgm-fx.bin"));
        return b;
    }

    /// <summary>
    /// MPC1000-format program: pad p (0-based) at 0x18 + p·0xA4, its sound in layer 1 with tuning
    /// in cents (TUNE 15 gives 150), then the pad parameters from 0x62; the note tables follow.
    /// </summary>
    static byte[] Mpc1000(Planned p)
    {
        var b = new byte[10756]; BinaryPrimitives.WriteUInt16LittleEndian(b, 10756); "MPC1000 PGM 1.00"u8.CopyTo(b.AsSpan(4));
        b.AsSpan(0x2958, 128).Fill(64);
        for (var pad = 0; pad < 64; pad++)
        {
            var at = 0x18 + pad * 0xA4; b[0x2918 + pad] = (byte)(35 + pad); b[0x2958 + 35 + pad] = (byte)pad;
            for (var l = 0; l < 4; l++) { b[at + 24 * l + 0x11] = 100; b[at + 24 * l + 0x13] = 127; }
            foreach (var (off, v) in new[] { (0x65, 1), (0x67, 5), (0x6B, 100), (0x72, 100), (0x7A, 100), (0x8F, 100), (0x90, 50) }) b[at + off] = (byte)v;
            if (p.Program.Sounds.FirstOrDefault(s => s.Pad == pad + 1) is not { } s) continue;
            Encoding.ASCII.GetBytes(s.Output, b.AsSpan(at)); BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(at + 0x14), (short)(p.Options.Tune(s) * 10));
            b[at + 0x62] = (byte)(s.MonoVoice ? 1 : 0); b[at + 0x63] = (byte)p.Mute.GetValueOrDefault(s.Group);
        }
        Convert.FromHexString("0001008878CE32007F00640064").CopyTo(b, 0x29D9); Convert.FromHexString("0001018878CE32007F00640064").CopyTo(b, 0x29E6);
        return b;
    }

    /// <summary>
    /// 16-bit 44.1 kHz WAV of the rendered frames a.Start..a.End − 1, with a smpl loop from
    /// a.LoopStart to a.End − 1 (inclusive), both counted from a.Start, when the sound loops.
    /// </summary>
    static byte[] Wav(Sound s, Options o, CancellationToken ct)
    {
        var a = StoredAudio.For(s, o.Pitch(s)); var pcm = Audio.Render(s.Wave, a.EffectiveRate, a.Frames, o.Mono, ct); int c = pcm.Length;
        var b = new byte[o.SampleSize(s)]; using var w = new BinaryWriter(new MemoryStream(b));
        w.Write("RIFF"u8); w.Write(b.Length - 8); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)c); w.Write(44100); w.Write(44100 * c * 2); w.Write((short)(c * 2)); w.Write((short)16);
        if (s.Loop) { w.Write("smpl"u8); w.Write(60); foreach (var v in new[] { 0, 0, 22675, 60, 0, 0, 0, 1, 0, 0, 0, a.LoopStart - a.Start, a.End - a.Start - 1, 0, 0 }) w.Write(v); }
        w.Write("data"u8); w.Write((a.End - a.Start) * c * 2);
        for (var k = a.Start; k < a.End; k++) foreach (var channel in pcm) w.Write(channel[k]);
        return b;
    }

    /// <summary>
    /// Classic sample: a 42-byte header with start, end, frame count and loop length, then all
    /// a.Frames frames, the left block before the right one.
    /// </summary>
    static byte[] Snd(Sound s, Options o, CancellationToken ct)
    {
        var a = StoredAudio.For(s, o.Pitch(s)); var pcm = Audio.Render(s.Wave, a.EffectiveRate, a.Frames, o.Mono, ct);
        var b = new byte[o.SampleSize(s)]; using var w = new BinaryWriter(new MemoryStream(b));
        w.Write((short)0x0401); w.Write(Name(s.Output)); w.Write((byte)100); w.Write((byte)0); w.Write((byte)(pcm.Length - 1));
        foreach (var v in new[] { a.Start, a.End, a.Frames, a.End - a.LoopStart }) w.Write(v);
        w.Write(s.Loop); w.Write((byte)4); w.Write((ushort)44100);
        foreach (var channel in pcm) foreach (var v in channel) w.Write(v);
        return b;
    }

    static byte[] Name(string name) => Encoding.ASCII.GetBytes(name.PadRight(16)[..16] + "\0");
}
