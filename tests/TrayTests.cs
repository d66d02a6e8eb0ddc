/*
 * Exercises the tray program end to end on the shared UI thread. Each test first deletes the
 * settings file and points the library at a new temporary folder, then creates a
 * TrayApplicationContext; Dispose exits it and deletes the settings again. Tests reach the private
 * tray icon and RefreshMenu by reflection and click menu items. xdotool is started beforehand with
 * a 1.5 s delay to drag, click or press keys once the region selector is up. The selector keeps
 * pumping messages, so queued continuations and timers run while it is open. Results are read back
 * from the .cpx, .png, .mp4 and .gif files that appear in the folder.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using Capturix.Capture;
using Capturix.Common;
using Capturix.Common.Format;
using Xunit;

namespace Capturix.Tests;

/// <summary>The tray program as it starts, driven through its menu, its hotkeys and the X pointer.</summary>
public sealed class TrayTests : IDisposable
{
    /// <summary>
    /// Assigned inside the constructor's Ui.Run, so it is created on the UI thread like every other
    /// form.
    /// </summary>
    private TrayApplicationContext _app = null!;
    private string _folder = "";

    public TrayTests() => Ui.Run(() =>
    {
        // Removes settings left by an earlier test so each test starts from defaults.
        File.Delete(AppSettings.SettingsPath);
        _folder = Path.Combine(RecordingTests.TempDir(), "capturas");
        AppSettings.Update(s => { s.SaveLocation = "custom"; s.LibraryFolder = _folder; });
        _app = new TrayApplicationContext();
    });

    public void Dispose() => Ui.Run(() =>
    {
        _app.ExitThread();
        File.Delete(AppSettings.SettingsPath);
    });

    /// <summary>
    /// Reads the private _tray field to reach the NotifyIcon's context menu.
    /// </summary>
    private ContextMenuStrip Menu =>
        ((NotifyIcon)typeof(TrayApplicationContext).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_app)).ContextMenuStrip;

    private ToolStripMenuItem Item(string text) => Menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text);

    /// <summary>Clicks a menu command while xdotool plays the given pointer and key actions on the selector.</summary>
    private void Click(string text, string? xdotool = null)
    {
        // Not waited on: xdotool sleeps 1.5 s while PerformClick opens the selector, then plays
        // its actions.
        if (xdotool is not null) Process.Start("xdotool", "sleep 1.5 " + xdotool);
        Item(text).PerformClick();
    }

    /// <summary>Settings changed outside the tray are read again when its menu opens.</summary>
    private void Update(Action<AppSettings> change)
    {
        AppSettings.Update(change);
        RefreshMenu();
    }

    /// <summary>What opening the menu does (a shown menu would keep Mono's pointer grab).</summary>
    private void RefreshMenu() =>
        typeof(TrayApplicationContext).GetMethod("RefreshMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_app, [Menu]);

    /// <summary>
    /// Returns nothing until the store has created the folder.
    /// </summary>
    private string[] Files(string pattern) => Directory.Exists(_folder) ? Directory.GetFiles(_folder, pattern) : [];

    private string WaitForFile(string pattern, int count = 1, int ms = 15_000)
    {
        Ui.WaitFor(() => Files(pattern).Length >= count, ms);
        Ui.Pump(300);
        // The 300 ms pump lets the file finish being written; the newest file is returned, and
        // Last throws if none appeared.
        return Files(pattern).OrderBy(File.GetLastWriteTimeUtc).Last();
    }

    private static string Drag(int x0, int y0, int x1, int y1) =>
        $"mousemove {x0} {y0} mousedown 1 mousemove {(x0 + x1) / 2} {(y0 + y1) / 2} sleep 0.2 mousemove {x1} {y1} sleep 0.2 mouseup 1";

    /// <summary>
    /// Opens the region selector and, once the earlier job has ended (or been ended) inside it, asks
    /// for a full screen capture: the selector still holds the capture guard, so nothing is saved.
    /// </summary>
    private void FullScreenIsDroppedWhileSelecting(Func<bool> earlierJobEnded, Action? endEarlierJob = null)
    {
        // Continuations after each await are posted to the UI thread and run inside the selector's
        // message loop.
        async Task InsideSelector()
        {
            await Task.Delay(1000);
            endEarlierJob?.Invoke();
            while (!earlierJobEnded()) await Task.Delay(100);
            Click("Pantalla completa");
            await Task.Delay(2500);
            // Cancelling the selector ends it, letting the Click call below return.
            Application.OpenForms.OfType<RegionSelectorForm>().Single().DialogResult = DialogResult.Cancel;
        }
        // Started before Click, so the function is already waiting when the selector opens and
        // blocks this thread.
        var inside = InsideSelector();
        Click("Capturar región");
        Assert.True(Ui.WaitFor(() => inside.IsCompleted, 30_000));
        Ui.Pump(1000);
        // The full-screen request made inside the selector must not have written any .cpx file.
        Assert.Empty(Files("*.cpx"));
    }

    [Fact]
    public void FullScreenByHotkeyAndMonitorFromTheMenuSaveWithPngAndClipboard() => Ui.Run(() =>
    {
        Update(s => s.SavePngCopy = true);
        Process.Start("xdotool", "key ctrl+shift+f")!.WaitForExit();
        var full = CpxFile.Read(WaitForFile("*.cpx"));
        // Source text and size of a capture of the whole 1280 by 800 test screen.
        Assert.Equal((1280, 800, "Pantalla completa"), (full.Page.Width, full.Page.Height, full.Metadata.Source));
        Assert.Single(Files("*.png"));
        Assert.True(Clipboard.ContainsImage());

        // With the "cursor" mode, the same command records its source as Monitor.
        Update(s => s.FullScreenMode = "cursor");
        Click("Pantalla completa");
        Assert.Equal("Monitor", CpxFile.Read(WaitForFile("*.cpx", 2)).Metadata.Source);
    });

    [Fact]
    public void RegionIsDraggedOrAWindowClickedAndEscapeCancels() => Ui.Run(() =>
    {
        Click("Capturar región", Drag(100, 100, 300, 250));
        var region = CpxFile.Read(WaitForFile("*.cpx"));
        // Both end points are included: 300 − 100 + 1 = 201 and 250 − 100 + 1 = 151.
        Assert.Equal((201, 151, "Región"), (region.Page.Width, region.Page.Height, region.Metadata.Source));

        Click("Capturar región", "key Escape");
        Ui.Pump(3000);
        // Escape cancels, so the count of saved captures stays at one.
        Assert.Single(Files("*.cpx"));

        using var target = Ui.Show(new Rectangle(500, 300, 180, 120), "Objetivo");
        // A click with no drag picks the window under the pointer, and its title goes into the
        // source.
        Click("Capturar región", "mousemove 560 350 click 1");
        var window = CpxFile.Read(WaitForFile("*.cpx", 2));
        Assert.Equal((180, 120, "Ventana: Objetivo"), (window.Page.Width, window.Page.Height, window.Metadata.Source));
    });

    [Fact]
    public void ScrollingCaptureOfATallWindowShowsItsStatusAndComesBackWhole() => Ui.Run(() =>
    {
        var (form, panel, _) = Ui.ShowScrollable(new Rectangle(800, 300, 240, 200), 200, 700);
        using var shown = form;
        // Another program's window keeps its focus, and Mono sends the wheel to the focused control.
        using var keepFocus = new System.Windows.Forms.Timer { Interval = 10, Enabled = true };
        // The timer takes focus back for the panel every 10 ms.
        keepFocus.Tick += (_, _) => { if (!panel.Focused) panel.Focus(); };
        Ui.Pump(300);
        // The drag covers the 200 by 200 area at the form's top-left, which is the panel's visible
        // part.
        Click("Captura con desplazamiento", Drag(800, 300, 999, 499));
        Assert.True(Ui.WaitFor(() => Application.OpenForms.OfType<Form>().Any(f => f.GetType().Name == "ScrollStatusForm"), 10_000));
        var cpx = CpxFile.Read(WaitForFile("*.cpx"));
        // The saved page has the full 700-row content height, not the 200-row visible area.
        Assert.Equal((200, 700, "Desplazamiento"), (cpx.Page.Width, cpx.Page.Height, cpx.Metadata.Source));
    });

    [Fact]
    public void AnotherLocationMovesTheCapturesOnYes() => Ui.Run(() =>
    {
        Click("Pantalla completa");
        var old = WaitForFile("*.cpx");
        RefreshMenu();
        var local = Item("Guardar capturas en").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith("Este equipo"));
        // Return is pressed 1.5 s later with the pointer at the screen centre, answering the
        // prompt that appears when the location changes.
        Process.Start("xdotool", "sleep 1.5 mousemove 640 400 key Return");
        local.PerformClick();
        // After the move, the earlier capture must be in the local folder and no longer at its old
        // path.
        var moved = Path.Combine(Common.Storage.StorageLocations.LocalFolder, Path.GetFileName(old));
        Assert.True(Ui.WaitFor(() => File.Exists(moved), 10_000));
        Assert.False(File.Exists(old));
        Assert.Equal("local", AppSettings.Load().SaveLocation);
    });

    [Fact]
    public void ActiveWindowTakesTheFocusedWindowAndItsTitle() => Ui.Run(() =>
    {
        using var target = Ui.Show(new Rectangle(200, 200, 150, 100), "Documento activo");
        Cursor.Position = new Point(250, 250);
        Click("Ventana activa");
        var cpx = CpxFile.Read(WaitForFile("*.cpx"));
        Assert.Equal((150, 100, "Ventana: Documento activo"), (cpx.Page.Width, cpx.Page.Height, cpx.Metadata.Source));
    });

    [Fact]
    public void TextOfTheAreaGoesToTheClipboardAndAnEmptyAreaLeavesIt() => Ui.Run(() =>
    {
        using var form = Ui.Show(new Rectangle(100, 100, 500, 120), "Texto", Color.White);
        form.Controls.Add(new Label { Text = "Hola mundo", Font = new Font("DejaVu Sans", 28), ForeColor = Color.Black, AutoSize = true, Location = new Point(20, 30) });
        Ui.Pump(300);
        Click("Capturar texto (OCR)", Drag(105, 105, 590, 210));
        Ui.WaitFor(() => Clipboard.GetText().Contains("Hola"), 15_000);
        Assert.Contains("Hola mundo", Clipboard.GetText());

        // An area with no text must leave the previous clipboard text unchanged.
        Click("Capturar texto (OCR)", Drag(400, 400, 600, 500));
        Ui.Pump(6000);
        Assert.Contains("Hola mundo", Clipboard.GetText());

        // The recognition ends while a region is being selected.
        Clipboard.SetText("-");
        Click("Capturar texto (OCR)", Drag(105, 105, 590, 210));
        Ui.Pump(1000);
        // The recognition started above finishes while the selector is open.
        FullScreenIsDroppedWhileSelecting(() => Clipboard.GetText().Contains("Hola"));
    });

    /// <summary>The control bar once its countdown is over.</summary>
    private static Form WaitUntilRecording()
    {
        Form? bar = null;
        // Matches once the label inside the bar's first control starts with "●", meaning the
        // countdown is over.
        Ui.WaitFor(() => (bar = Application.OpenForms.OfType<Form>().SingleOrDefault(f => f.GetType().Name == "RecordingControlBar"))
            ?.Controls[0].Controls[0].Text.StartsWith("●") == true, 15_000);
        return bar!;
    }

    [Fact]
    public void Mp4WithSoundPausesAndStopsOnTheSameCommandAndGifIsSavedOnExit() => Ui.Run(() =>
    {
        // Turns on system sound, so the MP4 must contain an AAC stream.
        Item("Grabar sonido del sistema").PerformClick();
        Assert.True(AppSettings.Load().RecordSystemAudio);

        // Stopped during the countdown: nothing is left behind.
        Click("Grabar vídeo (MP4)", Drag(100, 100, 300, 260));
        Ui.Pump(3000);
        // A second click of the same command during the countdown stops it, and no file must
        // remain.
        Click("Grabar vídeo (MP4)");
        Ui.Pump(3000);
        Assert.Empty(Files("*.mp4"));

        Click("Grabar vídeo (MP4)", Drag(100, 100, 300, 260));
        var bar = WaitUntilRecording();
        Ui.Pump(1500);
        // The first button on the bar pauses, and its text switches to Reanudar while paused.
        var pause = bar.Controls[0].Controls.OfType<Button>().First();
        pause.PerformClick();
        Assert.Equal("Reanudar", pause.Text);
        Ui.Pump(2000);
        pause.PerformClick();
        Ui.Pump(1000);
        Click("Grabar vídeo (MP4)");
        var mp4 = WaitForFile("*.mp4");
        Ui.Pump(1000);
        var info = RecordingTests.Run("ffprobe", $"-v error -show_entries stream=codec_name:format=duration -of compact \"{mp4}\"");
        Assert.Contains("codec_name=h264", info);
        Assert.Contains("codec_name=aac", info);
        var seconds = double.Parse(info.Substring(info.IndexOf("duration=") + 9).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        // About 1.5 s were recorded before a 2 s pause and 1 s after; the 3.5 s upper bound holds
        // only if the paused time is left out.
        Assert.InRange(seconds, 2.0, 3.5);

        // The recording is stopped, and ends, while a region is being selected.
        Click("Grabar GIF animado", Drag(100, 100, 200, 180));
        WaitUntilRecording();
        // The recording counts as ended once the private _recording field is null.
        FullScreenIsDroppedWhileSelecting(() => typeof(TrayApplicationContext).GetField("_recording", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_app) is null,
            () => Click("Grabar GIF animado"));

        Click("Grabar GIF animado", Drag(100, 100, 200, 180));
        WaitUntilRecording();
        Ui.Pump(1000);
        // Exiting while a GIF is recording must still save it.
        Item("Salir").PerformClick();
        using var gif = Image.FromFile(WaitForFile("*.gif", 2));
        // Inclusive drag ends give 200 − 100 + 1 = 101 by 180 − 100 + 1 = 81.
        Assert.Equal(new Size(101, 81), gif.Size);
    });

    [Fact]
    public void ARunningEditorReceivesTheNewCapture() => Ui.Run(() =>
    {
        // The editor is run under mono with its output redirected, so the line it prints on
        // receipt can be read.
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "Capturix.Editor.exe")) { UseShellExecute = false, RedirectStandardOutput = true };
        using var editor = Process.Start(start)!;
        try
        {
            Ui.Pump(1500);
            Update(s => s.OpenEditorAfterCapture = true);
            Click("Pantalla completa");
            var path = WaitForFile("*.cpx");
            // Waits up to 60 s for the editor's line naming the saved path.
            Assert.Equal($"editor: recibido {path}", Ui.Wait(editor.StandardOutput.ReadLineAsync()));
        }
        finally
        {
            // Killed in finally so the editor does not outlive a failed assertion.
            editor.Kill();
        }
    });

    [Fact]
    public void ThemeChoicePersistsAndColoursTheMenu() => Ui.Run(() =>
    {
        var theme = (ToolStripMenuItem)Item("Tema").DropDownItems.OfType<ToolStripMenuItem>().First(i => i.Text == "Oscuro");
        theme.PerformClick();
        Assert.Equal("dark", AppSettings.Load().Theme);
        RefreshMenu();
        Assert.True(theme.Checked);
        // Choosing dark must also give the menu its dark background.
        Assert.Equal(Color.FromArgb(43, 43, 43).ToArgb(), Menu.BackColor.ToArgb());
    });

    [Fact]
    public void CommandLineChecksWriteTheirReports() => Ui.Run(() =>
    {
        var dir = RecordingTests.TempDir();
        var exe = typeof(TrayApplicationContext).Assembly.Location;
        foreach (var (option, report) in new[] { ("--record-selftest", "record_selftest.txt"), ("--audio-devices", "audio_devices.txt") })
        {
            // Each option writes its report into the given folder and must exit with code 0.
            using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {option} \"{dir}\"") { UseShellExecute = false })!;
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, report)), report);
        }
        Assert.Contains("RESULTADO: OK", File.ReadAllText(Path.Combine(dir, "record_selftest.txt")));
        var devices = File.ReadAllLines(Path.Combine(dir, "audio_devices.txt"));
        // The device report has one line for each of its two devices, and each line gives 48000
        // Hz.
        Assert.Equal(2, devices.Length);
        Assert.All(devices, line => Assert.Contains("48000 Hz", line));
    });
}
