/*
 * Shows a dialog that offers a per-user installation to a copy started by hand. The button runs
 * Instalacao.Instalar on a worker thread, and each reported percentage and message is passed back
 * to the bar and label through BeginInvoke. When it succeeds, the form closes. Instalar(false, …)
 * has already started the installed copy at that point, so that copy keeps running. If any
 * exception occurs, its message is shown and the button is enabled again so the user can retry.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoRex {
    /// <summary>
    /// A janela que oferece a instalação a uma cópia aberta à mão. Fechar antes de instalar
    /// deixa tudo como estava.
    /// </summary>
    internal sealed class JanelaDoInstalador : Form {
        readonly Button instalar = new Button();
        readonly ProgressBar barra = new ProgressBar();
        readonly Label situacao = new Label();

        public JanelaDoInstalador() {
            Text = "Instalar a DranoRex";
            BackColor = Color.FromArgb(5, 5, 6);
            ForeColor = Color.FromArgb(0xF4, 0xF4, 0xF5);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 220);
            // If the icon can't be extracted, the error is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var explicacao = new Label {
                Text = "A DranoRex é instalada só para você, sem pedir administrador: o app, o atalho no " +
                    "menu Iniciar e os links de entrada dranorex://. Depois ela abre sozinha.",
                Location = new Point(24, 24), Size = new Size(412, 60)
            };
            instalar.Text = "Instalar";
            instalar.Location = new Point(24, 96);
            instalar.Size = new Size(412, 36);
            instalar.FlatStyle = FlatStyle.Flat;
            instalar.BackColor = Color.FromArgb(0xC8, 0x10, 0x2E);
            instalar.Click += AoInstalar;
            // The bar keeps the default 0–100 range, which fits the 10, 35, 60, 80 and 100 that
            // Instalar reports.
            barra.Location = new Point(24, 148);
            barra.Size = new Size(412, 12);
            situacao.Location = new Point(24, 168);
            situacao.Size = new Size(412, 40);
            Controls.AddRange(new Control[] { explicacao, instalar, barra, situacao });
        }

        async void AoInstalar(object sender, EventArgs e) {
            // Disabling the button stops a second click from starting another install while one is
            // running; only a failure enables it again.
            instalar.Enabled = false;
            try {
                // A instalação roda fora da thread da janela, que segue pintando; o progresso
                // volta para ela por BeginInvoke.
                await Task.Run(() => Instalacao.Instalar(false, (pct, msg) =>
                    BeginInvoke((MethodInvoker)delegate { barra.Value = pct; situacao.Text = msg; })));
                // Instalar(false, …) já abriu a cópia instalada.
                Close();
            } catch (Exception erro) {
                // Instalar undoes nothing, so any step that finished before the exception, such as
                // the file copy or a registry key, stays in place.
                situacao.Text = "Não foi possível instalar: " + erro.Message;
                instalar.Enabled = true;
            }
        }
    }
}
