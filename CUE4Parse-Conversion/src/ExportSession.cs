using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.SkeletalMesh;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Materials;
using CUE4Parse_Conversion.Options;
using CUE4Parse_Conversion.Textures;
using CUE4Parse_Conversion.Writers.Gltf;

namespace CUE4Parse_Conversion
{
	/// <summary>
	/// What one export run produced for one queued object.
	/// </summary>
	public sealed record ExportResult(string ObjectPath, bool Success, Exception? Error, IReadOnlyList<string> DiskFilePaths);

	/// <summary>
	/// Queues objects and exports them into a folder that mirrors their package paths: skeletal meshes
	/// as glTF 2 binary, materials as their textures and a JSON of their PBR values, textures as PNG.
	/// </summary>
	public sealed class ExportSession
	{
		private readonly List<UObject> _queue = [];
		private readonly ExportSessionCache _cache = new();
		private string _outDir = "";
		private List<string> _written = [];

		/// <summary>
		/// Queues an object once; false when it is already queued.
		/// </summary>
		public bool Add(UObject obj)
		{
			if (_queue.Contains(obj))
				return false;
			_queue.Add(obj);
			return true;
		}

		public PbrMaterialDto ResolveMaterial(UMaterialInterface material, EMaterialDepth depth)
			=> _cache.ResolveMaterial(material, depth);

		/// <summary>
		/// Exports every queued object; one object's failure is its own result. Each texture is written
		/// once per run, and a result lists the files written while its object was exported.
		/// </summary>
		public Task<IReadOnlyList<ExportResult>> RunAsync(string outDir, ExportOptions options,
			IProgress<ExportResult>? progress = null, CancellationToken ct = default)
			=> Task.Run<IReadOnlyList<ExportResult>>(() =>
			{
				_outDir = outDir;
				_cache.Clear();
				var results = new List<ExportResult>();
				foreach (var obj in _queue)
				{
					ct.ThrowIfCancellationRequested();
					_written = [];
					ExportResult result;
					try
					{
						Export(obj, options);
						result = new ExportResult(obj.GetPathName(), true, null, _written);
					}
					catch (Exception e)
					{
						result = new ExportResult(obj.GetPathName(), false, e, _written);
					}
					results.Add(result);
					progress?.Report(result);
				}
				return results;
			}, ct);

		private void Export(UObject obj, ExportOptions options)
		{
			switch (obj)
			{
				case USkeletalMesh mesh:
					var path = PathOf(mesh, ".glb");
					GltfMeshWriter.Write(mesh, path, options, this);
					_written.Add(path);
					break;
				case UMaterialInterface material:
					var pbr = ResolveMaterial(material, options.MaterialDepth);
					var textures = new Dictionary<string, string?>
					{
						["BaseColorTexture"] = Relative(pbr.BaseColorTexture, options),
						["NormalTexture"] = Relative(pbr.NormalTexture, options),
						["PackedTexture"] = Relative(pbr.PackedTexture, options),
					};
					var json = PathOf(material, ".json");
					Directory.CreateDirectory(Path.GetDirectoryName(json)!);
					File.WriteAllText(json, JsonSerializer.Serialize(new { Material = material.GetPathName(), Pbr = pbr, Textures = textures },
						new JsonSerializerOptions { WriteIndented = true }));
					_written.Add(json);
					break;
				case UTexture texture:
					WriteTexture(texture, options);
					break;
				default:
					throw new NotSupportedException($"{obj.ExportType} is not exported");
			}
		}

		/// <summary>
		/// The texture's file in the options' texture format, written unless this run already wrote it.
		/// </summary>
		internal string WriteTexture(UTexture texture, ExportOptions options)
		{
			if (_cache.GetTexturePath(texture) is { } done)
				return done;
			var path = PathOf(texture, ".png");
			TextureWriter.WritePng(texture, path);
			_cache.CacheTexturePath(texture, path);
			_written.Add(path);
			return path;
		}

		private string? Relative(UTexture? texture, ExportOptions options)
			=> texture is null ? null : Path.GetRelativePath(_outDir, WriteTexture(texture, options)).Replace('\\', '/');

		// "/Game/A/B" is written as <outDir>/Game/A/B<extension>.
		private string PathOf(UObject obj, string extension)
			=> Path.Combine(_outDir, (obj.Owner?.Name ?? obj.Name).TrimStart('/') + extension);
	}
}
