/*
 * Mounts the pak folder, prints one blueprint class's component tree, then prints a tile map's
 * actors once for each seed given. Print and PrintComponent recurse into each other: a component
 * prints its children one level deeper, and each attached actor prints with a "+" marker through
 * its own root.
 */
using System;
using System.IO;
using System.Linq;
using CUE4Parse.FileProvider;
using CUE4Parse.UE4.Assets.Exports.Paper2D;
using CUE4Parse.UE4.Objects.Engine;
using CUE4Parse.UE4.Versions;
using CUE4Parse_Conversion.Dto;
using CUE4Parse_Conversion.Dto.Custom.DBD;

// Example: the component tree of a blueprint class, and the scene of a tile map for each seed.
// conversion-example PAKS_DIR BLUEPRINT_CLASS TILE_MAP SEED...
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: conversion-example PAKS_DIR BLUEPRINT_CLASS TILE_MAP SEED...");
    return 2;
}

var provider = new DefaultFileProvider(args[0], SearchOption.TopDirectoryOnly, new VersionContainer(EGame.GAME_UE5_3), StringComparer.OrdinalIgnoreCase);
provider.Initialize();
provider.PostMount();

// Disposing after printing clears the component tree and every actor attached within it.
using (var actor = new BlueprintActorDto((UBlueprintGeneratedClass)provider.LoadPackageObject(args[1])))
    Print(actor, "");

var map = (UPaperTileMap)provider.LoadPackageObject(args[2]);
// int.Parse throws on the first seed that is not an integer, after the blueprint has already
// printed.
foreach (var seed in args[3..].Select(int.Parse))
{
    Console.WriteLine($"map {map.Name}, seed {seed}");
    foreach (var actor in new DeadByDaylightMapDto(map, seed).Actors)
        Print(actor, "  ");
}
return 0;

static void Print(ActorDto actor, string indent)
{
    Console.WriteLine($"{indent}actor {actor.Name} ({actor.Path})");
    if (actor.RootComponent is { } root)
        PrintComponent(root, indent + "  ");
}

static void PrintComponent(SceneComponentDto component, string indent)
{
    // Only mesh components add their mesh reference to the line.
    var mesh = component is MeshComponentDto m ? $" mesh {m.MeshPtr}" : "";
    Console.WriteLine($"{indent}{component.Name} {component.Transform}{mesh}");
    foreach (var child in component.Children)
        PrintComponent(child, indent + "  ");
    foreach (var attached in component.AttachedActors)
        Print(attached, indent + "  + ");
}
