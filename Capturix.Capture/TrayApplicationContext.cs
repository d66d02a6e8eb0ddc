/*
 * Runs a Windows tray icon whose menu, left click and global hotkeys start screenshot, scrolling,
 * OCR and recording captures, and whose menu changes settings and the save folder. Every capture
 * path first claims the shared _capturing flag, so only one selection or grab runs at a time.
 * Screen grabs go through RunCaptureAsync and then SaveAndOpenAsync, which owns and disposes the
 * bitmap. OCR and recording release the flag early so another capture can start while they finish.
 * Settings are reloaded from disk each time the menu opens, and every change is written back
 * through AppSettings.Update.
 */
using System.Diagnostics;
using Capturix.Common;
using Capturix.Common.Ipc;
using Capturix.Common.Storage;
using Capturix.Core.Capture;
using Capturix.Core.Hotkeys;
using Capturix.Core.Interop;
using Capturix.Core.Recording;
using Capturix.Core.Storage;

namespace Capturix.Capture;

/// <summary>Aplicación de bandeja: icono junto al reloj, menú y atajos globales.</summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Replaced with the result of every load or update, so handlers always read the latest saved
    /// values.
    /// </summary>
    private AppSettings _settings;
    private readonly NotifyIcon _tray;
    private readonly HotkeyWindow _hotkeys = new();
    private readonly Icon _icon;
    /// <summary>
    /// Points at the current save folder; it is swapped for a new store when the user picks another
    /// location.
    /// </summary>
    private CaptureStore _store;
    /// <summary>
    /// Assigned by BuildMenu, which the constructor calls before anything reads it.
    /// </summary>
    private ToolStripMenuItem _themeMenu = null!;
    private ToolStripMenuItem _storageMenu = null!;
    /// <summary>
    /// True while RefreshMenu sets toggle checkmarks, so their CheckedChanged handlers do not write
    /// those values back to disk.
    /// </summary>
    private bool _refreshingMenu;
    /// <summary>
    /// Menu and tray-click actions wait this long before grabbing the screen, giving the menu time
    /// to close; hotkeys pass 0 instead.
    /// </summary>
    private const int MenuCloseDelayMs = 250;
    /// <summary>
    /// Guard shared by all capture kinds: a new request is dropped while it is set. Its owner
    /// clears it, or hands it off early, as OCR and recording do.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// Set by image saves and finished recordings; the balloon click opens or reveals this file.
    /// </summary>
    private string? _lastSavedPath;
    /// <summary>
    /// True when the last balloon came from OCR, which saves no file, so clicking it must not open
    /// the previous capture.
    /// </summary>
    private bool _lastBalloonWasText;
    /// <summary>
    /// Non-null while a recording runs; a second recording command stops it instead of starting
    /// another.
    /// </summary>
    private RecordingSession? _recording;
    /// <summary>
    /// Each toggle item with its getter, so RefreshMenu can re-sync checkmarks from freshly loaded
    /// settings.
    /// </summary>
    private readonly List<(ToolStripMenuItem Item, Func<AppSettings, bool> Get)> _toggles = [];

    public TrayApplicationContext()
    {
        _icon = AppIcon.Create();
        // The loaded settings are saved back straight away, before the store is built from the
        // resolved library folder.
        _settings = AppSettings.Load();
        _settings.Save();
        _store = new CaptureStore(_settings.ResolvedLibraryFolder);

        _tray = new NotifyIcon
        {
            Icon = _icon,
            Text = "Capturix",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _tray.MouseClick += (_, e) =>
        {
            // Only the left button captures; the right button is left to show the context menu.
            if (e.Button == MouseButtons.Left) _ = CaptureRegionAsync(MenuCloseDelayMs);
        };
        // OCR balloons have no saved file behind them, so their click is ignored.
        _tray.BalloonTipClicked += (_, _) => { if (!_lastBalloonWasText) OpenOrRevealLastCapture(); };

        RegisterHotkeys();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        // Each command shows its configured hotkey text next to the label; the text is display
        // only, and hotkeys are registered separately.
        menu.Items.Add(Command("Capturar región", _settings.HotkeyRegion, (_, _) => { _ = CaptureRegionAsync(MenuCloseDelayMs); }));
        menu.Items.Add(Command("Pantalla completa", _settings.HotkeyFullScreen, (_, _) => { _ = CaptureFullScreenAsync(MenuCloseDelayMs); }));
        menu.Items.Add(Command("Ventana activa", _settings.HotkeyActiveWindow, (_, _) => { _ = CaptureActiveWindowAsync(MenuCloseDelayMs); }));
        menu.Items.Add(Command("Captura con desplazamiento", _settings.HotkeyScrolling, (_, _) => { _ = CaptureScrollingAsync(MenuCloseDelayMs); }));
        menu.Items.Add(Command("Capturar texto (OCR)", _settings.HotkeyCaptureText, (_, _) => { _ = CaptureTextAsync(MenuCloseDelayMs); }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Command("Grabar vídeo (MP4)", _settings.HotkeyRecordVideo, (_, _) => { _ = ToggleRecordingAsync(RecordingFormat.Mp4, MenuCloseDelayMs); }));
        menu.Items.Add(Command("Grabar GIF animado", _settings.HotkeyRecordGif, (_, _) => { _ = ToggleRecordingAsync(RecordingFormat.Gif, MenuCloseDelayMs); }));
        menu.Items.Add(MakeToggle("Grabar sonido del sistema", s => s.RecordSystemAudio, (s, v) => s.RecordSystemAudio = v));
        menu.Items.Add(MakeToggle("Grabar micrófono", s => s.RecordMicrophone, (s, v) => s.RecordMicrophone = v));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Abrir editor", null, (_, _) => TryOpenEditor());
        menu.Items.Add("Abrir carpeta de capturas", null, (_, _) => OpenLibraryFolder());

        _storageMenu = new ToolStripMenuItem("Guardar capturas en");
        // Placeholder only; RefreshMenu rebuilds this submenu every time the menu opens.
        _storageMenu.DropDownItems.Add("(cargando)");
        _storageMenu.DropDown.ShowItemToolTips = true;
        menu.Items.Add(_storageMenu);

        _themeMenu = new ToolStripMenuItem("Tema");
        foreach (var mode in ThemeMode.All)
        {
            // The mode string is kept in Tag so RefreshMenu can check the item that matches the
            // saved theme.
            var item = new ToolStripMenuItem(mode == ThemeMode.System ? "Sistema (sigue a Windows)" : ThemeMode.DisplayName(mode))
            {
                Tag = mode
            };
            // Only saves the theme; checkmarks and menu colors are updated the next time the menu
            // opens.
            item.Click += (_, _) => _settings = AppSettings.Update(s => s.Theme = mode);
            _themeMenu.DropDownItems.Add(item);
        }
        menu.Items.Add(_themeMenu);

        menu.Items.Add("Editar ajustes (settings.json)", null, (_, _) => OpenSettingsFile());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Salir", null, (_, _) => ExitThread());

        // Rebuilds dynamic state on every opening rather than keeping the menu in sync as things
        // change.
        menu.Opening += (_, _) => RefreshMenu(menu);
        MenuTheme.Apply(menu, ThemeMode.IsDark(_settings.Theme));
        return menu;
    }

    private static ToolStripMenuItem Command(string text, string hotkey, EventHandler onClick) =>
        new(text, null, onClick) { ShortcutKeyDisplayString = hotkey };

    private void RefreshMenu(ContextMenuStrip menu)
    {
        // Re-lee los ajustes al abrir el menú: un cambio hecho fuera de la bandeja
        // se refleja aquí.
        _settings = AppSettings.Load();

        _refreshingMenu = true;
        // Setting Checked raises CheckedChanged, so the flag around this loop stops a reload from
        // being saved again.
        foreach (var (item, get) in _toggles) item.Checked = get(_settings);
        _refreshingMenu = false;
        foreach (ToolStripMenuItem item in _themeMenu.DropDownItems)
            item.Checked = (string?)item.Tag == _settings.Theme;

        // Destinos de guardado y, al final, la ubicación actual.
        _storageMenu.DropDownItems.Clear();
        // Targets are listed in the order StorageLocations returns them, followed by a disabled
        // line that shows the active folder.
        foreach (var target in StorageLocations.GetTargets(_settings.LibraryFolder))
            _storageMenu.DropDownItems.Add(MakeStorageItem(target));
        _storageMenu.DropDownItems.Add(new ToolStripSeparator());
        var currentProvider = StorageLocations.SyncProviderOf(_store.Folder);
        // Three states: no provider gives "solo en este equipo", a provider without a warning "se
        // sincroniza con X", and a provider with a warning "X sin sesión iniciada".
        var currentTag = currentProvider is null ? "solo en este equipo" :
            StorageLocations.SyncWarningFor(_store.Folder) is null ? $"se sincroniza con {currentProvider}" : $"{currentProvider} sin sesión iniciada";
        _storageMenu.DropDownItems.Add(new ToolStripMenuItem($"Ahora: {_store.Folder} ({currentTag})") { Enabled = false });

        MenuTheme.Apply(menu, ThemeMode.IsDark(_settings.Theme));
    }

    private ToolStripMenuItem MakeStorageItem(StorageTarget target)
    {
        // Example: an unavailable OneDrive target reads "OneDrive (no está instalado)". An
        // available custom target at D:\Caps reads "Otra carpeta: D:\Caps…". Any other target
        // reads "DisplayName — Folder".
        var label = (target.Kind is SaveLocation.OneDrive or SaveLocation.GoogleDrive && !target.IsAvailable)
            ? target.Kind == SaveLocation.OneDrive
                ? "OneDrive (no está instalado)"
                : "Google Drive (instala Google Drive para escritorio)"
            : target.Kind == SaveLocation.Custom
                ? target.IsAvailable ? $"Otra carpeta: {target.Folder}…" : "Otra carpeta…"
                : $"{target.DisplayName} — {target.Folder}";
        if (target.Warning is not null) label += "  ⚠ sin sesión iniciada";

        // Checked compares the target kind with the saved SaveLocation string, so exactly the
        // configured kind is ticked.
        var item = new ToolStripMenuItem(label)
        {
            ToolTipText = target.Warning,
            Checked = target.Kind == _settings.SaveLocation,
            // Ubicaciones sin la app instalada se muestran deshabilitadas — explican
            // de un vistazo qué se puede activar. "Carpeta propia" siempre se deja elegir.
            Enabled = target.IsAvailable || target.Kind == SaveLocation.Custom
        };
        item.Click += (_, _) =>
        {
            // A custom target first asks for a folder; every other kind resolves its own folder,
            // so no custom path is passed.
            if (target.Kind == SaveLocation.Custom) _ = ChooseCustomFolderAsync();
            else _ = ChangeSaveLocationAsync(target.Kind, null);
        };
        return item;
    }

    private async Task ChooseCustomFolderAsync()
    {
        // The dialog opens on the current folder and is disposed when the method returns.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Carpeta donde guardar las capturas",
            SelectedPath = _store.Folder
        };
        // Cancelling the dialog leaves the settings untouched.
        if (dialog.ShowDialog() == DialogResult.OK)
            await ChangeSaveLocationAsync(SaveLocation.Custom, dialog.SelectedPath);
    }

    /// <summary>
    /// Cambia dónde se guardan las capturas nuevas. Si ya había capturas en la
    /// anterior, pregunta si moverlas a la nueva.
    /// </summary>
    private async Task ChangeSaveLocationAsync(string kind, string? customFolder)
    {
        var oldFolder = _store.Folder;
        // With no explicit custom folder, the saved LibraryFolder is passed to Resolve.
        var newFolder = StorageLocations.Resolve(kind, customFolder ?? _settings.LibraryFolder);
        // Both paths are made absolute, stripped of any trailing separator and compared without
        // regard to case. For example, "C:\Caps\" and "c:\caps" count as the same folder, so no
        // move is offered.
        var sameFolder = string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(oldFolder)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(newFolder)),
            StringComparison.OrdinalIgnoreCase);
        var moveAll = false;
        // When the folder does not change, an empty list skips the move question.
        var existing = sameFolder ? Array.Empty<string>() : LibraryMover.CapturesIn(oldFolder);
        if (existing.Count > 0)
        {
            var answer = MessageBox.Show(
                $"Hay {existing.Count} capturas en:\n{oldFolder}\n\n" +
                $"¿Quieres moverlas a la nueva ubicación?\n{newFolder}\n\n" +
                $"Sí: moverlas.   No: dejarlas donde están.   Cancelar: no cambiar nada.",
                "Capturix — ubicación de las capturas", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel returns before anything is written, so neither settings nor store change.
            if (answer == DialogResult.Cancel) return;
            moveAll = answer == DialogResult.Yes;
        }

        try
        {
            // Settings and store are switched before any files move, so captures taken during the
            // move already go to the new folder.
            _settings = AppSettings.Update(s =>
            {
                s.SaveLocation = kind;
                if (customFolder is not null) s.LibraryFolder = customFolder;
            });
            _store = new CaptureStore(newFolder);
            Log.Info($"Ubicación de capturas: {kind} → {newFolder}");

            // The sync warning, if there is one, takes priority; otherwise the text says whether a
            // sync app will upload the files or they stay local.
            var where = StorageLocations.SyncWarningFor(newFolder) ??
                        (StorageLocations.SyncProviderOf(newFolder) is { } provider ? $"La app de {provider} las subirá a la nube." : "Se quedan solo en este equipo.");

            // Mover va en segundo plano para no bloquear la bandeja.
            if (moveAll)
            {
                // Runs on the thread pool; the tuple gives the count moved and the list of files
                // that failed, and any failure turns the balloon into a warning.
                var (moved, failed) = await Task.Run(() => LibraryMover.MoveAll(oldFolder, newFolder));
                ShowBalloon(5000, "Capturas movidas",
                    $"{moved} movidas a {newFolder}" + (failed.Count > 0 ? $" ({failed.Count} no se pudieron mover)" : "") + "\n" + where,
                    failed.Count > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info);
                return;
            }
            ShowBalloon(4000, "Ubicación cambiada", $"Las capturas nuevas se guardarán en {newFolder}\n{where}", ToolTipIcon.Info);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("No se pudo cambiar la ubicación de las capturas", ex);
            ShowBalloon(5000, "Capturix — error", ex.Message, ToolTipIcon.Error);
        }
    }

    private ToolStripMenuItem MakeToggle(string text, Func<AppSettings, bool> get, Action<AppSettings, bool> set)
    {
        // CheckOnClick flips the checkmark itself, and the handler saves the new state through the
        // setter.
        var item = new ToolStripMenuItem(text) { Checked = get(_settings), CheckOnClick = true };
        // The setter runs inside Update, and the returned settings replace the cached copy.
        item.CheckedChanged += (_, _) => { if (!_refreshingMenu) _settings = AppSettings.Update(s => set(s, item.Checked)); };
        _toggles.Add((item, get));
        return item;
    }

    private void RegisterHotkeys()
    {
        // Failures are collected so that one balloon lists every hotkey that could not be
        // registered, rather than one balloon per hotkey.
        var failed = new List<string>();

        TryRegister(_settings.HotkeyRegion, () => { _ = CaptureRegionAsync(0); }, failed);
        TryRegister(_settings.HotkeyFullScreen, () => { _ = CaptureFullScreenAsync(0); }, failed);
        TryRegister(_settings.HotkeyActiveWindow, () => { _ = CaptureActiveWindowAsync(0); }, failed);
        TryRegister(_settings.HotkeyScrolling, () => { _ = CaptureScrollingAsync(0); }, failed);
        TryRegister(_settings.HotkeyCaptureText, () => { _ = CaptureTextAsync(0); }, failed);
        TryRegister(_settings.HotkeyRecordVideo, () => { _ = ToggleRecordingAsync(RecordingFormat.Mp4, 0); }, failed);
        TryRegister(_settings.HotkeyRecordGif, () => { _ = ToggleRecordingAsync(RecordingFormat.Gif, 0); }, failed);

        if (failed.Count > 0)
            ShowBalloon(5000, "Capturix", $"No se pudieron registrar estos atajos (otra aplicación los usa o son inválidos): {string.Join(", ", failed)}", ToolTipIcon.Warning);
    }

    private void TryRegister(string text, Action handler, List<string> failed)
    {
        // If parsing fails, Register is never called, and the text counts as failed just like a
        // hotkey already in use.
        var ok = HotkeyBinding.TryParse(text, out var binding) && _hotkeys.Register(binding, handler);
        Log.Info($"Atajo {text}: {(ok ? "registrado" : "NO registrado")}");
        if (!ok) failed.Add(text);
    }

    private Task CaptureRegionAsync(int delayMs) =>
        RunCaptureAsync(delayMs, () =>
        {
            // Null means the user cancelled the overlay, which RunCaptureAsync logs as a
            // cancellation.
            if (SelectArea() is not { } sel) return null;
            var (full, screenFull, screenRect, window) = sel;
            using (full)
            {
                // Converts desktop coordinates to bitmap coordinates. With a virtual screen
                // starting at (-1920, 0), a selection at (-1800, 100) becomes (120, 100) in the
                // image.
                screenRect.Offset(-screenFull.X, -screenFull.Y); // coordenadas dentro de "full"
                // The label names the window only when the selection matched one exactly.
                return new CaptureResult(ScreenCapture.Crop(full, screenRect), window is null ? "Región" : $"Ventana: {window.Title}");
            }
        });

    /// <summary>
    /// Superposición de selección sobre el escritorio virtual, con la ventana
    /// activa resaltada. Devuelve (imagen, escritorio virtual, rectángulo
    /// seleccionado en coordenadas de escritorio, ventana o null) o null si se cancela.
    /// </summary>
    private static (Bitmap Image, Rectangle ScreenFull, Rectangle ScreenRect, WindowInfo? Window)? SelectArea()
    {
        // The desktop is grabbed before the overlay appears, so the overlay shows a frozen image
        // of what was on screen.
        var screenFull = ScreenCapture.VirtualScreen;
        var windows = WindowEnumerator.GetVisibleWindows();
        var image = ScreenCapture.CaptureVirtualScreen();
        using var overlay = new RegionSelectorForm(image, screenFull, windows);
        // On cancel the snapshot is disposed here; on success its ownership passes to the caller.
        if (overlay.ShowDialog() != DialogResult.OK)
        {
            image.Dispose();
            return null;
        }
        var screenRect = overlay.SelectedScreenRect;
        // A window matches only if its bounds, clipped to the virtual screen, equal the selected
        // rectangle exactly; any other selection has no window.
        var window = windows.FirstOrDefault(w => Rectangle.Intersect(w.Bounds, screenFull) == screenRect);
        return (image, screenFull, screenRect, window);
    }

    private Task CaptureScrollingAsync(int delayMs) =>
        RunCaptureAsync(delayMs, async () =>
        {
            if (SelectArea() is not { } selection) return null;
            // Only the rectangle is needed; the scrolling capture grabs the live screen itself.
            selection.Image.Dispose();
            using var status = new ScrollStatusForm(selection.ScreenRect);
            status.Show();
            // The Progress is created on the UI thread, so status updates from the capture are
            // posted back to the form on that thread.
            var progress = new Progress<string>(status.SetStatus);
            var image = await new ScrollingCapture().RunAsync(selection.ScreenRect, progress);
            var source = selection.Window is null ? "Desplazamiento" : $"Desplazamiento: {selection.Window.Title}";
            // The status form is disposed when this lambda returns, after the stitched image is
            // ready.
            return new CaptureResult(image, source);
        });

    /// <summary>
    /// OCR sobre una zona de la pantalla — nada se guarda en disco, el texto va
    /// al portapapeles.
    /// </summary>
    private async Task CaptureTextAsync(int delayMs)
    {
        // Shares the guard with image captures, so OCR cannot start while another capture is
        // selecting or grabbing.
        if (_capturing) return;
        _capturing = true;
        // Tracks whether this call still owns _capturing, so finally clears only a guard it holds.
        var holdsGuard = true;
        Bitmap? image = null;
        try
        {
            if (delayMs > 0) await Task.Delay(delayMs);
            if (SelectArea() is not { } selection) { Log.Info("Captura de texto cancelada"); return; }
            // The full snapshot is disposed as soon as the crop is taken; only the cropped bitmap
            // stays alive for OCR.
            using (selection.Image)
            {
                var rect = selection.ScreenRect;
                rect.Offset(-selection.ScreenFull.X, -selection.ScreenFull.Y);
                image = ScreenCapture.Crop(selection.Image, rect);
            }
            // The guard is released as soon as the crop exists, so a new capture can start while
            // OCR is still running. From then on it belongs to that capture, not to this one.
            _capturing = holdsGuard = false; // el OCR va en segundo plano; no bloquea la captura

            // The timing covers recognition only, not the selection.
            var sw = Stopwatch.StartNew();
            var outcome = await BitmapOcr.RecognizeAsync(image);
            Log.Info($"OCR de {image.Width}x{image.Height}: {outcome.Lines.Count} líneas, idioma {outcome.Language}, {sw.ElapsedMilliseconds} ms");
            // An empty result shows a warning, and the clipboard is left unchanged.
            if (outcome.Lines.Count == 0)
            {
                ShowTextBalloon("Texto: nada encontrado", "No se reconoció texto en la zona seleccionada.", ToolTipIcon.Warning);
                return;
            }

            Clipboard.SetText(outcome.Text);
            // The preview is capped at 180 characters: a 500-character result shows its first 180
            // characters followed by "…".
            var preview = outcome.Text.Length > 180 ? outcome.Text[..180] + "…" : outcome.Text;
            ShowTextBalloon($"Texto copiado ({outcome.Lines.Count} líneas)", preview, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("La captura de texto falló", ex);
            ShowTextBalloon("Capturix — error de OCR", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // The cropped image is disposed on every path, including errors and an empty result.
            if (holdsGuard) _capturing = false;
            image?.Dispose();
        }
    }

    private void ShowTextBalloon(string title, string text, ToolTipIcon icon)
    {
        // Marks the balloon as text-only so a click on it does nothing.
        _tray.ShowBalloonTip(4000, title, text, icon);
        _lastBalloonWasText = true;
    }

    private void ShowBalloon(int timeoutMs, string title, string text, ToolTipIcon icon)
    {
        // Clears the text flag, so clicking this balloon opens or reveals _lastSavedPath.
        _tray.ShowBalloonTip(timeoutMs, title, text, icon);
        _lastBalloonWasText = false;
    }

    private Task CaptureFullScreenAsync(int delayMs) =>
        RunCaptureAsync(delayMs, () => _settings.FullScreenMode == "cursor"
            ? new CaptureResult(ScreenCapture.CaptureMonitorUnderCursor(), "Monitor")
            : new CaptureResult(ScreenCapture.CaptureVirtualScreen(), "Pantalla completa"));

    private Task CaptureActiveWindowAsync(int delayMs) =>
        RunCaptureAsync(delayMs, () =>
        {
            // The foreground window is read after the delay, so it is the window active at capture
            // time.
            var title = Native.GetWindowTitle(Native.GetForegroundWindow());
            return new CaptureResult(ScreenCapture.CaptureForegroundWindow(), $"Ventana: {title}");
        });

    private Task RunCaptureAsync(int delayMs, Func<CaptureResult?> capture) =>
        RunCaptureAsync(delayMs, () => Task.FromResult(capture()));

    private async Task RunCaptureAsync(int delayMs, Func<Task<CaptureResult?>> capture)
    {
        // A request made while another capture holds the guard is silently dropped.
        if (_capturing) return;
        _capturing = true;
        CaptureResult? result = null;
        try
        {
            if (delayMs > 0) await Task.Delay(delayMs);
            var sw = Stopwatch.StartNew();
            result = await capture();
            // Returning from inside try still runs finally, so the guard is released and nothing
            // is saved.
            if (result is null) { Log.Info("Captura cancelada"); return; } // cancelada por el usuario
            Log.Info($"Captura de {result.Image.Width}x{result.Image.Height} ({result.Source}) en {sw.ElapsedMilliseconds} ms");

            // A copy: Mono's clipboard keeps the image it is given, and this one is disposed after saving.
            if (_settings.CopyToClipboard) Clipboard.SetImage(new Bitmap(result.Image));
        }
        catch (Exception ex)
        {
            // On failure this method disposes the image itself, because SaveAndOpenAsync is never
            // reached.
            result?.Image.Dispose();
            Log.Error("La captura falló", ex);
            ShowBalloon(5000, "Capturix — error", ex.Message, ToolTipIcon.Error);
            return;
        }
        finally
        {
            // The guard is released before saving, so a new capture can start while the file is
            // written.
            _capturing = false;
        }

        // Se guarda después de liberar la captura en curso.
        await SaveAndOpenAsync(result);
    }

    private async Task SaveAndOpenAsync(CaptureResult result)
    {
        // This method owns the image from here on and disposes it in finally, whether saving
        // succeeds or fails.
        var image = result.Image;
        try
        {
            // Guardar en segundo plano sin bloquear la bandeja.
            var sw = Stopwatch.StartNew();
            // Runs on the thread pool; it reads the store and the PNG-copy setting as they are
            // when the save starts.
            var path = await Task.Run(() => _store.SaveCapture(image, result.Source, _settings.SavePngCopy));
            _lastSavedPath = path;
            Log.Info($"Guardada {path} en {sw.ElapsedMilliseconds} ms");

            // When the editor opens, the notification is skipped; if it cannot be opened, the
            // balloon is shown instead.
            if (_settings.OpenEditorAfterCapture && TryOpenEditor(path)) return;

            if (_settings.ShowNotification)
                ShowBalloon(3000, "Captura guardada", $"{image.Width} × {image.Height} — {Path.GetFileName(path)}\nHaz clic para verla.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("No se pudo guardar la captura", ex);
            ShowBalloon(5000, "Capturix — error al guardar", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            image.Dispose();
        }
    }

    /// <summary>
    /// The editor is expected next to this executable.
    /// </summary>
    private static string EditorPath => Path.Combine(AppContext.BaseDirectory, "Capturix.Editor.exe");

    /// <param name="path">
    /// Archivo a abrir. Si el editor ya está abierto, se le pasa la ruta por IPC;
    /// si no, se arranca con ella.
    /// </param>
    private static bool TryOpenEditor(string? path = null)
    {
        // -1 lets any process take the foreground, so an editor that is already running can come
        // to the front when it gets the path.
        Native.AllowSetForegroundWindow(-1); // que el editor pueda traerse al frente si vive
        // A running editor receives the path over the pipe; with no path, an empty string is sent.
        if (EditorPipe.TrySend(path ?? "")) return true;

        // Returns false only when no running editor answered and the executable is missing.
        if (!File.Exists(EditorPath)) { Log.Error($"No se encontró el editor en {EditorPath}", null); return false; }
        var startInfo = new ProcessStartInfo(EditorPath) { UseShellExecute = false };
        if (path is not null) startInfo.ArgumentList.Add(path);
        Process.Start(startInfo);
        return true;
    }

    private void OpenOrRevealLastCapture()
    {
        // Does nothing when nothing has been saved yet or the file has since been moved or
        // deleted.
        if (_lastSavedPath is not { } path || !File.Exists(path)) return;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Videos and GIFs open in their default app; images are selected in an Explorer window
        // instead.
        if (ext is ".mp4" or ".gif") Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>Alterna: la primera pulsación arranca (con cuenta atrás), la segunda para.</summary>
    private async Task ToggleRecordingAsync(RecordingFormat format, int delayMs)
    {
        // A second command during a recording stops it. The first call, still awaiting Completion,
        // then shows the result and cleans up.
        if (_recording is not null) { await _recording.StopAsync(); return; }
        if (_capturing) return;
        _capturing = true;
        RecordingSession? session = null;
        try
        {
            if (delayMs > 0) await Task.Delay(delayMs);
            if (SelectArea() is not { } selection) return;
            selection.Image.Dispose(); // la superposición solo era para escoger zona
            // The file name is reserved in the current store before recording starts, so a later
            // change of location does not affect this recording.
            var path = _store.NextRecordingPath(format == RecordingFormat.Mp4 ? ".mp4" : ".gif");
            var fps = format == RecordingFormat.Mp4 ? _settings.VideoFps : _settings.GifFps;
            session = new RecordingSession(selection.ScreenRect, format, path, fps,
                _settings.RecordCursor, _settings.RecordSystemAudio, _settings.RecordMicrophone);
            _recording = session;
            // The guard is handed back once the session exists, so screenshots can be taken while
            // recording.
            _capturing = false;
            session.Begin();

            // Completes with the saved path, or null if the countdown was cancelled.
            var saved = await session.Completion;
            if (saved is null) { Log.Info("Grabación cancelada durante la cuenta atrás"); return; }
            _lastSavedPath = saved;
            // Size in megabytes: a file of 3,145,728 bytes shows "3.0 MB".
            var mb = new FileInfo(saved).Length / 1024.0 / 1024.0;
            ShowBalloon(4000, format == RecordingFormat.Mp4 ? "Vídeo guardado" : "GIF guardado",
                $"{Path.GetFileName(saved)} — {mb:0.0} MB\nHaz clic para abrirlo.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error("La grabación falló", ex);
            ShowBalloon(5000, "Capturix — error al grabar", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // Once the session exists the guard was released and may belong to a newer capture.
            if (session is null) _capturing = false;
            // Clearing _recording lets the next command start a new recording rather than stop
            // this one.
            _recording = null;
            session?.Dispose();
        }
    }

    // Explorer by name: Mono's shell execute cannot open a folder.
    private void OpenLibraryFolder() =>
        Process.Start("explorer.exe", $"\"{_store.Folder}\"");

    /// <summary>
    /// The file opens in Notepad; edits take effect the next time the menu opens and reloads
    /// settings.
    /// </summary>
    private static void OpenSettingsFile() =>
        Process.Start(new ProcessStartInfo("notepad.exe", $"\"{AppSettings.SettingsPath}\""));

    /// <summary>
    /// Stops any recording and unregisters hotkeys before tearing down the tray. The icon is hidden
    /// before it is disposed, and the shared Icon is disposed last, after the NotifyIcon that uses
    /// it.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _recording?.StopForExit();
        _hotkeys.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _icon.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Image is owned by whoever holds the result, and is disposed after saving or on failure.
    /// </summary>
    private sealed record CaptureResult(Bitmap Image, string Source);
}
