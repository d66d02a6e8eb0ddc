/*
 * Tests the core screen capture, window listing, scrolling capture and hotkey code against real
 * on-screen windows. Ui runs each test body that touches forms on one background STA thread that
 * has a WinForms synchronization context. Bodies are queued through a blocking collection and the
 * caller waits for them, so an exception thrown on that thread fails the calling test with its
 * original stack. The helpers show borderless topmost forms at fixed screen bounds and pump
 * messages for a set time or until a condition holds. They also build a scrollable panel over a
 * picture with distinct rows, which the scrolling test compares with the stitched result. Parallel
 * execution is off for the assembly, so tests take turns with the single screen, cursor and UI
 * thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Capturix.Core.Capture;
using Capturix.Core.Hotkeys;
using Capturix.Core.Interop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Capturix.Tests;

internal static class Ui
{
    /// <summary>
    /// Actions are consumed in order by the UI thread; Run adds one and blocks until it has
    /// finished.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = [];

    /// <summary>Every form lives on one UI thread, with the WinForms synchronization context, as in the program.</summary>
    static Ui()
    {
        var thread = new Thread(() =>
        {
            // The context is installed before any form is created, so awaits in test bodies post
            // their continuations back to this thread's message queue.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The loop blocks waiting for more work and never ends; IsBackground lets the test
            // process exit anyway.
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        // WinForms and the clipboard calls made by the tests need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        });
        // Only the calling test thread blocks here; the UI thread keeps running queued work.
        done.Wait();
        error?.Throw();
    }

    /// <summary>
    /// Solid colour given to test forms so that captured pixels can be matched against it exactly.
    /// </summary>
    public static readonly Color Known = Color.FromArgb(20, 180, 60);

    public static Form Show(Rectangle bounds, string title = "Capturix prueba", Color? color = null)
    {
        var form = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Bounds = bounds, BackColor = color ?? Known, TopMost = true,
        };
        form.Show();
        form.Activate();
        // Gives the window time to be mapped and painted before a test captures the screen.
        Pump(400);
        return form;
    }

    public static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        // DoEvents handles pending messages, including posted await continuations; the 10 ms sleep
        // keeps the loop from spinning.
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Pumps messages until the condition holds or the time is up; true if it holds.</summary>
    public static bool WaitFor(Func<bool> condition, int ms)
    {
        var sw = Stopwatch.StartNew();
        while (!condition() && sw.ElapsedMilliseconds < ms) Pump(20);
        // The condition is checked once more after the loop, so it still counts if it became true
        // during the last pump.
        return condition();
    }

    /// <summary>
    /// Waits by pumping rather than blocking, so a task whose continuations need this thread can
    /// still finish; gives up with TimeoutException after 60 s.
    /// </summary>
    public static T Wait<T>(Task<T> task) =>
        WaitFor(() => task.IsCompleted, 60_000) ? task.GetAwaiter().GetResult() : throw new TimeoutException();

    /// <summary>A form whose focused panel scrolls a picture of distinct rows (disposed with the form).</summary>
    public static (Form Form, Panel Panel, Bitmap Content) ShowScrollable(Rectangle bounds, int width, int height)
    {
        var content = new Bitmap(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                content.SetPixel(x, y, Color.FromArgb(y % 256, y / 256 * 40, 128));
        var form = Show(bounds, "Larga");
        form.Disposed += (_, _) => content.Dispose();
        var panel = new ScrollPanel { Dock = DockStyle.Fill, AutoScroll = true };
        panel.Controls.Add(new PictureBox { Image = content, Size = content.Size });
        form.Controls.Add(panel);
        // Gives the panel focus so scroll input goes to it; ScrollPanel makes a Panel selectable
        // for this.
        panel.Focus();
        Pump(300);
        return (form, panel, content);
    }
}

public class ScreenCaptureTests
{
    [Fact]
    public void FullScreenAndMonitorShowAKnownForm() => Ui.Run(() =>
    {
        using var form = Ui.Show(new Rectangle(100, 120, 200, 150));
        using var full = ScreenCapture.CaptureVirtualScreen();
        Assert.Equal(ScreenCapture.VirtualScreen.Size, full.Size);
        // Point (200, 200) lies inside the form, which spans x 100–300 and y 120–270.
        Assert.Equal(Ui.Known.ToArgb(), full.GetPixel(200, 200).ToArgb());

        Cursor.Position = new Point(150, 150);
        using var monitor = ScreenCapture.CaptureMonitorUnderCursor();
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, monitor.Size);
        Assert.Equal(Ui.Known.ToArgb(), monitor.GetPixel(110, 130).ToArgb());
    });

    [Fact]
    public void ActiveWindowIsTheFocusedForm() => Ui.Run(() =>
    {
        using var form = Ui.Show(new Rectangle(300, 200, 160, 90), "Ventana activa de prueba");
        Cursor.Position = new Point(350, 250);
        Assert.Equal("Ventana activa de prueba", Native.GetWindowTitle(Native.GetForegroundWindow()));
        using var shot = ScreenCapture.CaptureForegroundWindow();
        // The form has no border, so the window capture is exactly its 160 by 90 bounds.
        Assert.Equal(new Size(160, 90), shot.Size);
        Assert.Equal(Ui.Known.ToArgb(), shot.GetPixel(80, 45).ToArgb());
    });

    [Fact]
    public void VisibleWindowsListTheFormAndHitTestFindsIt() => Ui.Run(() =>
    {
        using var form = Ui.Show(new Rectangle(400, 300, 120, 80), "Detectada");
        var windows = WindowEnumerator.GetVisibleWindows();
        var found = Assert.Single(windows, w => w.Title == "Detectada");
        Assert.Equal(new Rectangle(400, 300, 120, 80), found.Bounds);
        Assert.Equal("Detectada", WindowEnumerator.HitTest(windows, new Point(450, 350))?.Title);
        // Point (390, 350) is 10 px left of the form's left edge, so the hit test must not return
        // it.
        Assert.NotEqual("Detectada", WindowEnumerator.HitTest(windows, new Point(390, 350))?.Title);
    });

    [Fact]
    public void ScrollingCaptureStitchesTheWholeContentOnce() => Ui.Run(() =>
    {
        const int contentHeight = 1400;
        var (form, panel, content) = Ui.ShowScrollable(new Rectangle(50, 50, 260, 300), 200, contentHeight);
        using var shown = form;

        var region = new Rectangle(panel.PointToScreen(Point.Empty), new Size(200, 300));
        // The Progress has no handler, so status messages are dropped.
        using var stitched = Ui.Wait(new ScrollingCapture().RunAsync(region, new Progress<string>()));

        // An exact height match means the overlap between scrolled frames was removed once, with
        // no repeated or missing rows.
        Assert.Equal(contentHeight, stitched.Height);
        for (int y = 0; y < contentHeight; y += 7)
            Assert.Equal(content.GetPixel(10, y).ToArgb(), stitched.GetPixel(10, y).ToArgb());
    });
}

internal sealed class ScrollPanel : Panel
{
    public ScrollPanel() => SetStyle(ControlStyles.Selectable, true);
}

public class HotkeyTests
{
    [Fact]
    public void TryParseAcceptsModifiersAndOneKey()
    {
        Assert.True(HotkeyBinding.TryParse("Ctrl+Shift+S", out var b));
        Assert.Equal(new HotkeyBinding(Native.MOD_CONTROL | Native.MOD_SHIFT, Keys.S), b);
        Assert.True(HotkeyBinding.TryParse("win+alt+F5", out b));
        Assert.Equal(new HotkeyBinding(Native.MOD_WIN | Native.MOD_ALT, Keys.F5), b);
        Assert.True(HotkeyBinding.TryParse("PrintScreen", out b));
        // Rejected inputs: empty, a trailing plus, a repeated modifier, an unknown modifier,
        // modifiers with no key, a numeric key and two keys.
        foreach (var bad in new[] { "", "Ctrl+", "Ctrl+Ctrl+S", "Hyper+S", "Ctrl+Shift", "Ctrl+65", "Ctrl+S+T" })
            Assert.False(HotkeyBinding.TryParse(bad, out _), bad);
    }

    [Fact]
    public void RegisteredBindingRunsWhenPressed() => Ui.Run(() =>
    {
        using var hotkeys = new HotkeyWindow();
        int runs = 0;
        HotkeyBinding.TryParse("Ctrl+Alt+K", out var binding);
        Assert.True(hotkeys.Register(binding, () => runs++));
        // Registering a binding that is already taken must return false.
        Assert.False(hotkeys.Register(binding, () => { }));
        // xdotool presses the keys through the X server, the same way a user would.
        Process.Start("xdotool", "key ctrl+alt+k")!.WaitForExit();
        Ui.WaitFor(() => runs > 0, 5000);
        // Exactly one run: the key press fires the handler once.
        Assert.Equal(1, runs);
    });
}
