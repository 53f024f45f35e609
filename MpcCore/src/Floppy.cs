using System.Buffers.Binary;
using System.Text;

namespace Mpc.Core;

/// <summary>
/// FAT12 floppy images and their HFE v1 form, laid out as ../shared/formats.md sets out.
/// </summary>
static class Floppy
{
    /// <summary>
    /// A standard 1.44 MB disk (512-byte clusters) or a copy of empty442.img (2048-byte clusters),
    /// holding the files in contiguous clusters from cluster 2, in the order given: a 1000-byte
    /// file on a standard disk takes clusters 2 and 3, and the next file starts at 4.
    /// </summary>
    public static byte[] Image(IEnumerable<(string Name, byte[] Data)> files, bool extended)
    {
        var img = extended ? Resources.Read("empty442.img") : new byte[1474560];
        if (!extended)
        {
            Convert.FromHexString("EB3C904D53444F53352E30000201010002E000400BF0090012000200").CopyTo(img, 0);
            img[0x26] = 0x29; "NO NAME    FAT12   "u8.CopyTo(img.AsSpan(0x2B)); img[0x1FE] = 0x55; img[0x1FF] = 0xAA;
            foreach (var fat in new[] { 512, 5120 }) img.AsSpan(fat, 3).Fill(0xFF); img[512] = img[5120] = 0xF0;
        }
        int bytes = img[0x0D] * 512, cluster = 2, entry = 19 * 512; var now = DateTime.Now;
        foreach (var (name, data) in files)
        {
            var used = (data.Length + bytes - 1) / bytes;
            data.CopyTo(img, 33 * 512 + (cluster - 2) * bytes);
            for (var c = cluster; c < cluster + used; c++) Fat(img, c, c + 1 < cluster + used ? c + 1 : 0xFFF);
            Encoding.ASCII.GetBytes(Path.GetFileNameWithoutExtension(name).ToUpperInvariant().PadRight(8) + Path.GetExtension(name)[1..].ToUpperInvariant().PadRight(3), img.AsSpan(entry));
            img[entry + 0x0B] = 0x20;
            BinaryPrimitives.WriteUInt16LittleEndian(img.AsSpan(entry + 0x16), (ushort)(now.Hour << 11 | now.Minute << 5 | now.Second / 2));
            BinaryPrimitives.WriteUInt16LittleEndian(img.AsSpan(entry + 0x18), (ushort)((now.Year - 1980) << 9 | now.Month << 5 | now.Day));
            BinaryPrimitives.WriteUInt16LittleEndian(img.AsSpan(entry + 0x1A), (ushort)cluster); BinaryPrimitives.WriteInt32LittleEndian(img.AsSpan(entry + 0x1C), data.Length);
            entry += 32; cluster += used;
        }
        return img;
    }

    /// <summary>
    /// 12-bit entry of cluster c in both FATs: byte c·3/2, even c in the low 12 bits.
    /// </summary>
    static void Fat(byte[] img, int c, int v)
    {
        foreach (var i in new[] { 512 + c * 3 / 2, 5120 + c * 3 / 2 })
            if (c % 2 == 0) { img[i] = (byte)v; img[i + 1] = (byte)(img[i + 1] & 0xF0 | v >> 8); }
            else { img[i] = (byte)(img[i] & 0x0F | v << 4); img[i + 1] = (byte)(v >> 4); }
    }

    /// <summary>
    /// HFE v1: header, track list (u16 block, u16 length 50000 per cylinder), then 98 blocks a
    /// cylinder, each block holding 256 bytes of side 0, then 256 of side 1. 80 cylinders list in
    /// block 1, so cylinder 0 starts at block 2; 240 list in blocks 1–2, so it starts at block 3.
    /// </summary>
    public static byte[] Hfe(byte[] img, CancellationToken ct)
    {
        int cylinders = img.Length / (2 * 18 * 512), list = (cylinders * 4 + 511) / 512; var hfe = new byte[512 * (1 + list + 98 * cylinders)];
        Resources.Read("hfe442-header.bin").CopyTo(hfe, 0); hfe[9] = (byte)cylinders; hfe.AsSpan(512, 512 * list).Fill(0xFF);
        for (var c = 0; c < cylinders; c++)
        {
            ct.ThrowIfCancellationRequested();
            var at = 1 + list + 98 * c; BinaryPrimitives.WriteUInt16LittleEndian(hfe.AsSpan(512 + 4 * c), (ushort)at); BinaryPrimitives.WriteUInt16LittleEndian(hfe.AsSpan(514 + 4 * c), 50000);
            for (var h = 0; h < 2; h++) { var t = Track(img, c, h); for (var i = 0; i < t.Length; i++) hfe[at * 512 + i / 256 * 512 + h * 256 + i % 256] = t[i]; }
        }
        return hfe;
    }

    /// <summary>
    /// One side as an IBM MFM track of 18 sectors, 12,544 data bytes (98 half blocks) with the 4E
    /// gap to the end. Sector (C, H, R) is image sector (C·2 + H)·18 + R − 1. 0x1A1 and 0x1C2 stand
    /// for the sync marks A1 and C2, written with a missing clock as 0x4489 and 0x5224.
    /// </summary>
    static byte[] Track(byte[] img, int c, int h)
    {
        var d = new List<int>();
        void Add(int v, int n = 1) { for (var i = 0; i < n; i++) d.Add(v); }
        void Crc(int from) { var crc = 0xFFFF; for (var i = from; i < d.Count; i++) { crc ^= (d[i] & 0xFF) << 8; for (var k = 0; k < 8; k++) crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : crc << 1 & 0xFFFF; } Add(crc >> 8); Add(crc & 0xFF); }
        Add(0x4E, 80); Add(0, 12); Add(0x1C2, 3); Add(0xFC); Add(0x4E, 50);
        for (var r = 1; r <= 18; r++)
        {
            Add(0, 12); var id = d.Count; Add(0x1A1, 3); Add(0xFE); Add(c); Add(h); Add(r); Add(2); Crc(id); Add(0x4E, 22);
            Add(0, 12); var data = d.Count; Add(0x1A1, 3); Add(0xFB); foreach (var v in img.AsSpan(((c * 2 + h) * 18 + r - 1) * 512, 512)) Add(v); Crc(data); Add(0x4E, 84);
        }
        Add(0x4E, 12544 - d.Count);
        // Each data bit becomes a clock cell and a data cell; the clock is 1 only between two 0 bits.
        var t = new byte[2 * d.Count]; var prev = 0;
        for (var i = 0; i < d.Count; i++)
        {
            int v = d[i], cells = 0;
            if (v > 0xFF) { cells = v == 0x1A1 ? 0x4489 : 0x5224; prev = v & 1; }
            else for (var bit = 7; bit >= 0; bit--) { var x = v >> bit & 1; cells = cells << 2 | (prev == 0 && x == 0 ? 2 : 0) | x; prev = x; }
            t[2 * i] = Reverse(cells >> 8); t[2 * i + 1] = Reverse(cells & 0xFF);
        }
        return t;
    }

    /// <summary>
    /// Cells are stored LSB first: 0x44 becomes 0x22, 0x89 becomes 0x91.
    /// </summary>
    static byte Reverse(int b) { var r = 0; for (var k = 0; k < 8; k++) r |= (b >> k & 1) << (7 - k); return (byte)r; }
}
