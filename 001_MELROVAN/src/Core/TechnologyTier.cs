/*
 * Finds a tier from 1 to 5 for a technology by walking it and all its prerequisites through the
 * lookup. The result is the highest tier given by any required item in the 6001 to 6006 range.
 * Results are cached per id.
 */
using System;
using System.Collections.Generic;

namespace MELROVAN.Core;

public sealed class TechnologyRequirements
{
    /// <summary>
    /// Resolve treats null arrays as empty.
    /// </summary>
    public int[] Items = Array.Empty<int>();
    public int[] Prerequisites = Array.Empty<int>();
}

public sealed class TechnologyTier
{
    private readonly Func<int, TechnologyRequirements?> _lookup;
    private readonly Dictionary<int, int> _cache = new();

    public TechnologyTier(Func<int, TechnologyRequirements?> lookup)
    {
        _lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
    }

    public int Resolve(int technologyId)
    {
        // Non-positive ids resolve to 1 without a lookup or a cache entry.
        if (technologyId <= 0) return 1;
        if (_cache.TryGetValue(technologyId, out int cached)) return cached;
        // The seen set stops cycles and shared prerequisites from being visited twice; a lookup
        // that returns null adds nothing.
        var seen = new HashSet<int>();
        var stack = new Stack<int>();
        stack.Push(technologyId);
        int best = 1;
        while (stack.Count > 0)
        {
            int id = stack.Pop();
            if (id <= 0 || !seen.Add(id)) continue;
            var requirements = _lookup(id);
            if (requirements != null)
            {
                foreach (int item in requirements.Items ?? Array.Empty<int>())
                    if (6001 <= item && item <= 6006) best = Math.Max(best, Math.Min(5, item - 6000));
                foreach (int parent in requirements.Prerequisites ?? Array.Empty<int>())
                    stack.Push(parent);
            }
        }
        // A cached result ignores any later change in what the lookup returns.
        _cache[technologyId] = best;
        return best;
    }
}
