/*
 * Connects the panel's buttons, timer and load event to named commands sent to the service through
 * Wire.Call, and to starting and stopping the JaldaBex Windows service directly. A shared busy
 * flag keeps this work from overlapping: Run, RefreshStatus and the service-control methods return
 * at once while it is set, so a click during a refresh is dropped, not queued. Run reports success
 * or the service's error in a message box and then refreshes the status, which RefreshStatus
 * stores in current before redrawing.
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
        async void DisableClick(object sender, EventArgs e) { if(MessageBox.Show(this, "Geçit durdurulsun mu? Kurum dışındaki bağlantılar kesilir. Yerel ağ çalışmaya devam eder.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; await Run("disable", new{}, "Geçit durduruldu."); }
        async void ExportClick(object sender, EventArgs e) { await Export("export", "Kurum bağlantısı|*.pmconn", "EvviTro-Kurum-Baglantisi.pmconn", "Bağlantı dosyası kaydedildi. İlk dış bilgisayarda dosyayı seçebilirsiniz. Aynı ağdaki sonraki PC’ler geçidi otomatik bulur."); }
        async void SaveEnrollmentClick(object sender, EventArgs e) { await SaveEnrollment(false); }
        async void RemoveEnrollmentClick(object sender, EventArgs e) { await SaveEnrollment(true); }
        async void ApproveClick(object sender, EventArgs e) { await Decide(true); }
        async void RevokeClick(object sender, EventArgs e) { await Decide(false); }
        async void ForgetClick(object sender, EventArgs e) { await Forget(); }
        async void StartServiceClick(object sender, EventArgs e) { await Toggle(true); }
        async void StopServiceClick(object sender, EventArgs e) { await Toggle(false); }
        /// <summary>
        /// Skipping the tick while busy stops the timer from starting a status call on top of a
        /// command that is still running.
        /// </summary>
        async void TimerTick(object sender, EventArgs e) { if(busy) return; await RefreshStatus(); }
        /// <summary>
        /// In sample mode the panel shows canned data and never starts the timer, so it makes no
        /// service calls.
        /// </summary>
        async void PanelLoad(object sender, EventArgs e) { if(sample) { Sample(); return; } await RefreshStatus(); timer.Start(); }

        /// <summary>
        /// Wire.Call runs on a worker thread so the form stays responsive. A reply without a true
        /// "ok" flag becomes an IOException carrying the reply's "error" text, which callers show
        /// to the user.
        /// </summary>
        async Task<Dictionary<string, object>> Call(string name, object data) { var reply = Wire.Obj(Wire.Json.DeserializeObject(await Task.Run(() => Wire.Call(name, data)))); if(!Wire.Flag(reply, "ok")) throw new IOException(Wire.Str(reply, "error")); return Wire.Obj(reply["result"]); }
        /// <summary>
        /// busy is cleared before the follow-up RefreshStatus, because RefreshStatus returns
        /// without doing anything while busy is set. An empty message skips the success box.
        /// </summary>
        async Task Run(string name, object data, string message) { if(busy) return; busy = true; try { await Call(name, data); if(!String.IsNullOrEmpty(message)) MessageBox.Show(this, message, Text); busy = false; await RefreshStatus(); } catch(Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { busy = false; } }
        /// <summary>
        /// When the status call fails, the health line shows a waiting notice and the logs are
        /// loaded instead. The finally block refreshes the device actions and backup displays after
        /// both success and failure.
        /// </summary>
        async Task RefreshStatus() { if(busy || sample) return; busy = true; try { current = await Call("status", new{}); Render(); } catch(Exception) { health.Text = "Hizmet bağlantısı bekleniyor · Hizmet ve kayıtlar bölümünü kontrol edebilirsiniz."; LoadLogs(); } finally { busy=false; UpdateDeviceActions(); RenderBackupStatus(); RenderAutoBackupStatus(); } }
        /// <summary>
        /// Approval needs no confirmation, but rejecting asks first. A blank device id does
        /// nothing.
        /// </summary>
        async Task DecideRequest(bool allow) { if(busy) return; string deviceId = requests.Text; if(String.IsNullOrWhiteSpace(deviceId)) return; if(!allow && MessageBox.Show(this, deviceId + " isteği reddedilsin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return; await Run(allow ? "approve" : "reject", new{deviceId=deviceId}, allow ? "İstek onaylandı." : "İstek reddedildi."); }
        /// <summary>
        /// A new password must be at least 8 characters and match the confirm field. Removal skips
        /// this check and sends an empty password with remove set. Run handles its own errors, so
        /// both fields are cleared after any outcome.
        /// </summary>
        async Task SaveEnrollment(bool remove) { if(!remove && (enrollmentPassword.Text.Length < 8 || enrollmentPassword.Text != enrollmentConfirm.Text)) { MessageBox.Show(this, "En az 8 karakterlik aynı parolayı iki alana girin.", Text); return; } await Run("enrollment", new{password=remove ? "" : enrollmentPassword.Text, remove=remove}, remove ? "Katılım parolası kaldırıldı." : "Katılım parolası kaydedildi."); enrollmentPassword.Clear(); enrollmentConfirm.Clear(); }
        async Task ForgetDevice() { string deviceId = allowed.Text; if(String.IsNullOrWhiteSpace(deviceId)) { MessageBox.Show(this, "Çıkarmak için geçerli bir bilgisayar kimliği girin.", Text); return; } if(MessageBox.Show(this, "Bu bilgisayar kurum geçidinden çıkarılsın mı? EvviTro uygulaması olmadan onaylanarak eklendiyse uygulamanın üzerindeki Ayarlar’daki Kurum Bağlantısı temizlenmedikçe tekrar eklenmez.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; await Run("forget", new{deviceId=deviceId}, "Bilgisayar geçit izin listesinden çıkarıldı."); }
        async Task SaveCommand(string name, string filter, string fileName, string message) { using(SaveFileDialog dialog=new SaveFileDialog()) { dialog.Filter=filter; dialog.FileName=fileName; if(dialog.ShowDialog(this)==DialogResult.OK) await Run(name, new{path=dialog.FileName}, message); } }
        /// <summary>
        /// startup.Checked is taken as the current state: when checked, autostart is disabled and a
        /// running service is stopped, otherwise autostart is enabled and a stopped service is
        /// started. Failures in the service controller are ignored, but a failed autostart command
        /// is shown.
        /// </summary>
        async Task ToggleStart() { if(busy) return; busy=true; try { await Call(startup.Checked ? "autostart:disable" : "autostart:enable", new{}); try { using(ServiceController controller=new ServiceController("JaldaBex")) { if(startup.Checked) { if(controller.Status!=ServiceControllerStatus.Stopped) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); } } else if(controller.Status==ServiceControllerStatus.Stopped) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } } } catch { } await RefreshStatus(); } catch(Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { busy=false; }}
        /// <summary>
        /// Each wait is limited to 15 seconds. If the service does not reach the target status in
        /// time, the resulting exception is shown in the error box.
        /// </summary>
        async Task ControlService(bool start) { if(busy) return; busy=true; try { using(ServiceController controller=new ServiceController("JaldaBex")) { if(start) { if(controller.Status!=ServiceControllerStatus.Running) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); } } else { if(controller.Status!=ServiceControllerStatus.Stopped) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); } } } await RefreshStatus(); } catch(Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { busy=false; }}
    }
}
