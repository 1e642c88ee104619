/*
 * Builds the actor for one procedural tile placement. A root named Placement carries the cell
 * transform, and the tile's blueprint actor hangs under it at identity, so it follows that
 * transform. One TileState is passed by ref, first to ApplyVariations and then to ApplyActivation.
 * It holds the placement's variations, its spawner activation, and a map from each component
 * template's name to its construction-script variable name.
 */
using System;
using System.Linq;
using System.Threading;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Blueprints;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout.Tiles;
using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Objects.Core.Math;

namespace CUE4Parse_Conversion.Dto.Custom.DBD;

public sealed partial class DeadByDaylightMapDto
{
	private sealed partial class PlacedTileActor
	{
		/// <summary>
		/// Places the tile's blueprint under a Placement root, then swaps in its variations and
		/// applies its spawner activation.
		/// </summary>
		public PlacedTileActor(FProceduralTilePlacement placement, FTransform transform, CancellationToken ct) : base(placement.Tile.Blueprint)
		{
			ct.ThrowIfCancellationRequested();
			RootComponent = new SceneComponentDto(transform, "Placement", this);
			// ToDictionary throws if two component templates share a name.
			var state = new TileState
			{
				placement = placement,
				componentNames = FProceduralComponentReader.ReadNamedComponents<USceneComponent>(placement.Tile.Blueprint)
					.ToDictionary(entry => entry.Component.Name, entry => entry.Name, StringComparer.Ordinal),
				variations = placement.Variations,
				activation = placement.SpawnerActivation,
			};
			var blueprintActor = new BlueprintActorDto(placement.Tile.Blueprint);
			if (blueprintActor.RootComponent is not null)
			{
				blueprintActor.RootComponent.Transform = FTransform.Identity;
				ApplyVariations(blueprintActor.RootComponent, ref state);
				ApplyActivation(blueprintActor.RootComponent, ref state);
				RootComponent.AttachedActors.Add(blueprintActor);
			}
			else blueprintActor.Dispose();
		}
	}
}
