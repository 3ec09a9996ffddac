/*
 * Checks that the hotkey service takes its combinations from the settings and turns a WM_HOTKEY
 * message into a HotKeyPressed event for the matching type. A message id is the hotkey type's
 * value plus one. Any other message or id is reported as not handled.
 */
using Copyra.Models;
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

public class HotKeyServiceTests
{
    /// <summary>
    /// The Win32 message sent when a registered hotkey is pressed.
    /// </summary>
    private const uint WM_HOTKEY = 0x0312;

    [Fact]
    public void HotKeysComeFromTheSettingsAndWmHotKeyRaisesTheirType()
    {
        var hotKeys = App.GetService<IHotKeyService>();
        var settings = App.GetService<ISettingsService>().Settings;
        var combination = new HotKeyCombination { Modifiers = ModifierKeys.Control | ModifierKeys.Alt, Key = VirtualKey.H };
        settings.HotKeys.HistoryMenu = combination;

        hotKeys.SetupDefaultHotKeys();
        Assert.Same(combination, hotKeys.GetHotKey(HotKeyType.HistoryMenu));

        var pressed = new List<HotKeyType>();
        hotKeys.HotKeyPressed += Record;
        try
        {
            // The id for a type is its enum value plus one.
            var id = (nint)((int)HotKeyType.SnippetMenu + 1);
            Assert.True(hotKeys.ProcessMessage(WM_HOTKEY, id, 0));
            Assert.False(hotKeys.ProcessMessage(WM_HOTKEY, 999, 0));
            // 0x0100 is WM_KEYDOWN, which is not handled even with a known id.
            Assert.False(hotKeys.ProcessMessage(0x0100, id, 0));
            Assert.Equal(new[] { HotKeyType.SnippetMenu }, pressed);
        }
        finally
        {
            hotKeys.HotKeyPressed -= Record;
            // Restoring the default hotkeys keeps the changed combination out of the other tests.
            settings.HotKeys = new HotKeySettings();
        }

        void Record(object? sender, HotKeyEventArgs e) => pressed.Add(e.Type);
    }
}
