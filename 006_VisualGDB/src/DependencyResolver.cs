/*
 * Resolves a component's dependencies by evaluating its condition against the configuration and
 * toolchain subtype, then matching every part referenced during that evaluation to concrete
 * components. ResolveReferences is the shared core: it looks candidates up by package group and
 * falls back to scanning all components. ResolveAll adds an optional transitive walk plus conflict
 * entries for exclusive groups and variants, while IsBlockedBy repeats the evaluation with one
 * candidate removed from the pool. FindRequiredComponents selects components breadth-first,
 * preferring candidates that do not conflict with what is already chosen, and stops after about
 * one second.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using VisualGDB.Backend.Embedded.Keil;
using MeldeTia.Tools;

internal class DependencyResolver
{
  readonly ComponentInfo[] _AllComponents;
  /// <summary>
  /// Built once from the constructor's array so ResolveReferences only scans components whose
  /// Package equals a part's group key.
  /// </summary>
  readonly Dictionary<GroupKey, ComponentInfo[]> _ComponentsByPackage;
  readonly KeilComponentTree.ComponentConfiguration _Configuration;
  readonly BSPEngine.ToolchainSubtype _Subtype;

  public DependencyResolver(ComponentInfo[] allComponents, KeilComponentTree.ComponentConfiguration configuration, BSPEngine.ToolchainSubtype subtype)
  {
    _AllComponents = allComponents;
    _ComponentsByPackage = allComponents.GroupBy(c => c.Package).ToDictionary(a => a.Key, a => a.ToArray());
    _Configuration = configuration;
    _Subtype = subtype;
  }

  public ResolvedItem[] ResolveDirect(ComponentInfo component)
  {
    var evaluator = new ResolutionContext(_Configuration, _Subtype, true);
    return ResolveReferences(component, evaluator);
  }

  /// <summary>
  /// Re-evaluates the condition against a pool without the candidate; the result is true only if
  /// the condition then yields no value and one of the referenced parts matches that candidate.
  /// </summary>
  public bool IsBlockedBy(ComponentInfo component, ComponentInfo candidate, ComponentInfo[] availableComponents)
  {
    var evaluator = new ResolutionContext(_Configuration, _Subtype, true);
    evaluator.CollectAllReferences = true;
    evaluator.CustomComponentPool = availableComponents.Except(new[] { candidate }).ToArray();
    if (((ComponentNode)component).Condition != null)
    {
      if (!((ComponentNode)component).Condition.Compute(evaluator.BuildContext()).HasValue)
      {
        foreach (var part in evaluator.ReferencedParts)
        {
          if (part.Check(candidate))
            return true;
        }
      }
    }

    return false;
  }

  ResolvedItem[] ResolveReferences(ComponentInfo component, ResolutionContext evaluator)
  {
    var state = evaluator.BuildContext();
    var usedParts = new HashSet<ResolvedItem>();
    // Clears earlier entries so the loop below sees only parts recorded by this Compute call.
    state.Context.ClearReferencedParts();
    if (((ComponentNode)component).Condition != null)
    {
      if (!((ComponentNode)component).Condition.Compute(state).HasValue)
      {
        foreach (var part in state.Context.ReferencedParts)
        {
          var key = part.GetGroupKey();
          // A part whose key matches no package group is checked against every component.
          var candidates = _ComponentsByPackage.GetOrDefault(key) ?? _AllComponents;
          foreach (var candidate in candidates)
          {
            if (part.Check(candidate))
              usedParts.Add(new ResolvedItem(candidate, part.NegateCondition));
          }
        }
      }
    }

    return usedParts.ToArray();
  }

  public ResolvedItem[] ResolveAll(ComponentInfo component, bool transitive, bool includeConflicts = true)
  {
    var usedParts = new HashSet<ResolvedItem>();
    var evaluator = new ResolutionContext(_Configuration, _Subtype, true);
    if (transitive)
      CollectTransitive(component, evaluator, usedParts, false);
    else
      usedParts = ResolveReferences(component, evaluator).ToHashSet(null);

    if (includeConflicts)
    {
      // Every other member of an exclusive group is reported as a negated item, meaning it
      // conflicts with this component.
      if (component.ExclusiveGroup?.IsExclusive ?? false)
      {
        foreach (var other in _AllComponents)
        {
          if (other != component && other.ExclusiveGroup == component.ExclusiveGroup)
            usedParts.Add(new ResolvedItem(other, true));
        }
      }

      if (((ComponentNode)component).Definition.Attributes?.ContainsKey("Cvariant") ?? false)
      {
        foreach (var other in _AllComponents)
        {
          // Variants compare names with the last element dropped: names [A, B, X] and [A, B, Y]
          // both reduce to [A, B] and so conflict.
          if (other != component && Enumerable.Reverse(other.NameComponents).Skip(1).SequenceEqual(Enumerable.Reverse(component.NameComponents).Skip(1)))
            usedParts.Add(new ResolvedItem(other, true));
        }
      }
    }

    return usedParts.ToArray();
  }

  /// <summary>
  /// Recursion stops at items already collected, which ends cycles; because equality includes
  /// negation, one component may be visited once negated and once not.
  /// </summary>
  void CollectTransitive(ComponentInfo component, ResolutionContext evaluator, HashSet<ResolvedItem> usedParts, bool negated)
  {
    foreach (var part in ResolveReferences(component, evaluator))
    {
      if (!usedParts.Contains(part))
      {
        usedParts.Add(part);
        CollectTransitive(part.Component, evaluator, usedParts, negated != part.IsNegated);
      }
    }
  }

  public ComponentInfo[] FindRequiredComponents(ComponentInfo component, HashSet<ComponentInfo> existingComponents)
  {
    var result = new HashSet<ComponentInfo>();
    var queue = new Queue<ComponentInfo>();
    queue.Enqueue(component);
    var startTime = DateTime.Now;

    while (queue.Count > 0)
    {
      var next = queue.Dequeue();
      // Re-resolves the same component against a pool that grows with each selection, adding one
      // candidate per pass until no positive reference remains or the time budget runs out.
      while (true)
      {
        var evaluator2 = new ResolutionContext(_Configuration, _Subtype, true)
        {
          CustomComponentPool = result.Concat(existingComponents).AppendSlow(component).Distinct().ToArray(),
          CollectAllReferences = true
        };

        var parts = ResolveReferences(next, evaluator2);
        var candidates = parts.Where(p => !p.IsNegated).Select(p => p.Component).ToArray();
        if (candidates.Length == 0)
          break;

        // Once a second has passed since the search began, the selections so far are returned as
        // they are.
        if ((DateTime.Now - startTime).TotalSeconds >= 1)
          return result.ToArray();

        int index = 0;
        for (; index < candidates.Length; index++)
        {
          bool conflicts = false;
          // A candidate conflicts if any of its direct negated items, including exclusive-group
          // and variant conflicts, is already existing or selected.
          foreach (var part in ResolveAll(candidates[index], false, true))
          {
            if (part.IsNegated)
            {
              if (existingComponents.Contains(part.Component) || result.Contains(part.Component))
              {
                conflicts = true;
                break;
              }
            }
          }

          if (!conflicts)
            break;
        }

        // When every candidate conflicts, the first one is taken anyway.
        if (index >= candidates.Length)
          index = 0;

        result.Add(candidates[index]);
        // Queued so its own requirements are resolved on a later pass.
        queue.Enqueue(candidates[index]);
      }
    }

    return result.ToArray();
  }

  public struct ResolvedItem
  {
    public readonly ComponentInfo Component;
    public readonly bool IsNegated;

    public ResolvedItem(ComponentInfo component, bool isNegated)
    {
      Component = component;
      IsNegated = isNegated;
    }

    public override string ToString()
    {
      if (IsNegated)
        return "!" + Component?.ToString();
      return Component?.ToString();
    }
  }
}
