/*
 * Builds a scene-component tree for a blueprint-generated actor class, including the components
 * the class inherits. It collects the blueprint and its loadable blueprint ancestors, then creates
 * native components from exports owned by a class default object and picks a root. Next it gathers
 * component-template overrides and walks each construction script from the base class down to the
 * most-derived class. Nested actor classes are built as separate DTOs, limited by depth and
 * checked for cycles. All passes share one HierarchyState by ref, and the construction-script walk
 * reads the native and override maps that the earlier passes fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CUE4Parse;
using CUE4Parse.GameTypes.DBD.Objects.ProceduralMaps.Blueprints;
using CUE4Parse.UE4.Assets.Exports;
using CUE4Parse.UE4.Assets.Exports.Component;
using CUE4Parse.UE4.Assets.Exports.Engine;
using CUE4Parse.UE4.Objects.Core.Math;
using CUE4Parse.UE4.Objects.Core.Misc;
using CUE4Parse.UE4.Objects.Engine;
using CUE4Parse.UE4.Objects.UObject;

namespace CUE4Parse_Conversion.Dto;

public partial class BlueprintActorDto : ActorDto
{
    /// <summary>
    /// Per-actor recursion context; ancestry holds the path names of enclosing actor classes and is
    /// checked in AttachChildActor to refuse cycles.
    /// </summary>
    private struct ActorContext
    {
        public UBlueprintGeneratedClass blueprint;
        public BlueprintActorDto self;
        public int depth;
        public HashSet<string> ancestry;
    }

    /// <summary>
    /// Lookup tables shared across passes; byTemplatePtr makes a template referenced more than once
    /// map to a single component DTO.
    /// </summary>
    private struct HierarchyState
    {
        public List<UBlueprintGeneratedClass> chain;
        public Dictionary<string, SceneComponentDto> nativeByName;
        public Dictionary<FPackageIndex, SceneComponentDto> byTemplatePtr;
        public SceneComponentDto? root;
        public Dictionary<FGuid, FPackageIndex> overridesByGuid;
        public Dictionary<(string Owner, string Variable), FPackageIndex> overridesByKey;
        public HashSet<FPackageIndex> visitedNodes;
        public Dictionary<(string Owner, string Variable), SceneComponentDto> scsByVariable;
        public Dictionary<string, SceneComponentDto> scsByName;
        public string classKey;
    }

    private struct NodeContext
    {
        public USCS_Node node;
        public UBlueprintGeneratedClass owner;
    }

    /// <summary>
    /// Top-level entry point: no ancestry and depth 0.
    /// </summary>
    public BlueprintActorDto(UBlueprintGeneratedClass blueprint) : this(blueprint, [], 0) {}
    /// <summary>
    /// Depth 0 is the top-level actor and each nested actor gets depth + 1, so child actors are
    /// attached up to depth 7 and skipped from depth 8 on.
    /// </summary>
    private const int MaxChildActorDepth = 8;
    /// <summary>
    /// Returns the class followed by its superclasses, most-derived first, following SuperStruct
    /// while it loads as a UBlueprintGeneratedClass; the seen set stops the walk if a path name
    /// repeats.
    /// </summary>
    private List<UBlueprintGeneratedClass> CollectClassChain(ref ActorContext actor)
    {
        var items = new List<UBlueprintGeneratedClass>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var current = actor.blueprint; current is not null && seen.Add(current.GetPathName()); current = current.SuperStruct is { IsNull: false } superPtr && superPtr.TryLoad<UBlueprintGeneratedClass>(out var parent) ? parent : null)
        {
            items.Add(current);
        }
        return items;
    }

    /// <summary>
    /// Exports whose outer is a class default object become native components; TryAdd keeps the
    /// first class to supply a name, so the most-derived class wins for each name.
    /// </summary>
    private void BuildNativeComponents(ref ActorContext actor, ref HierarchyState state)
    {
        var nativePackagePtrsByName = new Dictionary<string, FPackageIndex>(StringComparer.Ordinal);
        UObject? cdo = null;
        foreach (var blueprint in state.chain)
        {
            var cdoPtr = blueprint.ClassDefaultObject;
            if (cdoPtr == null || cdoPtr.IsNull)
            {
                continue;
            }

            var cdoRes = cdoPtr.ResolvedObject;
            if (cdoRes == null || cdoRes.ExportIndex < 0)
            {
                continue;
            }

            // Keeps the first loadable default object, which is the most-derived one with a
            // resolved export, for the RootComponent lookup below.
            cdo ??= cdoPtr.Load();

            var pkg = cdoRes.Package;
            for (var i = 0; i < pkg.ExportMapLength; i++)
            {
                // FPackageIndex numbers exports from 1, so export slot i is index i + 1.
                var packagePtr = new FPackageIndex(pkg, i + 1);
                if (pkg.ResolvePackageIndex(packagePtr) is not { Outer: { } outer } res)
                {
                    continue;
                }

                if (outer.ExportIndex != cdoRes.ExportIndex || !ReferenceEquals(outer.Package, pkg))
                {
                    continue;
                }

                nativePackagePtrsByName.TryAdd(res.Name.Text, packagePtr);
            }
        }

        var scenes = new List<SceneComponentDto>();
        foreach (var (name, packagePtr) in nativePackagePtrsByName)
        {
            // Components that are not scene components are dropped and never enter the lookup
            // maps.
            if (ComponentDto.Create(packagePtr, this) is SceneComponentDto c)
            {
                scenes.Add(c);
                state.nativeByName[name] = c;
                state.byTemplatePtr[packagePtr] = c;
            }
        }

        var parented = new HashSet<SceneComponentDto>();
        foreach (var scene in scenes)
        {
            // Parents are matched by name among the native components only, and a component naming
            // itself is ignored.
            var parentPtr = scene._attachParent;
            if (parentPtr != null && !parentPtr.IsNull &&
                state.nativeByName.TryGetValue(parentPtr.Name, out var parent) && parent != scene)
            {
                parent.Children.Add(scene);
                parented.Add(scene);
            }
        }

        // The default object's RootComponent wins; otherwise the first unparented scene becomes
        // root. Example: A is unparented and B is parented to A, so A becomes root.
        var rootPtr = cdo?.GetOrDefault<FPackageIndex>("RootComponent");
        if (rootPtr != null && !rootPtr.IsNull)
        {
            state.nativeByName.TryGetValue(rootPtr.Name, out state.root);
        }
        state.root ??= scenes.FirstOrDefault(c => !parented.Contains(c));
        if (state.root is null) return;

        // Remaining unparented components hang off the root, so none are lost from the tree.
        foreach (var sc in scenes)
        {
            if (!ReferenceEquals(sc, state.root) && !parented.Contains(sc))
            {
                state.root.Children.Add(sc);
            }
        }
    }

    /// <summary>
    /// Iterates from the base class toward the most-derived, so a derived record overwrites a base
    /// record with the same GUID or (owner, variable) key.
    /// </summary>
    private static void CollectOverrides(ref HierarchyState state)
    {
        for (var i = state.chain.Count - 1; i >= 0; i--)
        {
            if (state.chain[i].InheritableComponentHandler?.Load<UInheritableComponentHandler>() is not { } handler)
            {
                continue;
            }

            foreach (var record in handler.Records)
            {
                if (record.ComponentTemplate is not { IsNull: false } template)
                {
                    continue;
                }

                var key = record.ComponentKey;
                if (key.AssociatedGuid.IsValid())
                {
                    state.overridesByGuid[key.AssociatedGuid] = template;
                }

                if (key.OwnerClass?.Name is { } owner && !key.SCSVariableName.IsNone)
                {
                    state.overridesByKey[(owner, key.SCSVariableName.Text)] = template;
                }
            }
        }
    }

    /// <summary>
    /// Base-class scripts run first, so nodes that derived scripts name as parents are already in
    /// the scsByVariable and scsByName maps.
    /// </summary>
    private void WalkConstructionScripts(ref ActorContext actor, ref HierarchyState state)
    {
        for (var i = state.chain.Count - 1; i >= 0; i--)
        {
            var blueprint = state.chain[i];
            if (blueprint.SimpleConstructionScript?.Load<USimpleConstructionScript>() is not { } script)
            {
                continue;
            }

            var visitedAnyRoot = false;
            foreach (var rootNode in script.RootNodes)
            {
                if (rootNode is not { IsNull: false })
                {
                    continue;
                }

                visitedAnyRoot = true;
                VisitNode(rootNode, blueprint, null, ref actor, ref state);
            }

            // The default scene root node is used only when this script had no non-null root nodes
            // and no root exists yet.
            if (!visitedAnyRoot && state.root is null && script.DefaultSceneRootNode is { IsNull: false } defaultSceneRoot)
            {
                VisitNode(defaultSceneRoot, blueprint, null, ref actor, ref state);
            }
        }
    }

    /// <summary>
    /// visitedNodes makes each node pointer run once. When a node yields no scene component, its
    /// children are still visited with the incoming parent, so they attach one level up.
    /// </summary>
    private void VisitNode(FPackageIndex nodePtr, UBlueprintGeneratedClass owner,
        SceneComponentDto? parentFromRecursion, ref ActorContext actor, ref HierarchyState state)
    {
        var context = new NodeContext
        {
            owner = owner
        };
        if (!state.visitedNodes.Add(nodePtr) || !nodePtr.TryLoad(out context.node))
        {
            return;
        }

        var variableName = context.node.InternalVariableName.Text;
        var templatePtr = ResolveTemplate(context.node, context.owner.Name, variableName, ref state);
        if (templatePtr == null || templatePtr.IsNull)
        {
            CUE4ParseLog.Log.Warning("Node {NodeName} has no component template, skipping", variableName);
            VisitChildNodes(parentFromRecursion, ref actor, ref state, ref context);
            return;
        }

        // A template that already has a DTO is reused without being reparented; only its child
        // nodes are walked.
        if (!state.byTemplatePtr.TryGetValue(templatePtr, out var sceneComponent))
        {
            if (ComponentDto.Create(templatePtr, this) is not SceneComponentDto scene)
            {
                VisitChildNodes(parentFromRecursion, ref actor, ref state, ref context);
                return;
            }

            sceneComponent = scene;
            var parent = ResolveParent(context.node, parentFromRecursion, ref state);
            // A parentless node becomes the root only while no root exists; after that it attaches
            // to its resolved parent or falls back to the root.
            if (state.root is null && parent is null)
            {
                state.root = sceneComponent;
            }
            else
            {
                (parent ?? state.root)?.Children.Add(sceneComponent);
            }

            state.byTemplatePtr[templatePtr] = sceneComponent;
            state.scsByVariable[(context.owner.Name, variableName)] = sceneComponent;
            // TryAdd keeps the first component seen per bare variable name, which is the one from
            // the most-base class.
            state.scsByName.TryAdd(variableName, sceneComponent);
            switch (templatePtr.Load())
            {
                // Nested prefab: recurse into its class so the sub-tree rides on the component
                case UChildActorComponent childActor:
                    if (childActor.GetOrDefault<FPackageIndex>("ChildActorClass") is { IsNull: false } classPtr &&
                        classPtr.TryLoad<UBlueprintGeneratedClass>(out var childClass))
                    {
                        AttachChildActor(childClass, sceneComponent, ref actor, ref state);
                    }
                    break;
                // Typed comps that self-host a prefab (e.g. DBD map spawners that wrap an SCS tree)
                case { } comp:
                {
                    if (FActorSpawnerVisualization.GetBlueprint(comp) is { } childBlueprint)
                    {
                        AttachChildActor(childBlueprint, sceneComponent, ref actor, ref state);
                    }
                    break;
                }
            }
        }

        VisitChildNodes(sceneComponent, ref actor, ref state, ref context);
    }

    /// <summary>
    /// The given parent becomes parentFromRecursion for every non-null child node of the current
    /// node.
    /// </summary>
    private void VisitChildNodes(SceneComponentDto? parent, ref ActorContext actor, ref HierarchyState state, ref NodeContext context)
    {
        foreach (var childPtr in context.node.ChildNodes)
        {
            if (childPtr is { IsNull: false })
            {
                VisitNode(childPtr, context.owner, parent, ref actor, ref state);
            }
        }
    }

    /// <summary>
    /// Precedence: a GUID override, then an (owner class name, variable name) override, then the
    /// node's own template.
    /// </summary>
    private static FPackageIndex? ResolveTemplate(USCS_Node node, string ownerName, string variableName, ref HierarchyState state)
    {
        if (node.VariableGuid.IsValid() && state.overridesByGuid.TryGetValue(node.VariableGuid, out var byGuid))
        {
            return byGuid;
        }

        if (state.overridesByKey.TryGetValue((ownerName, variableName), out var byKey))
        {
            return byKey;
        }

        return node.ComponentTemplate;
    }

    /// <summary>
    /// Without a parent name, the tree position decides. A native parent is looked up only among
    /// native components. Otherwise the lookup tries the owner-qualified construction-script name,
    /// then the bare name, then the native components. A null result makes VisitNode attach the
    /// node to the root, or make it the root.
    /// </summary>
    private static SceneComponentDto? ResolveParent(USCS_Node node, SceneComponentDto? parentFromRecursion, ref HierarchyState state)
    {
        if (node.GetOrDefault<FName?>("ParentComponentOrVariableName") is not { IsNone: false } parentName)
        {
            return parentFromRecursion;
        }

        var name = parentName.Text;
        if (node.GetOrDefault<bool>("bIsParentComponentNative"))
        {
            if (state.nativeByName.TryGetValue(name, out var nativeParent))
            {
                return nativeParent;
            }
        }
        else
        {
            if (node.GetOrDefault<FName?>("ParentComponentOwnerClassName") is { IsNone: false } ownerClass &&
                state.scsByVariable.TryGetValue((ownerClass.Text, name), out var qualifiedParent))
            {
                return qualifiedParent;
            }

            if (state.scsByName.TryGetValue(name, out var scsParent))
            {
                return scsParent;
            }

            if (state.nativeByName.TryGetValue(name, out var nativeFallback))
            {
                return nativeFallback;
            }
        }

        CUE4ParseLog.Log.Warning("Node {NodeName} references unknown parent {Parent}, attaching to root",
            node.InternalVariableName.Text, name);
        return null;
    }

    /// <summary>
    /// Refuses to go deeper than the depth limit or into a class already on the ancestry path. The
    /// child DTO inherits the ancestry extended by this class.
    /// </summary>
    private void AttachChildActor(UBlueprintGeneratedClass childClass, SceneComponentDto component,
        ref ActorContext actor, ref HierarchyState state)
    {
        if (actor.depth >= MaxChildActorDepth)
        {
            CUE4ParseLog.Log.Warning("Child actor depth limit reached at {Component}", component.Name);
            return;
        }

        var childKey = childClass.GetPathName();
        if (childKey == state.classKey || actor.ancestry.Contains(childKey))
        {
            CUE4ParseLog.Log.Warning("Child actor {Class} would recurse into itself, skipping", childClass.Name);
            return;
        }

        var childDto = new BlueprintActorDto(childClass, [..actor.ancestry, state.classKey], actor.depth + 1);
        // A nested actor without a root component is disposed and never attached.
        if (childDto.RootComponent is not { } childRoot)
        {
            childDto.Dispose();
            return;
        }

        // The child's root is reset to the identity transform before the child is attached under
        // the host component.
        childRoot.Transform = FTransform.Identity;
        component.AttachedActors.Add(childDto);
    }
}
