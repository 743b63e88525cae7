/*
 * Starts the tray connector as a single instance. A named mutex turns away a second launch, global
 * handlers write unhandled exceptions to the file log, and a tray application context runs the
 * message loop. Static helpers supply the assembly version and load the embedded icon and logo,
 * each with a fallback.
 */
using FenbeBex.Config;
using FenbeBex.Logging;
using FenbeBex.Ui;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace FenbeBex;

static class Program
{
    private static Mutex? _instanceMutex;

    [STAThread]
    static void Main(string[] args)
    {
        // The Global\ prefix puts the mutex in the machine-wide namespace, so a second launch from
        // any user session gets createdNew false and exits silently.
        _instanceMutex = new Mutex(true, "Global\\ZalralioBizConnector.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            // Already running.
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            FileLog.Error("Unhandled exception", e.ExceptionObject as Exception ?? new Exception("unknown"));
        Application.ThreadException += (_, e) => FileLog.Error("UI thread exception", e.Exception);

        FileLog.Info($"Zalralio Biz Connector v{ConnectorVersion} starting (args: {string.Join(' ', args)}).");

        // launchedAsLogon is true when any argument equals --tray, ignoring case.
        using var context = new TrayApplicationContext(launchedAsLogon: args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase)));
        Application.Run(context);
    }

    public static string ConnectorVersion
    {
        get
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }

    public static Icon LoadAppIcon()
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("app.ico", StringComparison.OrdinalIgnoreCase));
        if (name != null)
        {
            using var stream = asm.GetManifestResourceStream(name);
            if (stream != null) return new Icon(stream);
        }
        return SystemIcons.Application;
    }

    /// The embedded Zalralio Biz logo (PNG), or null if missing.
    public static Image? LoadLogo()
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("zalralio_biz_logo.png", StringComparison.OrdinalIgnoreCase));
        if (name == null) return null;
        using var stream = asm.GetManifestResourceStream(name);
        if (stream == null) return null;
        // Image.FromStream needs its stream open for the image's lifetime, so the resource is
        // copied into a memory stream that is left undisposed.
        var ms = new MemoryStream();
        stream.CopyTo(ms); ms.Position = 0;
        return Image.FromStream(ms);
    }
}
