using System;
using System.Collections.Concurrent;
using System.IO;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Material;
using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Materials;

namespace CUE4Parse_Conversion
{
	/// <summary>
	/// Per-export memoization of material converter intermediates and of
	/// texture paths already written during the same export pass.
	/// </summary>
	public sealed class ExportSessionCache
	{
		// Textures keep the path of the file they were written to. Materials keep
		// the whole lazily built parameter set, keyed by asset and depth.
		private readonly ConcurrentDictionary<object, object> _entries = new();

		/// <summary>
		/// Assets that belong to a package are keyed by their upper-cased path name,
		/// so separately loaded copies of the same asset share one entry; anything
		/// else is keyed by the instance itself.
		/// </summary>
		private static object GetAssetKey(UObject source)
		{
			// Only package-owned assets have a stable path to key by; an unowned asset falls back
			// to reference identity, so two unowned copies convert separately.
			if (source.Owner != null)
				return source.GetPathName().ToUpperInvariant();
			// Textures and materials share this dictionary; material keys are (key, depth) tuples,
			// so they never collide with a texture's bare key.
			return source;
		}

		/// <summary>
		/// Resolve the converted material for a UE material reference, running the
		/// material converter at most once per <paramref name="depth"/> per cache.
		/// </summary>
		public PbrMaterialDto ResolveMaterial(UMaterialInterface material, EMaterialDepth depth)
			=> GetMaterialParameters(material, depth).Pbr;

		/// <summary>
		/// Read the raw material parameters for the same instances
		/// <see cref="ResolveMaterial"/> converts.
		/// </summary>
		public CMaterialParams2 ReadParameters(UMaterialInterface material, EMaterialDepth depth)
			=> GetMaterialParameters(material, depth).Parameters;

		/// <summary>
		/// One tuple key and one Lazy per entry: Lazy collapses a lost race into a
		/// blocked wait, so the conversion runs exactly once per key.
		/// </summary>
		private MaterialParameters GetMaterialParameters(UMaterialInterface material,
			EMaterialDepth depth)
			=> ((Lazy<MaterialParameters>) _entries.GetOrAdd((GetAssetKey(material), depth),
				static (_, state) => new Lazy<MaterialParameters>(
					() => new MaterialParameters(state.material, state.depth,
						state.cache.GetMaterialParameters)),
				(material, depth, cache: this))).Value;

		/// <summary>
		/// Register a texture already known to exist at a known path.
		/// </summary>
		internal void CacheTexturePath(UTexture texture, string path)
			=> _entries[GetAssetKey(texture)] = path;

		/// <summary>
		/// Path of a texture already written this pass, or null
		/// if nobody has (or the file didn't survive).
		/// </summary>
		public string GetTexturePath(UTexture texture)
			=> _entries.TryGetValue(GetAssetKey(texture), out var cached)
				&& cached is string path && File.Exists(path)
					? path
					: null;

		/// <summary>
		/// Drops every memoized material and texture path; anything resolved afterwards is
		/// converted or looked up again from scratch.
		/// </summary>
		internal void Clear()
		{
			_entries.Clear();
		}
	}
}
