/*
 * Carries out the panel's user actions. Operation and Export ignore clicks while busy or sample is
 * set, mark the form busy, await Call, and report the outcome in a message box. After a successful
 * "enable" or a ready "media" result, Operation opens inbound Windows firewall rules by running
 * netsh on a pool thread. Authorize and PushCredential load a size-limited JSON file and pass it
 * to Run, Decide approves or revokes the selected device, and SetService starts or stops the
 * Windows service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaBex
{
    internal sealed partial class Panel : Form
    {
        /// <summary>
        /// Runs one named call and refreshes the form from its result. Exceptions from Call, Render
        /// or the firewall steps all land in the catch and show as a warning. The finally block
        /// clears the busy state on every path, so one failed action does not leave the panel
        /// locked.
        /// </summary>
        private async Task Operation(string name, object data, string message)
        {
            if (busy || sample) return;
            SetOperationBusy(true, name);
            try
            {
                // current is replaced before Render, so the redraw and the checks below read the
                // new result rather than the previous one.
                current = await Call(name, data);
                Render();
                // Media ports are opened only when the "media" result reports ready.
                // Convert.ToInt32 turns a null value into 0, and MediaFirewall's range checks then
                // reject it.
                if (name == "media" && Wire.Flag(Wire.Obj(current["media"]), "ready"))
                {
                    await MediaFirewall(Convert.ToInt32(Wire.Obj(current["media"])["port"]), Convert.ToInt32(Wire.Obj(current["media"])["minPort"]), Convert.ToInt32(Wire.Obj(current["media"])["maxPort"]));
                    MessageBox.Show(this, "Medya aktarımı hazır. Bağlantı portunu TCP/UDP, medya aralığını UDP olarak bu sunucuya yönlendirebilirsiniz.", Text);
                }
                // After enabling, the listening port is read back from the returned settings, so
                // the firewall rule matches what was applied.
                if (name == "enable")
                {
                    await Firewall(Convert.ToInt32(Wire.Obj(current["settings"])["port"]));
                }
                if (message.Length > 0) MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Wire.Error(ex), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                SetOperationBusy(false, "");
            }
        }

        /// <summary>
        /// The target file is chosen before anything else, so cancelling the dialog leaves the form
        /// untouched and never enters the busy state.
        /// </summary>
        private async Task Export(string name, string filter, string filename, string message)
        {
            if (busy || sample) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = filter;
                dialog.FileName = filename;
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetOperationBusy(true, name);
                try
                {
                    var result = await Call(name, new { });
                    // The serialized result is written as UTF-8 without a byte order mark;
                    // OverwritePrompt has already confirmed replacing an existing file.
                    File.WriteAllText(dialog.FileName, Wire.Json.Serialize(result), new UTF8Encoding(false));
                    MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Wire.Error(ex), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    SetOperationBusy(false, "");
                }
            }
        }

        /// <summary>
        /// Replaces two inbound rules for the gateway's listening port, one TCP and one UDP, both
        /// bound to runtime\node.exe. Ports below 1024 are refused before netsh runs: 443 throws,
        /// while 8443 proceeds.
        /// </summary>
        private async Task Firewall(int listeningPort)
        {
            if (listeningPort < 1024 || listeningPort > 65535) throw new IOException("Geçit portu geçersiz.");
            await Task.Run(() =>
            {
                var netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe");
                // Each rule is deleted before it is added, so repeating the call replaces a rule
                // instead of adding a second one with the same name.
                string[] commands = {
                    "advfirewall firewall delete rule name=\"EvviTro Gateway TLS\"",
                    "advfirewall firewall add rule name=\"EvviTro Gateway TLS\" dir=in action=allow program=\"" + executable + "\" protocol=TCP localport=" + listeningPort + " profile=any",
                    "advfirewall firewall delete rule name=\"EvviTro Gateway STUN\"",
                    "advfirewall firewall add rule name=\"EvviTro Gateway STUN\" dir=in action=allow program=\"" + executable + "\" protocol=UDP localport=" + listeningPort + " profile=any"
                };
                foreach (var command in commands)
                {
                    using (var process = Process.Start(new ProcessStartInfo(netsh, command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                    {
                        // Output is read asynchronously and discarded, because both streams are
                        // redirected and a pipe that is never read could fill and keep netsh from
                        // exiting.
                        process.OutputDataReceived += (s, e) => { };
                        process.ErrorDataReceived += (s, e) => { };
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // Each command gets 10 seconds. A hung netsh is killed, and the remaining
                        // commands are skipped by the exception.
                        if (!process.WaitForExit(10000)) { process.Kill(); throw new IOException("Geçit çalışıyor, fakat Windows güvenlik duvarı kuralı tamamlanamadı."); }
                        // Only add commands have their exit code checked. A delete can fail when
                        // no rule exists yet, and that must not stop a first-time setup.
                        if (command.Contains("add rule") && process.ExitCode != 0) throw new IOException("Geçit çalışıyor, fakat Windows güvenlik duvarı kuralı uygulanamadı. Kurum politikasını kontrol edin.");
                    }
                }
            });
        }

        /// <summary>
        /// Opens the relay port for TCP and UDP and a UDP port range for
        /// runtime\EvviTroMediaRelay.exe, as three delete-then-add pairs (six netsh runs). Output
        /// handling and the 10-second limit are the same as in Firewall.
        /// </summary>
        private async Task MediaFirewall(int relayPort, int minPort, int maxPort)
        {
            // The range may reach at most 512 above minPort: 40000-40512 (513 ports) passes, but
            // 40000-40513 throws. A reversed range or a bound outside 1024-65535 also throws.
            if (relayPort < 1024 || relayPort > 65535 || minPort < 1024 || maxPort > 65535 || maxPort < minPort || maxPort - minPort > 512) throw new IOException("Medya portları geçersiz.");
            await Task.Run(() =>
            {
                var netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
                var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "EvviTroMediaRelay.exe");
                string[][] rules = {
                    new[] { "EvviTro Media TCP", "TCP", relayPort.ToString() },
                    new[] { "EvviTro Media UDP", "UDP", relayPort.ToString() },
                    new[] { "EvviTro Media Relay", "UDP", minPort + "-" + maxPort }
                };
                foreach (var rule in rules)
                {
                    var commands = new[] {
                        "advfirewall firewall delete rule name=\"" + rule[0] + "\"",
                        "advfirewall firewall add rule name=\"" + rule[0] + "\" dir=in action=allow program=\"" + executable + "\" protocol=" + rule[1] + " localport=" + rule[2] + " profile=any"
                    };
                    foreach (var command in commands)
                    {
                        using (var process = Process.Start(new ProcessStartInfo(netsh, command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                        {
                            process.OutputDataReceived += (s, e) => { };
                            process.ErrorDataReceived += (s, e) => { };
                            process.BeginOutputReadLine();
                            process.BeginErrorReadLine();
                            if (!process.WaitForExit(10000)) { process.Kill(); throw new IOException("Medya güvenlik duvarı kuralı zaman aşımına uğradı."); }
                            if (command.Contains("add rule") && process.ExitCode != 0) throw new IOException("Medya güvenlik duvarı kuralı uygulanamadı.");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Loads a grant file of at most 32 KiB (32768 bytes), checked before reading, and parses
        /// it as JSON for Run. A cancelled dialog does nothing, and read or parse errors are shown.
        /// </summary>
        private async Task Authorize()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "Sunucu yetki dosyası|*.pmgrant";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (new FileInfo(dialog.FileName).Length > 32 * 1024)
                {
                    MessageBox.Show(this, "Yetki dosyası çok büyük.", Text);
                    return;
                }
                try
                {
                    await Run("authorize", Wire.Json.DeserializeObject(File.ReadAllText(dialog.FileName, Encoding.UTF8)), "Sunucu yetkilendirildi. Dış adres ve portu ayarlayarak geçidi başlatabilirsiniz.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Wire.Error(ex), Text);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for a JSON account file capped at 16 KiB. The parsed content is
        /// sent with credential = true, and pushEnabled is ticked before the call.
        /// </summary>
        private async Task PushCredential()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "FCM hizmet hesabı|*.json";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (new FileInfo(dialog.FileName).Length > 16 * 1024)
                {
                    MessageBox.Show(this, "Hizmet hesabı dosyası çok büyük.", Text);
                    return;
                }
                // Any exception reaching the catch, whether from reading, parsing or the awaited
                // Run, shows the same fixed message without details.
                try
                {
                    object value = Wire.Json.DeserializeObject(File.ReadAllText(dialog.FileName, Encoding.UTF8));
                    pushEnabled.Checked = true;
                    await Run("push", new { credential = true, credentialContent = value }, "FCM gönderme yetkisi doğrulandı ve mobil bildirimler etkinleştirildi.");
                }
                catch { MessageBox.Show(this, "FCM hizmet hesabı dosyası okunamadı.", Text); }
            }
        }

        /// <summary>
        /// Acts on the first selected row; only revocation asks for confirmation.
        /// </summary>
        private async Task Decide(bool approved)
        {
            var selectedDevice = SelectedDevice();
            // && binds tighter than ||, so this returns when nothing is selected, or when the
            // device already has the target state and is not archived. An archived, already
            // approved device can still be approved.
            if (selectedDevice.Count == 0 || Wire.Str(selectedDevice, "state") == (approved ? "approved" : "revoked") && !Wire.Flag(selectedDevice, "archived"))
            {
                return;
            }
            if (devices.SelectedRows.Count == 0) return;
            var id = Convert.ToString(devices.SelectedRows[0].Tag);
            if (!approved && MessageBox.Show(this, "Seçili cihazın geçit erişimi kaldırılsın mı?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Run("decide", new { id = id, approved = approved }, "");
        }

        /// <summary>
        /// Starts or stops the service named JaldaBex on a pool thread, waiting up to 25 seconds
        /// for it to settle.
        /// </summary>
        private async Task SetService(bool enable)
        {
            await Task.Run(() =>
            {
                using (var service = new ServiceController("JaldaBex"))
                {
                    service.Refresh();
                    if (enable)
                    {
                        // A stop in progress is waited out first, so Start is still called. Any
                        // other pending state is just waited on. WaitForStatus throws after 25
                        // seconds, and that exception propagates out of Task.Run to the caller.
                        if (service.Status == ServiceControllerStatus.StopPending) service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
                        if (service.Status == ServiceControllerStatus.Stopped) service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(25));
                    }
                    else
                    {
                        // Stop is sent only from Running; otherwise the method just waits, so an
                        // already stopped service returns at once.
                        if (service.Status == ServiceControllerStatus.Running) service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(25));
                    }
                }
            });
        }
    }
}
