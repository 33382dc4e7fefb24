/*
 * Builds the panel window in code: a header band, a bottom status bar with a refresh button, and a
 * tab control filled with pages, labels, inputs and buttons. The controls are kept in fields so
 * the render methods of the same partial class can rewrite texts and enabled states from the
 * latest status. Event handlers are only attached here. Loading starts from the Shown event, and
 * periodic work comes from a timer tick. Four small helpers create each control, add it to its
 * parent and return it, which keeps the layout code to one call per control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JaldaBex
{
    sealed partial class Panel : Form
    {
        /// <summary>
        /// Primary buttons and the connected health state use green. Titles use navy, body text
        /// blue, and pages the light paper color.
        /// </summary>
        readonly Color navy = Color.FromArgb(20,48,78), blue = Color.FromArgb(26,89,153), green = Color.FromArgb(17,112,91), paper = Color.FromArgb(241,246,251);
        /// <summary>
        /// The last status dictionary the render methods read. It starts empty, so a render before
        /// any status arrives shows the default texts.
        /// </summary>
        Dictionary<string,object> current = new Dictionary<string,object>();
        /// <summary>
        /// Records the preview flag passed to the constructor.
        /// </summary>
        readonly bool sample;
        /// <summary>
        /// These fields stay null until the constructor or a page builder creates them, which is
        /// why several render methods check for null first.
        /// </summary>
        Label headline, detail, health, operation, notice, enrollmentStatus, pushStatus, mediaStatus, autoStatus, backupStatus;
        TextBox address, endpoint, port, enrollmentPassword, enrollmentConfirm, mediaPort, mediaMin, mediaMax, logs, autoFolder, autoPassword, autoConfirm, backupPassword, backupConfirm, requests, allowed;
        Button join, request, authorize, start, stop, export, enrollmentSave, enrollmentRemove, approveDevice, revokeDevice, forgetDevice, serviceStart, serviceStop, autoChoose, autoSave, autoRun, backupCreate, backupRestore, moveRequest, moveExport, moveDownload;
        CheckBox pushEnabled, mediaEnabled, showArchived, autoEnabled, startup;
        DataGridView devices;
        DateTimePicker autoTime;
        ComboBox autoKeep;
        /// <summary>
        /// A Windows Forms timer, so TimerTick runs on the UI thread and can touch controls
        /// directly.
        /// </summary>
        Timer timer;
        /// <summary>
        /// busy is set while a command runs. The loaded flags make Render copy the service's
        /// settings into the inputs only once.
        /// </summary>
        bool busy, loaded, pushLoaded, mediaLoaded, autoLoaded;
        /// <summary>
        /// Built in a set order: the header and bottom bar are added before the tab control, and
        /// BringToFront on the tabs makes them docked last. That way the Fill docking takes only
        /// the space left between the two bars.
        /// </summary>
        internal Panel(bool preview){
            sample = preview;
            // The icon is loaded from the application directory, so a missing icon.ico makes
            // construction fail.
            Text="EvviTro Kurum Geçidi"; ClientSize=new Size(1020,740); MinimumSize=new Size(960,710); StartPosition=FormStartPosition.CenterScreen; BackColor=paper; Font=new Font("Segoe UI",10F); AutoScaleDimensions=new SizeF(96f,96f); AutoScaleMode=AutoScaleMode.Dpi; Icon=new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"icon.ico"));
            // Fully qualified because this form class is itself named Panel.
            var head=new System.Windows.Forms.Panel{Dock=DockStyle.Top,Height=108,BackColor=navy,Padding=new Padding(28,20,28,15)}; Controls.Add(head);
            var pic=new PictureBox{Image=Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"icon.png")),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(28,24,56,56)}; head.Controls.Add(pic);
            headline=LabelAt(head,"EvviTro Kurum Geçidi",104,18,650,34,20F,true,Color.White);
            detail=LabelAt(head,"Kurumunuza ait bağlantı merkezi",106,57,650,26,10F,false,Color.FromArgb(174,210,232));
            LabelAt(head,"SUNUCU · 0.1.31",820,38,170,30,10F,true,Color.FromArgb(113,226,204));
            var bottom=new System.Windows.Forms.Panel{Dock=DockStyle.Bottom,Height=55,BackColor=Color.White}; Controls.Add(bottom);
            health=LabelAt(bottom,"Hizmet durumu kontrol ediliyor…",28,15,620,28,10F,true,blue);
            operation=LabelAt(bottom,"",660,15,192,28,9F,false,blue);operation.Name="OperationStatus";
            // Refreshing on demand goes through RefreshClicked.
            var refresh=ButtonAt(bottom,"Yenile",860,8,130,36,false); refresh.Click+=RefreshClicked;
            var tabs=new TabControl{Dock=DockStyle.Fill,Padding=new Point(20,10)}; Controls.Add(tabs); tabs.BringToFront();
            // Tabs appear in the order the pages are created here. The backup and automatic backup
            // tabs come last because their builders run at the end.
            var connection=Page(tabs,"Bağlantı ve ayarlar");
            var approvals=Page(tabs,"Cihaz onayları");
            var enrollment=Page(tabs,"Katılım parolası");
            var media=Page(tabs,"Görüşme medyası");
            var push=Page(tabs,"Mobil bildirimler");
            LabelAt(push,"Android anlık bildirimleri",24,26,900,35,18F,true,navy);
            LabelAt(push,"Telefonlarda sürekli bağlantı kartı olmadan mesaj ve arama bildirimi alınabilir. Mesaj içeriği kurum geçidinde kalır; FCM yalnız telefonu uyandırır.",24,76,900,72,11F,false,blue);
            // Its checked state is later set once from the service by Render.
            pushEnabled=new CheckBox{Text="FCM mobil bildirimlerini etkinleştir",Left=24,Top=170,Width=800,Height=34,Font=new Font("Segoe UI",11F)}; push.Controls.Add(pushEnabled);
            var choosePush=ButtonAt(push,"FCM hizmet hesabı dosyasını seç",24,232,440,44,true); choosePush.Click+=ImportPushClicked;
            var applyPush=ButtonAt(push,"Ayarı uygula",482,232,260,44,false); applyPush.Click+=SavePushOptions;
            pushStatus=LabelAt(push,"FCM yapılandırılmamış",24,314,900,90,11F,true,blue);
            LabelAt(push,"Android uygulaması ve hizmet hesabı aynı Firebase projesine ait olmalıdır. Telefon eşleştirmesi değişmez. FCM kapalıysa uygulama mevcut bağlantı yöntemini kullanır.",24,430,900,90,11F,false,blue);
            LabelAt(media,"Sesli ve görüntülü görüşmeler",24,26,900,35,18F,true,navy);
            LabelAt(media,"Farklı lokasyonlardaki personeller arasında doğrudan bağlantı kurulamazsa kurum sunucusu aktarır.",24,74,900,48,11F,false,blue);
            mediaEnabled=new CheckBox{Text="Görüşme medyasını etkinleştir",Left=24,Top=138,Width=700,Height=34,Font=new Font("Segoe UI",11F)}; media.Controls.Add(mediaEnabled);
            LabelAt(media,"Bağlantı portu (TCP ve UDP)",24,200,600,26,11F,true,blue);
            // The port defaults stay until the first status that contains media settings replaces
            // them.
            mediaPort=Input(media,"44444",24,233,260);
            LabelAt(media,"Medya UDP port aralığı",24,298,600,26,11F,true,blue);
            mediaMin=Input(media,"44500",24,331,260);
            mediaMax=Input(media,"44599",307,331,260);
            var applyMedia=ButtonAt(media,"Ayarları uygula",24,400,310,44,true); applyMedia.Click+=SaveMediaOptions;
            mediaStatus=LabelAt(media,"Görüşme medyası kapalı",24,470,900,50,11F,true,blue);
            var service=Page(tabs,"Hizmet ve kayıtlar");
            var guide=Page(tabs,"Kurulum rehberi");
            LabelAt(connection,"Kuruma katılım",24,22,860,30,15F,true,navy);
            LabelAt(connection,"Kurum ağındaki lisanslı bir EvviTro bilgisayarının yerel IP adresiyle bağlanabilirsiniz.",24,60,930,46,10F,false,blue);
            address=Input(connection,"",24,109,620);
            join=ButtonAt(connection,"Kurum ağına katıl",664,107,280,42,true); join.Click+=JoinInstitution;
            notice=LabelAt(connection,"Henüz kurum ağına katılmadı.",24,166,920,47,10F,true,blue);
            request=ButtonAt(connection,"1  Yetki isteğini kaydet",24,224,440,42,false); request.Click+=SaveRequestClicked;
            authorize=ButtonAt(connection,"2  Yönetici yetki dosyasını seç",484,224,460,42,false); authorize.Click+=ImportAuthorityClicked;
            var separator=new System.Windows.Forms.Panel{BackColor=Color.FromArgb(215,227,239),Bounds=new Rectangle(24,287,920,1)}; connection.Controls.Add(separator);
            LabelAt(connection,"Dış bağlantı",24,304,860,30,15F,true,navy);
            LabelAt(connection,"Kurumun sabit IP / alan adı ve dış portu",24,345,650,26,10F,false,blue);
            LabelAt(connection,"Sunucuda dinleme portu",694,345,250,26,10F,false,blue);
            // Placeholder values, replaced on the first render when the service has stored
            // settings.
            endpoint=Input(connection,"https://gecit.kurum.gov.tr:44443",24,376,650);
            port=Input(connection,"44443",694,376,250);
            start=ButtonAt(connection,"Ayarları uygula ve geçidi başlat",24,435,440,44,true); start.Click+=StartGateway;
            stop=ButtonAt(connection,"Geçidi durdur",484,435,200,44,false); stop.Click+=DisableClick;
            export=ButtonAt(connection,"Bağlantı dosyası oluştur",704,435,240,44,false); export.Click+=ExportClick;
            LabelAt(connection,"EvviTro ve geçit aynı PC’de çalışabilir. Yerel portlar otomatik ayrılır: istemci 4311, geçit 4315.",24,498,920,52,10F,false,blue);
            enrollment.AutoScroll=true;
            LabelAt(enrollment,"Kuruma katılım parolası",24,24,920,34,17F,true,navy);
            LabelAt(enrollment,"Yeni personel bilgisayarları geçidi ağda bulur. Bu parolayı giren cihazlar otomatik onaylanır.",24,74,920,58,11F,false,blue);
            enrollmentStatus=LabelAt(enrollment,"Katılım ayarı okunuyor…",24,140,920,44,11F,true,blue);
            LabelAt(enrollment,"Yeni katılım parolası",24,202,440,28,11F,true,navy);
            enrollmentPassword=Input(enrollment,"",24,238,440);enrollmentPassword.UseSystemPasswordChar=true;enrollmentPassword.MaxLength=128;enrollmentPassword.Name="EnrollmentPassword";
            LabelAt(enrollment,"Parola tekrarı",24,292,440,28,11F,true,navy);
            enrollmentConfirm=Input(enrollment,"",24,328,440);enrollmentConfirm.UseSystemPasswordChar=true;enrollmentConfirm.MaxLength=128;enrollmentConfirm.Name="EnrollmentConfirm";
            enrollmentSave=ButtonAt(enrollment,"Katılım parolasını kaydet",24,390,440,44,true);enrollmentSave.Name="SaveEnrollment";enrollmentSave.Click+=SaveEnrollmentClick;
            enrollmentRemove=ButtonAt(enrollment,"Katılım parolasını kaldır",484,390,440,44,false);enrollmentRemove.Name="RemoveEnrollment";enrollmentRemove.Click+=RemoveEnrollmentClick;
            LabelAt(enrollment,"Parolayı değiştirmek mevcut cihazların onaylarını kaldırmaz. Parola kaldırıldığında yeni dış cihazlar yönetici onayı bekler.",24,464,920,54,11F,false,blue);
            // Three rows: a fixed 110-pixel header, the grid taking all remaining height, and a
            // 70-pixel action bar.
            var approvalLayout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(12)};
            approvalLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            approvalLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,110F));
            approvalLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            approvalLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,70F));
            approvals.Controls.Add(approvalLayout);
            var approvalHead=new System.Windows.Forms.Panel{Dock=DockStyle.Fill}; approvalLayout.Controls.Add(approvalHead,0,0);
            LabelAt(approvalHead,"Bağlantı ve erişim onayları",0,8,900,34,16F,true,navy);
            LabelAt(approvalHead,"Kurum içi doğrulanmış bilgisayarlar otomatik katılır. Dış cihazları buradan onaylayabilir veya erişimlerini kaldırabilirsiniz.",0,49,900,52,10F,false,blue);
            // Read-only, single full-row selection, so SelectedRows[0] is the one selected device.
            // Columns are added by hand because auto-generation is off, and Render fills them
            // positionally.
            devices=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AutoGenerateColumns=false,EnableHeadersVisualStyles=false};
            devices.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(226,236,249);
            devices.ColumnHeadersDefaultCellStyle.ForeColor=navy;
            devices.ColumnHeadersHeight=40;
            devices.RowTemplate.Height=44;
            devices.DefaultCellStyle.SelectionBackColor=Color.FromArgb(209,234,249);
            devices.DefaultCellStyle.SelectionForeColor=navy;
            devices.Columns.Add("name","Cihaz / personel");
            devices.Columns.Add("host","Bilgisayar");
            devices.Columns.Add("state","Yetki");
            devices.Columns.Add("online","Bağlantı");
            approvalLayout.Controls.Add(devices,0,1);
            // A flow panel places its children left to right itself, so the 0,0 positions given to
            // ButtonAt below are ignored and only the sizes count.
            var approvalActions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Padding=new Padding(0,12,0,0)}; approvalLayout.Controls.Add(approvalActions,0,2);
            approveDevice=ButtonAt(approvalActions,"Seçili cihazı onayla",0,0,290,44,true);approveDevice.Name="ApproveDevice";approveDevice.Click+=ApproveClick;
            revokeDevice=ButtonAt(approvalActions,"Erişimi kaldır",0,0,230,44,false);revokeDevice.Name="RevokeDevice";revokeDevice.ForeColor=Color.FromArgb(170,39,63);revokeDevice.Click+=RevokeClick;
            forgetDevice=ButtonAt(approvalActions,"Listeden temizle",0,0,200,44,false);forgetDevice.Name="ForgetDevice";forgetDevice.Click+=ForgetClick;
            showArchived=new CheckBox{Text="Temizlenenleri göster",AutoSize=true,Margin=new Padding(12,12,0,0)}; approvalActions.Controls.Add(showArchived);
            // Toggling the archived list re-renders everything from the current snapshot, without
            // asking the service again.
            showArchived.CheckedChanged+=delegate{Render();};
            // A new selection only re-evaluates which device actions are allowed.
            devices.SelectionChanged+=delegate{UpdateDeviceActions();};
            LabelAt(service,"Windows hizmeti",24,22,900,32,16F,true,navy);
            LabelAt(service,"Hizmet Windows ile otomatik başlar. Panelin açık kalması gerekmez.",24,64,920,36,10F,false,blue);
            serviceStart=ButtonAt(service,"Hizmeti başlat",24,117,260,42,true);serviceStart.Click+=StartServiceClick;
            serviceStop=ButtonAt(service,"Hizmeti durdur",304,117,260,42,false);serviceStop.Click+=StopServiceClick;
            // Copies only when the log has text, because Clipboard.SetText throws on an empty
            // string.
            var copyLog=ButtonAt(service,"Tanı kaydını kopyala",584,117,360,42,false);copyLog.Click+=delegate{if(logs.Text.Length>0)Clipboard.SetText(logs.Text);};
            // Anchored to all four edges, so the log area grows with the window. LoadLogs fills
            // it.
            logs=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Bounds=new Rectangle(24,182,920,354),Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.FromArgb(23,44,65),ForeColor=Color.FromArgb(203,226,241),Font=new Font("Consolas",10F),BorderStyle=BorderStyle.None}; service.Controls.Add(logs);
            LabelAt(guide,"Bir kez kurun, kurumunuzda kullanın",24,22,920,36,17F,true,navy);
            LabelAt(guide,"1. Kurum ağına katılım\nLisanslı bir kurum bilgisayarının IP adresini girerek sunucuyu aynı kuruma katabilirsiniz.\n\n2. Bir kez yönetici yetkisi\nYetki isteğini kaydedip EvviTro 0.9.31 veya üzerindeki Administrator hesabında yetkilendirebilirsiniz. Oluşan .pmgrant dosyasını bu panelde seçebilirsiniz.\n\n3. Dış adres ve port\nSabit IP / alan adı ve sunucu dinleme portunu girebilirsiniz. Firewall üzerinde dış TCP ve UDP portunu bu sunucunun aynı portuna yönlendirebilirsiniz. Yönetim paneli internete açılmaz.\n\n4. Ek bina ve dış bilgisayarlar\nHer lokasyondaki ilk PC’de .pmconn dosyasını seçebilirsiniz. EvviTro 0.9.43 ve üzerindeki diğer PC’ler geçidi aynı yerel ağda otomatik bulur. Katılım parolası sekmesinden parola tanımlayabilirsiniz; cihaz bu parolayla otomatik onaylanır. Elle onay da kullanılabilir.\n\nAynı yerel ağdaki bilgisayarlar mesaj, dosya ve uzak masaüstü için birbirlerine doğrudan bağlanır. Merkez geçidinin kapanması yerel iletişimi durdurmaz. Farklı ağlarda doğrudan yol kurulamazsa kurum geçidi aktarır. Duyuru ve eşitleme geçit üzerinden de sürebilir. Sesli / görüntülü aramalar için ayrıca uygun medya bağlantısı gerekir. Bu program genel amaçlı VPN değildir.\n\nGeliştirici: Deniz Örnekoğlu · gelistirici.example · Geçit sürümü 0.1.31",24,78,920,455,10F,false,blue);
            BuildBackupPage(tabs);
            BuildAutoBackupPage(tabs);
            // The 3500 ms interval is set here, but the timer is not started in this constructor.
            timer=new Timer{Interval=3500};
            timer.Tick+=TimerTick;
            Shown+=PanelLoad;
            // Stopping on close keeps ticks from running against a disposed form.
            FormClosed+=delegate{timer.Stop();};
        }
        /// <summary>
        /// Adds the page to the tab control at once, so the call order decides the tab order.
        /// </summary>
        TabPage Page(TabControl tabs,string title){var page=new TabPage(title){BackColor=paper,Padding=new Padding(12)};tabs.TabPages.Add(page);return page;}
        /// <summary>
        /// Places a label at absolute coordinates in Segoe UI at the given size and weight. Many
        /// callers discard the returned label because its text never changes.
        /// </summary>
        Label LabelAt(Control parent,string text,int x,int y,int w,int h,float size,bool bold,Color color){var label=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color};parent.Controls.Add(label);return label;}
        /// <summary>
        /// Primary buttons are filled green with white text. Others are white with blue text and a
        /// light blue border. Both use the flat style so these colors apply.
        /// </summary>
        Button ButtonAt(Control parent,string text,int x,int y,int w,int h,bool primary){var button=new Button{Text=text,Bounds=new Rectangle(x,y,w,h),FlatStyle=FlatStyle.Flat,BackColor=primary?green:Color.White,ForeColor=primary?Color.White:blue,Cursor=Cursors.Hand,Font=new Font("Segoe UI",10F,FontStyle.Bold),UseVisualStyleBackColor=false};button.FlatAppearance.BorderColor=primary?green:Color.FromArgb(178,202,230);parent.Controls.Add(button);return button;}
        /// <summary>
        /// Every input has a fixed height of 34 and a 12-point font. Only the width varies by
        /// caller.
        /// </summary>
        TextBox Input(Control parent,string text,int x,int y,int w){var input=new TextBox{Text=text,Bounds=new Rectangle(x,y,w,34),Font=new Font("Segoe UI",12F),BorderStyle=BorderStyle.FixedSingle,ForeColor=navy};parent.Controls.Add(input);return input;}
    }
}
