/*
 * Decides per game whether diffuse colour is used and which mesh sections get exported, checking
 * each section's material index against the supplied material array; material-based filtering
 * applies to one game only.
 */
using System;
using CUE4Parse.UE4.Objects.UObject;
using CUE4Parse.UE4.Versions;
using CUE4Parse_Conversion.Dto;

namespace CUE4Parse_Conversion.Options
{
    public sealed class MeshExportRules
    {
        private readonly EGame? _game;
        private readonly MeshMaterialDto[] _materials;

        public MeshExportRules(EGame? game, MeshMaterialDto[] materials)
        {
            _game = game;
            _materials = materials;
        }

        public MeshExportRules(EGame? game)
            : this(game, Array.Empty<MeshMaterialDto>())
        {
        }

        public bool UseDiffuseColor => _game != EGame.GAME_TheShowdownEscape8Bit;

        public bool ShouldExportSection(MeshSectionDto section, ExportOptions options)
        {
            // This option overrides every later check, so disabled sections are exported too.
            if (options.IncludeDisabledMeshSections)
            {
                return true;
            }

            if (section.bDisabled)
            {
                return false;
            }

            if (_game != EGame.GAME_TheShowdownEscape8Bit)
            {
                return true;
            }

            // An out-of-range index, including any index when the one-argument constructor
            // supplied an empty array, keeps the section instead of throwing.
            if (section.MaterialIndex < 0 || section.MaterialIndex >= _materials.Length)
            {
                return true;
            }

            var material = _materials[section.MaterialIndex];
            // The section is dropped only when its material reference exists but points to nothing
            // and its slot name starts with "lambert", ignoring case.
            return material.Material is null || !material.Material.IsNull || !material.SlotName.StartsWith("lambert", StringComparison.OrdinalIgnoreCase);
        }
    }
}
