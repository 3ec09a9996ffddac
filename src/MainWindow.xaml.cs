using System.Runtime.InteropServices;
using Copyra.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace Copyra;

/// <summary>
/// 主窗口：左侧导航 + 页面框架；失去焦点时隐藏到托盘（对话框打开时除外）
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Navigation tag to page type.
    /// </summary>
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["History"] = typeof(Views.HistoryPage),
        ["Search"] = typeof(Views.SearchPage),
        ["Snippets"] = typeof(Views.SnippetPage),
        ["Settings"] = typeof(Views.SettingsPage),
    };

    private int _navigationLevel;
    private bool _isDialogOpen;
    private readonly SubclassProc _windowProc;

    public int NavPaneWidth => 160;
    public double FolderListWidth => 280;
    public double RightPanelWidth => 450;

    public MainWindow()
    {
        InitializeComponent();
        Title = "Copyra";
        NavView.OpenPaneLength = NavPaneWidth;
        ApplyLocalization();
        Lang.Current.PropertyChanged += (_, _) => DispatcherQueue.TryEnqueue(ApplyLocalization);

        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated && !_isDialogOpen)
            {
                HideToTray();
            }
        };
        // Closing the window keeps the program running in the tray; the tray menu exits.
        AppWindow.Closing += (_, e) =>
        {
            e.Cancel = true;
            HideToTray();
        };

        // WM_HOTKEY 经窗口过程交给快捷键服务
        _windowProc = WindowProc;
        SetWindowSubclass(GetWindowHandle(), _windowProc, 1, 0);
        App.GetService<IHotKeyService>().HotKeyPressed += OnHotKeyPressed;

        SetExpandedMode(false);
        NavView.SelectedItem = NavView.MenuItems[0];
    }

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData)
    {
        if (App.GetService<IHotKeyService>().ProcessMessage(msg, wParam, lParam))
            return 0;
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// 历史/片段快捷键：先记下当前前台窗口（粘贴目标），再在对应页面显示窗口；清除快捷键清空历史
    /// </summary>
    private void OnHotKeyPressed(object? sender, Models.HotKeyEventArgs e)
    {
        switch (e.Type)
        {
            case HotKeyType.HistoryMenu:
                App.GetService<IPasteService>().SavePreviousForegroundWindow();
                ShowWindow("History");
                break;
            case HotKeyType.SnippetMenu:
                App.GetService<IPasteService>().SavePreviousForegroundWindow();
                ShowWindow("Snippets");
                break;
            case HotKeyType.ClearHistory:
                ShowWindow("History");
                App.GetService<ViewModels.MainViewModel>().ClearAllHistoryCommand.Execute(null);
                break;
        }
    }

    private void ApplyLocalization()
    {
        NavHistory.Content = Lang.Get("Nav_History");
        NavSearch.Content = Lang.Get("Nav_Search");
        NavSnippets.Content = Lang.Get("Nav_Snippets");
        NavSettings.Content = Lang.Get("Nav_Settings");
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is NavigationViewItem { Tag: string tag })
        {
            Navigate(tag);
        }
    }

    private void Navigate(string tag)
    {
        _navigationLevel = 0;
        SetExpandedMode(false);
        if (PageTypes.TryGetValue(tag, out var pageType) && ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }
    }

    /// <summary>
    /// Shows the window on the page with the given navigation tag (or the current page).
    /// </summary>
    public void ShowWindow(string? tag = null)
    {
        if (tag != null)
        {
            var item = NavView.MenuItems.Concat(NavView.FooterMenuItems)
                .OfType<NavigationViewItem>()
                .FirstOrDefault(i => (string)i.Tag == tag);
            if (item != null && !ReferenceEquals(NavView.SelectedItem, item))
            {
                NavView.SelectedItem = item;
            }
        }
        CallPage("ResetForNewSession");
        AppWindow.Show();
        Activate();
        SetForegroundWindow(GetWindowHandle());
    }

    public void HideToTray()
    {
        AppWindow.Hide();
    }

    /// <summary>
    /// While a dialog is open the window stays visible when it loses focus.
    /// </summary>
    public void SetDialogOpen(bool isOpen)
    {
        _isDialogOpen = isOpen;
    }

    /// <summary>
    /// 0: the navigation pane has the keys; 1 and up: the page has them.
    /// </summary>
    public void SetNavigationLevel(int level)
    {
        _navigationLevel = level;
    }

    public void ReturnToNavViewLevel()
    {
        _navigationLevel = 0;
        (NavView.SelectedItem as NavigationViewItem)?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Resizes the window for a page's expanded panel; collapsed it is the navigation pane plus
    /// the folder list. Sizes are in view pixels and scaled by the window's DPI.
    /// </summary>
    public void SetExpandedMode(bool expanded, int width = 0, int height = 0)
    {
        var settings = App.GetService<ISettingsService>().Settings;
        var w = expanded && width > 0 ? width : NavPaneWidth + (int)FolderListWidth + 32;
        var h = height > 0 ? height : (int)settings.WindowHeight;
        var scale = GetDpiForWindow(GetWindowHandle()) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(w * scale), (int)(h * scale)));
    }

    /// <summary>
    /// Left/Right move between the navigation pane and the page; the page decides first whether a
    /// text box keeps the arrow.
    /// </summary>
    private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is not (VirtualKey.Left or VirtualKey.Right))
            return;

        if (_navigationLevel == 0)
        {
            if (e.Key == VirtualKey.Right && CallPage("EnterFromNavigation") != null)
                e.Handled = true;
            return;
        }

        if (CallPage("ShouldTextBoxHandleArrowKey", e.Key) is true)
            return;

        CallPage("HandleKeyFromWindow", e.Key);
        e.Handled = true;
    }

    /// <summary>
    /// The pages share these method names without a common type; a page without the method is
    /// skipped. Returns null when nothing was called, else the result (or true for void).
    /// </summary>
    private object? CallPage(string method, params object[] args)
    {
        var page = ContentFrame.Content;
        var info = page?.GetType().GetMethod(method, args.Select(a => a.GetType()).ToArray());
        if (info == null)
            return null;
        return info.Invoke(page, args) ?? true;
    }

    private nint GetWindowHandle() => WindowNative.GetWindowHandle(this);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    private delegate nint SubclassProc(nint hWnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint msg, nint wParam, nint lParam);
}
