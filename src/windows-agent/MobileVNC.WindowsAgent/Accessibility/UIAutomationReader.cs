using System.Windows.Automation;
using MobileVNC.WindowsAgent.Protocol;

namespace MobileVNC.WindowsAgent.Accessibility;

/// <summary>
/// Reads the accessibility tree from a window using Windows UI Automation API.
/// Walks the control view of the element tree.
/// Reference: architecture.md §5.2 (AX API Availability), §6.1 (Windows UI Automation)
/// </summary>
public sealed class UIAutomationReader
{
    /// <summary>
    /// Defaults allow root depth 0 plus 10 levels below it, at most 500 nodes, and a 500 ms budget
    /// per read.
    /// </summary>
    private const int DefaultMaxDepth = 10;
    private const int DefaultMaxNodes = 500;
    /// <summary>
    /// The timeout is checked only between UIA calls, so a single blocking call is not interrupted.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Read the accessibility tree for a window given its handle.
    /// Returns null if UIA is unavailable, the window handle is invalid, or the read times out.
    /// </summary>
    public AXNode? ReadTree(IntPtr hwnd, int maxDepth = DefaultMaxDepth, int maxNodes = DefaultMaxNodes)
    {
        try
        {
            var element = AutomationElement.FromHandle(hwnd);
            if (element is null) return null;

            var counter = new Counter(maxNodes);
            // Cancellation throws out of the walk, so a timed-out read returns null and discards
            // any partial tree.
            using var cts = new CancellationTokenSource(ReadTimeout);
            return WalkElement(element, 0, maxDepth, counter, cts.Token);
        }
        catch (ElementNotAvailableException)
        {
            return null;
        }
        catch (OperationCanceledException)
        {
            // Timeout — return null to fall back to vision mode
            return null;
        }
        catch
        {
            // UIA failure — return null to fall back to vision mode
            return null;
        }
    }

    private static AXNode? WalkElement(
        AutomationElement el,
        int depth,
        int maxDepth,
        Counter counter,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The counter is charged before the element is read. If the element then proves
        // unavailable, the slot stays used.
        if (!counter.Decrement()) return null; // Node limit reached

        try
        {
            // Get properties
            var info = el.Current;
            var role = AXRoleMapper.MapRole(info.ControlType);
            var subrole = AXRoleMapper.MapSubrole(el);
            var title = string.IsNullOrEmpty(info.Name) ? null : info.Name;
            var description = string.IsNullOrEmpty(info.HelpText) ? null : info.HelpText;
            var enabled = info.IsEnabled;
            var focused = info.HasKeyboardFocus;

            var bounds = info.BoundingRectangle;
            var frame = new AXFrame(bounds.X, bounds.Y, bounds.Width, bounds.Height);

            // Try to get value from various patterns
            var value = ReadValue(el);

            // Map actions
            var actions = AXRoleMapper.MapActions(el);

            // Walk children using the control view walker
            var children = new List<AXNode>();
            var truncated = false;
            var childCount = 0;

            // Nodes at depth maxDepth are emitted without children; only their ChildCount and
            // Truncated are set.
            if (depth < maxDepth)
            {
                try
                {
                    var walker = TreeWalker.ControlViewWalker;
                    var child = walker.GetFirstChild(el);
                    while (child is not null)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Counts every control-view child, including ones dropped because they
                        // vanished, so ChildCount can exceed Children.Count.
                        childCount++;

                        // Once the budget reaches zero, the remaining siblings are only counted,
                        // not read, and the node is marked truncated.
                        if (counter.Remaining > 0)
                        {
                            var childNode = WalkElement(child, depth + 1, maxDepth, counter, ct);
                            if (childNode is not null)
                                children.Add(childNode);
                        }
                        else
                        {
                            truncated = true;
                            // Count remaining siblings without walking them
                            var sibling = walker.GetNextSibling(child);
                            while (sibling is not null)
                            {
                                childCount++;
                                sibling = walker.GetNextSibling(sibling);
                            }
                            break;
                        }

                        child = walker.GetNextSibling(child);
                    }
                }
                catch (ElementNotAvailableException)
                {
                    // Children may have become unavailable; use what we have
                }
            }
            else
            {
                // At max depth — check if there are children we would have walked
                try
                {
                    var walker = TreeWalker.ControlViewWalker;
                    var child = walker.GetFirstChild(el);
                    while (child is not null)
                    {
                        childCount++;
                        child = walker.GetNextSibling(child);
                    }
                    // An exception while counting is swallowed, leaving ChildCount at whatever was
                    // counted so far.
                    if (childCount > 0) truncated = true;
                }
                catch { }
            }

            var id = info.AutomationId;
            // The fallback ID looks like "Button:50000:<8 hex>:42.7". A null Name leaves the hash
            // segment empty. string.GetHashCode is randomized per process, so these IDs do not
            // survive a restart.
            if (string.IsNullOrEmpty(id))
            {
                // Generate an ID from class name + control type + name hash + runtime ID (tells alike siblings apart)
                id = $"{info.ClassName}:{info.ControlType.Id}:{info.Name?.GetHashCode():x8}:{string.Join(".", el.GetRuntimeId())}";
            }

            return new AXNode(
                Id: id,
                Role: role,
                Subrole: subrole,
                Title: title,
                Value: value,
                Description: description,
                Enabled: enabled,
                Focused: focused,
                Frame: frame,
                Actions: actions,
                Children: children,
                ChildCount: childCount,
                Truncated: truncated
            );
        }
        catch (ElementNotAvailableException)
        {
            // A node that vanishes mid-read is dropped, and its parent simply omits it.
            return null;
        }
    }

    /// <summary>
    /// Read a value from the UIA value, range value or toggle pattern.
    /// </summary>
    private static AXValue? ReadValue(AutomationElement el)
    {
        // Pattern order matters: ValuePattern wins over RangeValue and Toggle. A null ValuePattern
        // value falls through to the next pattern.
        try
        {
            // Try ValuePattern first
            if (el.TryGetCurrentPattern(ValuePattern.Pattern, out var valObj))
            {
                var val = ((ValuePattern)valObj).Current.Value;
                if (val is not null)
                    return new AXValue.StringValue(val);
            }

            // Try RangeValuePattern
            if (el.TryGetCurrentPattern(RangeValuePattern.Pattern, out var rangeObj))
            {
                var val = ((RangeValuePattern)rangeObj).Current.Value;
                return new AXValue.NumberValue(val);
            }

            // Try TogglePattern for checkbox-like states
            if (el.TryGetCurrentPattern(TogglePattern.Pattern, out var toggleObj))
            {
                var state = ((TogglePattern)toggleObj).Current.ToggleState;
                // Both Off and Indeterminate map to false.
                return state == ToggleState.On ? new AXValue.BoolValue(true) : new AXValue.BoolValue(false);
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Node counter for limiting total nodes in a tree.
    /// </summary>
    private sealed class Counter
    {
        private int _remaining;

        public Counter(int max) { _remaining = max; }

        public int Remaining => _remaining;

        public bool Decrement()
        {
            // Never goes below zero. A max of 0 or less makes the first Decrement fail, so
            // ReadTree returns null.
            if (_remaining <= 0) return false;
            _remaining--;
            return true;
        }
    }
}
