/*
 * Loads embedded resources and rejects any whose length or hash differs from its pinned entry. The
 * icon is taken from a pinned ICNS resource by walking its blocks until one holds PNG data.
 */
using System.Buffers.Binary;

namespace Mpc.Core;

public static class Resources
{
    static readonly Dictionary<string, (int Length, string Hash)> Pins = new()
    {
        ["empty442.img"] = (4423680, "ffe8ae54c26f61c0417494cb6f9a9a9bb1c61585f96f1cea75af226acdc301a9"),
        ["hfe442-header.bin"] = (512, "0dd8ecef279756e7187f23912a3c3aa11e2d70d68e306dbb200211c90bb07b46"),
        ["pgm-fx.bin"] = (200, "70d723e720842d558ec9fc0ff9f6a81dcd5eb5211701d026b64e408f8bca4785"),
        ["AppIcon.icns"] = (159, "1b3e9b88fcb123751eacb238bdb0731b04610fb0fc484d0aeb502a37e9b005e0")
    };
    public static byte[] Read(string name)
    {
        // Resources are looked up under the "Resources." prefix, and a missing stream throws.
        using var s = typeof(Resources).Assembly.GetManifestResourceStream("Resources." + name) ?? throw new InvalidDataException("Missing resource " + name);
        // A name absent from Pins throws a KeyNotFoundException from the dictionary lookup.
        using var m = new MemoryStream(); s.CopyTo(m); var b = m.ToArray(); var pin = Pins[name]; Binary.Require(b.Length == pin.Length && Binary.Hash(b) == pin.Hash, "Invalid resource " + name); return b;
    }
    /// <summary>
    /// Reading every pinned name checks all resources at once, and the first mismatch throws.
    /// </summary>
    public static void VerifyAll() { foreach (var n in Pins.Keys) Read(n); }
    public static byte[] IconPng()
    {
        var b = Read("AppIcon.icns");
        // ICNS blocks begin after the 8-byte file header, and each block has a 4-byte type and a
        // 4-byte big-endian length that counts its own header.
        for (var p = 8; p + 8 <= b.Length;)
        {
            var n = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(p + 4, 4)); Binary.Require(n >= 8 && p + n <= b.Length, "Invalid ICNS block.");
            // The 8-byte PNG signature must follow the block header, and the returned slice leaves
            // out that header.
            if (n > 16 && b.AsSpan(p + 8, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) return b[(p + 8)..(p + n)];
            p += n;
        }
        throw new InvalidDataException("No PNG icon in ICNS.");
    }
}
