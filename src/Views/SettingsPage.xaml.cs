using System;
using Microsoft.UI.Xaml;

namespace Copyra.Views
{
    /// <summary>
    /// SettingsPage
    /// </summary>
    public sealed partial class SettingsPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Set only when a check reports an update, and cleared as each new check starts. The
        /// download button therefore never opens a URL left over from an earlier result.
        /// </summary>
        private string? _updateDownloadUrl;

        /// <summary>
        /// ViewModel
        /// </summary>
        public Copyra.ViewModels.SettingsViewModel ViewModel { get; }

        /// <summary>
        /// 当前语言服务（供 x:Bind 用）
        /// </summary>
        public Copyra.Services.Lang Lang => Copyra.Services.Lang.Current;

        /// <summary>
        /// ViewModel is get-only, so it can be assigned only here. It is set before
        /// InitializeComponent so that markup reading it already finds a value.
        /// </summary>
        public SettingsPage()
        {
            ViewModel = App.GetService<Copyra.ViewModels.SettingsViewModel>();
            this.InitializeComponent();

            // 延迟异步加载
            this.Loaded += OnLoaded;
            // The handler is kept in a local so the same delegate instance can be removed on
            // Unloaded. That way the page stops being relabelled through Lang.Current once it
            // leaves the tree.
            System.ComponentModel.PropertyChangedEventHandler onLanguageChanged = (_, _) => ApplyLocalization();
            Copyra.Services.Lang.Current.PropertyChanged += onLanguageChanged;
            this.Unloaded += (_, _) => Copyra.Services.Lang.Current.PropertyChanged -= onLanguageChanged;

            // 绑定排除程序列表变化事件
            ViewModel.ExcludedApps.CollectionChanged += (_, _) => UpdateExcludedAppsEmptyVisibility();
            // 行容器生成时设置移除按钮文本（ApplyLocalization 时容器可能尚未生成）
            ExcludedAppsListView.ContainerContentChanging += (_, args) => SetExcludedAppRemoveButtonText(args.ItemContainer);
        }

        /// <summary>
        /// Labels are applied only after InitializeAsync finishes, because some of them, such as
        /// the theme display names, come from view-model state loaded there.
        /// </summary>
        private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ViewModel.InitializeAsync();
            ApplyLocalization();
            UpdateLicenseStatus();
        }

        /// <summary>
        /// 应用本地化
        /// </summary>
        private void ApplyLocalization()
        {
            // Every visible string on the page is assigned here, and this method runs again on
            // each language change. A control whose text is set only in XAML keeps its first
            // language after a switch.
            TitleText.Text = Copyra.Services.Lang.Get("Settings_Title");

            GeneralSubtitle.Text = Copyra.Services.Lang.Get("Settings_General");
            LaunchAtStartupToggle.Header = Copyra.Services.Lang.Get("Settings_LaunchAtStartup");
            AutoPasteToggle.Header = Copyra.Services.Lang.Get("Settings_AutoPaste");
            AutoPasteOnNumberKeyToggle.Header = Copyra.Services.Lang.Get("Settings_AutoPasteOnNumberKey");
            MoveToTopToggle.Header = Copyra.Services.Lang.Get("Settings_MoveToTop");
            FolderCountBox.Header = Copyra.Services.Lang.Get("Settings_FolderCount");
            MaxItemsPerFolderBox.Header = Copyra.Services.Lang.Get("Settings_MaxItemsPerFolder");

            StoreTypeSubtitle.Text = Copyra.Services.Lang.Get("Settings_StoreType");
            StoreImageToggle.Header = Copyra.Services.Lang.Get("Settings_StoreImage");
            StoreFilesToggle.Header = Copyra.Services.Lang.Get("Settings_StoreFiles");
            StoreFoldersToggle.Header = Copyra.Services.Lang.Get("Settings_StoreFolders");

            DedupSubtitle.Text = Copyra.Services.Lang.Get("Settings_Dedup");
            DeduplicateContentToggle.Header = Copyra.Services.Lang.Get("Settings_AllowDuplicates");
            OverwriteSameToggle.Header = Copyra.Services.Lang.Get("Settings_OverwriteSame");

            AppearanceSubtitle.Text = Copyra.Services.Lang.Get("Settings_Appearance");
            ThemeComboBox.Header = Copyra.Services.Lang.Get("Settings_Theme");
            LanguageComboBox.Header = Copyra.Services.Lang.Get("Settings_Language");
            LanguageRestartHintText.Text = Copyra.Services.Lang.Get("Settings_LanguageRestartHint");
            // Theme names are owned by the view model, so they are refreshed there instead of
            // being assigned in this method.
            ViewModel.RefreshThemeDisplayNames();

            HotkeysSubtitle.Text = Copyra.Services.Lang.Get("Settings_Hotkeys");
            HistoryHotkeyLabel.Text = Copyra.Services.Lang.Get("Settings_HistoryHotkey");
            HistoryHotkeyTextBox.PlaceholderText = Copyra.Services.Lang.Get("Settings_HistoryHotkeyPlaceholder");
            SetHistoryHotkeyButton.Content = Copyra.Services.Lang.Get("Settings_Set");
            SnippetHotkeyLabel.Text = Copyra.Services.Lang.Get("Settings_SnippetHotkey");
            SnippetHotkeyTextBox.PlaceholderText = Copyra.Services.Lang.Get("Settings_SnippetHotkeyPlaceholder");
            SetSnippetHotkeyButton.Content = Copyra.Services.Lang.Get("Settings_Set");
            DoubleDigitIntervalBox.Header = Copyra.Services.Lang.Get("Settings_DoubleDigitInterval");
            DoubleDigitHintText.Text = Copyra.Services.Lang.Get("Settings_DoubleDigitHint");

            ExcludedAppsSubtitle.Text = Copyra.Services.Lang.Get("Settings_ExcludedApps");
            ExcludedAppsHintText.Text = Copyra.Services.Lang.Get("Settings_ExcludedAppsHint");
            AddExcludedAppButton.Content = Copyra.Services.Lang.Get("Settings_ExcludedAppsBrowse");
            ExcludedAppsEmptyText.Text = Copyra.Services.Lang.Get("Settings_ExcludedAppsEmpty");
            // This covers only rows that already have containers. ContainerFromItem yields null
            // for the others, which the helper skips.
            UpdateExcludedAppsRemoveButtonText();

            DataSubtitle.Text = Copyra.Services.Lang.Get("Settings_Data");
            HistoryCountLabel.Text = Copyra.Services.Lang.Get("Settings_HistoryCount");
            DatabaseSizeLabel.Text = Copyra.Services.Lang.Get("Settings_DatabaseSize");
            DataCustomDirLabel.Text = Copyra.Services.Lang.Get("Data_CustomDir");
            DataCustomDirHintText.Text = Copyra.Services.Lang.Get("Data_CustomDirHint");
            BrowseDataDirButton.Content = Copyra.Services.Lang.Get("Data_Browse");
            ResetDataDirButton.Content = Copyra.Services.Lang.Get("Data_ResetDefault");
            DataCurrentDirPrefix.Text = Copyra.Services.Lang.Get("Data_CurrentDir");
            OpenDataDirButton.Content = Copyra.Services.Lang.Get("Settings_OpenDataDir");
            ClearDataButton.Content = Copyra.Services.Lang.Get("Settings_ClearData");
            RefreshInfoButton.Content = Copyra.Services.Lang.Get("Settings_Refresh");

            ConfigMgmtSubtitle.Text = Copyra.Services.Lang.Get("Settings_ConfigMgmt");
            ConfigHintText.Text = Copyra.Services.Lang.Get("Settings_ConfigHint");
            ExportButton.Content = Copyra.Services.Lang.Get("Settings_Export");
            ImportButton.Content = Copyra.Services.Lang.Get("Settings_Import");

            SyncSubtitle.Text = Copyra.Services.Lang.Get("Sync_Title");
            SyncHintText.Text = Copyra.Services.Lang.Get("Sync_Hint");
            SyncEnabledToggle.Header = Copyra.Services.Lang.Get("Sync_Enable");
            SyncFolderPathBox.Header = Copyra.Services.Lang.Get("Sync_FolderPath");
            SyncFolderPathBox.PlaceholderText = Copyra.Services.Lang.Get("Sync_FolderPathPlaceholder");
            BrowseOneDriveButton.Content = Copyra.Services.Lang.Get("Sync_Browse");
            DetectOneDriveButton.Content = Copyra.Services.Lang.Get("Sync_AutoDetect");
            SyncClipHistoryToggle.Header = Copyra.Services.Lang.Get("Sync_ClipHistory");
            SyncSnippetsToggle.Header = Copyra.Services.Lang.Get("Sync_Snippets");
            SyncImagesToggle.Header = Copyra.Services.Lang.Get("Sync_Images");
            SyncIntervalBox.Header = Copyra.Services.Lang.Get("Sync_Interval");
            SyncNowButton.Content = Copyra.Services.Lang.Get("Sync_Now");

            ResetSubtitle.Text = Copyra.Services.Lang.Get("Settings_Reset");
            ResetAllButton.Content = Copyra.Services.Lang.Get("Settings_ResetAll");

            AboutSubtitle.Text = Copyra.Services.Lang.Get("Settings_About");
            // Settings_Version is used as a composite format string, with {0} receiving
            // CurrentVersion.
            var updateService = App.GetService<Copyra.Services.IUpdateService>();
            VersionText.Text = string.Format(Copyra.Services.Lang.Get("Settings_Version"), updateService.CurrentVersion);
            DescriptionText.Text = Copyra.Services.Lang.Get("Settings_Description");

            LicenseStatusLabel.Text = Copyra.Services.Lang.Get("License_Status");

            CheckUpdateButton.Content = Copyra.Services.Lang.Get("Update_CheckUpdate");
            DownloadUpdateText.Text = Copyra.Services.Lang.Get("Update_Download");

            var onText = Copyra.Services.Lang.Get("Toggle_On");
            var offText = Copyra.Services.Lang.Get("Toggle_Off");
            // On/off captions are not part of a header, so each switch is listed here. A switch
            // missing from this array keeps its default on/off text after a language change.
            foreach (var toggle in new Microsoft.UI.Xaml.Controls.ToggleSwitch[] {
                LaunchAtStartupToggle, AutoPasteToggle, AutoPasteOnNumberKeyToggle,
                MoveToTopToggle, StoreImageToggle, StoreFilesToggle,
                StoreFoldersToggle, DeduplicateContentToggle, OverwriteSameToggle,
                SyncEnabledToggle, SyncClipHistoryToggle, SyncSnippetsToggle, SyncImagesToggle })
            {
                toggle.OnContent = onText;
                toggle.OffContent = offText;
            }
        }

        /// <summary>
        /// 如果图片存在则加载
        /// </summary>
        private static void LoadImageIfExists(Microsoft.UI.Xaml.Controls.Image imageControl, string path)
        {
            // A missing file leaves the current Source unchanged rather than clearing it. The path
            // must be absolute, because new Uri(path) throws on a relative path.
            if (System.IO.File.Exists(path))
            {
                imageControl.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path));
            }
        }

        /// <summary>
        /// 更新授权状态显示
        /// </summary>
        private void UpdateLicenseStatus()
        {
            var licenseService = App.GetService<Copyra.Services.ILicenseService>();
            // The activate and deactivate button labels are set here, not in ApplyLocalization.
            ActivateLicenseButton.Content = Copyra.Services.Lang.Get("License_Activate");
            DeactivateLicenseButton.Content = Copyra.Services.Lang.Get("License_Deactivate");

            // Any status other than Trial, Licensed or Revoked is shown as expired.
            switch (licenseService.Status)
            {
                case Copyra.Models.LicenseStatus.Trial:
                    LicenseStatusText.Text = Copyra.Services.Lang.Get("License_StatusTrial")
                        + " — " + Copyra.Services.Lang.Format("License_TrialDaysRemaining", licenseService.TrialDaysRemaining);
                    ActivateLicenseButton.Visibility = Visibility.Visible;
                    DeactivateLicenseButton.Visibility = Visibility.Collapsed;
                    LicenseEmailText.Visibility = Visibility.Collapsed;
                    LicenseExpiresText.Visibility = Visibility.Collapsed;
                    break;

                case Copyra.Models.LicenseStatus.Licensed:
                    LicenseStatusText.Text = Copyra.Services.Lang.Get("License_StatusLicensed");
                    ActivateLicenseButton.Visibility = Visibility.Collapsed;
                    DeactivateLicenseButton.Visibility = Visibility.Visible;
                    if (licenseService.CurrentLicense is not null)
                    {
                        LicenseEmailText.Text = Copyra.Services.Lang.Get("License_Email") + " " + licenseService.CurrentLicense.Email;
                        LicenseEmailText.Visibility = Visibility.Visible;
                        var exp = licenseService.CurrentLicense.ExpiresAt;
                        // A year of 9999 or later marks a license with no end and shows the
                        // permanent label. Any other value is converted to local time and printed
                        // as yyyy-MM-dd.
                        var expText = exp.Year >= 9999 ? Copyra.Services.Lang.Get("License_Permanent") : exp.ToLocalTime().ToString("yyyy-MM-dd");
                        LicenseExpiresText.Text = Copyra.Services.Lang.Get("License_ExpiresAt") + " " + expText;
                        LicenseExpiresText.Visibility = Visibility.Visible;
                    }
                    break;

                case Copyra.Models.LicenseStatus.Revoked:
                    LicenseStatusText.Text = Copyra.Services.Lang.Get("License_StatusRevoked");
                    ActivateLicenseButton.Visibility = Visibility.Visible;
                    DeactivateLicenseButton.Visibility = Visibility.Collapsed;
                    LicenseEmailText.Visibility = Visibility.Collapsed;
                    LicenseExpiresText.Visibility = Visibility.Collapsed;
                    break;

                default:
                    LicenseStatusText.Text = Copyra.Services.Lang.Get("License_StatusExpired");
                    ActivateLicenseButton.Visibility = Visibility.Visible;
                    DeactivateLicenseButton.Visibility = Visibility.Collapsed;
                    LicenseEmailText.Visibility = Visibility.Collapsed;
                    LicenseExpiresText.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void OnActivateLicenseClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The activation window is not modal, so this handler returns at once. The status is
            // refreshed when the window closes, whether or not activation succeeded.
            var window = new ActivationWindow(markAsTrayActivation: false);
            window.Activate();
            // Subscribing after Activate is enough, because the window cannot close while this
            // handler is still running on the UI thread.
            window.Closed += (_, _) => UpdateLicenseStatus();
        }

        /// <summary>
        /// On confirmation the license is deactivated online. On success the main window goes to
        /// the tray and an activation window opens. Closing that window without activating exits
        /// the application.
        /// </summary>
        private async void OnDeactivateLicenseClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // In WinUI 3 a ContentDialog needs a XamlRoot to show, and this one takes it from the
            // main window.
            var confirmDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = Copyra.Services.Lang.Get("License_DeactivateConfirm"),
                Content = Copyra.Services.Lang.Get("License_DeactivateMsg"),
                PrimaryButtonText = Copyra.Services.Lang.Get("License_DeactivateBtn"),
                CloseButtonText = Copyra.Services.Lang.Get("Common_Cancel"),
                XamlRoot = App.MainWindow?.Content?.XamlRoot
            };
            var confirmResult = await confirmDialog.ShowAsync();
            // Only the primary button proceeds. Closing the dialog in any other way does nothing.
            if (confirmResult != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                return;
            }

            var licenseService = App.GetService<Copyra.Services.ILicenseService>();
            var result = await licenseService.DeactivateOnline();

            if (result.Success)
            {
                var successDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = Copyra.Services.Lang.Get("License_DeactivateConfirm"),
                    Content = Copyra.Services.Lang.Get("License_DeactivateSuccess"),
                    CloseButtonText = Copyra.Services.Lang.Get("Common_OK"),
                    XamlRoot = App.MainWindow?.Content?.XamlRoot
                };
                // The success dialog is awaited before the main window is hidden, because the
                // dialog is rooted in that window's XamlRoot.
                await successDialog.ShowAsync();

                // 先隐藏主窗口
                App.MainWindow?.HideToTray();

                var activationWindow = new ActivationWindow(markAsTrayActivation: false);
                activationWindow.Activate();
                activationWindow.Closed += (_, _) =>
                {
                    // After a deactivation, the app does not keep running hidden in the tray
                    // unless a license is activated in this window.
                    if (!activationWindow.IsActivated)
                    {
                        App.ExitApplication();
                    }
                };
            }
            else
            {
                // A null ErrorMessage falls back to the generic server-error text.
                var errorDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = Copyra.Services.Lang.Get("License_DeactivateConfirm"),
                    Content = result.ErrorMessage ?? Copyra.Services.Lang.Get("License_ServerError"),
                    CloseButtonText = Copyra.Services.Lang.Get("Common_OK"),
                    XamlRoot = App.MainWindow?.Content?.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }

        private async void OnCheckUpdateClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The button stays disabled while a check runs, so clicks cannot start overlapping
            // checks. The panel and URL from the previous result are cleared before the request.
            CheckUpdateButton.IsEnabled = false;
            UpdateStatusText.Text = Copyra.Services.Lang.Get("Update_Checking");
            UpdateStatusText.Visibility = Visibility.Visible;
            UpdateAvailablePanel.Visibility = Visibility.Collapsed;
            _updateDownloadUrl = null;

            var result = await App.GetService<Copyra.Services.IUpdateService>().CheckForUpdateAsync();

            // The button is re-enabled before the result is examined, so the early return on error
            // still leaves it usable.
            CheckUpdateButton.IsEnabled = true;

            // An error message takes precedence over HasUpdate. The status line shows it and the
            // download panel stays hidden.
            if (result.ErrorMessage is not null)
            {
                UpdateStatusText.Text = result.ErrorMessage;
                return;
            }

            if (result.HasUpdate)
            {
                // LatestVersion is taken as non-null whenever HasUpdate is true. An ignored
                // version is still reported, with a suffix, and its download stays available.
                var isIgnored = App.GetService<Copyra.Services.ISettingsService>().Settings.UpdateCheck.IgnoredVersions.Contains(result.LatestVersion!);
                var statusSuffix = isIgnored ? " (已忽略)" : "";
                UpdateStatusText.Text = string.Format(Copyra.Services.Lang.Get("Update_Available"), result.LatestVersion) + statusSuffix;
                _updateDownloadUrl = result.DownloadUrl;

                // Blank release notes empty the text, so notes from an earlier check are not left
                // on screen.
                if (!string.IsNullOrWhiteSpace(result.ReleaseNotes))
                {
                    UpdateNotesText.Text = Copyra.Services.Lang.Get("Update_ReleaseNotes") + " " + result.ReleaseNotes;
                }
                else
                {
                    UpdateNotesText.Text = string.Empty;
                }

                UpdateAvailablePanel.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateStatusText.Text = Copyra.Services.Lang.Get("Update_Latest");
            }
        }

        private async void OnDownloadUpdateClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Nothing is launched unless the last check stored a URL.
            if (!string.IsNullOrWhiteSpace(_updateDownloadUrl))
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(_updateDownloadUrl));
            }
        }

        private void OnRemoveExcludedAppClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Each remove button carries its ExcludedApp in Tag. A click from any other element is
            // ignored.
            if (sender is Microsoft.UI.Xaml.Controls.Button button && button.Tag is Copyra.Models.ExcludedApp app)
            {
                ViewModel.RemoveExcludedAppCommand.Execute(app);
            }
        }

        private void UpdateExcludedAppsEmptyVisibility()
        {
            // Runs on every change to ExcludedApps. An empty list swaps the ListView for the
            // empty-state text.
            if (ViewModel.ExcludedApps.Count == 0)
            {
                ExcludedAppsListView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                ExcludedAppsEmptyText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            }
            else
            {
                ExcludedAppsListView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                ExcludedAppsEmptyText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        private void UpdateExcludedAppsRemoveButtonText()
        {
            foreach (var item in ExcludedAppsListView.Items)
            {
                SetExcludedAppRemoveButtonText(ExcludedAppsListView.ContainerFromItem(item));
            }
        }

        private static void SetExcludedAppRemoveButtonText(Microsoft.UI.Xaml.DependencyObject? container)
        {
            // This depends on the row template: its root must be a Grid and the remove button must
            // be its second child. A null container or any other layout leaves the button text
            // unchanged.
            if (container is Microsoft.UI.Xaml.Controls.ListViewItem item &&
                item.ContentTemplateRoot is Microsoft.UI.Xaml.Controls.Grid root &&
                root.Children.Count > 1 &&
                root.Children[1] is Microsoft.UI.Xaml.Controls.Button btn)
            {
                btn.Content = Copyra.Services.Lang.Get("Settings_ExcludedAppsRemove");
            }
        }
    }
}
