/*
 * Scales a sound's frame count and its start, end and loop points to a pitch shift, keeping the
 * points inside the new length.
 */
namespace Mpc.Core;

public sealed record StoredAudio(int Frames, int Start, int End, int LoopStart, double EffectiveRate)
{
    public static StoredAudio For(Sound s, int pitch)
    {
        // The pitch counts 120 steps per octave: at 120, ratio 2 doubles a 44100 rate, so 1000
        // source frames become 500 and a start of 200 becomes 100.
        var ratio = Math.Pow(2, pitch / 120.0);
        var rate = s.Wave.Rate * ratio;
        var n = pitch == 0 ? s.Wave.Frames : Math.Max(1, Binary.Round(s.Wave.SourceFrames * 44100.0 / rate));
        var from = Math.Min(n - 1, Binary.Round(s.Start / ratio)); var to = Math.Min(n, Math.Max(from + 1, Binary.Round(s.End / ratio)));
        return new(n, from, to, Math.Clamp(Binary.Round(s.LoopStart / ratio), from, to - 1), rate);
    }
}
