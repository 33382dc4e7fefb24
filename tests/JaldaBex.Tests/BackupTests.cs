/*
 * Runs the encrypted backup, restore, migration and automatic backup flows against a running
 * gateway, driving the panel through its visible button labels and checking the messages it shows
 * and the files it writes. Each test builds its starting gateway state with the JSON helpers in
 * ConnectionTests. Before each click that needs a file or folder, the test queues the path, in the
 * order the clicks use them. Two private Panel helpers are reached by reflection, so their
 * exceptions arrive wrapped in TargetInvocationException and are read from InnerException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace JaldaBex.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Sixteen characters, inside the 12–128 length range the panel accepts.
        /// </summary>
        const string Password = "yedek-parolasi-1";

        /// <summary>
        /// Restore tests pass an empty confirmation, and their restores still succeed with only the
        /// first field filled.
        /// </summary>
        static void Passwords(Ui ui, string password, string confirmation) { ui.Type("backupPassword", password); ui.Type("backupConfirm", confirmation); }

        [Fact]
        public void BackupIsSavedAndTheGatewayRestarts()
        {
            using (var ui = new Ui(ConnectionTests.Enabled(Ui.FreePort())))
                ui.Run(async () =>
                {
                    // The first attempt uses an 11-character password, one short of the 12
                    // minimum. The second uses a confirmation with one extra character. So only
                    // the third click reaches the confirmation question and the save.
                    Passwords(ui, "kisa-parola", "kisa-parola");
                    await ui.Click("Şifreli yedek al");
                    Passwords(ui, Password, Password + "x");
                    await ui.Click("Şifreli yedek al");
                    Passwords(ui, Password, Password);
                    // Only the third click gets a destination path; the two earlier attempts are
                    // rejected on their passwords.
                    ui.Answers.Enqueue(ui.File("yedek.pmgbak"));
                    await ui.Click("Şifreli yedek al");
                    Assert.Equal(new[] { "12–128 karakterlik bir yedek parolası girin.", "Yedek parolaları aynı olmalı.", "Yedek sırasında geçit bağlantıları kısa süre kesilecek ve hizmet yeniden başlayacak. Yedek alınsın mı?", "Şifreli yedek kaydedildi. Geçit yeniden başlatılıyor." }, ui.Said);
                    // The organisation name from the starting state must not appear as plain text
                    // in the saved backup.
                    Assert.DoesNotContain("Deneme Kurumu", File.ReadAllText(ui.File("yedek.pmgbak")));
                    Assert.StartsWith("● Geçit çalışıyor", ui.Text("health"));
                });
        }

        [Fact]
        public void RestoreBringsTheBackupBack()
        {
            int port = Ui.FreePort();
            // The starting state records the listening port and one pending device "a", so the
            // restore is judged by both of them coming back.
            using (var ui = new Ui(ConnectionTests.Enabled(port, ",\"devices\":{\"a\":{\"id\":\"a\",\"state\":\"pending\"}}")))
            {
                // Exports a backup through the admin call, then copies it out of the gateway's
                // maintenance folder under the name carried in the reply's "file" field.
                File.Copy(Path.Combine(ui.Data, "maintenance", Wire.Str(Ui.Call("backup-export", new { password = Password, mode = "backup" }), "file")), ui.File("yedek.pmgbak"));
                Thread.Sleep(3000);
                Ui.Answering();
                // Moves the live state away from the backup: a different endpoint and port, and
                // device "a" approved.
                Ui.Call("enable", new { endpoint = "https://baska.example", port = Ui.FreePort() });
                Ui.Call("decide", new { id = "a", approved = true });
                ui.Run(async () =>
                {
                    // The wrong password comes first. On the second pass, the port check at the
                    // top of the loop shows that the failed restore left the changed settings in
                    // place.
                    foreach (var password in new[] { Password + "x", Password })
                    {
                        Assert.NotEqual(port, Wire.Int(Wire.Obj(Ui.Call("status")["settings"]), "port"));
                        Passwords(ui, password, "");
                        ui.Answers.Enqueue(ui.File("yedek.pmgbak"));
                        await ui.Click("Yedeği geri yükle");
                    }
                    // The failure message is expected as the second entry, and the last entry must
                    // report the completed restore.
                    Assert.Equal("Yedek açılamadı: parola yanlış veya dosya bozuk.", ui.Said[1]);
                    Assert.StartsWith("Geri yükleme işlemi tamamlandı.", ui.Said.Last());
                    var status = Ui.Call("status");
                    // After the restore, the original port and the pending device state are back,
                    // and the TLS firewall rule is written again for the restored port.
                    Assert.Equal(port, Wire.Int(Wire.Obj(status["settings"]), "port"));
                    Assert.Equal("pending", Wire.Str(Wire.Obj(Wire.Rows(Wire.Obj(status["gateway"]), "devices")[0]), "state"));
                    Assert.Contains("name=EvviTro Gateway LAN", ui.Rules());
                    Assert.Contains("name=EvviTro Gateway TLS\tdir=in\taction=allow\tprogram=" + Ui.Node + "\tprotocol=TCP\tlocalport=" + port, ui.Rules());
                });
            }
        }

        [Fact]
        public void MigrationMovesTheServerToItsTarget()
        {
            // Three servers take part. The target records a move request, the source turns its
            // state into a migration backup bound to that request, and the other server must
            // refuse that backup.
            using (var target = new Ui())
            using (var other = new Ui())
            using (var source = new Ui(ConnectionTests.Enabled(Ui.FreePort())))
            {
                target.Run(async () =>
                {
                    target.Answers.Enqueue(target.File("hedef.pmgmove"));
                    await target.Click("Yeni sunucu: hedef isteğini kaydet");
                });
                source.Run(async () =>
                {
                    Passwords(source, Password, Password);
                    // The three paths are used in order: the target's request file and the
                    // migration backup for the first click, then the re-save destination for the
                    // second click.
                    foreach (var answer in new[] { target.File("hedef.pmgmove"), source.File("tasima.pmgbak"), source.File("yeniden.pmgbak") }) source.Answers.Enqueue(answer);
                    await source.Click("Eski sunucu: isteği seç ve taşıma yedeği oluştur");
                    Assert.StartsWith("Bu kaynak sunucu taşındı ve devre dışı.", source.Text("backupStatus"));
                    await source.Click("Hazır taşıma yedeğini yeniden kaydet");
                    // Saving the prepared migration backup again must give exactly the same text
                    // as the first save.
                    Assert.Equal(File.ReadAllText(source.File("tasima.pmgbak")), File.ReadAllText(source.File("yeniden.pmgbak")));
                });
                // The other server goes first and is refused, because the backup was prepared for
                // a different target. The target then restores it and ends up authorized under the
                // source's organisation name.
                foreach (var server in new[] { other, target })
                    server.Run(async () =>
                    {
                        Passwords(server, Password, "");
                        server.Answers.Enqueue(source.File("tasima.pmgbak"));
                        await server.Click("Yedeği geri yükle");
                    });
                Assert.Contains("Bu taşıma yedeği başka bir hedef sunucu için hazırlanmış.", other.Said);
                Assert.StartsWith("Geri yükleme işlemi tamamlandı.", target.Said.Last());
                Assert.Equal("✓ Kurum lisansı ve sunucu yetkisi doğrulandı.", target.Text("notice"));
                Assert.Equal("Deneme Kurumu", target.Text("headline"));
            }
        }

        [Fact]
        public void AutomaticBackupKeepsItsOwnBackups()
        {
            using (var ui = new Ui(Ui.Authorized))
                ui.Run(async () =>
                {
                    string folder = Directory.CreateDirectory(ui.File("yedekler")).FullName;
                    // A backup file the panel did not write is placed in the folder first, to show
                    // that rotation leaves it in place.
                    File.WriteAllText(Path.Combine(folder, "baska.pmgbak"), "");
                    ui.Answers.Enqueue(folder);
                    await ui.Click("Klasör seç");
                    Assert.Equal(folder, ui.Text("autoFolder"));
                    ui.Get<CheckBox>("autoEnabled").Checked = true;
                    ui.Get<ComboBox>("autoKeep").SelectedItem = 1;
                    ui.Type("autoPassword", Password);
                    // The mismatched confirmation must produce the only message; the settings are
                    // saved once the confirmation is corrected.
                    ui.Type("autoConfirm", Password + "x");
                    await ui.Click("Ayarları kaydet");
                    Assert.Equal("Yedek parolaları aynı olmalı.", Assert.Single(ui.Said));
                    ui.Type("autoConfirm", Password);
                    await ui.Click("Ayarları kaydet");
                    Assert.Matches("^Otomatik yedek açık\nSon başarılı yedek: Henüz yok\nSonraki kontrol: \\d\\d\\.\\d\\d\\.\\d{4} \\d\\d:\\d\\d", ui.Text("autoStatus"));
                    await ui.Click("Şimdi yedek al");
                    // With one backup kept, each run leaves exactly two files: the foreign file
                    // plus the newest backup the panel wrote. The two listings differ because the
                    // second backup replaced the first.
                    var first = Directory.GetFiles(folder);
                    await ui.Click("Şimdi yedek al");
                    var second = Directory.GetFiles(folder);
                    Assert.Equal(2, first.Length);
                    Assert.Equal(2, second.Length);
                    Assert.NotEqual(first, second);
                    Assert.Contains(Path.Combine(folder, "baska.pmgbak"), second);
                    Assert.DoesNotContain("Deneme Kurumu", File.ReadAllText(second.Single(f => !f.EndsWith("baska.pmgbak"))));
                    Assert.Contains("Saklanan: 1", ui.Text("autoStatus"));
                });
        }

        [Fact]
        public void BackupPassAndCopyExportCheckTheirInput()
        {
            using (var ui = new Ui())
                ui.Run(() =>
                {
                    Func<bool, object> pass = confirm => typeof(Panel).GetMethod("BackupPass", Ui.Private).Invoke(ui.Panel, new object[] { confirm });
                    Passwords(ui, new string('a', 129), "");
                    // 129 characters is one past the maximum and 12 is exactly the minimum, so
                    // these two calls check both edges of the length rule.
                    Assert.Equal("12–128 karakterlik bir yedek parolası girin.", Assert.Throws<System.Reflection.TargetInvocationException>(() => pass(false)).InnerException.Message);
                    Passwords(ui, new string('a', 12), "");
                    Assert.Equal(new string('a', 12), pass(false));
                    // CopyExport receives a dictionary shaped like the export reply, whose "file"
                    // names a file in the maintenance folder, plus a destination path.
                    Action<string> copy = name => typeof(Panel).GetMethod("CopyExport", Ui.Private).Invoke(ui.Panel, new object[] { new Dictionary<string, object> { { "file", name } }, ui.File("kopya.pmgbak") });
                    File.WriteAllText(Path.Combine(ui.Data, "maintenance", "export-" + new string('a', 32) + ".pmgbak"), "yedek");
                    // Three names are rejected: a path that climbs out of the folder, 32 uppercase
                    // letters, and 31 lowercase letters. Only the exact form written just above is
                    // copied: "export-", then 32 lowercase letters, then ".pmgbak".
                    foreach (var name in new[] { "../gateway-state.json", "export-" + new string('A', 32) + ".pmgbak", "export-" + new string('a', 31) + ".pmgbak" })
                        Assert.Equal("Yedek dosya adı doğrulanamadı.", Assert.Throws<System.Reflection.TargetInvocationException>(() => copy(name)).InnerException.Message);
                    copy("export-" + new string('a', 32) + ".pmgbak");
                    Assert.Equal("yedek", File.ReadAllText(ui.File("kopya.pmgbak")));
                    // The body has no awaits, so it returns an already completed task.
                    return Task.CompletedTask;
                });
        }
    }
}
