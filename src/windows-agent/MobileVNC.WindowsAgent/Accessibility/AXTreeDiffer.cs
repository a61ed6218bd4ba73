using MobileVNC.WindowsAgent.Protocol;

namespace MobileVNC.WindowsAgent.Accessibility;

/// <summary>
/// Computes differential updates between two AX tree snapshots by element ID.
/// The element ID is the stable primary key.
/// Reference: architecture.md §6.2 (Differential Tree Updates)
/// </summary>
public sealed class AXTreeDiffer
{
    /// <summary>
    /// Compute a sequence of deltas between the previous and current AX tree.
    /// Returns null if a full replacement is needed (more than 50% changed).
    /// </summary>
    public static List<AXDeltaChange>? Diff(AXNode? previous, AXNode? current)
    {
        // Maps are built by pre-order walk. If two nodes share an ID, the later one overwrites the
        // earlier, so the diff sees only one of them.
        var prevMap = Flatten(previous);
        var currMap = Flatten(current);

        var changes = new List<AXDeltaChange>();

        // Find elements that were removed
        foreach (var id in prevMap.Keys)
        {
            // Every missing descendant gets its own Remove, not only the root of a removed
            // subtree.
            if (!currMap.ContainsKey(id))
            {
                changes.Add(new AXDeltaChange.Remove(id));
            }
        }

        // Find elements that were added or updated
        foreach (var (id, currNode) in currMap.Select(kv => (kv.Key, kv.Value)))
        {
            if (!prevMap.TryGetValue(id, out var prevNode))
            {
                // New element — find its parent and index
                var (parentId, index) = FindParentAndIndex(current, id);
                // The root, or a node whose parent is not found, gets an empty parent ID and index
                // 0. Descendants of a new node each get their own Add as well.
                changes.Add(new AXDeltaChange.Add(id, parentId ?? "", index, currNode));
            }
            else
            {
                // Check which fields changed
                var fields = DiffFields(prevNode, currNode);
                if (fields.Count > 0)
                {
                    changes.Add(new AXDeltaChange.Update(id, fields));
                }
            }
        }

        // If more than 50% of elements changed, return null for full replacement
        var totalElements = currMap.Count;
        // Removals count as changes, but the base is the current node count. For example, 7 nodes
        // gives 7/2 = 3, so 4 changes return null. An empty current tree never returns null, only
        // the removals.
        if (totalElements > 0 && changes.Count > totalElements / 2)
            return null;

        return changes;
    }

    /// <summary>
    /// Flatten the AX tree into a dictionary keyed by element ID.
    /// </summary>
    private static Dictionary<string, AXNode> Flatten(AXNode? root)
    {
        var dict = new Dictionary<string, AXNode>();
        if (root is null) return dict;

        FlattenRecursive(root, dict);
        return dict;
    }

    private static void FlattenRecursive(AXNode node, Dictionary<string, AXNode> dict)
    {
        dict[node.Id] = node;
        foreach (var child in node.Children)
            FlattenRecursive(child, dict);
    }

    /// <summary>
    /// Compare two nodes and return which fields differ.
    /// Supports: "title", "value", "enabled", "focused", "frame".
    /// </summary>
    private static Dictionary<string, AXValue> DiffFields(AXNode prev, AXNode curr)
    {
        var changed = new Dictionary<string, AXValue>();

        // A title or value that became null is not reported, so a cleared field keeps its old
        // value on the receiver. Role, subrole, description, actions and children are never
        // compared.
        if (prev.Title != curr.Title && curr.Title is not null)
            changed["title"] = new AXValue.StringValue(curr.Title);

        if (prev.Enabled != curr.Enabled)
            changed["enabled"] = new AXValue.BoolValue(curr.Enabled);

        if (prev.Focused != curr.Focused)
            changed["focused"] = new AXValue.BoolValue(curr.Focused);

        // The frame is sent as "X,Y,Width,Height", for example "10,20,300,40".
        if (!FrameEquals(prev.Frame, curr.Frame))
            changed["frame"] = new AXValue.StringValue(
                $"{curr.Frame.X},{curr.Frame.Y},{curr.Frame.Width},{curr.Frame.Height}");

        if (!ValueEquals(prev.Value, curr.Value) && curr.Value is not null)
            changed["value"] = curr.Value;

        return changed;
    }

    private static bool FrameEquals(AXFrame a, AXFrame b) =>
        a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    private static bool ValueEquals(AXValue? a, AXValue? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        // Values of different variants never compare equal, so string "1" replaced by number 1
        // counts as a change.
        return a switch
        {
            AXValue.StringValue s when b is AXValue.StringValue t => s.Value == t.Value,
            AXValue.NumberValue n when b is AXValue.NumberValue m => n.Value == m.Value,
            AXValue.BoolValue b1 when b is AXValue.BoolValue b2 => b1.Value == b2.Value,
            _ => false
        };
    }

    /// <summary>
    /// Find the parent ID of a node and its index within the parent's children.
    /// </summary>
    private static (string? parentId, int index) FindParentAndIndex(AXNode? root, string targetId)
    {
        if (root is null) return (null, 0);
        var result = FindParentRecursive(root, targetId);
        return result ?? (null, 0);
    }

    /// <summary>
    /// Depth-first search in child order; the first match is returned.
    /// </summary>
    private static (string parentId, int index)? FindParentRecursive(AXNode node, string targetId)
    {
        for (var i = 0; i < node.Children.Count; i++)
        {
            if (node.Children[i].Id == targetId)
                return (node.Id, i);

            var found = FindParentRecursive(node.Children[i], targetId);
            if (found is not null)
                return found;
        }

        // The default of a nullable tuple is null, which signals "not found" to
        // FindParentAndIndex.
        return default;
    }
}
