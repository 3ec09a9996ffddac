using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Copyra;

/// <summary>
/// 应用入口：持有服务容器，启动时应用语言、主题和同步，然后显示主窗口
/// </summary>
public partial class App : Application
{
    private static IServiceProvider? _services;

    /// <summary>
    /// The one service provider of the program. It is built on first use, so it also works before
    /// the WinUI Application exists (tests resolve classes through it).
    /// </summary>
    public static IServiceProvider Services => _services ??= ConfigureServices();

    public static MainWindow? MainWindow { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    public static T GetService<T>() where T : class => Services.GetRequiredService<T>();

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDataService>(_ => new DataService(SettingsService.ResolveDataDirectory()));
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IPasteService, PasteService>();
        services.AddSingleton<IHotKeyService, HotKeyService>();
        services.AddSingleton<ITrayService, TrayService>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<SnippetViewModel>();
        services.AddSingleton<SettingsViewModel>();
        return services.BuildServiceProvider();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var settings = GetService<ISettingsService>().Settings;
        Lang.Current.CurrentLanguage = settings.Language;

        // The activation window may be the only window; closing it must not end the program.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        var licenseService = GetService<ILicenseService>();
        if (await NeedsActivationAtStart(licenseService) && !await ActivateOrExit())
            return;
        licenseService.LicenseRevoked += (_, _) => MainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            MainWindow.HideToTray();
            await ActivateOrExit();
        });

        if (settings.Sync.Enabled)
        {
            GetService<ISyncService>().Start();
        }

        MainWindow = new MainWindow();
        UpdateTheme(settings.Theme);

        GetService<IClipboardService>().StartMonitoring();
        var hotKeys = GetService<IHotKeyService>();
        hotKeys.Initialize(WindowNative.GetWindowHandle(MainWindow));
        hotKeys.SetupDefaultHotKeys();
        StartTray();

        // The start-up entry launches with --startup: stay in the tray and say so.
        if (Environment.GetCommandLineArgs().Contains("--startup"))
        {
            var data = GetService<IDataService>();
            var snippetCount = data.GetFolders().Sum(f => data.GetSnippets(f.Id.ToString()).Count());
            GetService<ITrayService>().ShowNotification("Copyra", Lang.Format("Startup_Message", data.GetClipCount(), snippetCount));
        }
        else
        {
            MainWindow.Activate();
        }
    }

    /// <summary>
    /// Tray menu: show the window, open settings, exit; Settings.ShowTrayIcon shows or hides the icon.
    /// </summary>
    private static void StartTray()
    {
        var tray = GetService<ITrayService>();
        var settingsService = GetService<ISettingsService>();
        tray.ShowWindowRequested += (_, _) => MainWindow?.ShowWindow();
        tray.SettingsRequested += (_, _) => MainWindow?.ShowWindow("Settings");
        tray.ExitRequested += (_, _) => ExitApplication();
        tray.Initialize();

        void ApplyTrayIcon()
        {
            if (settingsService.Settings.ShowTrayIcon) tray.Show();
            else tray.Hide();
        }
        ApplyTrayIcon();
        settingsService.SettingsChanged += (_, _) => ApplyTrayIcon();
    }

    /// <summary>
    /// The licence check at start: asks the server once (a network failure keeps the local state),
    /// and registers or restores a trial with it, so the server's start date counts; while the trial
    /// has expired or the key is revoked the program needs an activation first.
    /// </summary>
    public static async Task<bool> NeedsActivationAtStart(ILicenseService licenseService)
    {
        if ((await licenseService.CheckMachineStatusOnline()).Success && licenseService.Status == LicenseStatus.Trial)
            await licenseService.RegisterOrRestoreTrial();
        return licenseService.Status is LicenseStatus.TrialExpired or LicenseStatus.Revoked;
    }

    /// <summary>
    /// Shows the activation window; the program exits when it closes without an activation.
    /// </summary>
    private static Task<bool> ActivateOrExit()
    {
        var closed = new TaskCompletionSource<bool>();
        var window = new Views.ActivationWindow(markAsTrayActivation: false);
        window.Closed += (_, _) =>
        {
            if (!window.IsActivated)
                ExitApplication();
            closed.SetResult(window.IsActivated);
        };
        window.Activate();
        return closed.Task;
    }

    /// <summary>
    /// "light" / "dark" set the theme of the window content; anything else follows the system.
    /// </summary>
    public static void UpdateTheme(string theme)
    {
        if (MainWindow?.Content is FrameworkElement root)
        {
            root.RequestedTheme = theme switch
            {
                "light" => ElementTheme.Light,
                "dark" => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
        }
    }

    /// <summary>
    /// Disposes the services and ends the program.
    /// </summary>
    public static void ExitApplication()
    {
        (Services as IDisposable)?.Dispose();
        Current.Exit();
    }
}
