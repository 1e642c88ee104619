using System.Collections.Generic;
using CUE4Parse.UE4.Assets.Exports;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A scene built from an asset: the actors placed in it.
/// </summary>
public abstract class SceneDto
{
    protected SceneDto(UObject asset)
    {
    }

    public List<ActorDto> Actors { get; } = [];
}
