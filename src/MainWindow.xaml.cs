/*
 * Runs a translation installer window: a disclaimer must be scrolled to its end and accepted
 * before the installer section appears and a config is loaded. LoadConfigAndDetectGame reads a
 * JSON config from beside the executable, either a unified config (one or several target files,
 * translations inline) or a legacy config paired with a CSV, and then runs DetectGame on a worker
 * thread. Detection or the Browse button sets the game path, may let AutoDetectFormat rewrite the
 * config's format and target, and enables Install once a target file exists. Installing runs off
 * the UI thread, backs up or restores each target, patches it through AssetsPatcher and reports to
 * the log, with worker-thread UI updates marshalled through Dispatcher.Invoke.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UnityFriend.Models;
using UnityFriend.Services;

namespace UnityFriend
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings used by detection and install in both config styles; for a unified config it is
        /// produced by ToInstallConfig, and AutoDetectFormat may overwrite its Format, Data and
        /// Target after it is loaded.
        /// </summary>
        private InstallConfig? _config;
        /// <summary>
        /// Set only when the loaded JSON is treated as unified; multi-file checks and installs read
        /// the per-file entries from here rather than from _config.
        /// </summary>
        private UnifiedConfig? _unifiedConfig;
        /// <summary>
        /// Chooses between the unified and legacy paths in detection, Browse and install; it stays
        /// false when loading fails before the check runs.
        /// </summary>
        private bool _isUnifiedConfig;
        /// <summary>
        /// Set by successful detection or by a verified Browse choice; InstallButton_Click does
        /// nothing while it is null.
        /// </summary>
        private string? _gamePath;
        /// <summary>
        /// Folder searched for the config JSON and the legacy CSV, and handed to AssetsPatcher.
        /// </summary>
        private string _exeDirectory;

        private readonly GameDetector _gameDetector;
        private readonly CsvReader _csvReader;
        private readonly AssetsPatcher _assetsPatcher;

        public MainWindow()
        {
            InitializeComponent();

            // Environment.ProcessPath can be null, in which case the application base directory is
            // used instead.
            _exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            _gameDetector = new GameDetector();
            _csvReader = new CsvReader();
            _assetsPatcher = new AssetsPatcher(_exeDirectory);

            // The patcher raises these events from the Task.Run worker during install, so each
            // handler is marshalled onto the UI thread before it touches the log or progress bar.
            _assetsPatcher.OnLog += msg => Dispatcher.Invoke(() => Log(msg));
            _assetsPatcher.OnProgress += progress => Dispatcher.Invoke(() => ProgressBar.Value = progress);
        }

        /// <summary>
        /// One-way latch: once the disclaimer has reached the bottom, the checkbox stays enabled
        /// even if the user scrolls back up.
        /// </summary>
        private bool _disclaimerScrolledToBottom = false;

        /// <summary>
        /// Enables the agreement checkbox the first time the disclaimer is scrolled to within 10
        /// units of its end; for example, with ScrollableHeight 500 an offset of 490 or more counts
        /// as the bottom.
        /// </summary>
        private void DisclaimerScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as System.Windows.Controls.ScrollViewer;
            // ScrollChanged is also raised while the content is laid out; a sender that is not a
            // ScrollViewer is ignored.
            if (scrollViewer is null)
                return;

            // Check if scrolled to bottom
            if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 10 && !_disclaimerScrolledToBottom)
            {
                _disclaimerScrolledToBottom = true;
                AgreeCheckbox.IsEnabled = true;
                ScrollHintText.Text = "✓ Můžeš pokračovat";
                ScrollHintText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool, so only an explicit true enables Continue; unchecked and
        /// indeterminate both disable it.
        /// </summary>
        private void AgreeCheckbox_Changed(object sender, RoutedEventArgs e)
            => ContinueButton.IsEnabled = AgreeCheckbox.IsChecked == true;

        /// <summary>
        /// async void because it is an event handler; LoadConfigAndDetectGame catches its own
        /// exceptions, so none reach this await.
        /// </summary>
        private async void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            DisclaimerSection.Visibility = Visibility.Collapsed;
            InstallerSection.Visibility = Visibility.Visible;

            await LoadConfigAndDetectGame();
        }

        /// <summary>
        /// Loads the config, fills the game name, translation summary and log, then starts
        /// detection; each early return leaves Install disabled because only detection or Browse
        /// can enable it.
        /// </summary>
        private async Task LoadConfigAndDetectGame()
        {

            // Every .json beside the executable is a candidate except names starting with
            // "UnityFriend." (compared case-insensitively).
            var configFiles = Directory.GetFiles(_exeDirectory, "*.json")
                .Where(f => !Path.GetFileName(f).StartsWith("UnityFriend.", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (configFiles.Length == 0)
            {
                SetStatus("Chyba: Žádný config soubor nenalezen!", false);
                Log($"ERROR: Žádný .json soubor nenalezen v {_exeDirectory}");
                Log("Očekávám soubor jako 'Název hry.json' vygenerovaný z admin panelu.");
                return;
            }

            // With several candidates the first one Directory.GetFiles returns is used; that order
            // is not guaranteed, so the log warning below is the only sign another file was
            // skipped.
            var configPath = configFiles[0];
            var configName = Path.GetFileName(configPath);

            if (configFiles.Length > 1)
            {
                Log($"POZOR: Nalezeno více config souborů, používám: {configName}");
            }

            try
            {
                // Read on the UI thread's await, so the window stays responsive while the file
                // loads.
                var configJson = await File.ReadAllTextAsync(configPath);

                // Try to detect if this is a unified config (has "settings" property and "translations" or "files")
                _isUnifiedConfig = configJson.Contains("\"settings\"") && 
                                  (configJson.Contains("\"translations\"") || configJson.Contains("\"files\""));

                // The test is a plain substring search, so the quoted key names count wherever
                // they appear in the text, not only as top-level properties.
                if (_isUnifiedConfig)
                {
                    // Load as UnifiedConfig
                    _unifiedConfig = JsonConvert.DeserializeObject<UnifiedConfig>(configJson);
                    
                    // A unified config without a settings object cannot supply the name or install
                    // options, so loading stops here.
                    if (_unifiedConfig == null || _unifiedConfig.Settings == null)
                    {
                        SetStatus($"Chyba: Neplatný config {configName}!", false);
                        return;
                    }

                    // Convert to InstallConfig for compatibility
                    _config = _unifiedConfig.ToInstallConfig();

                    GameNameText.Text = _unifiedConfig.Settings.Name;
                    
                    // Detect if multi-file or single-file config
                    if (_unifiedConfig.IsMultiFile)
                    {
                        // IsMultiFile is expected to imply a non-null Files list, which the
                        // null-forgiving operator relies on here and below.
                        int fileCount = _unifiedConfig.Files!.Count;
                        int totalTranslations = _unifiedConfig.TotalTranslationCount;
                        TranslationInfoText.Text = $"Český překlad ({fileCount} souborů, {totalTranslations} textů)";
                    }
                    else
                    {
                        TranslationInfoText.Text = $"Český překlad ({_unifiedConfig.Translations.Count} textů)";
                    }

                    // Load Steam header image
                    if (int.TryParse(_config.Steam, out int steamAppId))
                    {
                        LoadSteamHeaderImage(steamAppId);
                    }

                    Log($"=== {_unifiedConfig.Settings.Name} ===");
                    
                    if (_unifiedConfig.IsMultiFile)
                    {
                        Log($"Formát configu: MULTI-FILE ({_unifiedConfig.Files!.Count} souborů)");
                        for (int i = 0; i < _unifiedConfig.Files.Count; i++)
                        {
                            var file = _unifiedConfig.Files[i];
                            // A file without a label is shown by its format name.
                            var fileLabel = file.Label ?? file.Format;
                            // A file entry with no translations list is counted as 0 texts instead
                            // of failing.
                            var transCount = file.Translations?.Count ?? 0;
                            Log($"  [{i + 1}] {fileLabel}: {file.TargetFile} ({file.Format}, {transCount} textů)");
                        }
                        Log($"Celkem překladů: {_unifiedConfig.TotalTranslationCount}");
                    }
                    else
                    {
                        Log($"Formát configu: UNIFIED (vše v jednom souboru)");
                        Log($"Formát lokalizace: {_config.Format}");
                        Log($"Cíl: {_config.Data}/{_config.Target}");
                        Log($"Překladů: {_unifiedConfig.Translations.Count}");
                    }
                    Log("");
                }
                else
                {
                    // LEGACY: Load as InstallConfig + CSV
                    _config = JsonConvert.DeserializeObject<InstallConfig>(configJson);
                    // DeserializeObject returns null for input such as a bare JSON null; that is
                    // reported as an invalid config.
                    if (_config == null)
                    {
                        SetStatus($"Chyba: Neplatný config {configName}!", false);
                        return;
                    }

                    GameNameText.Text = _config.Game;
                    TranslationInfoText.Text = $"Český překlad v{_config.Version}" +
                        (string.IsNullOrEmpty(_config.Author) ? "" : $" od {_config.Author}");

                    if (int.TryParse(_config.Steam, out int steamAppId))
                    {
                        LoadSteamHeaderImage(steamAppId);
                    }

                    Log($"=== {_config.Game} ===");
                    Log($"Formát configu: LEGACY (config + CSV)");
                    Log($"Formát lokalizace: {_config.Format}");
                    Log($"Cíl: {_config.Data}/{_config.Target}");

                    // Check that the CSV exists
                    var csvFile = Path.Combine(_exeDirectory, _config.Csv);
                    // A missing CSV stops before detection, so no game path is found and Install
                    // stays disabled.
                    if (!File.Exists(csvFile))
                    {
                        SetStatus($"Chyba: {_config.Csv} nenalezen!", false);
                        Log($"ERROR: Překlad nenalezen: {csvFile}");
                        return;
                    }
                    Log($"Překlad: {_config.Csv}");
                    Log("");
                }

                // Detect game
                await Task.Run(() => DetectGame());
            }
            catch (Exception ex)
            {
                SetStatus("Chyba při načítání configu!", false);
                Log($"ERROR: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on a worker thread (started with Task.Run), so every UI change is wrapped in
        /// Dispatcher.Invoke while the detector work stays off the UI thread.
        /// </summary>
        private void DetectGame()
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus("Hledám hru...", null);
                GamePathTextBox.Text = "Hledám...";
            });

            // Steam, GOG, exe and data-folder values come from _config, which for a unified config
            // is the converted settings.
            var detectionConfig = new GameDetectionConfig
            {
                SteamAppId = _config!.Steam,
                GogGameId = _config.Gog,
                ExeName = _config.Exe,
                DataFolder = _config.Data
            };

            // An exception from the detector propagates through the awaited Task.Run to the catch
            // in LoadConfigAndDetectGame.
            var result = _gameDetector.DetectGame(detectionConfig);

            if (result.Found && result.Path != null)
            {
                // Format auto-detection runs for legacy and single-file unified configs only; a
                // multi-file config keeps each file's own format and path. It runs before the UI
                // block below so that block checks the possibly rewritten Data and Target.
                if (!_isUnifiedConfig || !(_unifiedConfig?.IsMultiFile ?? false))
                {
                    AutoDetectFormat(result.Path);
                }
            }

            Dispatcher.Invoke(() =>
            {
                if (result.Found && result.Path != null)
                {
                    _gamePath = result.Path;
                    GamePathTextBox.Text = result.Path;
                    SetStatus($"Hra nalezena ({result.Source})", true);
                    Log($"Hra nalezena: {result.Path}");

                    // Multi-file mode: check all files exist
                    if (_isUnifiedConfig && _unifiedConfig != null && _unifiedConfig.IsMultiFile)
                    {
                        // A multi-file config is checked per file and skips the single data folder
                        // check that follows.
                        CheckMultiFileTargets(result.Path);
                        return;
                    }

                    // Single-file mode: check Data folder exists
                    var dataPath = _gameDetector.GetDataFolderPath(result.Path, _config.Data);
                    if (dataPath != null)
                    {
                        var targetFile = Path.Combine(dataPath, _config.Target);
                        // Install is enabled only when the target file itself exists, not merely
                        // the data folder.
                        if (File.Exists(targetFile))
                        {
                            Log($"Cílový soubor: OK");
                            InstallButton.IsEnabled = true;
                        }
                        else
                        {
                            SetStatus($"{_config.Target} nenalezen!", false);
                            Log($"ERROR: {targetFile} neexistuje");
                        }
                    }
                    else
                    {
                        SetStatus($"Složka {_config.Data} nenalezena!", false);
                        Log($"ERROR: Složka {_config.Data} nenalezena");
                    }
                }
                else
                {
                    // Clears the "searching" placeholder so the box is empty until Browse supplies
                    // a path.
                    GamePathTextBox.Text = "";
                    SetStatus("Hra nenalezena - vyberte ručně", false);
                    Log("Automatická detekce selhala");
                    Log("Klikni na 'Procházet' a vyber složku hry");
                }
            });
        }

        /// <summary>
        /// Multi-file mode: checks that each file's target exists under the game path; used after
        /// detection and after Browse.
        /// </summary>
        private void CheckMultiFileTargets(string gamePath)
        {
            // Called on the UI thread (inside the dispatcher block and from Browse), so it updates
            // controls directly.
            int foundFiles = 0;
            int missingFiles = 0;
            
            foreach (var file in _unifiedConfig!.Files!)
            {
                // A file without its own DataPath falls back to the config-level data folder.
                var fileDataPath = file.DataPath ?? _config!.Data;
                var targetFilePath = Path.Combine(gamePath, fileDataPath, file.TargetFile);
                
                if (File.Exists(targetFilePath))
                {
                    Log($"✓ {file.Label ?? file.Format}: {file.TargetFile}");
                    foundFiles++;
                }
                else
                {
                    Log($"✗ {file.Label ?? file.Format}: {targetFilePath} nenalezen");
                    missingFiles++;
                }
            }

            // Install is enabled when at least one target exists; missing ones are left for
            // InstallMultiFile to skip. For example, 2 found and 1 missing gives the status
            // "Nalezeno 2/3 souborů", and a config with no files ends in the error branch.
            if (foundFiles > 0)
            {
                InstallButton.IsEnabled = true;
                if (missingFiles > 0)
                {
                    SetStatus($"Nalezeno {foundFiles}/{foundFiles + missingFiles} souborů", true);
                }
                else
                {
                    SetStatus("Všechny soubory nalezeny", true);
                }
            }
            else
            {
                SetStatus("Žádný cílový soubor nenalezen!", false);
            }
        }

        /// <summary>
        /// Compares the format FormatDetector finds in the game folder with the config and, when a
        /// different supported format is found, rewrites _config.Format, Data and Target in place.
        /// Called from the detection worker and from Browse on the UI thread; Dispatcher.Invoke
        /// runs the logging synchronously in either case.
        /// </summary>
        private void AutoDetectFormat(string gamePath)
        {
            // When no base data folder is found, it is derived from the exe name, e.g. Exe
            // "Game.exe" gives "Game_Data".
            var baseDataFolder = FormatDetector.FindBaseDataFolder(gamePath)
                ?? Path.GetFileNameWithoutExtension(_config!.Exe) + "_Data";

            var detector = new FormatDetector();
            var detected = detector.DetectFormat(gamePath, baseDataFolder);

            // With no detection result the config's values are kept unchanged.
            if (detected == null)
            {
                Dispatcher.Invoke(() => Log("Auto-detekce: formát nezjištěn, používám config"));
                return;
            }

            Dispatcher.Invoke(() =>
            {
                Log("");
                Log("=== AUTO-DETEKCE FORMÁTU ===");
                // The P0 format prints the confidence as a whole percentage, e.g. 0.85 as 85 %.
                Log($"Detekováno: {detected.Format} (spolehlivost: {detected.Confidence:P0})");
                Log($"Důvod: {detected.Reason}");
            });

            // Case-insensitive match, so a config "I2" and a detected "i2" count as equal and Data
            // and Target are left as configured.
            if (detected.Format.Equals(_config!.Format, StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.Invoke(() => Log($"Formát odpovídá configu: {_config.Format}"));
                return;
            }

            if (FormatDetector.IsFormatSupported(detected.Format))
            {
                Dispatcher.Invoke(() =>
                {
                    Log($"Config: {_config.Format} -> Detekováno: {detected.Format}");
                    Log("Aktualizuji konfiguraci...");
                });

                _config.Format = detected.Format;

                // The new data path is the detected DataPath joined with ExtraPath when one is
                // given, e.g. "X_Data" plus "Sub" gives "X_Data\Sub".
                var newData = detected.DataPath;
                if (!string.IsNullOrEmpty(detected.ExtraPath))
                {
                    newData = Path.Combine(newData!, detected.ExtraPath);
                }
                _config.Data = newData;
                // Data and Target are replaced together, so later checks and the install point at
                // the detected file rather than the configured one.
                _config.Target = detected.TargetFile;
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    Log($"Hra používá: {detected.Format} (zatím nepodporovaný formát)");
                    Log($"Podporované formáty: i2, csv, json, tsv");
                    Log($"Config formát ({_config.Format}) ponechán");
                });
            }

            Dispatcher.Invoke(() => Log(""));
        }

        /// <summary>
        /// Lets the user pick the game folder by hand; the folder is accepted only if
        /// VerifyGamePath finds the config's exe there.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a loaded config there is no exe to look for, so Browse does nothing.
            if (_config == null)
                return;

            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = $"Vyber složku hry ({_config.Game})"
            };

            if (dialog.ShowDialog() == true)
            {
                var path = dialog.FolderName;
                if (_gameDetector.VerifyGamePath(path, _config.Exe))
                {
                    _gamePath = path;
                    GamePathTextBox.Text = path;
                    Log($"Vybráno: {path}");

                    // A multi-file config skips format auto-detection and checks each file's
                    // target, as after detection.
                    if (_isUnifiedConfig && _unifiedConfig != null && _unifiedConfig.IsMultiFile)
                    {
                        CheckMultiFileTargets(path);
                        return;
                    }

                    // Runs on the UI thread here, and may change _config.Data and Target before
                    // the checks below.
                    AutoDetectFormat(path);

                    var dataPath = _gameDetector.GetDataFolderPath(path, _config.Data);
                    // Install is enabled only when both the data folder and the target file exist;
                    // the two failure branches report which part is missing.
                    if (dataPath != null && File.Exists(Path.Combine(dataPath, _config.Target)))
                    {
                        SetStatus("Hra ověřena", true);
                        InstallButton.IsEnabled = true;
                    }
                    else if (dataPath != null)
                    {
                        SetStatus($"{_config.Target} nenalezen!", false);
                    }
                    else
                    {
                        SetStatus($"Složka {_config.Data} nenalezena!", false);
                    }
                }
                else
                {
                    SetStatus($"{_config.Exe} nenalezen!", false);
                    Log($"ERROR: {_config.Exe} nenalezen ve vybrané složce");
                }
            }
        }

        /// <summary>
        /// Install stays disabled after a successful install; only the failure paths turn it back
        /// on.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null || _gamePath == null)
                return;

            // Disabled before the work starts so a second click cannot begin another install while
            // this one runs.
            InstallButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.Value = 0;

            try
            {
                // Runs the file copying and patching off the UI thread; exceptions thrown there
                // resurface at this await.
                await Task.Run(() => InstallTranslation());
            }
            catch (Exception ex)
            {
                // After the await this handler is back on the UI thread, so controls are updated
                // directly.
                SetStatus("Instalace selhala!", false);
                Log($"ERROR: {ex.Message}");
                // As after a failed patch, the button is enabled again so the install can be retried.
                InstallButton.IsEnabled = true;
            }
            finally
            {
                // Hides the progress bar after both success and failure.
                Dispatcher.Invoke(() => ProgressBar.Visibility = Visibility.Collapsed);
            }
        }

        private void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            // An empty log is not copied, and the status is left unchanged.
            if (!string.IsNullOrEmpty(LogText.Text))
            {
                Clipboard.SetText(LogText.Text);
                SetStatus("Log zkopírován do schránky", true);
            }
        }

        /// <summary>
        /// Entry point of the worker thread; chooses the multi-file or single-file install by the
        /// same test used during detection.
        /// </summary>
        private void InstallTranslation()
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus("Instaluji překlad...", null);
                Log("");
                Log("=== INSTALACE ===");
            });

            // Check if multi-file config
            if (_isUnifiedConfig && _unifiedConfig != null && _unifiedConfig.IsMultiFile)
            {
                InstallMultiFile();
                return;
            }

            // Single-file mode
            InstallSingleFile();
        }

        /// <summary>
        /// Patches each file entry in turn; a missing target, a false result from PatchAssets or an
        /// exception counts as a failure for that file only and the loop moves on.
        /// </summary>
        private void InstallMultiFile()
        {
            // Each entry pairs a per-file install config with its translations.
            var files = _unifiedConfig!.ToFileEntries();
            int totalFiles = files.Count;
            int successCount = 0;
            int failCount = 0;

            Dispatcher.Invoke(() =>
            {
                Log($"Multi-file režim: {totalFiles} souborů k patchování");
                Log("");
            });

            for (int i = 0; i < totalFiles; i++)
            {
                var (fileConfig, translations) = files[i];
                // The label is taken from Files by the same index, so ToFileEntries must return
                // entries in the same order and count as Files.
                var label = _unifiedConfig.Files![i].Label ?? fileConfig.Format;

                // Dispatcher.Invoke waits for the lambda to finish, so the shared loop variable i
                // is read before the next iteration changes it.
                Dispatcher.Invoke(() =>
                {
                    Log($"━━━ Soubor {i + 1}/{totalFiles}: {label} ━━━");
                    Log($"Formát: {fileConfig.Format}");
                    Log($"Cíl: {fileConfig.Data}/{fileConfig.Target}");
                    Log($"Překladů: {translations.Count}");
                });

                try
                {
                    var dataPath = Path.Combine(_gamePath!, fileConfig.Data!);
                    var assetsPath = Path.Combine(dataPath, fileConfig.Target!);

                    // Checked again at install time because a file that was missing during
                    // detection did not block Install.
                    if (!File.Exists(assetsPath))
                    {
                        Dispatcher.Invoke(() => Log($"WARNING: Soubor {assetsPath} nenalezen, přeskakuji"));
                        failCount++;
                        // Skipping with continue also skips the blank separator line logged at the
                        // end of the iteration.
                        continue;
                    }

                    // Backup
                    if (fileConfig.Backup)
                    {
                        // The first install copies the original to "<target>.backup"; later
                        // installs restore from that backup first, so each patch starts from the
                        // backed-up file instead of an already patched one.
                        var backupPath = assetsPath + ".backup";
                        if (!File.Exists(backupPath))
                        {
                            Dispatcher.Invoke(() => Log("Vytvářím zálohu..."));
                            File.Copy(assetsPath, backupPath);
                        }
                        else
                        {
                            Dispatcher.Invoke(() => Log("Obnovuji ze zálohy..."));
                            File.Copy(backupPath, assetsPath, true);
                        }
                    }

                    // Patch
                    if (_assetsPatcher.PatchAssets(assetsPath, translations, fileConfig))
                    {
                        successCount++;
                        Dispatcher.Invoke(() => Log($"✓ {label} hotovo"));
                    }
                    else
                    {
                        failCount++;
                        Dispatcher.Invoke(() => Log($"✗ {label} selhalo"));
                    }
                }
                catch (Exception ex)
                {
                    failCount++;
                    Dispatcher.Invoke(() => Log($"ERROR [{label}]: {ex.Message}"));
                }

                Dispatcher.Invoke(() => Log(""));
            }

            // Summary
            Dispatcher.Invoke(() =>
            {
                Log($"━━━ SOUHRN ━━━");
                Log($"Úspěšně: {successCount}/{totalFiles}");
                if (failCount > 0)
                {
                    Log($"Selhalo: {failCount}/{totalFiles}");
                }

                // The install counts as done when at least one file was patched; for example, 2 of
                // 3 succeeding shows a warning box mentioning the 1 failure.
                if (successCount > 0)
                {
                    SetStatus($"Překlad nainstalován! ({successCount}/{totalFiles} souborů)", true);
                    Log("");
                    Log("════════════════════════════════");
                    Log("   HOTOVO! Můžeš spustit hru.");
                    Log("════════════════════════════════");
                    MessageBox.Show(
                        failCount > 0
                            ? $"Překlad nainstalován ({successCount}/{totalFiles} souborů).\n\n{failCount} souborů se nepodařilo patchnout - zkontroluj log."
                            : "Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.",
                        "Hotovo",
                        MessageBoxButton.OK,
                        failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Instalace selhala!", false);
                    // When no file was patched, Install is enabled again so the user can retry.
                    InstallButton.IsEnabled = true;
                }
            });
        }

        /// <summary>
        /// Patches the one target named by _config, taking translations from a unified config when
        /// loaded, otherwise from the CSV.
        /// </summary>
        private void InstallSingleFile()
        {
            // Backup original file
            var assetsFile = _config!.Target!;
            var dataPath = Path.Combine(_gamePath!, _config.Data!);
            // Unlike the multi-file path there is no existence check; a missing target makes
            // File.Copy or the patcher throw, and InstallButton_Click reports it.
            var assetsPath = Path.Combine(dataPath, assetsFile);

            if (_config.Backup)
            {
                // Same backup and restore rule as in the multi-file install.
                var backupPath = assetsPath + ".backup";
                if (!File.Exists(backupPath))
                {
                    Dispatcher.Invoke(() => Log("Vytvářím zálohu..."));
                    File.Copy(assetsPath, backupPath);
                }
                else
                {
                    Dispatcher.Invoke(() => Log("Obnovuji ze zálohy..."));
                    File.Copy(backupPath, assetsPath, true);
                }
            }

            // Get translations: from unified config OR CSV file
            List<CsvReader.TranslationEntry> translations;
            
            if (_isUnifiedConfig && _unifiedConfig != null)
            {
                Dispatcher.Invoke(() => Log($"Načítám překlady z unified configu..."));
                translations = _unifiedConfig.ToTranslationEntries();
            }
            else
            {
                // Legacy: load from CSV
                var csvPath = Path.Combine(_exeDirectory, _config.Csv!);
                Dispatcher.Invoke(() => Log($"Načítám překlady z CSV..."));
                // Fixed CSV layout for legacy configs: a header row, then key, original and
                // translated text in columns 0, 1 and 2, comma separated, read as UTF-8.
                var translationConfig = new TranslationConfig
                {
                    HasHeader = true,
                    KeyColumn = 0,
                    OriginalColumn = 1,
                    TranslatedColumn = 2,
                    Delimiter = ",",
                    Encoding = "utf-8"
                };
                translations = _csvReader.ReadTranslations(csvPath, translationConfig);
            }

            Dispatcher.Invoke(() => Log($"Načteno {translations.Count} překladů"));
            Dispatcher.Invoke(() => Log(""));

            // Patch assets
            bool success = _assetsPatcher.PatchAssets(assetsPath, translations, _config);

            Dispatcher.Invoke(() =>
            {
                if (success)
                {
                    SetStatus("Překlad nainstalován!", true);
                    Log("");
                    Log("════════════════════════════════");
                    Log("   HOTOVO! Můžeš spustit hru.");
                    Log("════════════════════════════════");
                    MessageBox.Show("Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.", "Hotovo",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Instalace selhala!", false);
                    InstallButton.IsEnabled = true;
                }
            });
        }

        /// <summary>
        /// Shows the game's header image from Steam's public CDN for the given app id.
        /// </summary>
        private void LoadSteamHeaderImage(int? steamAppId)
        {
            // No id or an id of 0 leaves the header image unset.
            if (!steamAppId.HasValue || steamAppId.Value == 0)
                return;

            try
            {
                var headerUrl = $"https://cdn.cloudflare.steamstatic.com/steam/apps/{steamAppId}/header.jpg";

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(headerUrl, UriKind.Absolute);
                // OnLoad makes WPF read the whole image when it loads instead of keeping the
                // source open.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                GameHeaderImage.Source = bitmap;
            }
            catch (Exception ex)
            {
                Log($"Nepodařilo se načíst obrázek hry: {ex.Message}");
            }
        }

        /// <summary>
        /// Tri-state indicator: true for success, false for failure and null for work in progress
        /// such as searching or installing, each with its own brush.
        /// </summary>
        private void SetStatus(string text, bool? success)
        {
            StatusText.Text = text;
            StatusIndicator.Fill = success switch
            {
                true => new SolidColorBrush(Color.FromRgb(0, 200, 83)),
                false => new SolidColorBrush(Color.FromRgb(255, 82, 82)),
                null => new SolidColorBrush(Color.FromRgb(255, 193, 7))
            };
        }

        /// <summary>
        /// Must run on the UI thread; worker code reaches it only through Dispatcher.Invoke.
        /// </summary>
        private void Log(string message)
        {
            LogText.AppendText(message + "\n");
            // Keeps the newest line visible as the log grows.
            LogText.ScrollToEnd();
        }
    }
}
