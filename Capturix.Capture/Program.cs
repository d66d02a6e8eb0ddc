namespace Capturix.Capture;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The two self-test modes skip the tray and return their own exit code. Any other
        // arguments start the tray.
        if (args is ["--record-selftest", var selfTestDir]) return RecordSelfTest.Run(selfTestDir);
        if (args is ["--audio-devices", var devicesDir]) return RecordSelfTest.RunDeviceCheck(devicesDir);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApplicationContext());
        return 0;
    }
}
