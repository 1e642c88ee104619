using CUE4Parse.UE4.Assets.Exports.Texture;
using CUE4Parse_Conversion.Materials;
using CUE4Parse_Conversion.Writers.UEFormat.Enums;

namespace CUE4Parse_Conversion.Options
{
    /// <summary>
    /// What an export session writes and how; the session reads the material depth and the material
    /// and disabled-section switches (meshes are always glTF 2, textures PNG).
    /// </summary>
    public sealed class ExportOptions
    {
        public ExportOptions(EMeshFormat meshFormat, int lodIndex, bool exportMorphTargets, ETexturePlatform platform,
            ETextureFormat textureFormat, int scalePercent, bool exportSockets, bool exportAllLods, EMaterialDepth materialDepth,
            bool exportMaterials, bool includeDisabledMeshSections, bool exportAnimations, EFileCompressionFormat compressionFormat)
        {
            MaterialDepth = materialDepth;
            ExportMaterials = exportMaterials;
            IncludeDisabledMeshSections = includeDisabledMeshSections;
        }

        public EMaterialDepth MaterialDepth { get; }
        public bool ExportMaterials { get; }
        public bool IncludeDisabledMeshSections { get; }
    }
}
