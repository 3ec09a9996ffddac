using Copyra.Models;
using Copyra.Services;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace Copyra.Views;

/// <summary>
/// 激活窗口：输入激活码在线激活；调用方在窗口关闭后按 IsActivated 决定是否继续
/// </summary>
public sealed partial class ActivationWindow : Window
{
    private readonly ILicenseService _licenseService = App.GetService<ILicenseService>();

    /// <summary>
    /// True once an activation in this window succeeded.
    /// </summary>
    public bool IsActivated { get; private set; }

    /// <summary>
    /// markAsTrayActivation is kept for the callers; nothing here depends on where the window was opened.
    /// </summary>
    public ActivationWindow(bool markAsTrayActivation)
    {
        InitializeComponent();
        Title = Lang.Get("License_Title");
        AppWindow.Resize(new SizeInt32(480, 360));

        // Any status other than Trial or Revoked shows the trial-expired text.
        var (title, description) = _licenseService.Status switch
        {
            LicenseStatus.Trial => ("License_TrialActiveTitle", "License_TrialActiveDesc"),
            LicenseStatus.Revoked => ("License_RevokedTitle", "License_RevokedDesc"),
            _ => ("License_TrialExpiredTitle", "License_TrialExpiredDesc")
        };
        TitleText.Text = Lang.Get(title);
        DescriptionText.Text = Lang.Get(description);
        LicenseKeyBox.Header = Lang.Get("License_InputKey");
        LicenseKeyBox.PlaceholderText = Lang.Get("License_InputKeyPlaceholder");
        ActivateButton.Content = Lang.Get("License_Activate");
        ExitButton.Content = Lang.Get("License_Exit");
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request runs, so a second click cannot start a
        // parallel activation.
        ActivateButton.IsEnabled = false;
        MessageText.Text = Lang.Get("License_Activating");

        var result = await _licenseService.ActivateOnline(LicenseKeyBox.Text);
        if (!result.Success)
        {
            // This fallback text is shown when the service returns no error message.
            MessageText.Text = result.ErrorMessage ?? Lang.Get("License_ServerError");
            ActivateButton.IsEnabled = true;
            return;
        }

        // This is set before Close, so callers that read it after the window closes see the
        // success.
        IsActivated = true;
        MessageText.Text = Lang.Get("License_ActivateSuccess");
        // The one-second pause keeps the success message visible before the window closes.
        await Task.Delay(1000);
        Close();
    }

    private void OnExitClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
