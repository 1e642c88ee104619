/*
 * Turns a skeletal mesh into a GLB file with SharpGLTF. Positions, and normals and UVs when their
 * counts match, are written once as accessors that every primitive shares. Each section the rules
 * keep becomes a triangle primitive with its own slice of the index buffer. GltfMaterialExporter
 * gives each section a material builder, and ToMaterial converts each distinct builder once. The
 * mesh is then hung on a node and saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using CUE4Parse.UE4.Assets.Exports.SkeletalMesh;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Options;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;

namespace CUE4Parse_Conversion.Writers.Gltf;

/// <summary>
/// Writes a skeletal mesh's LOD 0 as a glTF 2 binary file: one primitive per section that the mesh
/// export rules keep, each with its slot's material.
/// </summary>
internal static class GltfMeshWriter
{
	public static void Write(USkeletalMesh mesh, string path, ExportOptions options, ExportSession session)
	{
		// Only the first LOD is written, and a mesh with no LOD throws instead of saving an empty
		// file.
		var lod = mesh.LODModels.FirstOrDefault() ?? throw new InvalidOperationException($"{mesh.Name} has no LOD");
		// Slots keep the mesh's material order, so a section's MaterialIndex picks its slot by
		// position.
		var slots = mesh.SkeletalMaterials.Select(m => new MeshMaterialDto(m.MaterialSlotName.Text, m.Material)).ToArray();
		var rules = new MeshExportRules(mesh.Owner?.Provider.Versions.Game, slots);
		var exporter = new GltfMaterialExporter(options, session);

		var model = ModelRoot.CreateModel();
		var gltfMesh = model.CreateMesh(mesh.Name);
		var positions = Vertices(model, lod.Positions, DimensionType.VEC3);
		// glTF needs every attribute of a primitive to have one entry per vertex, so an array of
		// another length is dropped; for example, 100 positions with 0 normals gives no NORMAL
		// attribute.
		var normals = lod.Normals.Length == lod.Positions.Length ? Vertices(model, lod.Normals, DimensionType.VEC3) : null;
		var uvs = lod.UVs.Length == lod.Positions.Length ? Vertices(model, lod.UVs, DimensionType.VEC2) : null;
		// A section whose builder is already a key reuses that material instead of creating
		// another.
		var materials = new Dictionary<MaterialBuilder, Material>();
		foreach (var section in lod.Sections)
		{
			if (!rules.ShouldExportSection(new MeshSectionDto(section.MaterialIndex, section.BaseIndex, section.NumTriangles, section.bDisabled), options))
				continue;

			var primitive = gltfMesh.CreatePrimitive();
			primitive.SetVertexAccessor("POSITION", positions);
			if (normals is not null) primitive.SetVertexAccessor("NORMAL", normals);
			if (uvs is not null) primitive.SetVertexAccessor("TEXCOORD_0", uvs);
			// Indices stay absolute into the shared vertex accessors. For example, BaseIndex 300
			// with NumTriangles 50 copies entries 300 to 449, and a range past the array's end
			// throws.
			var indices = lod.Indices.AsSpan(section.BaseIndex, section.NumTriangles * 3).ToArray();
			var indexAccessor = model.CreateAccessor();
			indexAccessor.SetIndexData(model.UseBufferView(MemoryMarshal.AsBytes(indices.AsSpan()).ToArray(), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER),
				0, indices.Length, IndexEncodingType.UNSIGNED_INT);
			primitive.SetIndexAccessor(indexAccessor);
			primitive.DrawPrimitiveType = PrimitiveType.TRIANGLES;

			// A MaterialIndex past the last slot gives the exporter null and a name such as
			// material_5.
			var builder = exporter.Build(section.MaterialIndex < slots.Length ? slots[section.MaterialIndex] : null, $"material_{section.MaterialIndex}");
			if (!materials.TryGetValue(builder, out var material))
				materials[builder] = material = ToMaterial(model, builder, rules.UseDiffuseColor);
			primitive.Material = material;
		}

		model.UseScene("Default").CreateNode(mesh.Name).Mesh = gltfMesh;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		model.SaveGLB(path);
	}

	/// <summary>
	/// Copies the array's raw bytes into a new buffer view and reads them as floats, so T must be
	/// made only of floats, such as Vector3 with VEC3.
	/// </summary>
	private static Accessor Vertices<T>(ModelRoot model, T[] data, DimensionType dimensions) where T : struct
	{
		var accessor = model.CreateAccessor();
		accessor.SetVertexData(model.UseBufferView(MemoryMarshal.AsBytes(data.AsSpan()).ToArray(), 0, null, 0, BufferMode.ARRAY_BUFFER),
			0, data.Length, new AttributeFormat(dimensions, EncodingType.FLOAT));
		return accessor;
	}

	/// <summary>
	/// The builder's colour, factors and images as a glTF material; the base colour image only where
	/// the rules use diffuse colour.
	/// </summary>
	private static Material ToMaterial(ModelRoot model, MaterialBuilder builder, bool useDiffuseColor)
	{
		var material = model.CreateMaterial(builder.Name);
		material.InitializePBRMetallicRoughness();
		// InitializePBRMetallicRoughness creates both channels looked up here, so neither lookup
		// gives null.
		var baseColor = material.FindChannel("BaseColor")!.Value;
		baseColor.Color = builder.BaseColor;
		var metallicRoughness = material.FindChannel("MetallicRoughness")!.Value;
		metallicRoughness.SetFactor("MetallicFactor", builder.Metallic);
		metallicRoughness.SetFactor("RoughnessFactor", builder.Roughness);
		foreach (var (channel, file) in builder.Images)
		{
			if (channel == "BaseColor" && !useDiffuseColor)
				continue;
			// A channel the material lacks gives null, and its image is skipped; every texture
			// uses UV set 0.
			material.FindChannel(channel)?.SetTexture(0, model.UseImage(new MemoryImage(file)));
		}
		return material;
	}
}
