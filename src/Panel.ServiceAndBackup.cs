/*
 * Controls the Windows service named "JaldaBex" and the backup commands from the form. Service
 * start, stop and restart run on a thread-pool task through ServiceController, with each wait
 * capped at 35 seconds. Backup and device actions send a named command through Call or Run, store
 * the reply in current and redraw it with Render. The busy and sample flags gate Toggle and the
 * automatic backup methods. The async void handlers only forward to the Task methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaBex
{
    internal sealed partial class Panel : Form
    {
        async Task Toggle(bool enable)
        {
            // Returns silently while busy or sample is set, so two service changes cannot overlap.
            if (busy || sample) return;
            // Only stopping asks for confirmation; starting goes ahead directly.
            if (!enable && MessageBox.Show(this, "Windows geçit hizmeti durdurulsun mu? Tüm geçit bağlantıları kesilir.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            busy = true;
            try
            {
                // Runs off the UI thread because WaitForStatus blocks. Refresh reads the live
                // state first, so a service already in the wanted state is left alone. A wait
                // longer than 35 seconds throws and is caught below.
                await Task.Run(delegate () { using (var service = new ServiceController("JaldaBex")) { service.Refresh(); if (enable) { if (service.Status != ServiceControllerStatus.Running) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35)); } } else if (service.Status != ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(35)); } } });
            }
            catch (Exception error)
            {
                MessageBox.Show(this, Wire.Error(error), Text);
            }
            finally
            {
                // Cleared in finally so that a failed start or stop does not leave the panel
                // locked.
                busy = false;
            }
            // Status is re-read whether the change succeeded or failed.
            await RefreshStatus();
        }

        async Task Forget()
        {
            var device = SelectedDevice();
            // Does nothing when no device is selected or the selected device is flagged archived.
            if (device.Count == 0 || Wire.Flag(device, "archived")) return;
            if (MessageBox.Show(this, "Seçili cihazın erişimi kaldırılıp kayıt listeden temizlenecek. Devam edilsin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Run("forget", new { device_id = Wire.Str(device, "id") }, "");
        }

        async void BackupAutomatic()
        {
            await SaveAutomaticBackup();
        }

        async void RunAutomaticBackupNow()
        {
            await RunAutomaticBackup();
        }

        async Task SaveAutomaticBackup()
        {
            if (busy || sample) return;
            // Mismatched passwords stop the method before any call is made. Two empty fields count
            // as matching.
            if (autoPassword.Text != autoConfirm.Text) { MessageBox.Show(this, "Yedek parolaları aynı olmalı.", Text); return; }
            SetOperationBusy(true, "backup-auto-config");
            try
            {
                // The time is sent in 24-hour form, so 7:05 PM becomes "19:05". keep_count
                // converts the selected list item to an int.
                current = await Call("backup-auto-config", new { enabled = autoEnabled.Checked, time = autoTime.Value.ToString("HH:mm"), keep_count = Convert.ToInt32(autoKeep.SelectedItem), folder = autoFolder.Text, password = autoPassword.Text });
                // Password fields are cleared only after a successful save.
                autoLoaded = false; autoPassword.Clear(); autoConfirm.Clear(); Render();
            }
            catch (Exception error) { MessageBox.Show(this, Wire.Error(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetOperationBusy(false, ""); }
        }

        async Task RunAutomaticBackup()
        {
            if (busy || sample) return;
            SetOperationBusy(true, "backup-auto-run");
            // The success message is shown only after Call returns without throwing.
            try { current = await Call("backup-auto-run", new { }); Render(); MessageBox.Show(this, "Şifreli yedek seçilen klasöre kaydedildi. Geçit bağlantıları kesilmedi.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception error) { MessageBox.Show(this, Wire.Error(error), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetOperationBusy(false, ""); }
        }

        async void BackupEncrypted()
        {
            await ExportGatewayBackup(false);
        }

        async void BackupMigration()
        {
            await ExportGatewayBackup(true);
        }

        async void RestoreGateway()
        {
            await RestoreGatewayBackup();
        }

        async void SaveMigration()
        {
            await SaveMigrationRequest();
        }

        async void DownloadMigration()
        {
            await DownloadMigrationBackup();
        }

        async Task RestartService()
        {
            // Stops the service if it is not already stopped, then always starts it; each wait
            // throws after 35 seconds.
            await Task.Run(delegate () { using (var service = new ServiceController("JaldaBex")) { service.Refresh(); if (service.Status != ServiceControllerStatus.Stopped) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(35)); } service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(35)); } });
            // The service can report Running before it answers, so status is polled up to 30
            // times, 500 ms apart, for about 15 seconds.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                // The first successful reply is rendered and ends the method. Failures are
                // swallowed so the loop can retry.
                try { current = await Call("status", new { }); Render(); return; }
                catch { }
                await Task.Delay(500);
            }
            // Reached only when no status reply arrived; the exception propagates to the caller.
            throw new IOException("Hizmet yeniden başladı; geçit motoru hazırlanıyor. Yenile ile durumu kontrol edin.");
        }
    }
}
