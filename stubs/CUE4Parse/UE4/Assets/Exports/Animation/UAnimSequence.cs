// Stand-in for the Unreal asset library's animation sequence and skeleton. A sequence has the properties
// Skeleton, AdditiveAnimType and CompressedCurveNames, and beside them "anim": {"NumFrames", "Tracks":
// [{"PosKeys": [[x, y, z]], "RotKeys": [[x, y, z, w]], "ScaleKeys": [[x, y, z]]}]}; a skeleton keeps
// "bones": [{"Name", "ParentIndex", "Pose": transform struct}] (stubs/README.md).
using System.Text.Json.Nodes;
using CUE4Parse.UE4.Assets.Objects;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Engine.Animation;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse.UE4.Assets.Exports.Animation;

public enum EAdditiveAnimationType
{
    AAT_None,
    AAT_LocalSpaceBase,
    AAT_RotationOffsetMeshSpace,
}

public record FRawAnimSequenceTrack(FVector[] PosKeys, FQuat[] RotKeys, FVector[] ScaleKeys);

public class UAnimSequence : UObject
{
    public FPackageIndex Skeleton => GetOrDefault("Skeleton", new FPackageIndex(Owner, 0));

    public EAdditiveAnimationType AdditiveAnimType =>
        Enum.TryParse<EAdditiveAnimationType>(GetOrDefault<FName>("AdditiveAnimType").Text, out var type) ? type : EAdditiveAnimationType.AAT_None;

    public FSmartName[] CompressedCurveNames => GetOrDefault<FName[]>("CompressedCurveNames", []).Select(n => new FSmartName(n)).ToArray();

    public int NumFrames { get; private set; }

    public FRawAnimSequenceTrack[] RawAnimationData { get; private set; } = [];

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        if (export["anim"] is not JsonObject anim) return;
        NumFrames = (int?)anim["NumFrames"] ?? 0;
        float[][] Keys(JsonNode track, string name) => track[name]?.AsArray().Select(k => k!.AsArray().Select(v => (float)v!).ToArray()).ToArray() ?? [];
        RawAnimationData = anim["Tracks"]?.AsArray().Select(t => new FRawAnimSequenceTrack(
            Keys(t!, "PosKeys").Select(k => new FVector(k[0], k[1], k[2])).ToArray(),
            Keys(t!, "RotKeys").Select(k => new FQuat(k[0], k[1], k[2], k[3])).ToArray(),
            Keys(t!, "ScaleKeys").Select(k => new FVector(k[0], k[1], k[2])).ToArray())).ToArray() ?? [];
    }
}

public record FMeshBoneInfo(FName Name, int ParentIndex);

public class FReferenceSkeleton
{
    public FMeshBoneInfo[] FinalRefBoneInfo { get; init; } = [];

    public FTransform[] FinalRefBonePose { get; init; } = [];
}

public class USkeleton : UObject
{
    public FReferenceSkeleton ReferenceSkeleton { get; private set; } = new();

    protected internal override void Deserialize(JsonObject export, Package package)
    {
        var bones = export["bones"]?.AsArray().Select(b => b!.AsObject()).ToArray() ?? [];
        // Each bone's pose comes from its Pose struct, and a pose that is missing or not a
        // transform becomes the identity, where CUE4Parse reads each pose whole from the asset's
        // bytes.
        ReferenceSkeleton = new FReferenceSkeleton
        {
            FinalRefBoneInfo = bones.Select(b => new FMeshBoneInfo(new FName((string)b["Name"]!), (int)b["ParentIndex"]!)).ToArray(),
            FinalRefBonePose = bones.Select(b => PropertyValues.TryConvert(package.ReadValue(b["Pose"]), typeof(FTransform), out var t) ? (FTransform)t! : FTransform.Identity).ToArray(),
        };
    }
}
