using System.Drawing;
using System.Windows.Forms;

namespace FloraSetup
{
    sealed class UninstallDialog : Form
    {
        const int ContentWidth = 512;

        readonly CheckBox removeData = new CheckBox();
        readonly Label warn = new Label();
        readonly FlatBtn ok = new FlatBtn();
        readonly FlatBtn cancel;

        public bool RemoveData { get { return removeData.Checked; } }

        public UninstallDialog(bool hasUserData, Icon icon)
        {
            SuspendLayout();

            Text = "Uninstall Flora Client";
            Icon = icon;
            // The whole window scales together from a 96×96 DPI baseline.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(ContentWidth + 2 * 28, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            ShowInTaskbar = false;

            var strip = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Theme.Background };

            ok.Text = "Uninstall";
            ok.Style = BtnStyle.Danger;
            ok.Size = new Size(140, 44);
            ok.Location = new Point(ClientSize.Width - ok.Width - 28, 20);
            ok.DialogResult = DialogResult.OK;

            cancel = new FlatBtn
            {
                Text = "Cancel", Style = BtnStyle.Secondary,
                Size = new Size(120, 44),
                Location = new Point(28, 20),
                DialogResult = DialogResult.Cancel
            };

            strip.Controls.AddRange(new Control[] { ok, cancel });
            // Keeps the button's right margin equal to Cancel's left margin, 28 px at 96 DPI.
            strip.Resize += delegate { ok.Left = strip.ClientSize.Width - ok.Width - cancel.Left; };

            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(28, 8, 0, 0), BackColor = Theme.Background
            };

            body.Controls.Add(Box(
                "This will remove:\r\n" +
                "  • The application in " + Env.AppDir + "\r\n" +
                "  • Flora Client shortcuts on the Desktop and in the Start menu\r\n" +
                "  • Its entry in Windows Settings › Apps › Installed apps\r\n" +
                "  • The installer’s temporary files and logs"));

            body.Controls.Add(Box(hasUserData
                ? "Your data is kept:\r\n" +
                  "  • Accounts, instances, worlds, mods and settings in " + Env.Root
                : "No Flora Client data was found next to the application."));

            removeData.Text = "Also permanently delete my Flora Client data";
            removeData.Font = Theme.Ui(10f);
            removeData.ForeColor = Theme.Text;
            removeData.AutoSize = true;
            removeData.Margin = new Padding(2, 6, 0, 6);
            removeData.Visible = hasUserData;
            removeData.CheckedChanged += delegate
            {
                warn.Visible = removeData.Checked;
                ok.Text = removeData.Checked ? "Uninstall and delete data" : "Uninstall";
                // Width follows the label text plus one button height of side padding, since the
                // label changes length.
                ok.Width = TextRenderer.MeasureText(ok.Text, ok.Font).Width + ok.Height;
                ok.Left = strip.ClientSize.Width - ok.Width - cancel.Left;
            };
            body.Controls.Add(removeData);

            warn.Text = "This deletes everything in " + Env.Root + ", including your Minecraft instances and worlds. It cannot be undone.";
            warn.Font = Theme.Ui(10f);
            warn.ForeColor = Theme.DangerHover;
            warn.AutoSize = true;
            warn.MaximumSize = new Size(ContentWidth, 0);
            warn.Visible = false;
            body.Controls.Add(warn);

            var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Theme.Background };
            header.Controls.Add(new StatusIcon { Glyph = Glyph.Warn, Location = new Point(28, 20) });
            header.Controls.Add(new Label
            {
                Text = "Remove Flora Client?", Font = Theme.Ui(15f, FontStyle.Bold),
                ForeColor = Theme.Text, AutoSize = true, Location = new Point(90, 18)
            });
            header.Controls.Add(new Label
            {
                Text = "Review what will happen before continuing.", Font = Theme.Ui(10f),
                ForeColor = Theme.TextDim, AutoSize = true, Location = new Point(91, 50)
            });

            // Docking is applied in reverse order of adding, so the fill body must come first to
            // take only the space left by strip and header.
            Controls.Add(body);
            Controls.Add(strip);
            Controls.Add(header);

            // Enter triggers Cancel, not Uninstall, so a stray keypress cannot start removal or
            // delete data. Cancel also takes the focus, since Enter presses a focused button.
            AcceptButton = cancel;
            CancelButton = cancel;
            ActiveControl = cancel;

            ResumeLayout(false);
            // Called after ResumeLayout so every control, including the data-removal controls, is
            // scaled once.
            PerformAutoScale();
        }

        static Control Box(string text)
        {
            return new Label
            {
                Text = text, Font = Theme.Ui(10f), ForeColor = Theme.TextDim,
                BackColor = Theme.Card, Padding = new Padding(16),
                AutoSize = true, MaximumSize = new Size(ContentWidth, 0), MinimumSize = new Size(ContentWidth, 0),
                Margin = new Padding(0, 0, 0, 14)
            };
        }
    }
}
