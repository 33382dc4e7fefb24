/*
 * Turns the gateway service's last status dictionary, held in `current`, into what the panel
 * shows: header texts, the health line, which buttons are enabled, the device grid, the
 * enrollment, push and media status, and the log view. Render is the entry point and calls the
 * smaller renderers at its end, so they read the same snapshot. The busy flag, set through
 * SetOperationBusy, and the one-shot loaded flags decide whether a render may touch button states
 * and user inputs. The same part also builds the manual backup and automatic backup tabs, whose
 * controls those renderers later update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JaldaBex
{
    internal sealed partial class Panel : Form
    {
        /// <summary>
        /// Rebuilds every view from `current` in one pass, so it can run after each status refresh
        /// or when the archived checkbox changes. Each sub-object is looked up with ContainsKey
        /// first, because the dictionary indexer throws on a missing key.
        /// </summary>
        private void Render()
        {
            var gateway=Wire.Obj(current.ContainsKey("gateway")?current["gateway"]:null);
            var settings=Wire.Obj(current.ContainsKey("settings")?current["settings"]:null);
            // An empty institution name falls back to the fixed product title rather than leaving
            // the header blank.
            string institution=Wire.Str(current,"institution"); headline.Text=institution.Length>0?institution:"EvviTro Kurum Geçidi"; detail.Text=Wire.Str(current,"computer")+" · Kuruma ait bağlantı merkezi";
            // Green only when the gateway reports connected. Otherwise the text tells apart an
            // enabled gateway that is still connecting from a stopped one, both in blue.
            health.Text=Wire.Flag(gateway,"connected")?"● Geçit çalışıyor · Windows hizmeti etkin":"● Hizmet etkin · Geçit "+(Wire.Flag(gateway,"enabled")?"bağlanıyor":"durduruldu");health.ForeColor=Wire.Flag(gateway,"connected")?green:blue;
            if(current.ContainsKey("network")){var network=Wire.Obj(current["network"]);if(!Wire.Flag(network,"ready")){health.Text="Yerel ağ bağlantısı bekleniyor · "+Wire.Str(network,"error");health.ForeColor=Color.FromArgb(180,55,55);}}
            // The notice follows a three-step chain: not licensed, then licensed but not
            // authorized, then both.
            notice.Text=!Wire.Flag(current,"licensed")?"Kurum ağına katılım bekleniyor.":(!Wire.Flag(current,"authorized")?"Kurum lisansı alındı. Sunucuyu bir kez Administrator hesabıyla yetkilendirebilirsiniz.":"✓ Kurum lisansı ve sunucu yetkisi doğrulandı.");
            // Enables buttons in the same order as the setup steps. Joining is possible only
            // before licensing, request and authority import only after it, and starting only once
            // authorized. Stopping needs an enabled gateway, and exporting the connection file
            // needs a connected one.
            join.Enabled=!Wire.Flag(current,"licensed");request.Enabled=Wire.Flag(current,"licensed");authorize.Enabled=Wire.Flag(current,"licensed");start.Enabled=Wire.Flag(current,"authorized");stop.Enabled=Wire.Flag(gateway,"enabled");export.Enabled=Wire.Flag(gateway,"connected");
            // Copies endpoint and port from the service only on the first render, so later
            // refreshes leave what the user typed. An empty setting keeps the constructor's
            // default text.
            if(!loaded){if(Wire.Str(settings,"endpoint").Length>0) endpoint.Text=Wire.Str(settings,"endpoint");if(Wire.Str(settings,"port").Length>0) port.Text=Wire.Str(settings,"port");loaded=true;}
            // The row's Tag holds the device id. It is read before the rows are cleared so the
            // same device can be selected again after the rebuild.
            string selectedId=devices.SelectedRows.Count>0?Convert.ToString(devices.SelectedRows[0].Tag):"";
            devices.Rows.Clear();
            var visible=new List<object>(Wire.Rows(gateway,"devices"));
            // Archived devices are appended after the active ones only while the checkbox is
            // ticked.
            if(showArchived.Checked) visible.AddRange(Wire.Rows(gateway,"archivedDevices"));
            foreach(object item in visible){
                Dictionary<string, object> device=Wire.Obj(item);
                // The entry whose id matches the local id is left out of the grid.
                if(Wire.Str(device,"id")==Wire.Str(current,"localId"))continue;
                string raw=Wire.Str(device,"state");
                // The archived flag wins over the raw state. Only "pending" and "revoked" get
                // their own labels, and any other value, including an empty one, shows as
                // approved. For example, archived=true with state "revoked" shows the cleared
                // label.
                string state=Wire.Flag(device,"archived")?"Listeden temizlendi":(raw=="pending"?"Onay bekliyor":(raw=="revoked"?"Erişim kaldırıldı":"Onaylı"));
                // The four values go in column order (name, host, state, online). Rows.Add returns
                // the new row's index, which the next lines use.
                int row=devices.Rows.Add(Wire.Str(device,"name"),Wire.Str(device,"hostname"),state,Wire.Flag(device,"online")?"Bağlı":"Bağlı değil");
                devices.Rows[row].Tag=Wire.Str(device,"id");
                if(Wire.Str(device,"id")==selectedId) devices.Rows[row].Selected=true;
            }
            // Runs after the grid is rebuilt, so UpdateDeviceActions sees the restored selection.
            RenderBackupStatus();RenderAutoBackupStatus();UpdateDeviceActions();
            { var enrollment=Wire.Obj(gateway.ContainsKey("enrollment")?gateway["enrollment"]:null);enrollmentStatus.Text=Wire.Flag(enrollment,"hasPassword")?"✓ Katılım parolası tanımlı · Yeni cihazlar parolayla onaylanabilir.":"Katılım parolası kapalı · Yeni dış cihazlar yönetici onayı bekler.";enrollmentSave.Enabled=Wire.Flag(current,"authorized");enrollmentRemove.Enabled=Wire.Flag(current,"authorized")&&Wire.Flag(enrollment,"hasPassword");}
            { var mobile=Wire.Obj(current.ContainsKey("mobile")?current["mobile"]:null);var push=Wire.Obj(mobile.ContainsKey("push")?mobile["push"]:null);if(!pushLoaded){pushEnabled.Checked=Wire.Flag(push,"enabled");pushLoaded=true;}pushStatus.Text=(Wire.Flag(push,"enabled")?"FCM etkin · Proje: "+Wire.Str(push,"projectId"):"FCM kapalı veya yapılandırılmamış")+(Wire.Str(push,"lastError").Length>0?"\n"+Wire.Str(push,"lastError"):"");var media=Wire.Obj(current.ContainsKey("media")?current["media"]:null);mediaStatus.Text=Wire.Flag(media,"ready")?"Görüşme medyası çalışıyor · Port "+Wire.Str(media,"port")+" · Medya UDP "+Wire.Str(media,"minPort")+"–"+Wire.Str(media,"maxPort"):(Wire.Str(media,"error").Length>0?Wire.Str(media,"error"):"Görüşme medyası kapalı");if(!mediaLoaded&&media.Count>0){mediaEnabled.Checked=Wire.Flag(media,"enabled");mediaPort.Text=Wire.Str(media,"port");mediaMin.Text=Wire.Str(media,"minPort");mediaMax.Text=Wire.Str(media,"maxPort");mediaLoaded=true;}LoadLogs();}
        }
        /// <summary>
        /// Shows the end of gateway.log under Wire.Data, capped at the last 22000 characters. A
        /// 30000-character file is cut at index 8000. The caret is moved to the end so the newest
        /// lines are visible. A missing file, or any exception while reading, leaves the box as it
        /// was.
        /// </summary>
        private void LoadLogs()
        {
            try{string path=Path.Combine(Wire.Data,"gateway.log");if(File.Exists(path)){string text=File.ReadAllText(path,System.Text.Encoding.UTF8);logs.Text=text.Length>22000?text.Substring(text.Length-22000):text;logs.SelectionStart=logs.TextLength;logs.ScrollToCaret();}}catch{}
        }
        /// <summary>
        /// Walks the control tree depth first, because UseWaitCursor is set per control.
        /// </summary>
        private static void ClearWaitCursor(Control control){control.UseWaitCursor=false;foreach(Control child in control.Controls)ClearWaitCursor(child);}
        /// <summary>
        /// Stores the busy state, then clears any wait cursor on the whole form and its children.
        /// The operation label names the command: "forget" and "decide" get their own texts, any
        /// other command a generic one, and it is emptied when not busy. The two calls at the end
        /// re-evaluate the buttons that depend on busy.
        /// </summary>
        private void SetOperationBusy(bool value,string command)
        {
            busy=value;Application.UseWaitCursor=false;ClearWaitCursor(this);Cursor.Current=Cursors.Default;
            if(operation!=null)operation.Text=!value?"":(command=="forget"?"Kayıt temizleniyor…":(command=="decide"?"Erişim güncelleniyor…":"İşlem sürüyor…"));
            UpdateDeviceActions();RenderAutoBackupStatus();
        }
        /// <summary>
        /// Finds the selected row's device by the id stored in the row's Tag. It searches the
        /// active list before the archived one and returns the first match. The result is an empty
        /// dictionary when there is no grid, no selection, or no matching id, for example when the
        /// device disappeared in a newer status. Callers test Count rather than null.
        /// </summary>
        private Dictionary<string, object> SelectedDevice()
        {
            if(devices==null||devices.SelectedRows.Count==0)return new Dictionary<string, object>();
            string id=Convert.ToString(devices.SelectedRows[0].Tag);var gateway=Wire.Obj(current.ContainsKey("gateway")?current["gateway"]:null);
            foreach(string key in new[]{"devices","archivedDevices"})foreach(object item in Wire.Rows(gateway,key)){var candidate=Wire.Obj(item);if(Wire.Str(candidate,"id")==id)return candidate;}
            return new Dictionary<string, object>();
        }
        /// <summary>
        /// Returns early until all three device buttons exist.
        /// </summary>
        private void UpdateDeviceActions()
        {
            if(approveDevice==null||revokeDevice==null||forgetDevice==null)return;
            // Every device action needs no running operation, a device that was found, and server
            // authority.
            var device=SelectedDevice();bool can=!busy&&device.Count>0&&Wire.Flag(current,"authorized");
            string state=Wire.Str(device,"state");
            // An archived device can be approved again even if its state is "approved". Revoke is
            // offered unless the device is already revoked, and clearing from the list is offered
            // only for devices not yet archived.
            approveDevice.Enabled=can&&(state!="approved"||Wire.Flag(device,"archived"));revokeDevice.Enabled=can&&state!="revoked";forgetDevice.Enabled=can&&!Wire.Flag(device,"archived");
            // The archived toggle is locked while busy, because changing it re-renders the grid.
            if(showArchived!=null)showArchived.Enabled=!busy;
        }
        /// <summary>
        /// Replaces `current` with a fixed status (licensed, authorized, connected gateway, empty
        /// device list) and renders it, so the window can be shown without a running service.
        /// </summary>
        internal void Sample()
        {
            current=Wire.Obj(Wire.Json.DeserializeObject("{\"computer\":\"KURUM-SUNUCU01\",\"institution\":\"Örnek İl Özel İdaresi\",\"licensed\":true,\"authorized\":true,\"settings\":{\"endpoint\":\"https://gecit.ornek.example:44443\",\"port\":44443},\"gateway\":{\"connected\":true,\"enabled\":true,\"devices\":[]}}"));Render();
        }
        /// <summary>
        /// Builds the automatic backup tab with absolute positions inside a scrolling page. The
        /// defaults are 02:00 today, 7 retained copies chosen from 1, 3, 7, 14 or 30, and a Backups
        /// folder under Wire.Data. Saving and running are handled by async handlers.
        /// RenderAutoBackupStatus later fills these controls and decides which ones are enabled.
        /// </summary>
        private void BuildAutoBackupPage(TabControl tabs)
        {
            var page = Page(tabs,"Otomatik yedek"); page.AutoScroll=true;
            LabelAt(page,"Otomatik Kurum Geçidi yedeği",24,24,900,32,17,true,navy);
            LabelAt(page,"Windows hizmeti, panel kapalıyken de her gün şifreli yedek alır. Açık bağlantılar kesilmez. Kurum ayarları ve cihaz onayları dahildir; kişisel sohbet yedeğinden ayrıdır. Ek dosyaların içerikleri dahil değildir.",24,74,900,66,10,false,blue);
            autoEnabled=new CheckBox{Text="Her gün otomatik yedek al",Left=24,Top=157,Width=430,Height=32,Font=new Font("Segoe UI",11,FontStyle.Bold)};page.Controls.Add(autoEnabled);
            LabelAt(page,"Saat · Sunucunun yerel saati",24,212,430,25,10,true,navy);autoTime=new DateTimePicker{Left=24,Top=247,Width=200,Format=DateTimePickerFormat.Custom,CustomFormat="HH:mm",ShowUpDown=true,Value=DateTime.Today.AddHours(2)};page.Controls.Add(autoTime);
            LabelAt(page,"Saklanacak yedek sayısı",484,212,430,25,10,true,navy);autoKeep=new ComboBox{Left=484,Top=247,Width=200,DropDownStyle=ComboBoxStyle.DropDownList};autoKeep.Items.AddRange(new object[]{1,3,7,14,30});autoKeep.SelectedItem=7;page.Controls.Add(autoKeep);
            // The folder box is read-only, so the path changes only through the folder dialog or
            // the service status.
            LabelAt(page,"Sunucudaki yerel yedek klasörü",24,302,900,25,10,true,navy);autoFolder=Input(page,Path.Combine(Wire.Data,"Backups"),24,337,710);autoFolder.ReadOnly=true;autoChoose=ButtonAt(page,"Klasör seç",754,333,165,40,false);
            // The dialog opens at the current folder, and only OK replaces the path.
            autoChoose.Click+=(s,e)=>{using(var folder=new FolderBrowserDialog{Description="Sunucudaki yerel yedek klasörünü seçin",SelectedPath=autoFolder.Text}) if(folder.ShowDialog(this)==DialogResult.OK)autoFolder.Text=folder.SelectedPath;};
            LabelAt(page,"Yedek parolası · İlk kez en az 12 karakter",24,399,435,25,10,true,navy);LabelAt(page,"Parolayı tekrar girin",484,399,435,25,10,true,navy);
            // Both password boxes are masked and capped at 128 characters.
            autoPassword=Input(page,"",24,434,435);autoPassword.UseSystemPasswordChar=true;autoPassword.MaxLength=128;autoConfirm=Input(page,"",484,434,435);autoConfirm.UseSystemPasswordChar=true;autoConfirm.MaxLength=128;
            LabelAt(page,"Parola tanımlıysa alanları boş bırakarak mevcut parolayı koruyabilirsiniz. Parolayı güvenli bir yerde saklayın; yedeği geri yüklemek için gerekir. Parolayı değiştirmek önceki yedeklerin parolasını değiştirmez.",24,490,900,64,10,false,blue);
            autoSave=ButtonAt(page,"Ayarları kaydet",24,574,435,44,true);autoSave.Click+=async(s,e)=>await SaveAutomaticBackup();
            autoRun=ButtonAt(page,"Şimdi yedek al",484,574,435,44,false);autoRun.Click+=async(s,e)=>await RunAutomaticBackup();
            autoStatus=LabelAt(page,"Otomatik yedek kapalı. Başlatmak için parola belirleyip ayarları kaydedin.",24,649,900,130,10,true,blue);
            LabelAt(page,"Normal yedek aynı sunucuya geri yüklenir. Sunucu değiştirmek için Yedek ve taşıma sekmesindeki hedef istekli taşıma akışını kullanın. Klasör değiştirildiğinde eski klasördeki yedekler korunur. Yalnız bu hizmetin oluşturduğu doğrulanmış eski yedekler saklama sayısına göre temizlenir.",24,805,900,92,10,false,blue);
        }
        /// <summary>
        /// Treats the value as Unix milliseconds and formats it in local time. For example, 0
        /// becomes 01.01.1970 03:00 on a UTC+3 machine. Null, or a value Convert.ToInt64 rejects,
        /// gives the "not yet" text.
        /// </summary>
        private string BackupDate(object value){try{return value==null?"Henüz yok":DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value)).LocalDateTime.ToString("dd.MM.yyyy HH:mm");}catch{return "Henüz yok";}}
        /// <summary>
        /// Returns early until the automatic backup page has been built.
        /// </summary>
        private void RenderAutoBackupStatus()
        {
            if(autoStatus==null)return;
            var maintenance=Wire.Obj(current.ContainsKey("maintenance")?current["maintenance"]:null);var auto=Wire.Obj(maintenance.ContainsKey("automaticBackup")?maintenance["automaticBackup"]:null);bool running=Wire.Flag(auto,"running");
            // Settings are editable only with server authority and while maintenance reports
            // neither retired nor closed.
            bool editable=Wire.Flag(current,"authorized")&&!Wire.Flag(maintenance,"retired")&&!Wire.Flag(maintenance,"closed");
            // Loads the service's settings into the inputs only once, and only when the
            // automaticBackup object has entries. Only the time of day of the parsed "time" is
            // applied to today's date. A "keep" value is used only if it parses and is one of the
            // combo items, so 10 leaves the selection unchanged.
            if(!autoLoaded&&auto.Count>0){autoEnabled.Checked=Wire.Flag(auto,"enabled");DateTime parsed;if(DateTime.TryParse(Wire.Str(auto,"time"),out parsed))autoTime.Value=DateTime.Today.Add(parsed.TimeOfDay);int keep;if(int.TryParse(Wire.Str(auto,"keep"),out keep)&&autoKeep.Items.Contains(keep))autoKeep.SelectedItem=keep;if(Wire.Str(auto,"folder").Length>0)autoFolder.Text=Wire.Str(auto,"folder");autoLoaded=true;}
            // A running backup locks all three buttons. "Run now" also needs automatic backup
            // enabled and a stored password.
            autoSave.Enabled=!busy&&!running&&editable;autoRun.Enabled=!busy&&!running&&editable&&Wire.Flag(auto,"enabled")&&Wire.Flag(auto,"hasPassword");autoChoose.Enabled=!busy&&!running;
            // A parsable nextRun is shown in local time. Anything else is shown as received, and
            // an empty value becomes a dash.
            string next=Wire.Str(auto,"nextRun");DateTime nextValue;if(DateTime.TryParse(next,out nextValue))next=nextValue.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            // The text is built from the state line, the last success, the next check with the
            // retained count, and the last error on its own line when there is one.
            autoStatus.Text=(running?"Yedek alınıyor · Geçit bağlantıları devam ediyor":(Wire.Flag(auto,"enabled")?"Otomatik yedek açık":"Otomatik yedek kapalı"))+"\nSon başarılı yedek: "+BackupDate(auto.ContainsKey("lastSuccessAt")?auto["lastSuccessAt"]:null)+"\nSonraki kontrol: "+(next.Length>0?next:"—")+" · Saklanan: "+Wire.Str(auto,"retained")+(Wire.Str(auto,"lastError").Length>0?"\n"+Wire.Str(auto,"lastError"):"");
            // Red whenever the service reports a last error.
            autoStatus.ForeColor=Wire.Str(auto,"lastError").Length>0?Color.FromArgb(180,55,55):blue;
        }
        /// <summary>
        /// Builds the manual backup and server move tab. Both "create" buttons call ExportBackup,
        /// with false for a normal backup and true for a move backup. Restore, SaveMoveRequest and
        /// DownloadBackup handle the rest.
        /// </summary>
        private void BuildBackupPage(TabControl tabs)
        {
            var page=Page(tabs,"Yedek ve taşıma"); page.AutoScroll=true;
            LabelAt(page,"Kurum Geçidi yedeği",24,24,900,32,17,true,navy);
            LabelAt(page,"Kurum kimliği, cihaz onayları, mobil eşleştirmeler, veritabanları ve korumalı ayarlar şifreli yedeğe alınır. Dosya eklerinin asıl içerikleri, kurucu önbelleği ve günlükler dahil değildir.",24,70,900,65,10,false,blue);
            backupStatus=LabelAt(page,"Yedek almak kısa süreli geçit kesintisi oluşturur; işlemden sonra hizmet yeniden başlar.",24,142,900,44,10,true,blue);
            LabelAt(page,"Yedek parolası · En az 12 karakter",24,200,435,25,10,true,navy);LabelAt(page,"Parolayı tekrar girin (yeni yedek için)",484,200,435,25,10,true,navy);
            backupPassword=Input(page,"",24,232,435);backupPassword.UseSystemPasswordChar=true;backupPassword.MaxLength=128;backupConfirm=Input(page,"",484,232,435);backupConfirm.UseSystemPasswordChar=true;backupConfirm.MaxLength=128;
            backupCreate=ButtonAt(page,"Şifreli yedek al",24,289,435,43,true);backupCreate.Click+=async(s,e)=>await ExportBackup(false);
            backupRestore=ButtonAt(page,"Yedeği geri yükle",484,289,435,43,false);backupRestore.Click+=async(s,e)=>await Restore();
            LabelAt(page,"Başka sunucuya taşıma",24,365,900,32,16,true,navy);
            LabelAt(page,"1. Yeni sunucuda geçidi kurun; kuruma katılmadan hedef isteğini kaydedin.\n2. Eski sunucuda bu isteği seçip taşıma yedeği oluşturun.\n3. Yeni sunucuda şifreli yedeği geri yükleyin; aynı dış IP/portu yeni sunucuya yönlendirin.",24,411,900,92,10,false,blue);
            moveRequest=ButtonAt(page,"Yeni sunucu: hedef isteğini kaydet",24,520,895,43,false);moveRequest.Click+=async(s,e)=>await SaveMoveRequest();
            moveExport=ButtonAt(page,"Eski sunucu: isteği seç ve taşıma yedeği oluştur",24,578,895,43,true);moveExport.Click+=async(s,e)=>await ExportBackup(true);
            moveDownload=ButtonAt(page,"Hazır taşıma yedeğini yeniden kaydet",24,636,895,43,false);moveDownload.Click+=async(s,e)=>await DownloadBackup();
            LabelAt(page,"Taşıma yedeği yalnız seçilen hedef sunucuda kullanılabilir. Yedek hazır olduğunda eski geçit kalıcı olarak devre dışı kalır; yeniden başlatmak eski geçidi açmaz. Taşıma öncesi uygun bakım zamanını seçin. Parolayı güvenli yerde saklayın; unutulursa yedek açılamaz.",24,704,900,90,10,false,blue);
            LabelAt(page,"Normal yedek aynı sunucuya geri yüklenir. Başka sunucu için hedef istekli taşıma akışını kullanın. Azami şifreli yedek 256 MB; tek veritabanı 128 MB. Yanlış parola veya bozuk dosya mevcut ayarları değiştirmez.",24,812,900,66,9,false,blue);
        }
    }
}
