using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelviMex.Installer
{
    // Das Fenster der Installation: Zielordner, Auswahl, Protokoll
    internal class Hauptfenster : Form
    {
        private readonly Wahl wahl;
        private readonly TextBox zielFeld = new TextBox();
        private readonly Button durchsuchen = new Button();
        private readonly CheckBox modellHaken = new CheckBox();
        private readonly CheckBox desktopHaken = new CheckBox();
        private readonly TextBox protokollFeld = new TextBox();
        private readonly Button installieren = new Button();
        private readonly Button abbrechen = new Button();
        // Nur während einer Installation gesetzt.
        private CancellationTokenSource abbruch;

        public Hauptfenster(Wahl wahl)
        {
            this.wahl = wahl;
            Text = Konstanten.Titel;
            Icon = Dateien.Symbol(32);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 420);

            Label zielText = new Label();
            zielText.Text = "Zielordner:";
            zielText.SetBounds(12, 15, 536, 20);
            zielFeld.Text = wahl.Ziel;
            zielFeld.SetBounds(12, 38, 430, 24);
            durchsuchen.Text = "Durchsuchen …";
            durchsuchen.SetBounds(450, 36, 98, 28);
            durchsuchen.Click += Durchsuchen;
            modellHaken.Text = "Erkennungsmodell jetzt herunterladen";
            modellHaken.Checked = wahl.ModellLaden;
            modellHaken.SetBounds(12, 74, 536, 24);
            desktopHaken.Text = "Verknüpfung auf dem Desktop";
            desktopHaken.Checked = wahl.Desktop;
            desktopHaken.SetBounds(12, 100, 536, 24);
            protokollFeld.Multiline = true;
            protokollFeld.ReadOnly = true;
            protokollFeld.ScrollBars = ScrollBars.Vertical;
            protokollFeld.SetBounds(12, 134, 536, 232);
            installieren.Text = "Installieren";
            installieren.SetBounds(344, 380, 100, 28);
            installieren.Click += Installieren;
            abbrechen.Text = "Abbrechen";
            abbrechen.SetBounds(448, 380, 100, 28);
            // Während einer Installation bricht Schließen sie ab (OnFormClosing), sonst schließt es das Fenster.
            abbrechen.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { zielText, zielFeld, durchsuchen, modellHaken, desktopHaken,
                                              protokollFeld, installieren, abbrechen });
            AcceptButton = installieren;

            Protokoll.Zeile += ZeileZeigen;
        }

        // Protokoll.Zeile kommt aus dem Arbeits-Thread, daher über BeginInvoke.
        private void ZeileZeigen(string text)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => protokollFeld.AppendText(text + Environment.NewLine)));
            }
        }

        private void Durchsuchen(object sender, EventArgs e)
        {
            using (FolderBrowserDialog auswahl = new FolderBrowserDialog())
            {
                auswahl.SelectedPath = zielFeld.Text;
                if (auswahl.ShowDialog(this) == DialogResult.OK)
                {
                    zielFeld.Text = auswahl.SelectedPath;
                }
            }
        }

        private async void Installieren(object sender, EventArgs e)
        {
            string ziel = zielFeld.Text.Trim();
            if (ziel.Length == 0)
            {
                Meldung("Bitte einen Zielordner angeben.", MessageBoxIcon.Information);
                return;
            }
            if (Prozess.LaufendeAus(ziel).Count > 0)
            {
                Meldung("Die Spracherkennung läuft gerade aus diesem Ordner. Bitte zuerst beenden.", MessageBoxIcon.Information);
                return;
            }
            wahl.Ziel = ziel;
            wahl.ModellLaden = modellHaken.Checked;
            wahl.Desktop = desktopHaken.Checked;
            protokollFeld.Clear();
            Protokoll.Beginnen("Installation PelviMex Spracherkennung SI 2026");
            Bedienbar(false);
            abbruch = new CancellationTokenSource();
            CancellationToken token = abbruch.Token;
            try
            {
                await Task.Run(() => new Einrichtung(wahl, token).Ausfuehren());
                abbruch = null;
                Meldung("Die PelviMex Spracherkennung SI 2026 ist installiert.", MessageBoxIcon.Information);
                Close();
                return;
            }
            catch (OperationCanceledException)
            {
                Protokoll.Schreiben("Abgebrochen.");
                Meldung("Die Installation wurde abgebrochen.", MessageBoxIcon.Information);
            }
            catch (Exception fehler)
            {
                Protokoll.Schreiben("FEHLER: " + fehler);
                Meldung("Die Installation ist nicht gelungen:\r\n\r\n" + fehler.Message +
                        "\r\n\r\nEinzelheiten im Protokoll:\r\n" + Protokoll.Datei, MessageBoxIcon.Warning);
            }
            abbruch = null;
            Bedienbar(true);
        }

        private void Bedienbar(bool ja)
        {
            zielFeld.Enabled = ja;
            durchsuchen.Enabled = ja;
            modellHaken.Enabled = ja;
            desktopHaken.Enabled = ja;
            installieren.Enabled = ja;
        }

        private void Meldung(string text, MessageBoxIcon art)
        {
            MessageBox.Show(this, text, Konstanten.Titel, MessageBoxButtons.OK, art);
        }

        // Schließen während der Installation bricht sie ab; das Fenster bleibt für die Meldung offen.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (abbruch != null)
            {
                abbruch.Cancel();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Protokoll.Zeile -= ZeileZeigen;
            base.OnFormClosed(e);
        }
    }
}
