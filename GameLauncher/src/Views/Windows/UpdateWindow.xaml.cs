/*
 * Drives a WPF update dialog that binds to itself and has three entry points. Initialize sets up
 * the download-from-server flow, InitializeForLocalUpdate goes straight to Apply, and
 * InitializeManual shows a browse box and a check button. Generated observable properties carry
 * all UI state, and each command flips the Can/Show flags so the view enables only the next valid
 * step. Download and apply share one cancellation source that exists only while an operation runs.
 * A successful apply hands off to the update service to exit the application; any failure restores
 * the flags so the step can be retried.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace GameLauncher.Views.Windows
{
    /// <summary>
    /// Update window - Download and apply updates
    /// </summary>
    [INotifyPropertyChanged]
    public partial class UpdateWindow : FluentWindow
    {
        private readonly UpdateService _updateService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Shared by the download and apply commands. Each creates it at start and disposes and
        /// nulls it in its finally block, so CancelDownload does nothing when neither operation is
        /// running.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        [ObservableProperty]
        private string _currentVersion = string.Empty;

        [ObservableProperty]
        private string _serverVersion = string.Empty;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _canDownload = true;

        [ObservableProperty]
        private bool _isDownloading;

        [ObservableProperty]
        private bool _isApplying;

        [ObservableProperty]
        private double _downloadProgress;

        [ObservableProperty]
        private bool _canApply;

        /// <summary>
        /// Starts false, so the close command stays disabled until one of the initialize methods or
        /// a finished operation sets it.
        /// </summary>
        [ObservableProperty]
        private bool _canClose;

        [ObservableProperty]
        private string _updateUrl = string.Empty; // Store download URL from server

        [ObservableProperty]
        private bool _showServerVersionRow = true; // Hide for local file updates

        [ObservableProperty]
        private bool _showLocalPatchControls; // Show file browse UI for manual file selection even without server

        [ObservableProperty]
        private bool _showDownloadButton = true; // Hide for local file updates

        [ObservableProperty]
        private string _localPatchPath = string.Empty;

        [ObservableProperty]
        private bool _canCheckUpdate = true;

        [ObservableProperty]
        private bool _showCheckUpdateButton;

        /// <summary>
        /// DataContext is set to the window before InitializeComponent, so the XAML bindings
        /// resolve against these generated properties as soon as they are created.
        /// </summary>
        public UpdateWindow(UpdateService updateService, LocalizationService localizationService)
        {
            _updateService = updateService;
            _localizationService = localizationService;
            DataContext = this;

            InitializeComponent();

            // Subscribe to language changed event
            _localizationService.LanguageChanged += OnLanguageChanged;
            Closed += (_, _) => _localizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // Only the title is refreshed here; the status message keeps the text looked up when
            // it was last set until another step replaces it.
            Title = _localizationService.GetString("UpdateTitle");
        }

        // Initialize with update info
        public void Initialize(UpdateInfo updateInfo)
        {
            // A null argument leaves every property at its current value rather than
            // half-resetting the dialog.
            if (updateInfo == null)
                return;

            CurrentVersion = updateInfo.CurrentVersion ?? string.Empty;
            ServerVersion = updateInfo.ServerVersion ?? string.Empty;
            UpdateUrl = updateInfo.UpdateUrl ?? string.Empty;
            StatusMessage = _localizationService.GetString("UpdateAvailableMessage");
            CanDownload = true;
            CanApply = false;
            CanClose = true;
            ShowServerVersionRow = true;
            ShowLocalPatchControls = false;
            ShowDownloadButton = true;
            // The change hook returns early here because ShowLocalPatchControls was set false two
            // lines earlier, so CanApply keeps the value assigned above.
            LocalPatchPath = string.Empty;
        }

        // Initialize for local file update
        public void InitializeForLocalUpdate(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
                return;

            CurrentVersion = updateInfo.CurrentVersion ?? string.Empty;
            // The server version is still stored even though its row is hidden, so it remains
            // available if the dialog later switches back to the row.
            ServerVersion = updateInfo.ServerVersion ?? string.Empty; // Set, but hide row
            UpdateUrl = string.Empty; // No download needed for local file
            StatusMessage = _localizationService.GetString("UpdateLocalFileMessage");
            CanDownload = false; // Hide download button
            CanApply = true; // Enable Apply directly
            CanClose = true;
            ShowServerVersionRow = false; // Hide server version row
            ShowLocalPatchControls = false; // Not used in this path
            ShowDownloadButton = false; // Hide download button
            // Set after ShowLocalPatchControls is false, so the change hook does not overwrite
            // CanApply = true with a file-existence check on an empty path.
            LocalPatchPath = string.Empty;
        }

        // Initialize manual update flow (shows browse box first)
        public void InitializeManual()
        {
            // In manual mode there is no UpdateInfo, so the installed version is read directly
            // from the service.
            CurrentVersion = _updateService.GetCurrentVersion();
            ServerVersion = string.Empty;
            UpdateUrl = string.Empty;
            StatusMessage = _localizationService.GetString("UpdateManualSelectPatchMessage");
            CanDownload = false;
            CanApply = false;
            CanClose = true;

            ShowServerVersionRow = false;
            ShowLocalPatchControls = true;
            ShowDownloadButton = false;
            ShowCheckUpdateButton = true;

            // CanApply was already set false above. If the path was already empty, the toolkit
            // setter does not call the change hook, but Apply stays disabled either way until a
            // browse sets a path to an existing file.
            LocalPatchPath = string.Empty; // triggers OnLocalPatchPathChanged
        }

        [RelayCommand]
        private async Task DownloadUpdateAsync()
        {
            // With no download URL, for example after InitializeForLocalUpdate or
            // InitializeManual, the command does nothing and changes no flags.
            if (string.IsNullOrEmpty(UpdateUrl))
                return;

            CanDownload = false;
            IsDownloading = true;
            DownloadProgress = 0;
            StatusMessage = _localizationService.GetString("UpdateDownloadingMessage");
            // Closing is blocked while bytes are in flight; every exit path below sets CanClose
            // back to true.
            CanClose = false;

            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Progress<T> captures the UI synchronization context when it is created here, so
                // the callback updates the bound DownloadProgress on the UI thread even if the
                // service reports from a worker.
                var progress = new Progress<double>(percent =>
                {
                    DownloadProgress = percent;
                });

                var success = await _updateService.DownloadUpdateAsync(
                    UpdateUrl,
                    progress,
                    _cancellationTokenSource.Token
                );

                // A false return and an exception both end in the same failed state, with Download
                // re-enabled for a retry. Only a success moves on to Apply.
                if (success)
                {
                    StatusMessage = _localizationService.GetString("UpdateApplyNowMessage");
                    CanApply = true;
                    CanClose = true;
                }
                else
                {
                    StatusMessage = _localizationService.GetString("UpdateDownloadFailedMessage");
                    CanDownload = true;
                    CanClose = true;
                }
            }
            catch (OperationCanceledException)
            {
                StatusMessage = _localizationService.GetString("UpdateDownloadCancelledMessage");
                CanDownload = true;
                CanClose = true;
            }
            catch (Exception)
            {
                StatusMessage = _localizationService.GetString("UpdateDownloadFailedMessage");
                CanDownload = true;
                CanClose = true;
            }
            finally
            {
                IsDownloading = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        [RelayCommand]
        private void CancelDownload()
        {
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Used from the manual flow. The check is forced, so the service is asked again rather
        /// than relying on an earlier check.
        /// </summary>
        [RelayCommand]
        private async Task CheckForUpdateAsync()
        {
            CanCheckUpdate = false;
            IsDownloading = false;
            CanDownload = false;
            CanApply = false;
            StatusMessage = _localizationService.GetString("UpdateDownloadingMessage");
            ServerVersion = string.Empty;

            try
            {
                var updateInfo = await _updateService.CheckForUpdateAsync(forceCheck: true);

                // With an update available, the dialog switches into the normal download flow
                // through Initialize, which also turns off the local patch controls.
                if (updateInfo != null && updateInfo.HasUpdate)
                {
                    // Update available - initialize normal update flow
                    Initialize(updateInfo);
                }
                else if (updateInfo != null)
                {
                    // No update available
                    CurrentVersion = updateInfo.CurrentVersion;
                    ServerVersion = updateInfo.ServerVersion;
                    ShowServerVersionRow = true;
                    ShowDownloadButton = false;
                    ShowLocalPatchControls = false;
                    StatusMessage = _localizationService.GetString("UpdateUpToDateMessage");
                    CanDownload = false;
                    CanApply = false;
                    CanClose = true;
                }
                else
                {
                    // A null result and a thrown exception show the same check-failed message; the
                    // finally block re-evaluates Apply for any selected patch file.
                    StatusMessage = _localizationService.GetString("UpdateCheckFailedMessage");
                }
            }
            catch
            {
                StatusMessage = _localizationService.GetString("UpdateCheckFailedMessage");
            }
            finally
            {
                // Runs on every path so the check button is usable again after success, up-to-date
                // or failure.
                CanCheckUpdate = true;
                OnLocalPatchPathChanged(LocalPatchPath);
            }
        }

        [RelayCommand]
        private void BrowseLocalPatch()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "update.bin (*.bin)|*.bin|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog() == true)
            {
                LocalPatchPath = dialog.FileName;
            }
        }

        partial void OnLocalPatchPathChanged(string value)
        {
            if (!ShowLocalPatchControls)
                return;

            var path = value?.Trim() ?? string.Empty;
            CanApply = path.Length > 0 && File.Exists(path);
        }

        [RelayCommand]
        private void CloseWindow()
        {
            // CheckAccess is true on the UI thread, so Close runs directly there. Any other thread
            // blocks on Dispatcher.Invoke until the window has closed.
            if (System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                Close();
            }
            else
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() => Close());
            }
        }

        [RelayCommand]
        private async Task ApplyUpdateAsync()
        {
            try
            {
                IsApplying = true;
                CanApply = false;
                DownloadProgress = 0;
                StatusMessage = _localizationService.GetString("UpdateApplyingMessage");
                CanClose = false;

                // Apply has no cancel path of its own, but CancelDownload cancels whatever source
                // is current, so it also reaches this token.
                _cancellationTokenSource = new CancellationTokenSource();

                var progress = new Progress<double>(percent =>
                {
                    DownloadProgress = percent;
                });

                string? selectedFilePath = null;
                // A patch path is passed only in manual mode. The server and local-update flows
                // pass null and leave the choice of file to the service.
                if (ShowLocalPatchControls && !string.IsNullOrWhiteSpace(LocalPatchPath))
                {
                    selectedFilePath = LocalPatchPath.Trim();
                }

                var success = await _updateService.ApplyUpdateAsync(
                    progress,
                    _cancellationTokenSource.Token,
                    selectedFilePath
                );

                if (success)
                {
                    // Success ends the application from here. The finally block still runs after
                    // this return, clearing IsApplying and disposing the token source.
                    _updateService.ExitApplication();
                    return;
                }

                StatusMessage = _localizationService.GetString("UpdateApplyFailedMessage");
                CanApply = true;
                CanClose = true;
            }
            catch (OperationCanceledException)
            {
                StatusMessage = _localizationService.GetString("UpdateApplyFailedMessage");
                CanApply = true;
                CanClose = true;
            }
            catch
            {
                StatusMessage = _localizationService.GetString("UpdateApplyFailedMessage");
                CanApply = true;
                CanClose = true;
            }
            finally
            {
                // Runs for success, failure and cancellation alike, so the progress state and the
                // token source never outlive the operation.
                IsApplying = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
    }
}
