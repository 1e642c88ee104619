using System;
using CUE4Parse.UE4.Assets.Exports;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// An actor built from a blueprint class: its name, the asset's path and its component tree.
/// </summary>
public abstract class ActorDto : IDisposable
{
    protected ActorDto(UObject asset)
    {
        Name = asset.Name;
        Path = asset.GetPathName();
    }

    public string Name { get; protected set; }

    public string Path { get; }

    public SceneComponentDto? RootComponent { get; set; }

    /// <summary>
    /// Disposes the component tree, and with it every attached actor.
    /// </summary>
    public void Dispose()
    {
        RootComponent?.Dispose();
        RootComponent = null;
    }
}
