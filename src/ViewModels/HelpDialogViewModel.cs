/*
 * Shows a tabbed help dialog. Each Open re-reads the database size from AppDatabase before showing
 * the dialog, and SelectedTabIndex drives five flags that the view uses to pick the visible tab.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Services;

namespace SolnoLix.ViewModels;

/// <summary>
/// Help overlay with tabs (navigation, reading view, image, general, about)
/// that also shows the current database size.
/// </summary>
public sealed partial class HelpDialogViewModel : ViewModelBase
{
    private readonly AppDatabase _db;

    public HelpDialogViewModel(LocalizationService loc, AppDatabase db)
    {
        Loc = loc;
        _db = db;
    }

    public LocalizationService Loc { get; }

    public bool IsNavTab => SelectedTabIndex == 0;
    public bool IsViewTab => SelectedTabIndex == 1;
    public bool IsImageTab => SelectedTabIndex == 2;
    public bool IsGeneralTab => SelectedTabIndex == 3;
    public bool IsAboutTab => SelectedTabIndex == 4;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _databaseSizeText = "0 MB";

    [RelayCommand]
    public void Open()
    {
        var sizeMb = _db.GetDatabaseSizeMb();
        // Formats with up to two decimals in the user's culture, e.g. 3.456 becomes "3.46 MB".
        DatabaseSizeText = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.##} MB", sizeMb);
        IsOpen = true;
    }

    public void OpenTab(int tabIndex)
    {
        // Out-of-range indexes go to the nearest tab, 0 or 4, before the dialog opens.
        SelectedTabIndex = Math.Clamp(tabIndex, 0, 4);
        Open();
    }

    [RelayCommand]
    public void Close() => IsOpen = false;

    /// <summary>
    /// Each change re-raises the five tab flags, so exactly one of them is true for indexes 0–4.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNavTab))]
    [NotifyPropertyChangedFor(nameof(IsViewTab))]
    [NotifyPropertyChangedFor(nameof(IsImageTab))]
    [NotifyPropertyChangedFor(nameof(IsGeneralTab))]
    [NotifyPropertyChangedFor(nameof(IsAboutTab))]
    private int _selectedTabIndex;

    [RelayCommand]
    private void SelectTab(string? indexStr)
    {
        // The view passes the index as a string; text that doesn't parse leaves the current tab
        // unchanged.
        if (int.TryParse(indexStr, out int index))
        {
            SelectedTabIndex = index;
        }
    }
}
