/*
 * Options turns a model string and flags into per-model settings such as audio format, RAM, pad
 * count, disk geometry and stored sample sizes, while Wave, Sound and MissingSample are plain
 * records carrying sample data.
 */
using System;

namespace Mpc.Core;

public sealed record Options(
    string Model = "classic", bool Hfe = false, bool Modded = false,
    bool LargeDisk = false, bool Mono = false, bool Octave = false)
{
    /// <summary>
    /// Any model other than "classic" counts as WAV, which turns off HFE, the extended disk and
    /// compression.
    /// </summary>
    public bool Wav => Model != "classic";
    public bool IsHfe => !Wav && Hfe;
    public bool Extended => IsHfe && Modded && LargeDisk;
    public bool NativeMute => IsHfe && Modded;
    public bool Compress => !Wav && Octave;
    public int RamMB => Model == "5000" ? 192 : Wav ? 128 : 32;
    public int PadCount => Model == "500" ? 48 : 64;
    public int Cluster => Extended ? 2048 : 512;
    public int DiskBytes => Extended ? 4405248 : 1457664;
    public string Extension => Wav ? "WAV" : "SND";
    public string ModelName => Model switch { "500" => "MPC 500", "1000" => "MPC 1000 / MPC 2500", "5000" => "MPC 5000", _ => "MPC 2000 / MPC 2000XL" };
    public string OutputLabel(int pad) => Binary.Label(pad, Model == "500" ? 12 : 16);
    /// <summary>
    /// With compression on, pitch becomes 120 plus the tune and Tune returns -120, so Tune 5 gives
    /// Pitch 125.
    /// </summary>
    public int Pitch(Sound s) => Compress ? 120 + s.Tune : 0;
    public int Tune(Sound s) => Compress ? -120 : s.Tune;
    public int ProgramSize(int n) => Wav ? 10756 : 2290 + 17 * n;
    /// <summary>
    /// Checked arithmetic throws on overflow; a stereo WAV of 1000 frames without a loop needs 44 +
    /// 1000 * 2 * 2 = 4044 bytes.
    /// </summary>
    public int SampleSize(Sound s) => Wav ? checked(44 + (s.Loop ? 68 : 0) + (s.End - s.Start) * (Mono ? 1 : s.Wave.Channels) * 2) : checked(42 + StoredAudio.For(s, Pitch(s)).Frames * (Mono ? 1 : s.Wave.Channels) * 2);
}

public sealed record Wave(string Path, int Channels, int Bits, int Encoding, double? FloatPeak, int SourceFrames, int Rate, int Offset, int Length, string Hash)
{
    /// <summary>
    /// Rescales a source frame to 44100 Hz, so frame 100 at 22050 Hz becomes 200.
    /// </summary>
    public int FrameAt(int frame) => Binary.Round(frame * 44100.0 / Rate);
    public int Frames => Math.Max(1, FrameAt(SourceFrames));
}

public sealed record Sound(int Pad, string Name, string Output, Wave Wave, int Start, int End, int LoopStart, bool Loop, int Tune, bool MonoVoice, int Group);
public sealed record MissingSample(int Pad, string Name, string Reason, string Category = "unavailable");
