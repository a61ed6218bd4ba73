// Stand-in for Windows' UI Automation client (System.Windows.Automation in UIAutomationClient /
// UIAutomationTypes), holding only the members the agent calls. It answers for the agent's own
// windows from their WinForms controls, as Windows does for WinForms windows; a window of another
// program is one Window element with its title and rectangle.
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace System.Windows.Automation;

/// <summary>
/// A UI element: a WinForms control of this process, or a top-level window of another program.
/// </summary>
public sealed class AutomationElement
{
    public static readonly AutomationProperty IsPasswordProperty = new(e => e.Current.IsPassword);
    public static readonly AutomationProperty AutomationIdProperty = new(e => e.Current.AutomationId);

    internal readonly Control? Control;
    private readonly IntPtr _hwnd;

    internal AutomationElement(Control? control, IntPtr hwnd)
    {
        Control = control;
        _hwnd = hwnd;
    }

    /// <summary>
    /// The element of a top-level window. Under Mono a Form's Handle is the child of its top-level X window.
    /// </summary>
    public static AutomationElement FromHandle(IntPtr hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out _))
            throw new ElementNotAvailableException();
        return new AutomationElement(Control.FromHandle(NativeMethods.GetWindow(hwnd, NativeMethods.GW_CHILD)), hwnd);
    }

    public AutomationElementInformation Current => Control is null
        ? AutomationElementInformation.OfWindow(_hwnd)
        : OnUi(Control, () => AutomationElementInformation.OfControl(Control));

    /// <summary>
    /// Unique among the desktop's elements while the element lives: its window handle.
    /// </summary>
    public int[] GetRuntimeId() => new[] { (Control is null ? _hwnd : OnUi(Control, () => Control.Handle)).ToInt32() };

    public object GetCurrentPropertyValue(AutomationProperty property, bool ignoreDefaultValue) => property.Read(this);

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
    {
        patternObject = Control is null ? null! : OnUi(Control, () => pattern.Create(Control))!;
        return patternObject is not null;
    }

    /// <summary>
    /// The first element in scope, depth first, that meets the condition; null when none does.
    /// </summary>
    public AutomationElement? FindFirst(TreeScope scope, Condition condition)
    {
        if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) return this;
        if ((scope & (TreeScope.Children | TreeScope.Descendants)) == 0) return null;

        for (var child = TreeWalker.ControlViewWalker.GetFirstChild(this); child is not null;
             child = TreeWalker.ControlViewWalker.GetNextSibling(child))
        {
            var found = child.FindFirst((scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element, condition);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Runs on the control's UI thread, as UI Automation does; a control that is gone is not available.
    /// </summary>
    internal static T OnUi<T>(Control control, Func<T> read)
    {
        try
        {
            if (control.IsDisposed) throw new ElementNotAvailableException();
            return control.InvokeRequired ? (T)control.Invoke(read) : read();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            throw new ElementNotAvailableException();
        }
    }
}

/// <summary>
/// The current properties of an element.
/// </summary>
public readonly struct AutomationElementInformation
{
    public ControlType ControlType { get; init; }
    public string Name { get; init; }
    public string HelpText { get; init; }
    public string AutomationId { get; init; }
    public string ClassName { get; init; }
    public Rect BoundingRectangle { get; init; }
    public bool IsEnabled { get; init; }
    public bool HasKeyboardFocus { get; init; }
    public bool IsPassword { get; init; }

    internal static AutomationElementInformation OfControl(Control c)
    {
        var bounds = c.Parent is null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds);
        return new AutomationElementInformation
        {
            ControlType = ControlType.Of(c),
            Name = string.IsNullOrEmpty(c.AccessibleName) ? c.Text : c.AccessibleName,
            HelpText = c.AccessibleDescription ?? "",
            AutomationId = string.IsNullOrEmpty(c.Name) ? c.Handle.ToInt64().ToString() : c.Name,
            ClassName = c.GetType().Name,
            BoundingRectangle = new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            IsEnabled = c.Enabled,
            HasKeyboardFocus = c.Focused,
            IsPassword = c is TextBox t && (t.PasswordChar != '\0' || t.UseSystemPasswordChar),
        };
    }

    internal static AutomationElementInformation OfWindow(IntPtr hwnd)
    {
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) throw new ElementNotAvailableException();
        var title = new StringBuilder(NativeMethods.GetWindowTextLengthW(hwnd) + 1);
        NativeMethods.GetWindowTextW(hwnd, title, title.Capacity);
        return new AutomationElementInformation
        {
            ControlType = ControlType.Window,
            Name = title.ToString(),
            HelpText = "",
            AutomationId = "",
            ClassName = "",
            BoundingRectangle = new Rect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
            IsEnabled = true,
        };
    }
}

/// <summary>
/// Walks an element's children: a control's Controls, in order.
/// </summary>
public sealed class TreeWalker
{
    public static readonly TreeWalker ControlViewWalker = new();

    public AutomationElement? GetFirstChild(AutomationElement element) =>
        element.Control is { } c ? AutomationElement.OnUi(c, () => c.Controls.Count > 0 ? new AutomationElement(c.Controls[0], IntPtr.Zero) : null) : null;

    public AutomationElement? GetNextSibling(AutomationElement element)
    {
        if (element.Control is not { Parent: { } parent } c) return null;
        return AutomationElement.OnUi(parent, () =>
        {
            var next = parent.Controls.GetChildIndex(c, false) + 1;
            return next > 0 && next < parent.Controls.Count ? new AutomationElement(parent.Controls[next], IntPtr.Zero) : null;
        });
    }
}

// ── Properties and conditions ──

public sealed class AutomationProperty
{
    internal readonly Func<AutomationElement, object> Read;
    internal AutomationProperty(Func<AutomationElement, object> read) { Read = read; }
}

public abstract class Condition
{
    internal abstract bool Matches(AutomationElement element);
}

public sealed class PropertyCondition : Condition
{
    private readonly AutomationProperty _property;
    private readonly object _value;

    public PropertyCondition(AutomationProperty property, object value)
    {
        _property = property;
        _value = value;
    }

    internal override bool Matches(AutomationElement element) => Equals(_property.Read(element), _value);
}

[Flags]
public enum TreeScope
{
    Element = 1,
    Children = 2,
    Descendants = 4,
    Subtree = Element | Children | Descendants,
}

public class ElementNotAvailableException : InvalidOperationException
{
    public ElementNotAvailableException() : base("The element is not available.") { }
}

// ── Control types ──

public sealed class ControlType
{
    public static readonly ControlType Button = new(50000), CheckBox = new(50002), ComboBox = new(50003),
        Edit = new(50004), Hyperlink = new(50005), Image = new(50006), ListItem = new(50007), List = new(50008),
        Menu = new(50009), MenuItem = new(50011), ProgressBar = new(50012), RadioButton = new(50013),
        ScrollBar = new(50014), Slider = new(50015), StatusBar = new(50017), Tab = new(50018), TabItem = new(50019),
        Text = new(50020), ToolBar = new(50021), ToolTip = new(50022), Tree = new(50023), TreeItem = new(50024),
        Custom = new(50025), Group = new(50026), DataItem = new(50029), Document = new(50030), Window = new(50032),
        Pane = new(50033), Header = new(50034), HeaderItem = new(50035), Table = new(50036), TitleBar = new(50037),
        Separator = new(50038);

    private ControlType(int id) { Id = id; }

    public int Id { get; }

    internal static ControlType Of(Control c) => c switch
    {
        Form => Window,
        System.Windows.Forms.Button => Button,
        TextBox => Edit,
        Label => Text,
        System.Windows.Forms.CheckBox => CheckBox,
        System.Windows.Forms.RadioButton => RadioButton,
        System.Windows.Forms.ComboBox => ComboBox,
        ListBox => List,
        Panel => Pane,
        GroupBox => Group,
        TrackBar => Slider,
        System.Windows.Forms.ProgressBar => ProgressBar,
        _ => Custom,
    };
}

internal static class NativeMethods
{
    public const uint GW_CHILD = 5;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLengthW(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
}
