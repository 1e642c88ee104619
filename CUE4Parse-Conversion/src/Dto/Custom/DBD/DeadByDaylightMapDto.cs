/*
 * Builds a scene from the procedural layout that is generated from a tile map asset and a seed.
 * Actors are added in a fixed order: tile placements, then quadrants, then basement and gameplay
 * actors, then an optional environment actor. After that, each actor's component tree is pruned of
 * event decorations. Placed blueprints sit under a "Placement" component with their own root reset
 * to identity. Tile helpers recurse through components and share one TileState by reference, so
 * the spawner list read for a tile is cached for the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CUE4Parse.GameTypes.DBD.Assets.Exports.Components;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Blueprints;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Layout.Tiles;
using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Assets.Exports.Paper2D;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Engine;
namespace CUE4Parse_Conversion.Dto.Custom.DBD;

/// <summary>
/// Scene built from a seeded procedural map layout. Tiles, quadrant, basement, gameplay and
/// environment blueprints are placed as actors, then event decorations are removed from them.
/// </summary>
public sealed partial class DeadByDaylightMapDto : SceneDto
{
	public DeadByDaylightMapDto(UPaperTileMap asset, int seed = 1, CancellationToken ct = default) : base(asset)
	{
		var layout = new FProceduralLevelLayout(asset, seed, ct);

		foreach (var placement in layout.Placements)
		{
			ct.ThrowIfCancellationRequested();
			// The tile's world transform comes from the layout's tile size and grid width and
			// height.
			Actors.Add(new PlacedTileActor(placement, placement.Transform(layout.TileSize, layout.Width, layout.Height), ct));
		}

		foreach (var instance in layout.Quadrants)
		{
			ct.ThrowIfCancellationRequested();
			// Only quadrants pass a spawner activation map. The other blueprint actors get null,
			// so none of their components are switched off.
			Actors.Add(new PlacedBlueprintActor(instance.Name, instance.Blueprint, instance.Transform, ct, instance.SpawnerActivation));
		}

		foreach (var instance in layout.BasementActors.Concat(layout.GameplayActors))
		{
			ct.ThrowIfCancellationRequested();
			Actors.Add(new PlacedBlueprintActor(instance.Name, instance.Blueprint, instance.Transform, ct));
		}

		if (layout.LightingBlueprint is { } environment)
		{
			ct.ThrowIfCancellationRequested();
			Actors.Add(new PlacedBlueprintActor("Environment", environment, layout.EnvironmentTransform, ct));
		}

		// Pruning runs only after every actor is added, so nested attached actors are covered too.
		foreach (var actor in Actors)
			if (actor.RootComponent is { } root)
				RemoveEventDecorations(root);
	}

	private static void RemoveEventDecorations(SceneComponentDto component)
	{
		// Decoration children are disposed and dropped without being walked. Kept children are
		// pruned recursively before the predicate returns false.
		component.Children.RemoveAll(child =>
		{
			if (IsEventDecoration(child))
			{
				child.Dispose();
				return true;
			}

			RemoveEventDecorations(child);
			return false;
		});

		component.AttachedActors.RemoveAll(actor =>
		{
			// A null root fails the mesh pattern in IsEventDecoration, so such an actor is removed
			// only when its path is an event asset.
			if (actor.Path.IsEventAsset() || IsEventDecoration(actor.RootComponent))
			{
				actor.Dispose();
				return true;
			}

			if (actor.RootComponent is { } root)
				RemoveEventDecorations(root);

			return false;
		});
	}

	/// <summary>
	/// Only mesh components count. A mesh that does not resolve passes a null path to the event
	/// check.
	/// </summary>
	internal static bool IsEventDecoration(SceneComponentDto child)
		=> child is MeshComponentDto mesh &&
		   FActorSpawnerVisualization.IsEventAsset(mesh.MeshPtr.ResolvedObject?.GetPathName(true));

	private sealed class PlacedBlueprintActor : ActorDto
	{
		public PlacedBlueprintActor(string name, UBlueprintGeneratedClass blueprint, FTransform transform, CancellationToken ct,
			IReadOnlyDictionary<string, bool>? activation = null) : base(blueprint)
		{
			ct.ThrowIfCancellationRequested();
			Name = name;
			// The outer component carries the placement transform. The blueprint's own root is
			// reset to identity below, so the transform is not applied twice.
			RootComponent = new SceneComponentDto(transform, "Placement", this);
			var pose = FProceduralComponentReader.ReadPreviewTransforms(blueprint);
			// The component-to-name map is built only when activation or a preview pose needs it.
			// ToDictionary throws if two components share a name.
			var componentNames = activation is null && pose.Count == 0 ? null
				: FProceduralComponentReader.ReadNamedComponents<USceneComponent>(blueprint)
					.ToDictionary(entry => entry.Component.Name, entry => entry.Name, StringComparer.Ordinal);
			var blueprintActor = new BlueprintActorDto(blueprint);
			if (blueprintActor.RootComponent is not null)
			{
				blueprintActor.RootComponent.Transform = FTransform.Identity;
				if (componentNames is not null)
					ApplyComponentState(blueprintActor.RootComponent, activation, pose, componentNames);
				RootComponent.AttachedActors.Add(blueprintActor);
			}
			else blueprintActor.Dispose();
		}

		internal static void ApplyComponentState(SceneComponentDto component,
			IReadOnlyDictionary<string, bool>? activation,
			IReadOnlyDictionary<string, FTransform> pose,
			Dictionary<string, string> componentNames)
		{
			// Children are handled before the parent, so this is a post-order walk.
			foreach (var child in component.Children) ApplyComponentState(child, activation, pose, componentNames);
			// The name falls back to the component's own name. The generated suffix is then
			// stripped, so "Door" plus the suffix matches the key "Door".
			var name = componentNames.GetValueOrDefault(component.Name, component.Name);
			if (name.EndsWith(USceneComponent.GeneratedVariableSuffix, StringComparison.Ordinal))
				name = name[..^USceneComponent.GeneratedVariableSuffix.Length];
			if (pose.TryGetValue(name, out var transform)) component.Transform = transform;
			// A missing map or a missing name counts as active and returns early. Only an explicit
			// false clears the attached actors.
			if (activation?.GetValueOrDefault(name, true) ?? true) return;
			foreach (var attached in component.AttachedActors) attached.Dispose();
			component.AttachedActors.Clear();
		}
	}

	private sealed partial class PlacedTileActor : ActorDto
	{
		internal static void ApplyVariations(SceneComponentDto component,
			ref TileState state)
		{
			foreach (var child in component.Children) ApplyVariations(child, ref state);
			var name = state.componentNames.GetValueOrDefault(component.Name, component.Name);
			if (name.EndsWith(USceneComponent.GeneratedVariableSuffix, StringComparison.Ordinal))
				name = name[..^USceneComponent.GeneratedVariableSuffix.Length];
			// Components that have no variation entry are left as they are.
			if (!state.variations.TryGetValue(name, out var variation)) return;
			foreach (var attached in component.AttachedActors) attached.Dispose();
			component.AttachedActors.Clear();
			var blueprintActor = new BlueprintActorDto(variation, [state.placement.Tile.Blueprint.GetPathName()], 1);
			if (blueprintActor.RootComponent is not null)
			{
				blueprintActor.RootComponent.Transform = FTransform.Identity;
				component.AttachedActors.Add(blueprintActor);
			}
			else blueprintActor.Dispose();
		}

		internal static void ApplyActivation(SceneComponentDto component,
			ref TileState state)
		{
			foreach (var child in component.Children) ApplyActivation(child, ref state);
			var name = state.componentNames.GetValueOrDefault(component.Name, component.Name);
			if (name.EndsWith(USceneComponent.GeneratedVariableSuffix, StringComparison.Ordinal))
				name = name[..^USceneComponent.GeneratedVariableSuffix.Length];
			// Names that are absent from the activation map keep their current state.
			if (!state.activation.TryGetValue(name, out var active)) return;
			if (!active)
			{
				foreach (var attached in component.AttachedActors) attached.Dispose();
				component.AttachedActors.Clear();
				return;
			}
			// An active component that already has attached actors keeps them. Only an empty one
			// is filled from its spawner.
			if (component.AttachedActors.Count > 0) return;
			// Spawners are read on first use and stored in the state, which is why the state is
			// passed by ref.
			var spawners = state.spawners ??= FProceduralComponentReader.ReadNamedComponents<UActorSpawner>(state.placement.Tile.Blueprint);
			// When no spawner has this name, FirstOrDefault gives the default tuple, whose
			// Component is null.
			var spawner = spawners.FirstOrDefault(entry => entry.Name == name).Component;
			if (spawner is null) return;
			var blueprint = FActorSpawnerVisualization.GetBlueprint(spawner, true);
			// A spawner resolving to the tile's own blueprint is not expanded again.
			if (blueprint is null || blueprint.GetPathName() == state.placement.Tile.Blueprint.GetPathName())
				return;
			var blueprintActor = new BlueprintActorDto(blueprint, [state.placement.Tile.Blueprint.GetPathName()], 1);
			if (blueprintActor.RootComponent is not null)
			{
				blueprintActor.RootComponent.Transform = FTransform.Identity;
				component.AttachedActors.Add(blueprintActor);
			}
			else blueprintActor.Dispose();
		}

		/// <summary>
		/// As a struct, it shares its cached spawner list across the recursion only because every
		/// call takes it by ref.
		/// </summary>
		internal struct TileState
		{
			public FProceduralTilePlacement placement;
			public Dictionary<string, string> componentNames;
			public IReadOnlyDictionary<string, UBlueprintGeneratedClass> variations;
			public IReadOnlyDictionary<string, bool> activation;
			public IReadOnlyList<(string Name, UActorSpawner Component, FTransform RelativeTransform)> spawners;
		}
	}
}
