using System.Buffers.Binary;

namespace Mpc.Core;

public static class Audio
{
    /// <summary>
    /// Walks the RIFF chunks, each padded to an even length, for "fmt " and "data". Encoding is the
    /// format tag (1 PCM, 3 float; 0xFFFE takes the first two bytes of its sub-format GUID). Length
    /// keeps whole frames inside the file: a 1000-byte data chunk of 16-bit stereo cut to 999 bytes
    /// by the file's end gives 996 bytes, 249 frames.
    /// </summary>
    public static Wave Read(string path, CancellationToken ct = default)
    {
        var b = File.ReadAllBytes(path); ct.ThrowIfCancellationRequested();
        Binary.Require(b.Length >= 12 && b.AsSpan(0, 4).SequenceEqual("RIFF"u8) && b.AsSpan(8, 4).SequenceEqual("WAVE"u8), "Not a RIFF/WAVE file.");
        int encoding = -1, channels = 0, rate = 0, bits = 0, offset = -1, length = 0;
        for (long p = 12; p + 8 <= b.Length;)
        {
            var id = b.AsSpan((int)p, 4); var size = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan((int)p + 4)); var body = (int)p + 8;
            if (id.SequenceEqual("fmt "u8))
            {
                Binary.Require(size >= 16 && body + 16 <= b.Length, "Invalid WAV fmt chunk.");
                encoding = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body)); channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4)); bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                if (encoding == 0xFFFE) { Binary.Require(size >= 26 && body + 26 <= b.Length, "Invalid WAV extensible format."); encoding = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24)); }
            }
            else if (id.SequenceEqual("data"u8) && offset < 0) { offset = body; length = (int)Math.Min(size, b.Length - body); }
            p = body + (size + 1L & ~1L);
        }
        Binary.Require(encoding >= 0 && offset >= 0, "WAV without fmt or data chunk.");
        Binary.Require(encoding == 1 && bits is 8 or 16 or 24 or 32 || encoding == 3 && bits == 32, $"Unsupported WAV encoding {encoding} with {bits} bits.");
        Binary.Require(channels is 1 or 2, $"Unsupported WAV with {channels} channels.");
        Binary.Require(rate > 0, $"Unsupported WAV rate {rate}.");
        var block = channels * bits / 8; length -= length % block; double? peak = null;
        if (encoding == 3)
        {
            peak = 0;
            for (var i = 0; i < length; i += 4) { if (i % 65536 == 0) ct.ThrowIfCancellationRequested(); peak = Math.Max(peak.Value, Math.Abs(BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(offset + i)))); }
        }
        return new(path, channels, bits, encoding, peak, length / block, rate, offset, length, Binary.Hash(b));
    }

    /// <summary>
    /// One PCM16 array per output channel, each of frames frames at 44.1 kHz. Output frame k takes
    /// the source at k · rate / 44100: a step of exactly 1 copies the samples, other steps use a
    /// Blackman-windowed sinc whose cut-off falls by the step above 1 (48 kHz: 0.92 of Nyquist; an
    /// octave up: 0.5). mono averages (L+R)/2 first. Values off a 16-bit step get TPDF dither of
    /// ±1 LSB from a fixed seed, then clip; no normalisation.
    /// </summary>
    public static short[][] Render(Wave wave, double rate, int frames, bool mono, CancellationToken ct = default)
    {
        var raw = new byte[wave.Length];
        using (var f = File.OpenRead(wave.Path)) { f.Position = wave.Offset; f.ReadExactly(raw); }
        int n = wave.SourceFrames, size = wave.Bits / 8, outs = mono ? 1 : wave.Channels;
        var src = new double[outs][]; for (var c = 0; c < outs; c++) src[c] = new double[n];
        for (var i = 0; i < n; i++)
        {
            if (i % 65536 == 0) ct.ThrowIfCancellationRequested();
            for (var c = 0; c < wave.Channels; c++) src[mono ? 0 : c][i] += Decode(raw, (i * wave.Channels + c) * size, wave) / (mono ? wave.Channels : 1);
        }
        double step = rate / 44100, cut = Math.Min(1, 1 / step); var half = (int)Math.Ceiling(16 / cut); var dither = new Random(1);
        var pcm = new short[outs][]; for (var c = 0; c < outs; c++) pcm[c] = new short[frames];
        for (var k = 0; k < frames; k++)
        {
            if (k % 4096 == 0) ct.ThrowIfCancellationRequested();
            for (var c = 0; c < outs; c++)
            {
                double x = k * step, v = 0;
                if (step == 1) v = k < n ? src[c][k] : 0;
                else for (int i = Math.Max(0, (int)x - half + 1), last = Math.Min(n - 1, (int)x + half); i <= last; i++) v += src[c][i] * cut * Sinc(cut * (x - i)) * Blackman((x - i) / half);
                var s = v * 32768; if (s != Math.Round(s)) s = Math.Round(s + dither.NextDouble() - dither.NextDouble());
                pcm[c][k] = (short)Math.Clamp(s, -32768, 32767);
            }
        }
        return pcm;
    }
    static double Decode(byte[] b, int i, Wave w) => w.Encoding == 3 ? BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(i)) : w.Bits switch
    {
        8 => (b[i] - 128) / 128.0,
        16 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(i)) / 32768.0,
        24 => (b[i] | b[i + 1] << 8 | (sbyte)b[i + 2] << 16) / 8388608.0,
        _ => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(i)) / 2147483648.0
    };
    static double Sinc(double x) => x == 0 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
    static double Blackman(double u) => Math.Abs(u) >= 1 ? 0 : 0.42 + 0.5 * Math.Cos(Math.PI * u) + 0.08 * Math.Cos(2 * Math.PI * u);
}
