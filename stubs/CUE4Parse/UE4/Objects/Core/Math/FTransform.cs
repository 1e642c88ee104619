// Stand-in for the Unreal asset library's math structs; in a package they are plain structs of their
// fields (X, Y, Z; Pitch, Yaw, Roll; Rotation, Translation, Scale3D), read typed on demand (stubs/README.md).
using System.Numerics;

namespace CUE4Parse.UE4.Objects.Core.Math;

public record struct FVector(float X, float Y, float Z)
{
    public override string ToString() => $"X={X} Y={Y} Z={Z}";
}

public record struct FQuat(float X, float Y, float Z, float W)
{
    public static readonly FQuat Identity = new(0, 0, 0, 1);

    public override string ToString() => $"X={X} Y={Y} Z={Z} W={W}";
}

/// <summary>Degrees: Pitch about Y, Yaw about Z, Roll about X; pitch 90 turns X up to +Z, roll 90 turns +Y
/// to -Z, so both turn against the right-handed sense.</summary>
public record struct FRotator(float Pitch, float Yaw, float Roll)
{
    public FQuat Quaternion()
    {
        const float rad = MathF.PI / 180;
        var q = System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Yaw * rad)
              * System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Pitch * rad)
              * System.Numerics.Quaternion.CreateFromAxisAngle(Vector3.UnitX, -Roll * rad);
        return new FQuat(q.X, q.Y, q.Z, q.W);
    }
}

public record struct FTransform(FQuat Rotation, FVector Translation, FVector Scale3D)
{
    public static readonly FTransform Identity = new(FQuat.Identity, new FVector(0, 0, 0), new FVector(1, 1, 1));

    public override string ToString() => $"T({Translation}) R({Rotation}) S({Scale3D})";
}

public record struct FLinearColor(float R, float G, float B, float A)
{
    public override string ToString() => $"R={R} G={G} B={B} A={A}";
}
