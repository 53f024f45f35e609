/*
 * Builds a small expansion on disk and scans it, so export tests run against known samples. Temp
 * gives each test its own folder under the system temp path and removes it with its contents on
 * Dispose. Scan writes Expansion.xml, WAV files through Wav and Pcm, XPM programs through Xpm and
 * Ins, and a gzipped XTD, then hands the root to ExpansionReader. Tests compare exported data
 * against Snare and the curves written here.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace Mpc.Core.Tests;

/// <summary>
/// A temporary folder, deleted on Dispose, and the small unpacked expansion that the tests scan.
/// </summary>
sealed class Temp : IDisposable
{
    /// <summary>
    /// A GUID-named folder is created for each instance, so tests do not share files.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mpc-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(Path, true);
}

sealed class Sync(Action<(double value, string status)> report) : IProgress<(double value, string status)>
{
    /// <summary>
    /// Calls the action directly on the reporting thread, so a list filled by Report is complete
    /// and in order when Export returns.
    /// </summary>
    public void Report((double value, string status) value) => report(value);
}

static class Fixture
{
    /// <summary>
    /// The snare: 1000 stereo frames at 44.1 kHz, interleaved.
    /// </summary>
    public static readonly short[] Snare = Enumerable.Range(0, 2000).Select(i => (short)(i * 977 % 60000 - 30000)).ToArray();

    public static void Wav(string path, int rate, int channels, int bits, byte[] data, int format = 1)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size 36 + data covers "WAVE" (4), the fmt chunk with its header (24) and the
        // data header (8).
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)format); w.Write((short)channels);
        // Block align and byte rate use integer division: 12-bit mono at 44.1 kHz gives block
        // align 1 and byte rate 66150.
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits); w.Write("data"u8); w.Write(data.Length); w.Write(data);
    }

    /// <summary>
    /// Reinterprets the shorts as bytes in the machine's byte order, two bytes per sample.
    /// </summary>
    public static byte[] Pcm(IEnumerable<short> samples) => MemoryMarshal.AsBytes(samples.ToArray().AsSpan()).ToArray();

    static string Ins(int pad, string name, string file = "", string layer = "", string instrument = "") =>
        $"<Instrument number=\"{pad}\">{instrument}<Layers><Layer><SampleName>{name}</SampleName><SampleFile>{file}</SampleFile>{layer}</Layer></Layers></Instrument>";

    static void Xpm(string root, string name, string type, params string[] instruments) =>
        File.WriteAllText(Path.Combine(root, name + ".xpm"), $"<MPCVObject><Program type=\"{type}\"><ProgramName>{name}</ProgramName><Instruments>{string.Concat(instruments)}</Instruments></Program></MPCVObject>");

    /// <summary>
    /// "Deep/Pack": A-Kit-01 Deep Bass (kick 48 kHz trimmed, mono voice, tune 1.5, mute group 2;
    /// the looped stereo snare found by name, in group 2 too; ghost missing; a 12-bit WAV; a float
    /// WAV peaking at 1.5), the XTD B-Kit-02 Tape Hats, the keygroup C-Keys and D-Kit-04 Big Room,
    /// two 1 MB samples that need two standard disks.
    /// </summary>
    public static Expansion Scan(string root)
    {
        File.WriteAllText(Path.Combine(root, "Expansion.xml"), "<expansion><title>Deep/Pack</title></expansion>");
        // 4800 frames of sin(i / 7) · 20000 at 48 kHz; the kick test checks the resampled output
        // against this same curve.
        Wav(Path.Combine(root, "Samples", "kick.wav"), 48000, 1, 16, Pcm(Enumerable.Range(0, 4800).Select(i => (short)(Math.Sin(i / 7.0) * 20000))));
        Wav(Path.Combine(root, "Other", "snare.wav"), 44100, 2, 16, Pcm(Snare));
        // Six zero bytes at 12 bits, a depth Audio.Read refuses.
        Wav(Path.Combine(root, "Samples", "odd.wav"), 44100, 1, 12, new byte[6]);
        // Format tag 3 with 32-bit floats; Audio.Read reports the peak |−1.5| = 1.5.
        Wav(Path.Combine(root, "Samples", "air.wav"), 44100, 1, 32, MemoryMarshal.AsBytes<float>([0.5f, -1.5f, 0.25f]).ToArray(), 3);
        // Kick start 480 and end 2399 at 48 kHz map to 441 and 2205 at 44.1 kHz, the 1764 frames
        // the WAV test expects.
        Xpm(root, "A-Kit-01 Deep Bass", "Drum",
            Ins(1, "kick", "Samples/kick.wav", "<SampleStart>480</SampleStart><SampleEnd>2399</SampleEnd>", "<Mono>True</Mono><MuteGroup>2</MuteGroup><TuneCoarse>1</TuneCoarse><TuneFine>50</TuneFine>"),
            Ins(2, "snare", "", "<SliceLoop>1</SliceLoop><SliceLoopStart>250</SliceLoopStart>", "<MuteGroup>2</MuteGroup>"),
            Ins(3, "ghost"), Ins(4, "odd", "Samples/odd.wav"), Ins(5, "air", "Samples/air.wav"));
        Wav(Path.Combine(root, "B-Kit-02 Tape Hats_[TrackData]", "hat.wav"), 44100, 1, 16, Pcm(new short[100]));
        // Note map t → (36 + t) mod 128: value0 is 36 and value127 wraps to 35.
        var map = string.Join(",", Enumerable.Range(0, 128).Select(t => $"\"value{t}\":{(36 + t) % 128}"));
        using (var gz = new GZipStream(File.Create(Path.Combine(root, "B-Kit-02 Tape Hats.xtd")), CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes("SerialisableTrackData\n{\"data\":{\"program\":{\"type\":0,\"name\":\"B-Kit-02 Tape Hats\",\"padNoteMap\":{\"noteForPad\":{" + map +
                "}},\"drum\":{\"instruments\":[{\"layersv\":[{\"sampleName\":\"hat\",\"sampleFile\":\"hat.wav\",\"sliceInfo\":{\"Start\":0,\"End\":0}}]}]}}}}"));
        Xpm(root, "C-Keys", "Keygroup");
        // Two 500,000-frame 16-bit mono files, each with a 1,000,000-byte data chunk.
        for (var i = 1; i <= 2; i++) Wav(Path.Combine(root, "Big", $"big{i}.wav"), 44100, 1, 16, Pcm(Enumerable.Range(0, 500000).Select(n => (short)(n * (i + 2)))));
        Xpm(root, "D-Kit-04 Big Room", "Drum", Ins(1, "big1"), Ins(2, "big2"));
        return new ExpansionReader().Scan(root);
    }
}
