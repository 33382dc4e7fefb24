/*
 * Runs the backup, migration and restore actions of the panel form by calling the service and
 * moving files between the user's chosen paths and the service. SaveMoveRequest stores the
 * service's "backup-request" answer as a .pmgmove file, which ExportBackup later reads back as the
 * migration target and sends with the password to "backup-export". Restore copies a chosen .pmgbak
 * into the data maintenance folder, asks the service to prepare it, restarts, then checks
 * lastRestore before reapplying firewall rules from the fresh status. Each action returns at once
 * while busy or sample is set and brackets its service work with SetOperationBusy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaBex
{
    internal sealed partial class Panel : Form
    {
        private async Task SaveMoveRequest()
        {
            // Returns before any dialog while busy or sample is set, so a click during a running
            // operation does nothing.
            if (busy || sample) return;
            using (SaveFileDialog output=new SaveFileDialog
            {
                Filter="Geçit hedef isteği|*.pmgmove",
                FileName="EvviTro-Yeni-Sunucu.pmgmove",
                AddExtension=true,
                OverwritePrompt=true
            })
            {
                if (output.ShowDialog(this)!=DialogResult.OK) return;
                // Busy is set only after the user accepts the dialog, so cancelling leaves the
                // form's state untouched.
                SetOperationBusy(true,"backup-request");
                try
                {
                    Dictionary<string,object> request=await Call("backup-request",new{});
                    // UTF8Encoding(false) writes no byte-order mark; ExportBackup reads this file
                    // back with Encoding.UTF8.
                    File.WriteAllText(output.FileName,Wire.Json.Serialize(request),new UTF8Encoding(false));
                    MessageBox.Show(this,"Hedef isteği kaydedildi. Dosyayı eski sunucudaki Yedek ve taşıma bölümünde seçin.",Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,Wire.Error(ex),Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
                finally
                {
                    SetOperationBusy(false,"");
                    // Sits in finally, so the backup section is redrawn after a failed call as
                    // well as a successful one.
                    RenderBackupStatus();
                }
            }
        }
        private async Task ExportBackup(bool migration)
        {
            if (busy || sample) return;
            string pass;
            // An exception from BackupPass is shown as its message and ends the action before any
            // file dialog opens.
            try { pass = BackupPass(true); }
            catch (Exception ex)
            {
                MessageBox.Show(this,ex.Message,Text);
                return;
            }
            // Stays null for a plain backup and is sent as a null target in the export request.
            object target=null;
            if (migration)
            {
                using (OpenFileDialog input=new OpenFileDialog
                {
                    Filter="Yeni sunucu hedef isteği|*.pmgmove",
                    CheckFileExists=true
                })
                {
                    if (input.ShowDialog(this)!=DialogResult.OK) return;
                    try
                    {
                        // Files over 8192 bytes are rejected before reading. This throw, a read
                        // error and bad JSON all reach the same catch and its single generic
                        // message.
                        if(new FileInfo(input.FileName).Length>8192L)throw new IOException("Hedef istek dosyası çok büyük.");
                        target=Wire.Json.DeserializeObject(File.ReadAllText(input.FileName,Encoding.UTF8));
                    }
                    catch
                    {
                        MessageBox.Show(this,"Hedef istek dosyası okunamadı.",Text);
                        return;
                    }
                }
            }
            using (SaveFileDialog output=new SaveFileDialog
            {
                Filter="Şifreli Kurum Geçidi yedeği|*.pmgbak",
                FileName=migration?"EvviTro-Gecit-Tasima.pmgbak":"EvviTro-Gecit-Yedek.pmgbak",
                AddExtension=true,
                OverwritePrompt=true
            })
            {
                if (output.ShowDialog(this)!=DialogResult.OK) return;
                // Confirmation comes after the save path is chosen. Answering No returns before
                // busy is set.
                if (MessageBox.Show(this,migration?"Taşıma yedeği hazır olduğunda bu eski geçit kapalı kalacak. Hedef sunucu hazır mı?":"Yedek sırasında geçit bağlantıları kısa süre kesilecek ve hizmet yeniden başlayacak. Yedek alınsın mı?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
                SetOperationBusy(true,"backup-export");
                // Set as the try begins, before the service call, so the status check below also
                // runs when the export call throws.
                bool started=false;
                try
                {
                    started=true;
                    Dictionary<string,object> result=await Call("backup-export",new{password=pass,mode=migration?"migration":"backup",target=target});
                    CopyExport(result,output.FileName);
                    MessageBox.Show(this,migration?"Taşıma yedeği hazır. Eski geçit devre dışı. Yeni sunucuda bu yedeği geri yükleyin.":"Şifreli yedek kaydedildi. Geçit yeniden başlatılıyor.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,Wire.Error(ex)+(migration?"\nTaşıma tamamlandıysa eski geçit kapalı kalır. Durumu Yenile ile kontrol edin.":""),Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
                finally
                {
                    // The password boxes are emptied whether the export succeeded or failed.
                    backupPassword.Clear();
                    backupConfirm.Clear();
                }
                if (started)
                {
                    try
                    {
                        Dictionary<string,object> status=await Call("status",new{});
                        Dictionary<string,object> maintenance=Wire.Obj(status.ContainsKey("maintenance")?status["maintenance"]:null);
                        // A restart is requested only when the refreshed status reports
                        // maintenance as closed or retired.
                        if(Wire.Flag(maintenance,"closed")||Wire.Flag(maintenance,"retired"))await RestartAfterMaintenance();
                    }
                    catch (Exception ex)
                    {
                        // Errors from the status check or restart are reported separately from the
                        // export result shown above.
                        MessageBox.Show(this,Wire.Error(ex),Text);
                    }
                }
                // Not in a finally block, so busy stays set through the status check and any
                // restart.
                SetOperationBusy(false,"");
                await RefreshStatus();
                RenderBackupStatus();
            }
        }
        private async Task Restore()
        {
            if (busy || sample) return;
            string pass;
            try { pass = BackupPass(false); }
            catch (Exception ex)
            {
                MessageBox.Show(this,ex.Message,Text);
                return;
            }
            using (OpenFileDialog input=new OpenFileDialog
            {
                Filter="Şifreli Kurum Geçidi yedeği|*.pmgbak",
                CheckFileExists=true
            })
            {
                if (input.ShowDialog(this)!=DialogResult.OK) return;
                // 268435456 bytes is 256 × 1024 × 1024, the 256 MB limit named in the message. The
                // check runs before confirmation and before busy is set.
                if (new FileInfo(input.FileName).Length>268435456L) { MessageBox.Show(this,"Yedek dosyası 256 MB sınırından büyük.",Text); return; }
                if (MessageBox.Show(this,"Doğrulanan yedek mevcut geçit verilerinin yerine uygulanacak ve hizmet yeniden başlayacak. Önceki dosyalar geri alma kopyası olarak korunur. Devam edilsin mi?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                SetOperationBusy(true,"backup-prepare");
                // The "N" format gives 32 hex digits without hyphens, so each restore stages under
                // a fresh name. Only this name, not the full path, is passed to "backup-prepare".
                string stagedName="import-"+Guid.NewGuid().ToString("N")+".pmgbak";
                string directory=Path.Combine(Wire.Data,"maintenance");
                string path=Path.Combine(directory,stagedName);
                try
                {
                    Directory.CreateDirectory(directory);
                    // The copy runs on the thread pool to keep the form responsive. Because
                    // overwrite is false, an existing file at the staged path would make it throw.
                    await Task.Run(()=>File.Copy(input.FileName,path,false));
                    Dictionary<string,object> prepared=await Call("backup-prepare",new{fileName=stagedName,password=pass});
                    // Without a true prepared flag the restore stops before any restart.
                    if(!Wire.Flag(prepared,"prepared"))throw new IOException("Geri yükleme hazırlanamadı.");
                    await RestartAfterMaintenance();
                    // Reads the status afresh after the restart. The restore counts as failed
                    // unless lastRestore carries an ok flag.
                    current=await Call("status",new{});
                    Dictionary<string,object> maintenance=Wire.Obj(current.ContainsKey("maintenance")?current["maintenance"]:null);
                    Dictionary<string,object> lastRestore=Wire.Obj(maintenance.ContainsKey("lastRestore")?maintenance["lastRestore"]:null);
                    if(!Wire.Flag(lastRestore,"ok"))throw new IOException("Geri yükleme doğrulanamadı. Önceki dosyalar geri alınmış olabilir; hizmet günlüklerini kontrol edin.");
                    // Runs only after the restore is confirmed ok, so firewall rules follow the
                    // restored settings.
                    await RestoreFirewallRules();
                    MessageBox.Show(this,"Geri yükleme işlemi tamamlandı. Bağlantı, cihaz onayları ve mobil eşleştirme durumunu kontrol edin.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,Wire.Error(ex),Text,MessageBoxButtons.OK,MessageBoxIcon.Warning);
                }
                finally
                {
                    backupPassword.Clear();
                    backupConfirm.Clear();
                    // The staged copy is deleted on every path out of the try. Delete errors are
                    // swallowed so they cannot hide the real outcome or skip clearing busy.
                    try{File.Delete(path);}catch{}
                    SetOperationBusy(false,"");
                }
                await RefreshStatus();
                RenderBackupStatus();
            }
        }
        /// <summary>
        /// Reapplies the LAN rule and then the gateway and media port rules, using the status
        /// stored in current by Restore.
        /// </summary>
        private async Task RestoreFirewallRules()
        {
            int result=await Task.Run(()=>ServiceSetup.ConfigureLanFirewall());
            // Any nonzero result from ConfigureLanFirewall counts as failure. The message says the
            // data was restored, because this step runs only after lastRestore was verified.
            if(result!=0)throw new IOException("Veriler geri yüklendi; yerel ağ güvenlik duvarı kuralını kontrol edin.");
            Dictionary<string,object> gateway=Wire.Obj(current.ContainsKey("gateway")?current["gateway"]:null);
            Dictionary<string,object> settings=Wire.Obj(current.ContainsKey("settings")?current["settings"]:null);
            Dictionary<string,object> media=Wire.Obj(current.ContainsKey("media")?current["media"]:null);
            // A gateway port rule is added only when the gateway is enabled and settings holds a
            // port.
            if(Wire.Flag(gateway,"enabled")&&settings.ContainsKey("port"))await Firewall(Convert.ToInt32(settings["port"]));
            // The media rule needs media enabled plus port, minPort and maxPort all present; if
            // any key is missing the media rule is skipped.
            if(Wire.Flag(media,"enabled")&&media.ContainsKey("port")&&
               media.ContainsKey("minPort")&&media.ContainsKey("maxPort"))
                await MediaFirewall(Convert.ToInt32(media["port"]),
                    Convert.ToInt32(media["minPort"]),
                    Convert.ToInt32(media["maxPort"]));
        }
    }
}
