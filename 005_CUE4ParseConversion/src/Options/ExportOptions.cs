using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse_Conversion.Materials;
using CUE4Parse_Conversion.Writers.UEFormat.Enums;

namespace CUE4Parse_Conversion.Options
{
    /// <summary>
    /// What an export session writes and how.
    /// </summary>
    public sealed class ExportOptions
    {
        public ExportOptions(EMeshFormat meshFormat, int lodIndex, bool exportMorphTargets, ETexturePlatform platform,
            ETextureFormat textureFormat, int scalePercent, bool exportSockets, bool exportAllLods, EMaterialDepth materialDepth,
            bool exportMaterials, bool includeDisabledMeshSections, bool exportAnimations, EFileCompressionFormat compressionFormat)
        {
            MeshFormat = meshFormat;
            LodIndex = lodIndex;
            ExportMorphTargets = exportMorphTargets;
            Platform = platform;
            TextureFormat = textureFormat;
            ScalePercent = scalePercent;
            ExportSockets = exportSockets;
            ExportAllLods = exportAllLods;
            MaterialDepth = materialDepth;
            ExportMaterials = exportMaterials;
            IncludeDisabledMeshSections = includeDisabledMeshSections;
            ExportAnimations = exportAnimations;
            CompressionFormat = compressionFormat;
        }

        public EMeshFormat MeshFormat { get; }
        public int LodIndex { get; }
        public bool ExportMorphTargets { get; }
        public ETexturePlatform Platform { get; }
        public ETextureFormat TextureFormat { get; }
        public int ScalePercent { get; }
        public bool ExportSockets { get; }
        public bool ExportAllLods { get; }
        public EMaterialDepth MaterialDepth { get; }
        public bool ExportMaterials { get; }
        public bool IncludeDisabledMeshSections { get; }
        public bool ExportAnimations { get; }
        public EFileCompressionFormat CompressionFormat { get; }
    }
}
