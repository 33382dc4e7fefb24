/*
 * Checks the media, push and service pages: opening the media ports, loading an FCM service
 * account, and showing and copying the log. Each test types into or toggles controls, clicks the
 * page's button, and compares the status text, messages and firewall rules.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace JaldaBex.Tests
{
    public class PageTests
    {
        [Fact]
        public void MediaOpensItsPortsWhenReady()
        {
            using (var ui = new Ui(Ui.Authorized))
                ui.Run(async () =>
                {
                    ui.Get<CheckBox>("mediaEnabled").Checked = true;
                    // 45013 is refused. With the relay range starting at 44500, as the final
                    // status shows, 44599 gives a 100-port range that is accepted.
                    ui.Type("mediaMax", "45013");
                    await ui.Click("Ayarları uygula");
                    ui.Type("mediaMax", "44599");
                    await ui.Click("Ayarları uygula");
                    Assert.Equal("Medya portlarını kontrol edin.", ui.Said[0]);
                    Assert.StartsWith("Medya aktarımı hazır.", ui.Said[1]);
                    Assert.Equal("Görüşme medyası çalışıyor · Port 44444 · Medya UDP 44500–44599", ui.Text("mediaStatus"));
                    // Three rules are expected: TCP and UDP on 44444, and UDP on the relay range.
                    // Each names the media relay executable in the runtime folder, not node.exe.
                    foreach (var rule in new[] { "Media TCP\tdir=in\taction=allow\tprogram={0}\tprotocol=TCP\tlocalport=44444", "Media UDP\tdir=in\taction=allow\tprogram={0}\tprotocol=UDP\tlocalport=44444", "Media Relay\tdir=in\taction=allow\tprogram={0}\tprotocol=UDP\tlocalport=44500-44599" })
                        Assert.Contains("name=EvviTro " + string.Format(rule, Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "runtime", "EvviTroMediaRelay.exe")), ui.Rules());
                });
        }

        [Fact]
        public void PushTakesAServiceAccount()
        {
            using (var ui = new Ui(Ui.Authorized))
                ui.Run(async () =>
                {
                    // The malformed JSON file is refused first; the service account file then
                    // enables push with its project id.
                    File.WriteAllText(ui.File("bozuk.json"), "{bozuk");
                    File.WriteAllText(ui.File("hesap.json"), "{\"type\":\"service_account\",\"project_id\":\"deneme-proje\",\"client_email\":\"fcm@deneme-proje.example\",\"private_key\":\"anahtar\"}");
                    foreach (var file in new[] { "bozuk.json", "hesap.json" })
                    {
                        ui.Answers.Enqueue(ui.File(file));
                        await ui.Click("FCM hizmet hesabı dosyasını seç");
                    }
                    Assert.Equal("FCM hizmet hesabı dosyası okunamadı.", ui.Said[0]);
                    Assert.Equal("FCM etkin · Proje: deneme-proje", ui.Text("pushStatus"));
                    // Turning push off and back on needs no new file, because the project from the
                    // earlier file is shown again.
                    ui.Get<CheckBox>("pushEnabled").Checked = false;
                    await ui.Click("Ayarı uygula");
                    Assert.Equal("FCM kapalı veya yapılandırılmamış", ui.Text("pushStatus"));
                    ui.Get<CheckBox>("pushEnabled").Checked = true;
                    await ui.Click("Ayarı uygula");
                    Assert.Equal("FCM etkin · Proje: deneme-proje", ui.Text("pushStatus"));
                });
        }

        [Fact]
        public void ServicePageShowsTheLogAndTriesTheService()
        {
            using (var ui = new Ui())
                ui.Run(async () =>
                {
                    // The log box must contain the admin address line, and copying must put
                    // exactly the box's text on the clipboard.
                    Assert.Contains("Geçit yönetim adresi", ui.Text("logs"));
                    await ui.Click("Tanı kaydını kopyala");
                    Assert.Equal(ui.Text("logs"), Clipboard.GetText());
                    await ui.Click("Hizmeti başlat");
                    await ui.Click("Hizmeti durdur");
                    Assert.Equal(new[] { "The method or operation is not implemented.", "Windows geçit hizmeti durdurulsun mu? Tüm geçit bağlantıları kesilir.", "The method or operation is not implemented." }, ui.Said);
                });
        }
    }
}
