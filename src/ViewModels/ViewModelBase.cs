/*
 * Base view model with observable loading, initialized and error state; the default
 * InitializeAsync only sets IsInitialized, and Cleanup does nothing until overridden.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;

namespace Copyra.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool isInitialized;

    [ObservableProperty]
    private string? errorMessage;

    public virtual Task InitializeAsync()
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public virtual void Cleanup()
    {
    }
}
