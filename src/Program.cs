/*
 * Entry point that chooses a mode from command-line flags: a service setup task, running as a
 * Windows service, a console run of the engine, or the panel form, optionally in preview or
 * single-image capture mode.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Drawing;
namespace JaldaBex {
    internal static class Program {
        [STAThread]
        private static void Main(string[] args) {
            // Flags are tested in this order and the first match wins, so "--service --console"
            // runs as a service. Setup helpers' return values become the process exit code.
            if (Array.IndexOf(args, "--stop-service") >= 0) { Environment.ExitCode = ServiceSetup.Stop(); return; }
            if (Array.IndexOf(args, "--configure-lan-firewall") >= 0) { Environment.ExitCode = ServiceSetup.ConfigureLanFirewall(); return; }
            if (Array.IndexOf(args, "--install-service") >= 0) { Environment.ExitCode = ServiceSetup.Install(); return; }
            if (Array.IndexOf(args, "--service") >= 0) { ServiceBase.Run(new GatewayService()); return; }
            if (Array.IndexOf(args, "--console") >= 0) { using (var engine = new Engine()) { engine.Start(); Console.WriteLine("Geçit tanı motoru çalışıyor. Kapatmak için Enter."); Console.ReadLine(); } return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int capture = Array.IndexOf(args, "--capture");
            bool preview = Array.IndexOf(args, "--preview") >= 0 || capture >= 0;
            // With "--capture out.png", DoEvents processes pending messages, then the panel is
            // drawn once to a PNG of its own size and closed without a message loop. "--capture"
            // with no path after it opens the preview normally.
            using (var panel = new Panel(preview)) { if (capture >= 0 && capture + 1 < args.Length) { panel.Show(); Application.DoEvents(); using (var bitmap = new Bitmap(panel.Width, panel.Height)) { panel.DrawToBitmap(bitmap, new Rectangle(0, 0, panel.Width, panel.Height)); bitmap.Save(args[capture + 1], System.Drawing.Imaging.ImageFormat.Png); } panel.Close(); } else Application.Run(panel); }
        }
    }
}
