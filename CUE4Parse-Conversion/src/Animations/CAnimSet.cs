/*
 * Holds converted animations: a set owns named sequences, and each sequence has a frame count and
 * per-bone tracks of rotation, position and scale keys.
 */
using System.Collections.Generic;
using CUE4Parse.UE4.Objects.Core.Math;

namespace CUE4Parse_Conversion.Animations;

/// <summary>
/// Animation sequences as key tracks, one track per animated bone.
/// </summary>
public sealed class CAnimSet
{
    public List<CAnimSequence> Sequences { get; } = [];
}

public sealed class CAnimSequence
{
    public CAnimSequence(string name, int numFrames)
    {
        Name = name;
        NumFrames = numFrames;
    }

    public string Name { get; }

    public int NumFrames { get; }

    public List<CAnimTrack> Tracks { get; } = [];
}

public sealed class CAnimTrack
{
    /// <summary>
    /// Key arrays default to empty, and nothing keeps the three arrays the same length.
    /// </summary>
    public FQuat[] KeyQuat { get; init; } = [];

    public FVector[] KeyPos { get; init; } = [];

    public FVector[] KeyScale { get; init; } = [];
}
