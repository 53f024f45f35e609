/*
 * Records describing a loaded program (its sounds, missing samples, warnings and optional error),
 * an expansion grouping programs with artwork, and a planned write.
 */
namespace Mpc.Core;

public sealed record Kit(string Path, string Hash, string Name, string Code,
    IReadOnlyList<Sound> Sounds, IReadOnlyList<MissingSample> Missing, IReadOnlyList<string> Warnings, string? Error = null);
public sealed record Expansion(string Root, string Title, string? Artwork, IReadOnlyList<Kit> Programs);
/// <summary>
/// Bytes, the group arrays and the mute map are carried alongside the program and its options.
/// </summary>
public sealed record Planned(Kit Program, IReadOnlyList<int[]> Groups, IReadOnlyDictionary<int, int> Mute, IReadOnlyList<string> Warnings, string? Error, long Bytes, Options Options);
