using MobileVNC.WindowsAgent.Accessibility;
using MobileVNC.WindowsAgent.Auth;
using MobileVNC.WindowsAgent.Core;
using MobileVNC.WindowsAgent.Input;
using MobileVNC.WindowsAgent.Protocol;
using Xunit;

namespace MobileVNC.WindowsAgent.Tests;

/// <summary>
/// The rules the jobs rest on: tree diffs, key mapping, token checks, settings.
/// </summary>
public sealed class RulesTests
{
    // ── AXTreeDiffer ──

    private static AXNode Node(string id, string? title = null, bool enabled = true, params AXNode[] children) =>
        new(id, "AXGroup", null, title, null, null, enabled, false, new AXFrame(0, 0, 10, 10),
            new List<string>(), children.ToList(), children.Length, false);

    [Fact]
    public void AXTreeDiffer_ReportsAddedRemovedAndUpdatedNodes()
    {
        var before = Node("root", null, true, Node("a", "A"), Node("b"), Node("c"), Node("d"), Node("e"));
        var after = Node("root", null, true, Node("a", "A2", false), Node("b"), Node("c"), Node("d"), Node("f"));

        var changes = AXTreeDiffer.Diff(before, after)!;

        Assert.Contains(new AXDeltaChange.Remove("e"), changes);
        var add = Assert.Single(changes.OfType<AXDeltaChange.Add>());
        Assert.Equal(("f", "root", 4), (add.Id, add.ParentId, add.InsertionIndex));
        var update = Assert.Single(changes.OfType<AXDeltaChange.Update>());
        Assert.Equal("a", update.Id);
        Assert.Equal(new AXValue.StringValue("A2"), update.Fields["title"]);
        Assert.Equal(new AXValue.BoolValue(false), update.Fields["enabled"]);
        Assert.Equal(2, update.Fields.Count);
        Assert.Empty(AXTreeDiffer.Diff(after, after)!);
    }

    [Fact]
    public void AXTreeDiffer_PastHalfChangedAsksForASnapshot()
    {
        var before = Node("root", null, true, Node("a"), Node("b"), Node("c"));
        var after = Node("root", null, true, Node("x"), Node("y"), Node("c"));
        Assert.Null(AXTreeDiffer.Diff(before, after));
    }

    // ── KeyCodeMapper ──

    [Theory]
    [InlineData(65, 0x41)]   // A
    [InlineData(90, 0x5A)]   // Z
    [InlineData(48, 0x30)]   // 0
    [InlineData(96, 0x60)]   // numpad 0
    [InlineData(112, 0x70)]  // F1
    [InlineData(123, 0x7B)]  // F12
    [InlineData(13, 0x0D)]   // Enter
    [InlineData(37, 0x25)]   // Left
    [InlineData(186, 0xBA)]  // ;
    [InlineData(222, 0xDE)]  // '
    [InlineData(124, 0)]     // F13: unmapped
    [InlineData(255, 0)]
    public void KeyCodeMapper_MapsJavaScriptKeyCodes(int jsKeyCode, int vk) =>
        Assert.Equal(vk, KeyCodeMapper.Map(jsKeyCode));

    [Fact]
    public void KeyCodeMapper_MapsModifiersCaseInsensitively()
    {
        Assert.Equal(KeyCodeMapper.VK_SHIFT, KeyCodeMapper.ModifierToVK("Shift"));
        Assert.Equal(KeyCodeMapper.VK_CONTROL, KeyCodeMapper.ModifierToVK("ctrl"));
        Assert.Equal(KeyCodeMapper.VK_CONTROL, KeyCodeMapper.ModifierToVK("Control"));
        Assert.Equal(KeyCodeMapper.VK_MENU, KeyCodeMapper.ModifierToVK("alt"));
        Assert.Equal(KeyCodeMapper.VK_LWIN, KeyCodeMapper.ModifierToVK("meta"));
        Assert.Equal(0, KeyCodeMapper.ModifierToVK("hyper"));
    }

    // ── TokenGenerator ──

    [Fact]
    public void TokenGenerator_VerifiesOnlyTheSameToken()
    {
        var token = TokenGenerator.Generate();
        Assert.Matches("^[A-Za-z0-9_-]{32}$", token);
        Assert.NotEqual(token, TokenGenerator.Generate());

        Assert.True(TokenGenerator.Verify(token, token));
        Assert.False(TokenGenerator.Verify(token, token.Substring(1)));
        Assert.False(TokenGenerator.Verify(token, token + "x"));
        Assert.False(TokenGenerator.Verify(token, (token[0] == 'a' ? "b" : "a") + token.Substring(1)));
        Assert.False(TokenGenerator.Verify(token, null));
        Assert.False(TokenGenerator.Verify(token, ""));
        Assert.False(TokenGenerator.Verify("", ""));
    }

    // ── AppSettings ──

    [Fact]
    public void AppSettings_LoadsSettingsJsonAndFallsBackToDefaults()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobileVNC");
        var path = Path.Combine(dir, "settings.json");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(path, """{"relayUrl":"ws://127.0.0.1:9","jpegQuality":40,"activeFps":10,"backgroundFps":1}""");
            var settings = AppSettings.Load();
            Assert.Equal(("ws://127.0.0.1:9", 40, 10, 1), (settings.RelayUrl, settings.JpegQuality, settings.ActiveFps, settings.BackgroundFps));

            File.WriteAllText(path, "{ not json");
            var defaults = AppSettings.Load();
            Assert.Equal(("wss://relay.example", 75, 20, 2), (defaults.RelayUrl, defaults.JpegQuality, defaults.ActiveFps, defaults.BackgroundFps));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
