using Copyra.Models;
using Copyra.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using Windows.UI;

namespace Copyra.Views
{
    public sealed partial class SnippetPage : Page
    {
        public SnippetPage()
        {
            // Loads the markup and connects the compiled bindings; ViewModel must be non-null when
            // they first run, or lists stay unbound.
            this.InitializeComponent();
        }
    }
}
