/*
 * Runs Fixture.Scan on a temporary directory and checks the pack title, the order of program
 * codes, and the sounds of each pad. It also checks resampled trim and loop points, missing and
 * unsupported samples, warnings, and a program rejected with an error.
 */
namespace Mpc.Core.Tests;

public class ScanTests
{
    [Fact]
    public void ScanReadsKitsSamplesAndErrors()
    {
        // The using declaration disposes the temporary directory when the test ends.
        using var dir = new Temp(); var x = Fixture.Scan(dir.Path);
        Assert.Equal("Deep/Pack", x.Title);
        Assert.Equal(["DEEP0001", "TAPE0002", "CKEY0003", "BIGR0004"], x.Programs.Select(k => k.Code));
        var deep = x.Programs[0];
        Assert.Null(deep.Error);
        // Pads 3 and 4 are left out of Sounds and are reported in Missing instead.
        Assert.Equal([1, 2, 5], deep.Sounds.Select(s => s.Pad));
        // 48 kHz frames 480..2399 scale to 441..2205 at 44.1 kHz.
        var kick = deep.Sounds[0];
        // The loop start scales the same way as the start, so both are 441.
        Assert.Equal((4800, 4410, 441, 2205, 441, 15, true, 2, "S0000101"), (kick.Wave.SourceFrames, kick.Wave.Frames, kick.Start, kick.End, kick.LoopStart, kick.Tune, kick.MonoVoice, kick.Group, kick.Output));
        var snare = deep.Sounds[1];
        // The snare's WAV is found in the Other subfolder of the scanned directory.
        Assert.Equal(Path.Combine(dir.Path, "Other", "snare.wav"), snare.Wave.Path);
        Assert.Equal((2, 0, 1000, 250, true), (snare.Wave.Channels, snare.Start, snare.End, snare.LoopStart, snare.Loop));
        Assert.Equal([(3, "Missing WAV: ghost", "unavailable"), (4, "Unsupported WAV encoding 1 with 12 bits.", "unavailable")], deep.Missing.Select(m => (m.Pad, m.Reason, m.Category)));
        Assert.Contains("A01: 48000 → 44100 Hz with anti-alias filtering; trim/loop scaled.", deep.Warnings);
        Assert.Contains("A05: Float32 → PCM16 with dither; source peak 1.5. Values outside PCM16 range are clipped; no normalisation.", deep.Warnings);
        Assert.Equal(("hat", "S0000201", 100), (x.Programs[1].Sounds[0].Name, x.Programs[1].Sounds[0].Output, x.Programs[1].Sounds[0].End));
        // A program that is not a Drum XPM still appears in Programs, with only Error set.
        Assert.Equal("Requires a Drum XPM program.", x.Programs[2].Error);
    }
}
