using System.Runtime.InteropServices;
using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 全局快捷键：在主窗口句柄上 RegisterHotKey，WM_HOTKEY 经 ProcessMessage 触发 HotKeyPressed
/// </summary>
public class HotKeyService : IHotKeyService
{
    private const uint WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private const int FolderHotKeyIdBase = 100;

    private readonly ISettingsService _settingsService;
    private readonly Dictionary<HotKeyType, HotKeyCombination> _hotKeys = new();
    private readonly Dictionary<string, int> _folderHotKeyIds = new();
    private nint _windowHandle;
    private int _nextFolderHotKeyId = FolderHotKeyIdBase;

    public event EventHandler<HotKeyEventArgs>? HotKeyPressed;

    public HotKeyService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public void Initialize(nint windowHandle)
    {
        _windowHandle = windowHandle;
    }

    /// <summary>
    /// 按当前设置（重置或导入后即新设置）重新注册全部快捷键
    /// </summary>
    public void SetupDefaultHotKeys()
    {
        var hotKeys = _settingsService.Settings.HotKeys;
        RegisterHotKey(HotKeyType.HistoryMenu, hotKeys.HistoryMenu);
        RegisterHotKey(HotKeyType.SnippetMenu, hotKeys.SnippetMenu);
        RegisterHotKey(HotKeyType.ClearHistory, hotKeys.ClearHistory ?? new HotKeyCombination());
    }

    /// <summary>
    /// 先注销该类型原来的快捷键；{None, None} 表示关闭，只注销。窗口句柄尚未设置时只记下组合
    /// </summary>
    public bool RegisterHotKey(HotKeyType type, HotKeyCombination combination)
    {
        UnregisterHotKey(type);
        _hotKeys[type] = combination;
        if (!combination.IsConfigured) return true;
        return Register(HotKeyId(type), combination);
    }

    public bool RegisterFolderHotKey(string folderId, HotKeyCombination combination)
    {
        UnregisterFolderHotKey(folderId);
        if (!combination.IsConfigured) return true;
        var id = _nextFolderHotKeyId++;
        _folderHotKeyIds[folderId] = id;
        return Register(id, combination);
    }

    public void UnregisterHotKey(HotKeyType type)
    {
        if (_hotKeys.Remove(type, out var old) && old.IsConfigured && _windowHandle != 0)
        {
            UnregisterHotKey(_windowHandle, HotKeyId(type));
        }
    }

    public void UnregisterFolderHotKey(string folderId)
    {
        if (_folderHotKeyIds.Remove(folderId, out var id) && _windowHandle != 0)
        {
            UnregisterHotKey(_windowHandle, id);
        }
    }

    public bool UpdateHotKey(HotKeyType type, HotKeyCombination combination) => RegisterHotKey(type, combination);

    public HotKeyCombination GetHotKey(HotKeyType type) =>
        _hotKeys.TryGetValue(type, out var combination) ? combination : new HotKeyCombination();

    public bool ProcessMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg != WM_HOTKEY) return false;
        var id = (int)wParam;
        if (_folderHotKeyIds.ContainsValue(id))
        {
            HotKeyPressed?.Invoke(this, new HotKeyEventArgs { Type = HotKeyType.SnippetFolder });
            return true;
        }
        foreach (var type in _hotKeys.Keys)
        {
            if (HotKeyId(type) != id) continue;
            HotKeyPressed?.Invoke(this, new HotKeyEventArgs { Type = type });
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        foreach (var type in _hotKeys.Keys.ToList()) UnregisterHotKey(type);
        foreach (var folderId in _folderHotKeyIds.Keys.ToList()) UnregisterFolderHotKey(folderId);
        GC.SuppressFinalize(this);
    }

    private static int HotKeyId(HotKeyType type) => (int)type + 1;

    /// <summary>
    /// ModifierKeys 的取值与 Win32 的 MOD_ALT/MOD_CONTROL/MOD_SHIFT/MOD_WIN 相同，VirtualKey 与虚拟键码相同
    /// </summary>
    private bool Register(int id, HotKeyCombination combination)
    {
        if (_windowHandle == 0) return false;
        var ok = RegisterHotKey(_windowHandle, id, (uint)combination.Modifiers | MOD_NOREPEAT, (uint)combination.Key);
        if (!ok) DebugLog.Log($"[HotKey] 注册失败（可能已被占用）: {combination}");
        return ok;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
