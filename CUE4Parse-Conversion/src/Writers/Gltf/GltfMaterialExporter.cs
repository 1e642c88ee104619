using System;
using System.Collections.Generic;
using SharpGLTF.Materials;
using CUE4Parse;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Objects.UObject;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Formats.Materials;
using CUE4Parse_Conversion.Options;

namespace CUE4Parse_Conversion.Writers.Gltf;

/// <summary>
/// Resolves a UE material slot into the material handle consumed by the
/// mesh builder, reusing one handle per UE material.
/// </summary>
internal sealed class GltfMaterialExporter
{
	public GltfMaterialExporter(ExportOptions options, ExportSession session)
	{
		_options = options;
		_session = session;
		_materialFormat = new GltfMaterialFormat(options, session);
		_materials = new Dictionary<UMaterialInterface, MaterialBuilder>();
	}

	private readonly ExportOptions _options;
	private readonly ExportSession _session;
	private readonly GltfMaterialFormat _materialFormat;
	private readonly Dictionary<UMaterialInterface, MaterialBuilder> _materials;

	/// <summary>
	/// Builds the material for a slot, named after the slot or
	/// <paramref name="fallbackName"/>; falls back to a plain material when the
	/// slot has no loadable material or its conversion fails.
	/// </summary>
	public MaterialBuilder Build(MeshMaterialDto? slot, string fallbackName)
	{
		var explicitName = slot?.SlotName ?? fallbackName;

		try
		{
			if (_options.ExportMaterials)
			{
				var materialIndex = slot?.Material;
				if (materialIndex is not null && materialIndex.TryLoad<UMaterialInterface>(out var material))
				{
					// Keyed by instance, not by path, so a second loaded copy of the same material
					// gets its own builder here even though the session cache shares its
					// conversion.
					if (_materials.TryGetValue(material, out var existing))
						return existing;

					// The builder takes the first slot's name; later slots reusing this material
					// keep that name, not their own.
					var builder = CreateMaterial(explicitName);
					var mat = _session.ResolveMaterial(material, _options.MaterialDepth);
					_materialFormat.Apply(mat, builder);
					// Stored only after Apply succeeds, so a material whose conversion threw is
					// retried on the next slot instead of reusing a half-filled builder.
					_materials[material] = builder;
					return builder;
				}
			}
		}
		catch (Exception e)
		{
			CUE4ParseLog.Log.Warning(e, "Could not convert glTF material {Material}", explicitName);
		}

		// Reached when material export is off, the slot or its material is missing or fails to
		// load, or conversion threw; the fallback is never cached, so each such slot gets a fresh
		// white, non-metallic, fully rough material.
		return CreateMaterial(explicitName);
	}

	private static MaterialBuilder CreateMaterial(string name)
		=> new MaterialBuilder(name)
			.WithBaseColor(System.Numerics.Vector4.One)
			.WithMetallicRoughness(0f, 1f);
}
