/*
 * Backs the main window. Every command goes through RunAsync. For long operations, RunAsync sets
 * IsBusy, reports errors in StatusMessage and the diagnostic log, and then disposes the
 * cancellation source and drops the pause controller. A scan runs either the signature deep scan,
 * resumable from the checkpoint kept in _checkpoint, or the scanner matching the drive's format.
 * Its entries fill Results, which selection, recovery and export read. Recovery keeps its results
 * in _lastResults so Retry can rerun failed or partial files.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using RENTATRO.Recovery.App.Services;
using RENTATRO.Recovery.Core.ExFat;
using RENTATRO.Recovery.Core.Fat32;
using RENTATRO.Recovery.Core.Models;
using RENTATRO.Recovery.Core.Ntfs;
using RENTATRO.Recovery.Core.Services;

namespace RENTATRO.Recovery.App.ViewModels;

/// <summary>
/// Estado y comandos de la ventana principal: unidades, escaneo, selección, recuperación y exportación.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private DriveInfo? _selectedDrive;
    private bool _deepScan;
    private string _destinationFolder = string.Empty;
    private bool _preserveOriginalFolders = true;
    private string _statusMessage = "Selecciona una unidad y pulsa Escanear.";
    private string _selectionSummary = string.Empty;
    private double _progressValue;
    private bool _isBusy;
    /// <summary>
    /// Created for each scan or recovery and disposed by RunAsync after it. Cancel is enabled only
    /// while it exists and has not been cancelled.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Null for a normal scan, which keeps Pause and Resume disabled.
    /// </summary>
    private DeepScanPauseController? _pauseController;
    /// <summary>
    /// Holds the latest checkpoint the deep scanner reported. It outlives the scan, so a cancelled
    /// deep scan of the same drive can continue later.
    /// </summary>
    private DeepScanCheckpoint? _checkpoint;
    private IReadOnlyList<RecoveryResult> _lastResults = [];

    public MainViewModel()
    {
        // Pause, Resume and Cancel are not gated on IsBusy and run without busy, so they work
        // during a scan and do not dispose the running operation's token or controller.
        RefreshDrivesCommand = new RelayCommand(() => RunAsync(RefreshDrives), () => !IsBusy);
        ScanCommand = new RelayCommand(() => RunAsync(ScanAsync, busy: true), () => !IsBusy && SelectedDrive is not null);
        PauseCommand = new RelayCommand(() => RunAsync(Pause), () => _pauseController is { IsPaused: false });
        ResumeCommand = new RelayCommand(() => RunAsync(Resume), () => _pauseController is { IsPaused: true });
        CancelCommand = new RelayCommand(() => RunAsync(Cancel), () => _cancellation is { IsCancellationRequested: false });
        BrowseDestinationCommand = new RelayCommand(() => RunAsync(BrowseDestination), () => !IsBusy);
        RecoverCommand = new RelayCommand(() => RunAsync(RecoverSelectedAsync, busy: true), () => !IsBusy && Results.Count > 0);
        RetryCommand = new RelayCommand(() => RunAsync(RetryAsync, busy: true), () => !IsBusy && _lastResults.Count > 0);
        ExportCommand = new RelayCommand(() => RunAsync(ExportAsync, busy: true), () => !IsBusy && Results.Count > 0);
        // Loaded without awaiting. A failure still reaches StatusMessage through RunAsync.
        _ = RunAsync(RefreshDrives);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DriveInfo> Drives { get; } = [];

    public ObservableCollection<DeletedFileEntry> Results { get; } = [];

    public ICommand RefreshDrivesCommand { get; }

    public ICommand ScanCommand { get; }

    public ICommand PauseCommand { get; }

    public ICommand ResumeCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand BrowseDestinationCommand { get; }

    public ICommand RecoverCommand { get; }

    public ICommand RetryCommand { get; }

    public ICommand ExportCommand { get; }

    /// <summary>
    /// Carpeta de los registros técnicos, abierta por el enlace de soporte.
    /// </summary>
    public Uri LogFolderUri => new(Path.GetDirectoryName(DiagnosticLogService.CurrentLogPath)!);

    public DriveInfo? SelectedDrive { get => _selectedDrive; set => Set(ref _selectedDrive, value); }

    public bool DeepScan { get => _deepScan; set => Set(ref _deepScan, value); }

    public string DestinationFolder { get => _destinationFolder; set => Set(ref _destinationFolder, value); }

    public bool PreserveOriginalFolders { get => _preserveOriginalFolders; set => Set(ref _preserveOriginalFolders, value); }

    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }

    public string SelectionSummary { get => _selectionSummary; private set => Set(ref _selectionSummary, value); }

    public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    /// <summary>
    /// Llamado por la casilla de cada resultado: número de archivos marcados y espacio que necesitan.
    /// </summary>
    public void RefreshRecoverySelection()
    {
        // Recounted from all of Results on every checkbox change.
        var selected = Results.Where(r => r.IsSelected).ToArray();
        SelectionSummary = $"{selected.Length:N0} archivo(s) seleccionado(s), {RecoveryBatchMetrics.SumRequiredBytes(selected):N0} bytes necesarios en el destino.";
    }

    private Task RefreshDrives()
    {
        Drives.Clear();
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            Drives.Add(drive);
        // With no ready drive this is null, which disables Scan.
        SelectedDrive = Drives.FirstOrDefault();
        return Task.CompletedTask;
    }

    private async Task ScanAsync()
    {
        // Non-null because ScanCommand can only run with a drive selected.
        var drive = SelectedDrive!;
        StatusMessage = $"Comprobando {drive.Name}…";
        var preflight = await ScanPreflightService.ValidateAsync(drive.Name, drive.DriveFormat, DeepScan);
        // Returns before Results is cleared, so earlier results stay visible.
        if (!preflight.Succeeded)
        {
            StatusMessage = preflight.Message;
            return;
        }

        Results.Clear();
        RefreshRecoverySelection();
        ProgressValue = 0;
        _cancellation = new CancellationTokenSource();
        _pauseController = DeepScan ? new DeepScanPauseController() : null;
        CommandManager.InvalidateRequerySuggested(); // Pausar y Cancelar se habilitan ya, sin esperar otra entrada.
        var token = _cancellation.Token;
        List<DeletedFileEntry> found;
        if (DeepScan)
        {
            // The checkpoint is reused only for the same root and the same total size. For
            // example, "E:\" now reporting a different size starts from the beginning.
            var resume = _checkpoint is { } saved && saved.DriveRoot == drive.Name && saved.TotalBytes == drive.TotalSize ? saved : null;
            var progress = new Progress<DeepScanProgressInfo>(p =>
            {
                ProgressValue = Percent(p.ScannedBytes, p.TotalBytes);
                StatusMessage = $"Escaneo profundo: {p.ScannedBytes:N0} de {p.TotalBytes:N0} bytes, {p.FoundCount:N0} candidato(s), {p.ReadErrors:N0} error(es) de lectura.";
            });
            found = await SignatureDeepScanner.ScanAsync(
                drive.Name, drive.TotalSize, progress, token, _pauseController, resume, checkpoint => _checkpoint = checkpoint);
            // Cleared only after a full scan. A cancelled scan keeps the last checkpoint for the
            // next attempt.
            if (!token.IsCancellationRequested)
                _checkpoint = null;
        }
        else
        {
            var progress = new Progress<ScanProgressInfo>(p =>
            {
                ProgressValue = Percent(p.Processed, p.Total);
                StatusMessage = $"Escaneando {drive.Name}: {p.Processed:N0} de {p.Total:N0}, {p.FoundCount:N0} encontrado(s).";
            });
            // Any other format throws. RunAsync shows the message and logs it.
            found = drive.DriveFormat switch
            {
                "NTFS" => await NtfsMftScanner.ScanDeletedAsync(drive.Name, progress, token),
                "FAT32" => await Fat32DeletedScanner.ScanDeletedAsync(drive.Name, progress, token),
                "exFAT" => await ExFatDeletedScanner.ScanDeletedAsync(drive.Name, progress, token),
                _ => throw new NotSupportedException("El escaneo normal solo admite NTFS, FAT32 y exFAT. Usa Escaneo profundo para otros sistemas de archivos.")
            };
        }

        // Partial results from a cancelled scan are listed as well.
        foreach (var entry in found)
            Results.Add(entry);
        StatusMessage = token.IsCancellationRequested
            ? $"Escaneo cancelado: {found.Count:N0} resultado(s) parcial(es). Al escanear de nuevo esta unidad se reanudará."
            : $"Escaneo terminado: {found.Count:N0} archivo(s) encontrado(s).";
    }

    private Task Pause()
    {
        _pauseController?.Pause();
        StatusMessage = "Escaneo profundo en pausa.";
        return Task.CompletedTask;
    }

    private Task Resume()
    {
        _pauseController?.Resume();
        StatusMessage = "Escaneo profundo reanudado.";
        return Task.CompletedTask;
    }

    private Task Cancel()
    {
        _cancellation?.Cancel();
        StatusMessage = "Cancelando…";
        return Task.CompletedTask;
    }

    private Task BrowseDestination()
    {
        var dialog = new OpenFolderDialog { Title = "Carpeta de destino (en otro disco)" };
        if (dialog.ShowDialog() == true)
            DestinationFolder = dialog.FolderName;
        return Task.CompletedTask;
    }

    /// <summary>
    /// ToArray snapshots the selection, so checkbox changes during recovery do not alter the batch.
    /// </summary>
    private Task RecoverSelectedAsync() => RecoverAsync(Results.Where(r => r.IsSelected).ToArray());

    private async Task RecoverAsync(IReadOnlyList<DeletedFileEntry> files)
    {
        if (files.Count == 0)
        {
            StatusMessage = "Selecciona al menos un archivo para recuperar.";
            return;
        }
        if (string.IsNullOrWhiteSpace(DestinationFolder))
        {
            StatusMessage = "Selecciona una carpeta de destino.";
            return;
        }

        ProgressValue = 0;
        _cancellation = new CancellationTokenSource();
        CommandManager.InvalidateRequerySuggested();
        var progress = new Progress<(int Processed, int Total, string Current)>(p =>
        {
            ProgressValue = Percent(p.Processed, p.Total);
            StatusMessage = $"Recuperando {p.Processed:N0} de {p.Total:N0}: {p.Current}";
        });
        // The same recovery service handles every entry in the batch.
        var results = await new NtfsRecoveryService().RecoverAsync(
            files, DestinationFolder, progress, _cancellation.Token, PreserveOriginalFolders);
        // Stored before the reports are written, so Retry works even if a report write throws.
        _lastResults = results;
        // The report's source drive is taken from the first file of the batch.
        var reportPath = await RecoveryForensicReportService.WriteAsync(DestinationFolder, files[0].SourceDrive, results);
        await RecoveryIntegrityManifestService.WriteAsync(DestinationFolder, results);
        var duplicates = RecoveryDuplicateAnalyzer.FindExactDuplicates(results).Count;
        StatusMessage =
            $"Recuperados: {results.Count(r => r.Success):N0}, validados: {results.Count(r => r.Validation?.IsValidated == true):N0}, " +
            $"parciales: {results.Count(r => r.IsPartial):N0}, fallidos: {results.Count(r => !r.Success):N0}. " +
            $"Grupos de duplicados: {duplicates:N0}. Informe: {reportPath}";
    }

    private Task RetryAsync()
    {
        // The retried files go through RecoverAsync again and replace _lastResults with their new
        // results.
        var retry = RecoveryRetrySelector.SelectRetryable(_lastResults);
        if (retry.Count == 0)
        {
            StatusMessage = "No hay archivos fallidos o parciales que reintentar.";
            return Task.CompletedTask;
        }
        return RecoverAsync(retry);
    }

    private async Task ExportAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar resultados",
            Filter = "CSV (*.csv)|*.csv|JSON (*.json)|*.json",
            FileName = "WELNETIX-Resultados.csv"
        };
        if (dialog.ShowDialog() != true)
            return;

        // Only a ".json" extension, in any case, selects JSON. Everything else is written as CSV.
        if (Path.GetExtension(dialog.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase))
            await RecoveryReportExporter.ExportJsonAsync(dialog.FileName, Results);
        else
            await RecoveryReportExporter.ExportCsvAsync(dialog.FileName, Results);
        StatusMessage = $"Resultados exportados a {dialog.FileName}";
    }

    /// <summary>
    /// Ejecuta un comando: un error se muestra en la línea de estado y se registra.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool busy = false, [CallerArgumentExpression(nameof(action))] string operation = "")
    {
        if (busy)
            IsBusy = true;
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // A cancellation is shown but not logged as an error.
            StatusMessage = "Operación cancelada.";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            DiagnosticLogService.Error($"Error en {operation}.", ex);
        }
        finally
        {
            // Only busy operations own the token source and pause controller. Clearing them
            // disables Pause, Resume and Cancel.
            if (busy)
            {
                IsBusy = false;
                _cancellation?.Dispose();
                _cancellation = null;
                _pauseController = null;
            }
            // Makes WPF query every command's can-execute again after any command finishes.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// For example, 250 of 1000 gives 25. A total of 0 gives 0, and overshoot is capped at 100.
    /// </summary>
    private static double Percent(long done, long total) => total <= 0 ? 0 : Math.Min(100, 100.0 * done / total);

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // PropertyChanged is raised only on a real change, with the calling property's name.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
