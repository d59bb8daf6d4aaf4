/*
 * Holds the wizard's shared button state, which each page's view model sets. Its Navigate command
 * disables the button while NavigateToNextPageAsync runs and re-enables it afterwards, even when
 * navigation throws.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenratec.Hdpb.Agent.Wpf.Join;

public partial class JoinViewModel : BaseViewModel
{
    internal Navigation Navigation { get; set; } = null!;

    [ObservableProperty]
    private string? buttonText;

    [ObservableProperty]
    private bool isButtonEnabled;

    [ObservableProperty]
    private bool isButtonDefault;

    [RelayCommand]
    private async Task Navigate()
    {
        try
        {
            IsButtonEnabled = false;
            await Navigation.NavigateToNextPageAsync();
        }
        finally
        {
            IsButtonEnabled = true;
        }
    }
}
