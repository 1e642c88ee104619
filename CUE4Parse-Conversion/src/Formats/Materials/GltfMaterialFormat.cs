using System;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Options;
using SharpGLTF.Materials;

namespace CUE4Parse_Conversion.Formats.Materials;

/// <summary>
/// Puts a PBR material onto a glTF material builder; its textures are written once per export pass.
/// </summary>
internal sealed class GltfMaterialFormat
{
	private readonly ExportOptions _options;
	private readonly ExportSession _session;

	public GltfMaterialFormat(ExportOptions options, ExportSession session)
	{
		_options = options;
		_session = session;
	}

	public void Apply(PbrMaterialDto pbr, MaterialBuilder builder)
	{
		builder.WithBaseColor(pbr.BaseColor).WithMetallicRoughness(pbr.Metallic, pbr.Roughness);
		if (pbr.BaseColorTexture is { } baseColor)
			builder.WithChannelImage("BaseColor", _session.WriteTexture(baseColor, _options));
		if (pbr.NormalTexture is { } normal)
			builder.WithChannelImage("Normal", _session.WriteTexture(normal, _options));
		// glTF reads occlusion from red, roughness from green and metallic from blue: only an ORM
		// texture fits both channels as it is.
		if (pbr.PackedTexture is { } packed && pbr.PackedLayout == EMaterialTextureLayout.ORM)
		{
			var path = _session.WriteTexture(packed, _options);
			builder.WithChannelImage("MetallicRoughness", path).WithChannelImage("Occlusion", path);
		}
	}
}
