using CUE4Parse.UE4.Assets.Exports.Animation;

namespace CUE4Parse_Conversion.Animations;

public static class AnimConverter
{
    /// <summary>
    /// The sequence as an animation set of one sequence, its tracks in the order the sequence keeps them.
    /// </summary>
    public static CAnimSet ConvertAnims(this UAnimSequence sequence)
    {
        var converted = new CAnimSequence(sequence.Name, sequence.NumFrames);
        foreach (var track in sequence.RawAnimationData)
            converted.Tracks.Add(new CAnimTrack { KeyQuat = track.RotKeys, KeyPos = track.PosKeys, KeyScale = track.ScaleKeys });
        var set = new CAnimSet();
        set.Sequences.Add(converted);
        return set;
    }
}
