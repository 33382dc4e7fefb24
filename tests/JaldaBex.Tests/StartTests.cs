/*
 * End-to-end tests of four start paths: the panel in preview mode, the console engine, the live
 * panel, and the service and firewall setup commands. Each test either drives a Ui, which gives it
 * a data folder, a port and a running engine, or starts the built executable under mono. It then
 * checks panel text, exit codes, console output or the files that the sc and netsh stubs leave in
 * the data folder. Tests that reach a separately started engine first point the in-process client
 * at port 4315 through Wire.Port.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace JaldaBex.Tests
{
    public class StartTests
    {
        [Fact]
        public void PreviewShowsTheSampleAndContactsNothing()
        {
            using (var ui = new Ui())
            {
                // The engine is stopped and a bare listener takes its port. Any connection the
                // preview made would queue there and show up as Pending below.
                ui.Stop();
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(Wire.Port));
                listener.Start();
                var size = Size.Empty;
                ui.Run(async () =>
                {
                    await Task.Delay(500);
                    // Kept so the screenshot written by --capture can be compared with the size
                    // the preview panel had on screen.
                    size = ui.Panel.Size;
                    Assert.Equal("Örnek İl Özel İdaresi", ui.Text("headline"));
                    Assert.StartsWith("● Geçit çalışıyor", ui.Text("health"));
                }, preview: true);
                Assert.False(listener.Pending());
                listener.Stop();

                string png = ui.File("panel.png");
                Assert.Equal(0, Ui.Program("--capture \"" + png + "\""));
                using (var image = new Bitmap(png)) Assert.Equal(size, image.Size);
            }
        }

        [Fact]
        public void ConsoleRunsTheEngineUntilEnter()
        {
            // The console engine runs in its own process, so the client in the test is pointed at
            // 4315 to reach it. Answering then blocks until that engine serves status.
            Wire.Port = "4315";
            using (var console = Process.Start(new ProcessStartInfo("mono", "\"" + Ui.Exe + "\" --console") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true }))
            {
                Assert.StartsWith("Geçit tanı motoru çalışıyor", console.StandardOutput.ReadLine());
                Ui.Answering();
                console.StandardInput.WriteLine();
                Assert.True(console.WaitForExit(20000));
            }
            // After Enter the process has exited, so nothing answers status and Call throws.
            Assert.ThrowsAny<Exception>(() => Ui.Call("status"));
        }

        [Fact]
        public void PanelShowsTheGatewayAndRefreshes()
        {
            using (var ui = new Ui())
                ui.Run(async () =>
                {
                    Assert.Equal(Dns.GetHostName() + " · Kuruma ait bağlantı merkezi", ui.Text("detail"));
                    Assert.Equal("Kurum ağına katılım bekleniyor.", ui.Text("notice"));
                    // With the engine stopped, the refresh must report the gateway as unreachable
                    // and write to the log.
                    ui.Stop();
                    await ui.Click("Yenile");
                    Assert.StartsWith("Hizmet bağlantısı bekleniyor", ui.Text("health"));
                    Assert.Contains("Geçit yönetim adresi", ui.Text("logs"));
                    ui.Start();
                    // No click follows the restart, so this wait and Idle check that the panel
                    // picks up the returning engine by itself.
                    await Task.Delay(3600);
                    await ui.Idle();
                    Assert.StartsWith("● Hizmet etkin", ui.Text("health"));
                });
        }

        [Fact]
        public void SetupCommandsDriveScAndNetsh()
        {
            using (var ui = new Ui())
            {
                ui.Stop();
                Wire.Port = "4315";
                Assert.Equal(0, Ui.Program("--install-service"));
                Assert.Contains("--service", File.ReadAllText(Path.Combine(ui.File("sc"), "JaldaBex.service")));
                // Rules reads the file that NETSH_RULES, set by Use, points at in the data folder.
                // The rule must name the bundled node.exe, port 4315 and the local subnet.
                Assert.Contains("name=EvviTro Gateway LAN\tdir=in\taction=allow\tprogram=" + Ui.Node + "\tprotocol=TCP\tlocalport=4315\tremoteip=localsubnet", ui.Rules());
                // Answering succeeds only once something serves status on 4315, so it shows that
                // installing the service also started the engine. Stopping the service must end it
                // again.
                Ui.Answering();
                Assert.Equal(0, Ui.Program("--stop-service"));
                Assert.ThrowsAny<Exception>(() => Ui.Call("status"));

                Assert.Equal(0, Ui.Program("--configure-lan-firewall"));
                // A second run of the firewall setup still leaves one rule line, so the command
                // adds no duplicate.
                Assert.Single(ui.Rules().Trim().Split('\n'));
                // A netsh.exe that always exits 5 goes ahead of the stubs on PATH, and the command
                // must report that failure as a non-zero exit code. PATH is restored in finally
                // because it is process-wide.
                File.WriteAllText(ui.File("netsh.exe"), "#!/bin/sh\nexit 5\n");
                Process.Start("chmod", "+x " + ui.File("netsh.exe")).WaitForExit();
                var path = Environment.GetEnvironmentVariable("PATH");
                Environment.SetEnvironmentVariable("PATH", ui.Data + ":" + path);
                try { Assert.NotEqual(0, Ui.Program("--configure-lan-firewall")); }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }
    }
}
