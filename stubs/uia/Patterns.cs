// Stand-in for Windows' UI Automation control patterns (System.Windows.Automation), only the members
// the agent calls, acting on WinForms controls on their UI thread.
using System;
using System.Windows.Forms;

namespace System.Windows.Automation;

/// <summary>
/// Identifies a control pattern; creates it for the controls that support it.
/// </summary>
public sealed class AutomationPattern
{
    internal readonly Func<Control, object?> Create;
    internal AutomationPattern(Func<Control, object?> create) { Create = create; }
}

public enum ToggleState { Off, On, Indeterminate }

public enum ExpandCollapseState { Collapsed, Expanded, PartiallyExpanded, LeafNode }

public sealed class InvokePattern
{
    public static readonly AutomationPattern Pattern = new(c => c is Button b ? new InvokePattern(b) : null);
    private readonly Button _button;
    private InvokePattern(Button button) { _button = button; }

    public void Invoke() => AutomationElement.OnUi(_button, () => { _button.PerformClick(); return true; });
}

public sealed class TogglePattern
{
    public static readonly AutomationPattern Pattern = new(c => c is CheckBox b ? new TogglePattern(b) : null);
    private readonly CheckBox _box;
    private TogglePattern(CheckBox box) { _box = box; }

    public TogglePatternInformation Current => new((ToggleState)AutomationElement.OnUi(_box, () =>
        _box.CheckState switch { CheckState.Checked => 1, CheckState.Indeterminate => 2, _ => 0 }));

    public void Toggle() => AutomationElement.OnUi(_box, () => _box.Checked = !_box.Checked);

    public readonly struct TogglePatternInformation
    {
        internal TogglePatternInformation(ToggleState state) { ToggleState = state; }
        public ToggleState ToggleState { get; }
    }
}

public sealed class ExpandCollapsePattern
{
    public static readonly AutomationPattern Pattern = new(c => c is ComboBox b ? new ExpandCollapsePattern(b) : null);
    private readonly ComboBox _combo;
    private ExpandCollapsePattern(ComboBox combo) { _combo = combo; }

    public ExpandCollapsePatternInformation Current => new(AutomationElement.OnUi(_combo, () => _combo.DroppedDown)
        ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);

    public void Expand() => AutomationElement.OnUi(_combo, () => _combo.DroppedDown = true);
    public void Collapse() => AutomationElement.OnUi(_combo, () => _combo.DroppedDown = false);

    public readonly struct ExpandCollapsePatternInformation
    {
        internal ExpandCollapsePatternInformation(ExpandCollapseState state) { ExpandCollapseState = state; }
        public ExpandCollapseState ExpandCollapseState { get; }
    }
}

public sealed class ValuePattern
{
    public static readonly AutomationPattern Pattern = new(c => c is TextBox or ComboBox ? new ValuePattern(c) : null);
    private readonly Control _control;
    private ValuePattern(Control control) { _control = control; }

    public ValuePatternInformation Current => new(AutomationElement.OnUi(_control, () => _control.Text));

    public readonly struct ValuePatternInformation
    {
        internal ValuePatternInformation(string value) { Value = value; }
        public string Value { get; }
    }
}

public sealed class RangeValuePattern
{
    public static readonly AutomationPattern Pattern = new(c => c is TrackBar or NumericUpDown or ProgressBar ? new RangeValuePattern(c) : null);
    private readonly Control _control;
    private RangeValuePattern(Control control) { _control = control; }

    public RangeValuePatternInformation Current => new(AutomationElement.OnUi(_control, () => _control switch
    {
        TrackBar t => t.Value,
        NumericUpDown n => (double)n.Value,
        ProgressBar p => p.Value,
        _ => 0d,
    }));

    public readonly struct RangeValuePatternInformation
    {
        internal RangeValuePatternInformation(double value) { Value = value; }
        public double Value { get; }
    }
}

/// <summary>Supported by a scrollable container.</summary>
public sealed class ScrollPattern
{
    public static readonly AutomationPattern Pattern = new(c => c is ScrollableControl { AutoScroll: true } ? new ScrollPattern() : null);
}

/// <summary>Supported by a radio button.</summary>
public sealed class SelectionItemPattern
{
    public static readonly AutomationPattern Pattern = new(c => c is RadioButton ? new SelectionItemPattern() : null);
}

/// <summary>Any control: its parent scrolls it into view.</summary>
public sealed class ScrollItemPattern
{
    public static readonly AutomationPattern Pattern = new(c => new ScrollItemPattern(c));
    private readonly Control _control;
    private ScrollItemPattern(Control control) { _control = control; }

    public void ScrollIntoView() => AutomationElement.OnUi(_control, () =>
    {
        (_control.Parent as ScrollableControl)?.ScrollControlIntoView(_control);
        return true;
    });
}
