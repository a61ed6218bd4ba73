/*
 * Translates UI Automation data into AX-style descriptions: a control type into a role string, a
 * live element's properties into an optional subrole, and its supported control patterns into a
 * list of action names. The class keeps no state, and its three methods are independent;
 * UIAutomationReader calls each of them once for every node it reads. MapRole only compares values
 * and cannot fail. MapSubrole and MapActions query the element and catch every exception, so an
 * element that vanishes mid-read gives null or a partial action list instead of an error.
 */
using System.Windows.Automation;

namespace MobileVNC.WindowsAgent.Accessibility;

/// <summary>
/// Maps UIA control types to canonical AX roles, subroles, and actions.
/// Reference: architecture.md §5.1 (Role Mapping Table)
/// </summary>
public static class AXRoleMapper
{
    /// <summary>
    /// Map a UIA ControlType to an AX role string.
    /// </summary>
    public static string MapRole(ControlType controlType)
    {
        // Checks run top to bottom and the first match wins. Several UIA types share one AX role,
        // so the mapping cannot be reversed.
        if (controlType == ControlType.Button) return "AXButton";
        if (controlType == ControlType.Edit) return "AXTextField";
        if (controlType == ControlType.Text) return "AXStaticText";
        if (controlType == ControlType.List) return "AXList";
        if (controlType == ControlType.ListItem) return "AXRow";
        if (controlType == ControlType.Window) return "AXWindow";
        if (controlType == ControlType.CheckBox) return "AXCheckBox";
        if (controlType == ControlType.RadioButton) return "AXRadioButton";
        if (controlType == ControlType.ComboBox) return "AXComboBox";
        if (controlType == ControlType.Tab) return "AXTabGroup";
        if (controlType == ControlType.TabItem) return "AXTab";
        if (controlType == ControlType.Menu) return "AXMenu";
        if (controlType == ControlType.MenuItem) return "AXMenuItem";
        if (controlType == ControlType.Tree) return "AXOutline";
        if (controlType == ControlType.TreeItem) return "AXOutlineRow";
        if (controlType == ControlType.Slider) return "AXSlider";
        if (controlType == ControlType.ProgressBar) return "AXProgressIndicator";
        if (controlType == ControlType.ToolBar) return "AXToolbar";
        if (controlType == ControlType.ScrollBar) return "AXScrollBar";
        if (controlType == ControlType.Group) return "AXGroup";
        if (controlType == ControlType.Image) return "AXImage";
        if (controlType == ControlType.Hyperlink) return "AXLink";
        if (controlType == ControlType.Table) return "AXTable";
        // DataItem shares AXRow with ListItem, so both kinds of row look the same to the client.
        if (controlType == ControlType.DataItem) return "AXRow";
        if (controlType == ControlType.Document) return "AXWebArea";
        // Pane, Header, StatusBar, TitleBar and Custom all collapse into AXGroup, just like Group
        // itself.
        if (controlType == ControlType.Pane) return "AXGroup";
        if (controlType == ControlType.Header) return "AXGroup";
        if (controlType == ControlType.HeaderItem) return "AXStaticText";
        if (controlType == ControlType.Separator) return "AXSeparator";
        if (controlType == ControlType.StatusBar) return "AXGroup";
        if (controlType == ControlType.TitleBar) return "AXGroup";
        if (controlType == ControlType.ToolTip) return "AXHelpTag";
        if (controlType == ControlType.Custom) return "AXGroup";
        // Any type not listed above, such as MenuBar, SplitButton or DataGrid, lands here. So does
        // a null argument, because every comparison above is then false.
        return "AXUnknown";
    }

    /// <summary>
    /// Map UIA properties to AX subrole.
    /// </summary>
    public static string? MapSubrole(AutomationElement element)
    {
        // Reading element.Current throws if the element is no longer available. The catch below
        // turns that into "no subrole" instead of aborting the node.
        try
        {
            // Check if it's a password field (common subrole)
            if (element.Current.ControlType == ControlType.Edit)
            {
                // Passing ignoreDefaultValue false makes UIA return the property's default (false)
                // instead of the NotSupported sentinel, so the bool cast holds for providers that
                // never report the property.
                var isPassword = (bool)element.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty, ignoreDefaultValue: false);
                if (isPassword)
                    return "AXSecureTextField";
            }

            // Only password edit fields get a subrole; every other element, including a plain
            // Edit, returns null.
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Map UIA control patterns to supported AX actions.
    /// </summary>
    public static List<string> MapActions(AutomationElement element)
    {
        var actions = new List<string>();

        // Patterns are tested in a fixed order. AXPress is added at most once, because later
        // branches check Contains first. For example, an element with ExpandCollapse and Value
        // patterns yields [AXPress, AXShowMenu, AXRaise].
        try
        {
            // InvokePattern -> AXPress
            if (element.TryGetCurrentPattern(InvokePattern.Pattern, out _))
                actions.Add("AXPress");

            // TogglePattern -> AXPress (also toggles state)
            if (element.TryGetCurrentPattern(TogglePattern.Pattern, out _))
            {
                if (!actions.Contains("AXPress"))
                    actions.Add("AXPress");
            }

            // ExpandCollapsePattern -> AXPress, AXShowMenu
            if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out _))
            {
                if (!actions.Contains("AXPress"))
                    actions.Add("AXPress");
                // Only this branch adds AXShowMenu, so it needs no duplicate check.
                actions.Add("AXShowMenu");
            }

            // ValuePattern -> AXRaise (sets value)
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out _))
                actions.Add("AXRaise");

            // ScrollPattern -> AXScrollToVisible
            if (element.TryGetCurrentPattern(ScrollPattern.Pattern, out _))
                actions.Add("AXScrollToVisible");

            // SelectionItemPattern -> AXPress
            if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out _))
            {
                if (!actions.Contains("AXPress"))
                    actions.Add("AXPress");
            }
        }
        catch
        {
            // If pattern checks fail, return the actions collected so far
        }

        // If a pattern query throws part way through, the list holds only the actions found by the
        // earlier checks. For example, a throw at ScrollPattern still returns what Invoke, Toggle,
        // ExpandCollapse and Value produced.
        return actions;
    }
}
