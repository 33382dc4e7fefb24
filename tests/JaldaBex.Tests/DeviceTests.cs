/*
 * Drives device enrollment against the port an enabled gateway listens on. The tests post requests
 * as a device would, then read the grid to check approval, revocation, clearing and the enrollment
 * password. The grid helpers read the state label from the third column and pick rows by their
 * Tag, which holds the device id.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace JaldaBex.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Posts to the device port that enable opened, as a device does, and returns its state.
        /// </summary>
        static async Task<string> Device(int port, string id, string password = null)
        {
            // The body carries an id, a display name, a hostname and an optional password. The
            // reply's "state" field is returned, or an empty string when it is absent.
            using (var http = new HttpClient(Panel.NoCheck()))
            using (var reply = await http.PostAsync("https://127.0.0.1:" + port + "/", new StringContent(Wire.Json.Serialize(new { id = id, name = "Personel " + id, hostname = "PC-" + id, password = password }))))
                return Wire.Str(Wire.Obj(Wire.Json.DeserializeObject(await reply.Content.ReadAsStringAsync())), "state");
        }

        /// <summary>
        /// Returns the labels in grid row order; cell index 2 is the state column.
        /// </summary>
        static string[] States(Ui ui) { return ui.Get<DataGridView>("devices").Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[2].Value).ToArray(); }

        static void Select(Ui ui, string id)
        {
            var grid = ui.Get<DataGridView>("devices");
            grid.ClearSelection();
            // Single throws when no row, or more than one row, has this id, so a missing device
            // fails the test here.
            grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Tag == id).Selected = true;
        }

        [Fact]
        public void DevicesAreApprovedRevokedAndForgotten()
        {
            int port = Ui.FreePort();
            using (var ui = new Ui(ConnectionTests.Enabled(port)))
                ui.Run(async () =>
                {
                    Assert.Equal("pending", await Device(port, "a"));
                    await Device(port, "b");
                    await ui.Click("Yenile");
                    // Both new devices show as pending once the refresh click has run.
                    Assert.Equal(new[] { "Onay bekliyor", "Onay bekliyor" }, States(ui));
                    Select(ui, "a");
                    await ui.Click("Seçili cihazı onayla");
                    Select(ui, "b");
                    // Revoking asks for confirmation, and that question is the only message
                    // expected across the approve and revoke steps.
                    await ui.Click("Erişimi kaldır");
                    Assert.Equal(new[] { "Seçili cihazın geçit erişimi kaldırılsın mı?" }, ui.Said);
                    Assert.Equal(new[] { "Onaylı", "Erişim kaldırıldı" }, States(ui));
                    Select(ui, "a");
                    // Clearing "a" hides it from the grid. Checking showArchived brings it back,
                    // labelled as cleared, after the revoked "b".
                    await ui.Click("Listeden temizle");
                    Assert.Equal(new[] { "Erişim kaldırıldı" }, States(ui));
                    ui.Get<CheckBox>("showArchived").Checked = true;
                    Assert.Equal(new[] { "Erişim kaldırıldı", "Listeden temizlendi" }, States(ui));
                });
        }

        [Fact]
        public void DecideReturnsEarlyUnlessTheStateChanges()
        {
            using (var ui = new Ui(Ui.Authorized.TrimEnd('}') + ",\"devices\":{\"a\":{\"id\":\"a\",\"state\":\"revoked\"},\"b\":{\"id\":\"b\",\"state\":\"revoked\",\"archived\":true}}}"))
                ui.Run(async () =>
                {
                    var decide = typeof(Panel).GetMethod("Decide", Ui.Private);
                    // Decide is called first with nothing selected and then on "a", which is
                    // already revoked; neither call may produce a message.
                    await (Task)decide.Invoke(ui.Panel, new object[] { false });
                    Select(ui, "a");
                    await (Task)decide.Invoke(ui.Panel, new object[] { false });
                    Assert.Empty(ui.Said);
                    // "b" is archived, so it can be selected only after archived rows are shown.
                    // Deciding on it produces exactly one message, and both rows then show the
                    // revoked label.
                    ui.Get<CheckBox>("showArchived").Checked = true;
                    Select(ui, "b");
                    await (Task)decide.Invoke(ui.Panel, new object[] { false });
                    await ui.Idle();
                    Assert.Single(ui.Said);
                    Assert.Equal(new[] { "Erişim kaldırıldı", "Erişim kaldırıldı" }, States(ui));
                });
        }

        [Fact]
        public void EnrollmentPasswordApprovesDevices()
        {
            int port = Ui.FreePort();
            using (var ui = new Ui(ConnectionTests.Enabled(port)))
                ui.Run(async () =>
                {
                    // Three attempts: a 4-character password, then a mismatched confirmation, then
                    // a matching pair. The first two get the same message.
                    foreach (var confirmation in new[] { "kisa", "parola-124", "parola-123" })
                    {
                        ui.Type("enrollmentPassword", confirmation == "kisa" ? "kisa" : "parola-123");
                        ui.Type("enrollmentConfirm", confirmation);
                        await ui.Click("Katılım parolasını kaydet");
                    }
                    Assert.Equal(new[] { "En az 8 karakterlik aynı parolayı iki alana girin.", "En az 8 karakterlik aynı parolayı iki alana girin.", "Katılım parolası kaydedildi." }, ui.Said);
                    Assert.StartsWith("✓ Katılım parolası tanımlı", ui.Text("enrollmentStatus"));
                    // With the password set, a device sending a wrong password stays pending,
                    // while one sending the right password is approved at once.
                    Assert.Equal("pending", await Device(port, "yanlis", "parola-999"));
                    Assert.Equal("approved", await Device(port, "dogru", "parola-123"));
                    await ui.Click("Katılım parolasını kaldır");
                    Assert.StartsWith("Katılım parolası kapalı", ui.Text("enrollmentStatus"));
                });
        }
    }
}
