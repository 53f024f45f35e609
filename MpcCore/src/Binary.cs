using System.Security.Cryptography;

namespace Mpc.Core;

public static class Binary
{
    public static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    /// <summary>
    /// Nearest, halves away from zero: 2.5 gives 3, -2.5 gives -3. NaN or a value beyond int throws
    /// OverflowException.
    /// </summary>
    public static int Round(double value) => checked((int)Math.Round(value, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Bank letter, then the 1-based place in the bank: pad 17 gives "B01"; with 12 pads a bank
    /// (MPC 500) it gives "B05".
    /// </summary>
    public static string Label(int pad, int perBank = 16) => $"{(char)('A' + (pad - 1) / perBank)}{(pad - 1) % perBank + 1:00}";
    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
