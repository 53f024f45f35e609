/*
 * Tests Planner.Plan on kits built from small in-memory sounds, checking pad limits, the RAM
 * budget, how samples are split over HFE disks, and how mute groups are mapped. Mono makes every
 * sample one channel of 16 bits, so its size is simply two bytes per frame. Every kit also carries
 * one missing entry at pad 50.
 */
namespace Mpc.Core.Tests;

public class PlannerTests
{
    /// <summary>
    /// The output code ends in the pad as two hex digits, so pad 10 gives "S000010A".
    /// </summary>
    static Sound Mono(int pad, int frames, int group = 0) =>
        new(pad, "s" + pad, $"S00001{pad:X2}", new Wave("s.wav", 1, 16, 1, null, frames, 44100, 44, frames * 2, ""), 0, frames, 0, false, 0, false, group);
    static Kit Kit(params Sound[] sounds) => new("k.xpm", "", "K", "KKKK0001", sounds, [new MissingSample(50, "gone", "Missing WAV: gone")], []);

    [Fact]
    public void Mpc500DropsPadsAbove48()
    {
        var p = Planner.Plan(Kit(Mono(1, 10), Mono(48, 10), Mono(49, 10), Mono(64, 10)), new Options("500"));
        Assert.Equal([1, 48], p.Program.Sounds.Select(s => s.Pad));
        // The kit's own pad-50 entry is expected first, now with the same pad-limit category as
        // pads 49 and 64.
        Assert.Equal([(50, "omitted_for_pad_limit"), (49, "omitted_for_pad_limit"), (64, "omitted_for_pad_limit")], p.Program.Missing.Select(m => (m.Pad, m.Category)));
    }

    [Fact]
    public void RamBudgetDropsTheLargestSampleFirst()
    {
        // Classic: 32 MiB; 10 + 12 + 14 MB of mono SND is too much, without the 14 MB it fits.
        var p = Planner.Plan(Kit(Mono(1, 5000000), Mono(2, 7000000), Mono(3, 6000000)), new Options());
        Assert.Null(p.Error);
        // Pad 2 (7,000,000 frames, 14 MB) is the largest, so only it goes and pads 1 and 3 keep
        // their order.
        Assert.Equal([1, 3], p.Program.Sounds.Select(s => s.Pad));
        Assert.Contains(p.Program.Missing, m => m.Pad == 2 && m.Category == "omitted_for_ram");
    }

    [Fact]
    public void StandardHfeDropsTooLongSamplesAndSpreadsTheRestOverThreeDisks()
    {
        // 1.6 MB exceeds a 1,457,664-byte disk; five 600 KB samples (1172 clusters each) need three.
        var o = new Options(Hfe: true);
        var p = Planner.Plan(Kit(Mono(1, 800000), Mono(2, 300000), Mono(3, 300000), Mono(4, 300000), Mono(5, 300000), Mono(6, 300000)), o);
        Assert.Contains(p.Program.Missing, m => m.Pad == 1 && m.Category == "too_long_for_hfe");
        Assert.Equal(3, p.Groups.Count);
        // Groups hold indices into Program.Sounds, so once pad 1 is dropped the five kept sounds
        // are 0 to 4.
        Assert.Equal([0, 1, 2, 3, 4], p.Groups.SelectMany(g => g).Order());
        // Rounds each sample size up to whole 512-byte units.
        int Units(int[] g) => g.Sum(i => (o.SampleSize(p.Program.Sounds[i]) + 511) / 512);
        // The first disk must also fit the program file for five sounds; 2847 units times 512
        // bytes is the 1,457,664-byte disk.
        Assert.True(Units(p.Groups[0]) + (o.ProgramSize(5) + 511) / 512 <= 2847 && p.Groups.All(g => Units(g) <= 2847));
    }

    [Fact]
    public void WavTargetsMapMuteGroupsToNativeNumbers()
    {
        var p = Planner.Plan(Kit(Mono(1, 10, 1), Mono(2, 10, 40), Mono(3, 10, 3)), new Options("1000"));
        // Groups 1 and 3 keep their numbers, and group 40 gets 2, which neither of them uses.
        Assert.Equal(new Dictionary<int, int> { [1] = 1, [3] = 3, [40] = 2 }, p.Mute);
        Assert.Contains("Mute group 40 → MUTE 2.", p.Warnings);
    }
}
