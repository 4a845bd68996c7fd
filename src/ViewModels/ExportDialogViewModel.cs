/*
 * Drives the dialog that exports a comic's pages to a CBZ file. OpenForComic records the source
 * and a clone of the image filters, then loads format, quality, scaling and thread count from
 * AppSettings. After that, each change to those properties is written back to AppSettings and
 * through SettingsRepository. StartExportAsync asks the host for an output path, builds
 * ExportOptions from the current properties and awaits CbzExportService while a Progress callback
 * updates the bar. CancelOrClose cancels a running export through the shared
 * CancellationTokenSource; when no export is running, it closes the dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolnoLix.Data;
using SolnoLix.Models;
using SolnoLix.Services;
using SolnoLix.Services.Sources;

namespace SolnoLix.ViewModels;

public sealed partial class ExportDialogViewModel : ViewModelBase
{
    private readonly CbzExportService _exportService;
    private readonly SettingsRepository _settingsRepo;
    private readonly LocalizationService _loc;
    private readonly AppSettings _settings;
    private IComicSource? _source;
    private CancellationTokenSource? _cts;
    private ComicImageSettings _filters = new();
    private string _defaultFileName = "comic_export.cbz";

    public LocalizationService Loc => _loc;
    /// <summary>
    /// Upper bound for the Threads setting, never below 1.
    /// </summary>
    public int MaxThreads { get; } = Math.Max(1, Environment.ProcessorCount);

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private int _formatIndex;
    [ObservableProperty] private int _quality = 78;
    [ObservableProperty] private int _scaleModeIndex;
    [ObservableProperty] private int _scaleValue = 75;
    [ObservableProperty] private int _threads = 1;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "0 / 0";
    [ObservableProperty] private string _filtersSummary = "";
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// Index 0 means original size, which has no value to enter.
    /// </summary>
    public bool ShowScaleValue => ScaleModeIndex > 0;
    public string ScaleLabel => ScaleModeIndex switch
    {
        1 => _loc["export.percent"],
        2 => _loc["export.maxWidth"],
        3 => _loc["export.maxHeight"],
        _ => ""
    };
    public string ScaleUnit => ScaleModeIndex == 1 ? "%" : "px";
    /// <summary>
    /// Percent mode allows 10–100 in steps of 5; width and height modes allow 200–8000 pixels in
    /// steps of 100.
    /// </summary>
    public int ScaleMin => ScaleModeIndex == 1 ? 10 : 200;
    public int ScaleMax => ScaleModeIndex == 1 ? 100 : 8000;
    public int ScaleStep => ScaleModeIndex == 1 ? 5 : 100;

    /// <summary>
    /// Host-supplied callback that gets the suggested file name and returns the chosen path; a null
    /// or blank result aborts the export, and no export starts while it is unset.
    /// </summary>
    public Func<string, Task<string?>>? RequestSaveFilePathAsync { get; set; }
    public Action<string>? ShowNotification { get; set; }

    public ExportDialogViewModel(CbzExportService exportService, SettingsRepository settingsRepo,
        LocalizationService loc, AppSettings settings)
    {
        _exportService = exportService;
        _settingsRepo = settingsRepo;
        _loc = loc;
        _settings = settings;
        // ScaleLabel is read from the localization service, so a language change has to re-raise
        // it.
        _loc.PropertyChanged += (_, _) => OnPropertyChanged(nameof(ScaleLabel));
    }

    public void OpenForComic(IComicSource source, string comicTitle, ComicImageSettings filters)
    {
        _source = source;
        _filters = filters.Clone();
        _defaultFileName = (string.IsNullOrWhiteSpace(comicTitle) ? "comic" : comicTitle) + "_export.cbz";
        // Saved values are read first because assigning FormatIndex and ScaleModeIndex below runs
        // their change handlers when the value differs, and those handlers overwrite Quality and
        // ScaleValue and the stored settings with defaults; the saved values are then reapplied.
        var savedQuality = _settings.ExportQuality;
        var savedScaleValue = _settings.ExportScaleValue;
        FormatIndex = string.Equals(_settings.ExportFormat, "png", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        Quality = Math.Clamp(savedQuality, 1, 100);
        // Any unrecognised stored mode falls back to 0, original size.
        ScaleModeIndex = _settings.ExportScaleMode switch { "percent" => 1, "maxWidth" => 2, "maxHeight" => 3, _ => 0 };
        ScaleValue = savedScaleValue > 0 ? savedScaleValue : 75;
        // Leaves one core free but never goes below 1: with 8 cores this gives 7, and with 1 core
        // it gives Max(1, 0) = 1.
        var autoThreads = Math.Max(1, Math.Min(MaxThreads, MaxThreads - 1));
        // A stored value of 0 or less means automatic; any other value is clamped to the available
        // cores.
        Threads = _settings.ExportThreads > 0 ? Math.Clamp(_settings.ExportThreads, 1, MaxThreads) : autoThreads;
        UpdateFiltersSummary();
        ProgressPercent = 0;
        ProgressText = $"0 / {source.Pages.Count}";
        StatusMessage = null;
        IsExporting = false;
        IsOpen = true;
    }

    private void UpdateFiltersSummary()
    {
        FiltersSummary = _loc.Translate("export.filters",
            ("brightness", _filters.Brightness),
            ("contrast", _filters.Contrast),
            ("sharp", _filters.Sharp),
            ("autoLevels", _loc[_filters.AutoLevels ? "common.yes" : "common.no"]));
    }

    partial void OnFormatIndexChanged(int value)
    {
        var format = value == 1 ? "png" : "webp";
        // Switching format resets quality to that format's default: 80 for png, 78 for webp.
        Quality = value == 1 ? 80 : 78;
        _settings.ExportFormat = format;
        _settings.ExportQuality = Quality;
        _settingsRepo.Set("ExportFormat", format);
        _settingsRepo.Set("ExportQuality", Quality);
    }

    partial void OnQualityChanged(int value)
    {
        _settings.ExportQuality = value;
        _settingsRepo.Set("ExportQuality", value);
    }

    partial void OnScaleModeIndexChanged(int value)
    {
        var mode = value switch { 1 => "percent", 2 => "maxWidth", 3 => "maxHeight", _ => "original" };
        // Percent, max width and max height get defaults of 75, 1600 and 2160; original size keeps
        // the current value.
        ScaleValue = value switch { 1 => 75, 2 => 1600, 3 => 2160, _ => ScaleValue };
        _settings.ExportScaleMode = mode;
        _settingsRepo.Set("ExportScaleMode", mode);
        // These computed properties depend on ScaleModeIndex and get no generated notifications,
        // so they are raised by hand.
        OnPropertyChanged(nameof(ShowScaleValue));
        OnPropertyChanged(nameof(ScaleLabel));
        OnPropertyChanged(nameof(ScaleUnit));
        OnPropertyChanged(nameof(ScaleMin));
        OnPropertyChanged(nameof(ScaleMax));
        OnPropertyChanged(nameof(ScaleStep));
    }

    partial void OnScaleValueChanged(int value)
    {
        _settings.ExportScaleValue = value;
        _settingsRepo.Set("ExportScaleValue", value);
    }

    partial void OnThreadsChanged(int value)
    {
        _settings.ExportThreads = value;
        _settingsRepo.Set("ExportThreads", value);
    }

    [RelayCommand]
    private async Task StartExportAsync()
    {
        // Returns early on re-entry during an export, on a missing or empty source, or when no
        // save callback is set.
        if (IsExporting || _source == null || _source.Pages.Count == 0 || RequestSaveFilePathAsync == null) return;
        var outPath = await RequestSaveFilePathAsync(_defaultFileName);
        if (string.IsNullOrWhiteSpace(outPath)) return;

        IsExporting = true;
        StatusMessage = null;
        ProgressPercent = 0;
        ProgressText = $"0 / {_source.Pages.Count} (0%)";
        // Kept in a field so CancelOrClose can cancel it.
        _cts = new CancellationTokenSource();
        var options = new ExportOptions
        {
            OutputPath = outPath,
            Format = FormatIndex == 1 ? "png" : "webp",
            Quality = Quality,
            ScaleMode = ScaleModeIndex switch { 1 => "percent", 2 => "maxWidth", 3 => "maxHeight", _ => "original" },
            ScaleValue = ScaleValue,
            Threads = Threads,
            Filters = _filters.Clone()
        };
        // Reports a rounded percentage, e.g. 3 of 7 pages gives 42.86, which shows as "3 / 7
        // (43%)"; a total of 0 shows 0%.
        var progress = new Progress<(int done, int total)>(p =>
        {
            var percent = p.total > 0 ? Math.Round(p.done * 100.0 / p.total) : 0;
            ProgressPercent = percent;
            ProgressText = $"{p.done} / {p.total} ({percent:0}%)";
        });
        try
        {
            await _exportService.ExportAsync(_source, options, progress, _cts.Token);
            IsExporting = false;
            // Only success closes the dialog; cancellation and errors keep it open with a status
            // message.
            IsOpen = false;
            ShowNotification?.Invoke(_loc.Translate("export.done", ("path", outPath)));
        }
        catch (OperationCanceledException)
        {
            IsExporting = false;
            ProgressPercent = 0;
            StatusMessage = _loc["err.exportCancelled"];
        }
        catch (Exception ex)
        {
            IsExporting = false;
            StatusMessage = _loc.Translate("err.export", ("error", ex.Message));
        }
        finally
        {
            // Runs on every path, so the next export starts with a fresh source and CancelOrClose
            // sees null afterwards.
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void CancelOrClose()
    {
        if (IsExporting)
        {
            // The dialog stays open; cancellation surfaces in StartExportAsync as
            // OperationCanceledException, which resets the export state.
            _cts?.Cancel();
            return;
        }
        IsOpen = false;
    }
}
