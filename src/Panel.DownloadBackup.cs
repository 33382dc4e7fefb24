/*
 * Asks the user for a save path, fetches a backup through the "backup-download" call and writes it
 * to that file with CopyExport, marking the panel busy meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JaldaBex {
    internal sealed partial class Panel : Form {
        private async Task DownloadBackup() {
            // Returns before any dialog opens while another operation is running or sample is set.
            if (busy || sample) return;
            using (var dialog = new SaveFileDialog()) {
                dialog.Filter = "Şifreli taşıma yedeği|*.pmgbak";
                dialog.FileName = "EvviTro-Gecit-Tasima.pmgbak";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                // Cancelling returns before SetOperationBusy, so the busy state never changes.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetOperationBusy(true, "backup-download");
                try {
                    // Errors from Call or CopyExport go to the catch, and busy is cleared and
                    // backup status redrawn either way.
                    Dictionary<string, object> result = await Call("backup-download", new JsonRequest());
                    CopyExport(result, dialog.FileName);
                    MessageBox.Show(this, "Hazır taşıma yedeği kaydedildi.", Text);
                } catch (Exception ex) { MessageBox.Show(this, Wire.Error(ex), Text); }
                finally { SetOperationBusy(false, ""); RenderBackupStatus(); }
            }
        }
    }
}
