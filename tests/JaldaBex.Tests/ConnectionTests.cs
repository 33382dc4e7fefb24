/*
 * Covers joining an organisation, saving the authorization request, loading a grant file, applying
 * the listening settings, stopping the gateway, writing the connection file and validating
 * firewall ports. Enabled builds the enabled gateway state that the backup and device tests also
 * start from. Most tests then check the panel's messages, the admin status reply and the
 * tab-separated firewall rule lines.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace JaldaBex.Tests
{
    public class ConnectionTests
    {
        internal static string Enabled(int port, string more = "") { return Ui.Authorized.TrimEnd('}') + ",\"enabled\":true,\"settings\":{\"endpoint\":\"https://gecit.deneme.example:" + port + "\",\"port\":" + port + "}" + more + "}"; }

        [Fact]
        public void JoinShowsTheRefusal()
        {
            using (var ui = new Ui())
                ui.Run(async () =>
                {
                    // A blank address gets a prompt. The host address is then refused, and
                    // afterwards the notice still shows the join as waiting.
                    ui.Type("address", "  ");
                    await ui.Click("Kurum ağına katıl");
                    ui.Type("address", "kurum-pc.example");
                    await ui.Click("Kurum ağına katıl");
                    Assert.Equal(new[] { "Lisanslı kurum bilgisayarının IP adresini girin.", "Kurum lisansı alınamadı: kurum-pc.example lisans vermedi. Lisansı yalnız kurumun lisanslı EvviTro bilgisayarı verir." }, ui.Said);
                    Assert.Equal("Kurum ağına katılım bekleniyor.", ui.Text("notice"));
                });
        }

        [Fact]
        public void RequestIsSaved()
        {
            using (var ui = new Ui(Ui.Licensed))
                ui.Run(async () =>
                {
                    ui.Answers.Enqueue(ui.File("istek.pmgate"));
                    await ui.Click("1  Yetki isteğini kaydet");
                    var request = Wire.Obj(Wire.Json.DeserializeObject(File.ReadAllText(ui.File("istek.pmgate"))));
                    // The saved request must carry the same requestId that the gateway stored in
                    // gateway-state.json.
                    Assert.Equal(Wire.Str(Wire.Obj(Wire.Json.DeserializeObject(File.ReadAllText(ui.File("gateway-state.json")))), "requestId"), Wire.Str(request, "requestId"));
                    Assert.StartsWith("Yetki isteği kaydedildi.", Assert.Single(ui.Said));
                });
        }

        [Fact]
        public void GrantAuthorizesOnlyItsRequest()
        {
            using (var ui = new Ui(Ui.Licensed.TrimEnd('}') + ",\"requestId\":\"r1\"}"))
                ui.Run(async () =>
                {
                    // 33 × 1024 = 33,792 bytes of spaces, which is refused by size. The r2 file is
                    // well formed but belongs to another request. Only the r1 file matches the
                    // requestId in the state.
                    File.WriteAllText(ui.File("buyuk.pmgrant"), new string(' ', 33 * 1024));
                    File.WriteAllText(ui.File("baska.pmgrant"), "{\"requestId\":\"r2\"}");
                    File.WriteAllText(ui.File("dogru.pmgrant"), "{\"requestId\":\"r1\"}");
                    foreach (var grant in new[] { "buyuk", "baska", "dogru" })
                    {
                        ui.Answers.Enqueue(ui.File(grant + ".pmgrant"));
                        await ui.Click("2  Yönetici yetki dosyasını seç");
                    }
                    // Only the first two messages are checked; after the matching grant, the
                    // notice confirms both licence and authorization.
                    Assert.Equal(new[] { "Yetki dosyası çok büyük.", "Yetki dosyası bu sunucunun yetki isteğine ait değil." }, ui.Said.GetRange(0, 2));
                    Assert.Equal("✓ Kurum lisansı ve sunucu yetkisi doğrulandı.", ui.Text("notice"));
                });
        }

        [Fact]
        public void StartKeepsTheSettingsAndOpensTheFirewall()
        {
            using (var ui = new Ui(Ui.Authorized))
                ui.Run(async () =>
                {
                    // Port 80 is below the 1024 lower bound, so this click yields a single
                    // message.
                    ui.Type("port", "80");
                    await ui.Click("Ayarları uygula ve geçidi başlat");
                    Assert.Equal("Dinleme portu 1024–65535 arasında olmalı.", Assert.Single(ui.Said));
                    int port = Ui.FreePort();
                    ui.Type("endpoint", "https://gecit.deneme.example:50443");
                    ui.Type("port", port.ToString());
                    await ui.Click("Ayarları uygula ve geçidi başlat");
                    // The second click succeeds. The status reply must then hold the typed
                    // endpoint and port, and there must be both a TCP and a UDP rule for the node
                    // runtime on that port.
                    Assert.StartsWith("Geçit çalışıyor.", ui.Said[1]);
                    Assert.StartsWith("● Geçit çalışıyor", ui.Text("health"));
                    var settings = Wire.Obj(Ui.Call("status")["settings"]);
                    Assert.Equal("https://gecit.deneme.example:50443", Wire.Str(settings, "endpoint"));
                    Assert.Equal(port, Wire.Int(settings, "port"));
                    Assert.Contains("name=EvviTro Gateway TLS\tdir=in\taction=allow\tprogram=" + Ui.Node + "\tprotocol=TCP\tlocalport=" + port, ui.Rules());
                    Assert.Contains("name=EvviTro Gateway STUN\tdir=in\taction=allow\tprogram=" + Ui.Node + "\tprotocol=UDP\tlocalport=" + port, ui.Rules());
                });
        }

        [Fact]
        public void StopAsksThenStopsTheGateway()
        {
            using (var ui = new Ui(Enabled(Ui.FreePort())))
                ui.Run(async () =>
                {
                    // The stop question must be the first message. After it, the gateway's enabled
                    // flag is false and the health text shows the service still active.
                    await ui.Click("Geçidi durdur");
                    Assert.StartsWith("Geçit durdurulsun mu?", ui.Said[0]);
                    Assert.False(Wire.Flag(Wire.Obj(Ui.Call("status")["gateway"]), "enabled"));
                    Assert.StartsWith("● Hizmet etkin · Geçit durduruldu", ui.Text("health"));
                });
        }

        [Fact]
        public void ConnectionFileNamesTheGateway()
        {
            using (var ui = new Ui(Enabled(Ui.FreePort())))
                ui.Run(async () =>
                {
                    ui.Answers.Enqueue(ui.File("kurum.pmconn"));
                    await ui.Click("Bağlantı dosyası oluştur");
                    var connection = Wire.Obj(Wire.Json.DeserializeObject(File.ReadAllText(ui.File("kurum.pmconn"))));
                    Assert.Equal("Deneme Kurumu", Wire.Str(connection, "institution"));
                    Assert.StartsWith("https://gecit.deneme.example:", Wire.Str(connection, "endpoint"));
                    // The fingerprint is the SHA-256 of the certificate's raw bytes, written as
                    // uppercase hex pairs joined by colons. BitConverter.ToString gives
                    // dash-separated pairs, so the dashes are replaced.
                    var hash = SHA256.Create().ComputeHash(new X509Certificate2(ui.File("gateway.crt")).RawData);
                    Assert.Equal(BitConverter.ToString(hash).Replace('-', ':'), Wire.Str(connection, "fingerprint"));
                });
        }

        [Fact]
        public void FirewallRejectsInvalidPorts()
        {
            using (var ui = new Ui())
                ui.Run(async () =>
                {
                    // Both methods are called by reflection, and the IOException is expected from
                    // the returned task, not from Invoke. Port 1023 is one below the allowed
                    // range.
                    Assert.Equal("Geçit portu geçersiz.", (await Assert.ThrowsAsync<IOException>(() => (Task)typeof(Panel).GetMethod("Firewall", Ui.Private).Invoke(ui.Panel, new object[] { 1023 }))).Message);
                    // Three triples are rejected: a main port of 1023; a media range 40000–40513,
                    // one port wider than the accepted 40000–40512 below; and a minimum above the
                    // maximum.
                    foreach (var ports in new[] { new[] { 1023, 40000, 40100 }, new[] { 44444, 40000, 40513 }, new[] { 44444, 40100, 40000 } })
                        Assert.Equal("Medya portları geçersiz.", (await Assert.ThrowsAsync<IOException>(() => (Task)typeof(Panel).GetMethod("MediaFirewall", Ui.Private).Invoke(ui.Panel, new object[] { ports[0], ports[1], ports[2] }))).Message);
                    await (Task)typeof(Panel).GetMethod("MediaFirewall", Ui.Private).Invoke(ui.Panel, new object[] { 44444, 40000, 40512 });
                    // The accepted range is written as a single rule with a dash-separated port
                    // range.
                    Assert.Contains("localport=40000-40512", ui.Rules());
                });
        }
    }
}
