using System;
using System.Collections.Generic;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse_Conversion.Dto;

/// <summary>
/// A component with a transform relative to its parent, its child components and the actors
/// attached to it.
/// </summary>
public class SceneComponentDto : ComponentDto, IDisposable
{
    public SceneComponentDto(FTransform transform, string name, ActorDto owner) : base(name)
    {
        Transform = transform;
    }

    public FTransform Transform { get; set; }

    public List<SceneComponentDto> Children { get; } = [];

    public List<ActorDto> AttachedActors { get; } = [];

    /// <summary>
    /// The template's AttachParent, matched by name against the native components.
    /// </summary>
    internal FPackageIndex? _attachParent;

    public void Dispose()
    {
        foreach (var child in Children) child.Dispose();
        foreach (var actor in AttachedActors) actor.Dispose();
        Children.Clear();
        AttachedActors.Clear();
    }
}
