// Stand-in for SharpGLTF's toolkit MaterialBuilder: it records a metallic-roughness material (factors
// and image files) for a writer to turn into a SharpGLTF.Core material.
using System.Numerics;

namespace SharpGLTF.Materials;

public class MaterialBuilder
{
    public MaterialBuilder(string name) => Name = name;

    public string Name { get; }

    public Vector4 BaseColor { get; private set; } = Vector4.One;

    public float Metallic { get; private set; } = 1;

    public float Roughness { get; private set; } = 1;

    /// <summary>Image files by channel: BaseColor, Normal, MetallicRoughness, Occlusion.</summary>
    public Dictionary<string, string> Images { get; } = new();

    public MaterialBuilder WithBaseColor(Vector4 rgba)
    {
        BaseColor = rgba;
        return this;
    }

    public MaterialBuilder WithMetallicRoughness(float metallic, float roughness)
    {
        (Metallic, Roughness) = (metallic, roughness);
        return this;
    }

    public MaterialBuilder WithChannelImage(string channel, string imagePath)
    {
        Images[channel] = imagePath;
        return this;
    }
}
