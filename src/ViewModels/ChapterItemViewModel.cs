/*
 * Holds one chapter entry for the list: its shown name, the index of its first page, and an
 * observable active flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolnoLix.Models;
using SolnoLix.Services;

namespace SolnoLix.ViewModels;

public sealed partial class ChapterItemViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isActive;

    public string DisplayName { get; }
    public int FirstIndex { get; }

    public ChapterItemViewModel(ChapterInfo info, LocalizationService loc)
    {
        // The root chapter shows a localized label instead of its own name.
        DisplayName = info.IsRoot ? loc["chapters.root"] : info.Name;
        FirstIndex = info.FirstIndex;
    }
}
