using System.Buffers.Binary;
using System.Text;

namespace Mpc.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Scan → Plan → Export as the window joins them: the expansion in dir/in, the export in dir/out.
    /// </summary>
    internal static (Expansion Source, Planned Plan, string Folder) Export(Temp dir, Options o, int kit = 0, IProgress<(double value, string status)>? progress = null)
    {
        var x = Fixture.Scan(Directory.CreateDirectory(Path.Combine(dir.Path, "in")).FullName); var p = Planner.Plan(x.Programs[kit], o);
        return (x, p, Exporter.Export([p], x, Directory.CreateDirectory(Path.Combine(dir.Path, "out")).FullName, default, progress));
    }
    static short I16(byte[] b, int at) => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at));
    static int I32(byte[] b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at));

    [Fact]
    public void WavExportWritesMpc1000ProgramAndWavs()
    {
        using var dir = new Temp(); var reports = new List<(double value, string status)>(); var (x, p, folder) = Export(dir, new Options("1000"), 0, new Sync(reports.Add));
        // The title's "/" can't stand in a file name; a second export takes the next free name.
        Assert.Equal(Path.Combine(dir.Path, "out", "Deep_Pack"), folder);
        Assert.Equal(folder + " (2)", Exporter.Export([p], x, Path.Combine(dir.Path, "out")));
        Assert.Equal([(100 / 3.0, "Writing 1 / 1: A-Kit-01 Deep Bass"), (200 / 3.0, "Writing 1 / 1: A-Kit-01 Deep Bass"), (100, "Writing 1 / 1: A-Kit-01 Deep Bass")], reports);
        var pgm = File.ReadAllBytes(Path.Combine(folder, "DEEP0001.PGM"));
        Assert.Equal(10756, pgm.Length);
        // Pad 1: the kick, TUNE 15 as 150 cents, mono, native mute group 2; pad 2: the snare.
        Assert.Equal(("S0000101", 150, 1, 2), (Encoding.ASCII.GetString(pgm, 0x18, 8), I16(pgm, 0x18 + 0x14), pgm[0x18 + 0x62], pgm[0x18 + 0x63]));
        Assert.Equal(("S0000102", 2), (Encoding.ASCII.GetString(pgm, 0x18 + 0xA4, 8), pgm[0x18 + 0xA4 + 0x63]));
        foreach (var s in p.Program.Sounds) Assert.Equal(p.Options.SampleSize(s), new FileInfo(Path.Combine(folder, s.Output + ".WAV")).Length);
        // The 48 kHz kick comes out at 44.1 kHz with its planned 2205 − 441 frames.
        var kick = File.ReadAllBytes(Path.Combine(folder, "S0000101.WAV"));
        Assert.Equal((44100, 1764 * 2), (I32(kick, 24), I32(kick, 40)));
        // Its frame k is the source sine at 48 kHz frame (441 + k) · 48000 / 44100.
        Assert.All(Enumerable.Range(50, 1650), k => Assert.InRange(I16(kick, 44 + 2 * k) - Math.Sin((441 + k) * 48000 / 44100.0 / 7) * 20000, -8, 8));
        // The whole 44.1 kHz snare is bit-identical; its smpl loop runs from 250 to 999.
        var snare = File.ReadAllBytes(Path.Combine(folder, "S0000102.WAV"));
        Assert.Equal(("smpl", 250, 999), (Encoding.ASCII.GetString(snare, 36, 4), I32(snare, 88), I32(snare, 92)));
        Assert.Equal(Fixture.Pcm(Fixture.Snare), snare[112..]);
    }

    [Fact]
    public void ExportRefusesAParentInsideTheExpansionAndKeepsNothingWhenCancelled()
    {
        using var dir = new Temp(); var x = Fixture.Scan(dir.Path); var p = Planner.Plan(x.Programs[0], new Options("1000"));
        foreach (var inside in new[] { dir.Path, Path.Combine(dir.Path, "Samples") })
            Assert.Equal("Choose an output parent folder outside the expansion.", Assert.Throws<InvalidDataException>(() => Exporter.Export([p], x, inside)).Message);
        using var output = new Temp(); using var cancel = new CancellationTokenSource();
        Assert.ThrowsAny<OperationCanceledException>(() => Exporter.Export([p], x, output.Path, cancel.Token, new Sync(_ => cancel.Cancel())));
        Assert.Empty(Directory.EnumerateFileSystemEntries(output.Path));
    }

    [Fact]
    public void ClassicFolderWritesPgmAndSnd()
    {
        using var dir = new Temp(); var (_, p, folder) = Export(dir, new Options());
        var pgm = File.ReadAllBytes(Path.Combine(folder, "DEEP0001.PGM"));
        Assert.Equal(2290 + 17 * 3, pgm.Length);
        Assert.Equal("S0000101        \0S0000102        \0S0000105        \0", Encoding.ASCII.GetString(pgm, 4, 51));
        // Pad 1, note 35: sample 0, mono, stock mute assign note 36 (the snare), TUNE 15; pad 2 mutes note 35.
        var at = 38 + 51;
        Assert.Equal((0, 1, 36, 0, 15), (pgm[at], pgm[at + 6], pgm[at + 7], pgm[at + 8], I16(pgm, at + 9)));
        Assert.Equal((1, 35), (pgm[at + 25], pgm[at + 25 + 7]));
        Assert.Equal(Resources.Read("pgm-fx.bin"), pgm[^200..]);
        var snd = File.ReadAllBytes(Path.Combine(folder, "S0000102.SND"));
        Assert.Equal(p.Options.SampleSize(p.Program.Sounds[1]), snd.Length);
        Assert.Equal((1, 0, 1000, 1000, 750, 1, 44100), (snd[21], I32(snd, 22), I32(snd, 26), I32(snd, 30), I32(snd, 34), snd[38], (int)BinaryPrimitives.ReadUInt16LittleEndian(snd.AsSpan(40))));
        // Stereo stores every left sample, then every right one.
        Assert.Equal(Fixture.Pcm(Fixture.Snare.Where((_, i) => i % 2 == 0).Concat(Fixture.Snare.Where((_, i) => i % 2 == 1))), snd[42..]);
    }

    [Fact]
    public void OctaveCompressionHalvesFramesAndTunesDown()
    {
        using var dir = new Temp(); var (_, p, folder) = Export(dir, new Options(Octave: true));
        var snd = File.ReadAllBytes(Path.Combine(folder, "S0000102.SND"));
        Assert.Equal((0, 500, 500, 375), (I32(snd, 22), I32(snd, 26), I32(snd, 30), I32(snd, 34)));
        Assert.Equal(p.Options.SampleSize(p.Program.Sounds[1]), snd.Length);
        Assert.Equal(-120, I16(File.ReadAllBytes(Path.Combine(folder, "DEEP0001.PGM")), 38 + 51 + 25 + 9));
    }
}
