using Avalonia.Controls;
using Avalonia.Interactivity;
using SolnoLix.ViewModels;

namespace SolnoLix.Views;

/// <summary>The settings drawer at the window's right edge.</summary>
public partial class SettingsDrawerView : UserControl
{
    public SettingsDrawerView() => InitializeComponent();

    /// <summary>SelectTab keeps to 1..4, so the comic tab sets index 0 itself.</summary>
    private void ComicTab_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            vm.SelectedTabIndex = 0;
    }
}
