using System.Text;

namespace Mpc.Core.Tests;

public class HfeTests
{
    static byte Reverse(byte b) { var r = 0; for (var k = 0; k < 8; k++) r |= (b >> k & 1) << (7 - k); return (byte)r; }

    /// <summary>
    /// Stored byte i of side h of the cylinder at block `at`: its blocks hold 256 bytes of each side.
    /// </summary>
    static byte Side(byte[] hfe, int at, int h, int i) => hfe[at * 512 + i / 256 * 512 + h * 256 + i % 256];

    /// <summary>
    /// The data byte at position j of a side: its 16 stored cells, LSB first, hold clock and data
    /// bits in turn.
    /// </summary>
    static byte Data(byte[] hfe, int at, int h, int j)
    {
        int cells = Reverse(Side(hfe, at, h, 2 * j)) << 8 | Reverse(Side(hfe, at, h, 2 * j + 1)), v = 0;
        for (var b = 0; b < 8; b++) v |= (cells >> 2 * b & 1) << b;
        return (byte)v;
    }

    /// <summary>
    /// Decodes every track back to the disk image: sector R's data starts 60 bytes into its
    /// 658-byte run, after the 146-byte track head.
    /// </summary>
    static byte[] Decode(byte[] hfe)
    {
        int cylinders = hfe[9]; var img = new byte[cylinders * 2 * 18 * 512];
        for (var c = 0; c < cylinders; c++) for (var h = 0; h < 2; h++)
        {
            var at = BitConverter.ToUInt16(hfe, 512 + 4 * c);
            for (var r = 0; r < 18; r++) for (var i = 0; i < 512; i++) img[((c * 2 + h) * 18 + r) * 512 + i] = Data(hfe, at, h, 146 + r * 658 + 60 + i);
        }
        return img;
    }

    /// <summary>
    /// A file of the FAT12 image, found in the root directory and read along its FAT chain.
    /// </summary>
    static byte[] Read(byte[] img, string name)
    {
        int clusters = img[0x0D] * 512, e = 19 * 512; var file = new List<byte>();
        while (Encoding.ASCII.GetString(img, e, 11) != name) e += 32;
        for (int c = BitConverter.ToUInt16(img, e + 0x1A); c != 0xFFF; c = (img[512 + c * 3 / 2] | img[513 + c * 3 / 2] << 8) >> c % 2 * 4 & 0xFFF)
            file.AddRange(img.AsSpan(33 * 512 + (c - 2) * clusters, clusters).ToArray());
        return file.Take(BitConverter.ToInt32(img, e + 0x1C)).ToArray();
    }

    [Fact]
    public void StandardHfeDisksHoldTheClassicFolderFiles()
    {
        using var folderDir = new Temp(); var (_, _, folder) = ExportTests.Export(folderDir, new Options(), 3);
        using var dir = new Temp(); var (_, p, disks) = ExportTests.Export(dir, new Options(Hfe: true), 3);
        Assert.Equal(2, p.Groups.Count);
        Assert.Equal(["BIGR0004-1.HFE", "BIGR0004-2.HFE"], Directory.GetFiles(disks).Select(Path.GetFileName).Order());
        for (var g = 0; g < 2; g++)
        {
            var hfe = File.ReadAllBytes(Path.Combine(disks, $"BIGR0004-{g + 1}.HFE"));
            Assert.Equal((512 * (2 + 98 * 80), 80), (hfe.Length, (int)hfe[9]));
            var img = Decode(hfe);
            Assert.Equal(img[512..5120], img[5120..9728]);
            var names = (g == 0 ? ["BIGR0004.PGM"] : Array.Empty<string>()).Concat(p.Groups[g].Select(i => p.Program.Sounds[i].Output + ".SND"));
            foreach (var name in names) Assert.Equal(File.ReadAllBytes(Path.Combine(folder, name)), Read(img, name.Replace(".", "")));
        }
    }

    [Fact]
    public void ExtendedHfeUsesNativeMutesAndTheMfmRules()
    {
        using var dir = new Temp(); var (_, _, disks) = ExportTests.Export(dir, new Options(Hfe: true, Modded: true, LargeDisk: true));
        var hfe = File.ReadAllBytes(Path.Combine(disks, "DEEP0001-1.HFE"));
        Assert.Equal((512 * (3 + 98 * 240), 240), (hfe.Length, (int)hfe[9]));
        // Sector 1 of cylinder 0: the ID field's CRC. Stored LSB first: 00 with all clock cells as
        // 55 55, the sync marks A1 as 22 91, the mark FE (no clock after a 1 bit) as AA 2A, then 00.
        Assert.Equal(Convert.FromHexString("A1A1A1FE00000102CA6F"), Enumerable.Range(146 + 12, 10).Select(j => Data(hfe, 3, 0, j)));
        Assert.Equal(Convert.FromHexString("5555229122912291AA2A5555"), Enumerable.Range((146 + 11) * 2, 12).Select(i => Side(hfe, 3, 0, i)));
        // The native MUTE 2 of the kick (pad 1) in mute assign 1, assign 2 off.
        var pgm = Read(Decode(hfe), "DEEP0001PGM");
        Assert.Equal((2, 0), (pgm[38 + 51 + 7], pgm[38 + 51 + 8]));
    }
}
