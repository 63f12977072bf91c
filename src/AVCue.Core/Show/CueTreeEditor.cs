using System.Diagnostics.CodeAnalysis;
using AVCue.Core.Cues;

namespace AVCue.Core.Show;

/// <summary>
/// Locates, moves and inserts cues within a cue tree whose groups nest further cues.
/// </summary>
public static class CueTreeEditor
{
    /// <summary>Finds the list that holds <paramref name="target"/> and its index there.</summary>
    public static bool TryFind(IList<Cue> root, Cue target, [NotNullWhen(true)] out IList<Cue>? parent, out int index)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(target);
        return TryFindCore(root, target, out parent, out index);
    }

    /// <summary>True when <paramref name="candidate"/> is <paramref name="ancestor"/> itself or lies anywhere below it.</summary>
    public static bool IsDescendant(Cue ancestor, Cue candidate)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        ArgumentNullException.ThrowIfNull(candidate);
        if (ReferenceEquals(ancestor, candidate))
            return true;

        return ancestor is GroupCue group && group.Children.Any(child => IsDescendant(child, candidate));
    }

    /// <summary>
    /// Moves <paramref name="source"/> next to (or into) <paramref name="target"/>. A cue cannot
    /// be moved onto itself or into its own subtree.
    /// </summary>
    public static bool Move(IList<Cue> root, Cue source, Cue? target, CueDropPosition position)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(source);
        // Dropping a cue onto itself has nothing to move, so it is rejected and the tree stays as
        // it is.
        if (ReferenceEquals(source, target))
            return false;
        // Moving a group into its own subtree would detach it from the root. IsDescendant also
        // counts the group itself.
        if (target is not null && IsDescendant(source, target))
            return false;

        if (!TryFindCore(root, source, out var sourceParent, out var sourceIndex))
            return false;
        // Both lookups run before anything is removed, so a failed lookup leaves the tree
        // unchanged.
        if (!TryResolveInsertion(root, target, position, out var targetParent, out var targetIndex))
            return false;

        sourceParent.RemoveAt(sourceIndex);
        // Removing the source shifts later entries of the same list down by one. Example: source
        // at 1, resolved index 4, so the insert goes to 3.
        if (ReferenceEquals(sourceParent, targetParent) && sourceIndex < targetIndex)
            targetIndex--;
        targetParent.Insert(targetIndex, source);
        return true;
    }

    /// <summary>Inserts <paramref name="cue"/> next to (or into) <paramref name="target"/>.</summary>
    public static bool Insert(IList<Cue> root, Cue cue, Cue? target, CueDropPosition position)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(cue);
        if (!TryResolveInsertion(root, target, position, out var parent, out var index))
            return false;

        parent.Insert(index, cue);
        return true;
    }

    /// <summary>
    /// Works out where a drop lands. No target appends to the root; dropping inside a group
    /// appends to its children; otherwise the cue goes before or after the target.
    /// </summary>
    public static bool TryResolveInsertion(IList<Cue> root, Cue? target, CueDropPosition position,
        [NotNullWhen(true)] out IList<Cue>? parent, out int index)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (target is null)
        {
            parent = root;
            index = root.Count;
            return true;
        }

        // Inside on a group whose Children list is already empty still appends, at index 0.
        if (position == CueDropPosition.Inside && target is GroupCue group)
        {
            parent = group.Children;
            index = group.Children.Count;
            return true;
        }

        if (!TryFindCore(root, target, out parent, out var targetIndex))
        {
            index = -1;
            return false;
        }

        // Any position other than Before lands after the target. This includes Inside on a
        // non-group cue.
        index = position == CueDropPosition.Before ? targetIndex : targetIndex + 1;
        return true;
    }

    /// <summary>Every cue in tree order, each group followed by its descendants.</summary>
    public static IEnumerable<Cue> Flatten(IEnumerable<Cue> cues)
    {
        ArgumentNullException.ThrowIfNull(cues);
        foreach (var cue in cues)
        {
            yield return cue;
            if (cue is GroupCue group)
            {
                foreach (var child in Flatten(group.Children))
                    yield return child;
            }
        }
    }

    /// <summary>
    /// Depth-first search that matches by reference, not by Id. It returns the first list holding
    /// that exact instance.
    /// </summary>
    private static bool TryFindCore(IList<Cue> cues, Cue target, [NotNullWhen(true)] out IList<Cue>? parent, out int index)
    {
        for (var i = 0; i < cues.Count; i++)
        {
            var cue = cues[i];
            if (ReferenceEquals(cue, target))
            {
                parent = cues;
                index = i;
                return true;
            }

            if (cue is GroupCue group && TryFindCore(group.Children, target, out parent, out index))
                return true;
        }

        parent = null;
        index = -1;
        return false;
    }
}
