using System;
using System.Collections.Generic;
using CUE4Parse.UE4.Objects.Engine;

namespace CUE4Parse_Conversion.Dto;

public partial class BlueprintActorDto
{
    /// <summary>
    /// Builds the component tree in order: class chain, native components, inherited overrides,
    /// construction scripts; the root they find becomes the root component.
    /// </summary>
    internal BlueprintActorDto(UBlueprintGeneratedClass blueprint, HashSet<string> ancestry, int depth) : base(blueprint)
    {
        var actor = new ActorContext { blueprint = blueprint, self = this, depth = depth, ancestry = ancestry };
        var state = new HierarchyState
        {
            nativeByName = new(StringComparer.Ordinal),
            byTemplatePtr = [],
            overridesByGuid = [],
            overridesByKey = [],
            visitedNodes = [],
            scsByVariable = [],
            scsByName = new(StringComparer.Ordinal),
            classKey = blueprint.GetPathName(),
        };
        state.chain = CollectClassChain(ref actor);
        BuildNativeComponents(ref actor, ref state);
        CollectOverrides(ref state);
        WalkConstructionScripts(ref actor, ref state);
        RootComponent = state.root;
    }
}
