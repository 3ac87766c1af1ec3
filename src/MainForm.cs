/*
 * Runs the setup window. On first show it detects the installation off the UI thread, then either
 * shows a page for the state it found or, in uninstall mode, goes straight to the uninstall
 * confirmation. Every page is built by Page and SetButtons, which reuse one card and three fixed
 * buttons. Install and uninstall both go through Run, which lets only one operation run at a time
 * through busy and owns a CancellationTokenSource for that run. The work receives a
 * SetupOperations built with this form and the token. The background-facing methods Progress,
 * Confirm and PointOfNoReturn marshal onto the UI thread, and PointOfNoReturn clears canCancel so
 * that closing is refused until the work ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FloraSetup
{
    /// <summary>
    /// The setup window. The page content is one card below the banner,
    /// used for the checking, status, progress, success and error states.
    /// </summary>
    internal sealed class MainForm : Form, IUi
    {
        /// <summary>
        /// Mode decides whether startup leads to the uninstall confirmation instead of the state
        /// page.
        /// </summary>
        private readonly Options opts;
        /// <summary>
        /// Kept after construction because the uninstall dialog is given the same icon.
        /// </summary>
        private readonly Icon appIcon;

        private readonly Label headline = new Label();
        private readonly Label detail = new Label();
        private readonly TextBox errorBox = new TextBox();
        private readonly GradientProgress progress = new GradientProgress();
        private readonly Label step = new Label();
        private readonly Label percent = new Label();
        private readonly Label subtitle = new Label();
        private readonly StatusIcon icon = new StatusIcon();
        private readonly InfoRows rows = new InfoRows();
        private readonly PictureBox banner = new PictureBox();
        /// <summary>
        /// SetButtons fills these from the right: slot 0 is the rightmost button and always holds
        /// the last spec passed.
        /// </summary>
        private readonly FlatBtn[] buttons = { new FlatBtn(), new FlatBtn(), new FlatBtn() };
        private readonly Panel card = new Panel();

        /// <summary>
        /// Created for each run in Run and disposed and nulled in its finally block; CancelBusy and
        /// OnClosing cancel through it only while it is non-null.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// True while Run's work is in flight. It makes a second Run return at once and makes
        /// OnClosing veto the close.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set from the operation kind when Run starts; PointOfNoReturn clears it from the
        /// background thread once cancelling is no longer possible.
        /// </summary>
        private bool canCancel;
        /// <summary>
        /// Set when the user agrees to close during cancellable work; Run then closes the form
        /// instead of showing the outcome.
        /// </summary>
        private bool closeWhenIdle;
        /// <summary>
        /// Chooses which wait message OnClosing shows when the running work cannot be cancelled.
        /// </summary>
        private bool lastWasUninstall;
        private Action retry;
        /// <summary>
        /// Environment.TickCount of the last progress update that was forwarded to the UI; used to
        /// throttle updates.
        /// </summary>
        private long lastProgressTick;

        /// <summary>
        /// Becomes true only when an uninstall reports success and false when one reports failure;
        /// install results never set it.
        /// </summary>
        public bool CleanupOnExit { get; private set; }

        /// <summary>
        /// Design units inside the 624-wide card, turned into pixels through S. HeaderBottom is the
        /// y of the divider line.
        /// </summary>
        private const int HeaderBottom = 94;
        /// <summary>
        /// Where the rows, detail text and error box start, just below the header divider.
        /// </summary>
        private const int BodyTop = 114;

        /// <summary>
        /// All positions below are 96-DPI design coordinates. PerformAutoScale at the end scales
        /// them to the screen's DPI.
        /// </summary>
        public MainForm(Options opts)
        {
            this.opts = opts;
            SuspendLayout();
            appIcon = LoadIcon(32);
            Icon = appIcon;
            Text = "Flora Client Setup";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(680, 560);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            DoubleBuffered = true;

            banner.Size = new Size(300, 92);
            // Centred horizontally in design units: (680 - 300) / 2 = 190.
            banner.Location = new Point((ClientSize.Width - banner.Width) / 2, 6);
            banner.SizeMode = PictureBoxSizeMode.Zoom;
            banner.Image = LoadImage("title.png");
            banner.BackColor = Color.Transparent;

            card.BackColor = Theme.Card;
            card.Location = new Point(28, 104);
            card.Size = new Size(624, 360);
            card.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width and height minus one keep the right and bottom strokes of the pen inside
                // the panel.
                using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10))
                using (Pen pen = new Pen(Theme.Border))
                    e.Graphics.DrawPath(pen, path);
                using (Pen fine = new Pen(Theme.Border))
                    e.Graphics.DrawLine(fine, S(28), S(HeaderBottom), card.Width - S(28), S(HeaderBottom));
            };

            // The content lives on the card, so moving the card moves the
            // whole content block together.
            icon.Location = new Point(28, 22);

            headline.Font = Theme.Ui(16f, FontStyle.Bold);
            headline.ForeColor = Theme.Text;
            headline.Location = new Point(90, 20);
            headline.Size = new Size(506, 30);
            headline.AutoEllipsis = true;

            subtitle.Font = Theme.Ui(10f, FontStyle.Regular);
            subtitle.ForeColor = Theme.TextDim;
            subtitle.Location = new Point(91, 52);
            subtitle.Size = new Size(505, 22);
            subtitle.AutoEllipsis = true;

            rows.Location = new Point(28, BodyTop);
            rows.Width = 568;
            rows.Visible = false;

            detail.Font = Theme.Ui(10.5f, FontStyle.Regular);
            detail.ForeColor = Theme.TextDim;
            detail.Location = new Point(25, BodyTop);
            detail.Size = new Size(571, 200);

            errorBox.Multiline = true;
            errorBox.ReadOnly = true;
            errorBox.ScrollBars = ScrollBars.Vertical;
            errorBox.BorderStyle = BorderStyle.None;
            errorBox.BackColor = Theme.Background;
            errorBox.ForeColor = Theme.Text;
            errorBox.Font = Theme.Ui(9.5f, FontStyle.Regular);
            errorBox.Location = new Point(28, BodyTop);
            errorBox.Size = new Size(568, 220);
            errorBox.Visible = false;

            progress.Location = new Point(28, 120);
            progress.Size = new Size(568, 10);
            progress.Visible = false;
            step.Font = Theme.Ui(9.5f, FontStyle.Regular);
            step.ForeColor = Theme.TextDim;
            step.Location = new Point(28, 140);
            step.Size = new Size(480, 22);
            step.AutoEllipsis = true;
            step.Visible = false;
            percent.Font = Theme.Ui(9.5f, FontStyle.Bold);
            percent.ForeColor = Theme.Text;
            percent.TextAlign = ContentAlignment.TopRight;
            percent.Location = new Point(516, 140);
            percent.Size = new Size(80, 22);
            percent.Visible = false;

            card.Controls.AddRange(new Control[]
            {
                icon, headline, subtitle, rows, detail, errorBox, progress, step, percent
            });
            Controls.AddRange(new Control[] { banner, card });

            // Buttons are placed right-to-left at layout time.
            foreach (FlatBtn b in buttons)
            {
                b.Size = new Size(150, 44);
                // 488 lies below the card, which ends at 104 + 360 = 464 in design units.
                b.Top = 488;
                b.Visible = false;
                Controls.Add(b);
            }

            Shown += OnShown;
            FormClosing += OnClosing;
            ResumeLayout(false);
            // Runs after ResumeLayout so that every design coordinate, including the card's width,
            // is scaled before K is read.
            PerformAutoScale();
            // The row scale is taken from the card once auto-scaling is done.
            rows.Scale = K;
        }

        /// <summary>
        /// The ratio of the card's real width to its 624-unit design width. At 144 DPI the card
        /// becomes 936 wide, so K is 1.5 and S(28) gives 42.
        /// </summary>
        private float K { get { return card.Width / 624f; } }
        private int S(int v) { return (int)Math.Round(v * K); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // An ellipse starting 170 units above the top edge, so only its lower part shows as a
            // glow behind the banner.
            Rectangle glow = new Rectangle(S(120), S(-170), S(440), S(440));
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(glow);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterPoint = new PointF(S(340), S(50));
                    brush.CenterColor = Color.FromArgb(70, Theme.Glow);
                    // The brush fades from alpha 70 at the centre point to fully transparent at
                    // the ellipse edge.
                    brush.SurroundColors = new[] { Color.FromArgb(0, Theme.Glow) };
                    e.Graphics.FillPath(brush, path);
                }
            }
        }

        private static Icon LoadIcon(int size)
        {
            // Reads the embedded icon resource, asking for the image nearest the requested square
            // size.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                return new Icon(s, new Size(size, size));
        }

        private static Bitmap LoadImage(string name)
        {
            // The image is copied into a new Bitmap because an image from Image.FromStream needs
            // its stream kept open. The copy lets both the stream and the source image be disposed
            // here.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (Image img = Image.FromStream(s))
                return new Bitmap(img);
        }

        // ------------------------------------------------------------ startup

        private async void OnShown(object sender, EventArgs e)
        {
            // The checking page hides all buttons, so nothing can be clicked while detection runs
            // on the thread pool.
            ShowChecking();

            InstallState state;
            try
            {
                state = await Task.Run(() =>
                {
                    // As in RefreshState, the release info is read here, off the UI thread; the
                    // uninstall confirmation does not use it, so it does not wait for it.
                    if (opts.Mode != RunMode.Uninstall) { ReleaseInfo unused = ReleaseInfo.Current; }
                    return Detector.Detect();
                });
            }
            catch (Exception ex)
            {
                Log.Error("Detection failed", ex);
                ShowError("Could not check for an existing installation.", ex.Message, RefreshState);
                return;
            }

            // In uninstall mode no state page is shown; the result goes straight to the
            // confirmation dialog, and cancelling it closes the window.
            if (opts.Mode == RunMode.Uninstall)
            {
                await ConfirmAndUninstall(state);
                return;
            }
            ShowState(state);
        }

        /// <summary>
        /// Used as the retry action, after a cancelled operation, and by "Install again". Unlike
        /// OnShown, it always reads the release info and does not log the failure.
        /// </summary>
        private async void RefreshState()
        {
            ShowChecking();
            try
            {
                InstallState state = await Task.Run(() =>
                {
                    ReleaseInfo unused = ReleaseInfo.Current;
                    return Detector.Detect();
                });
                ShowState(state);
            }
            catch (Exception ex)
            {
                ShowError("Could not check for an existing installation.", ex.Message, RefreshState);
            }
        }

        // ------------------------------------------------------ content screen

        private void ShowChecking()
        {
            Page("Checking installation…", "Looking for an existing copy of Flora Client.",
                Glyph.Download, null, note: null, showProgress: true);
            // A negative value puts the bar into its indeterminate mode; Progress treats negative
            // fractions the same way.
            progress.SetValue(-1);
            // Called with no specs, so every button is hidden and none stays as a stale target.
            SetButtons();
        }

        private void ShowState(InstallState s)
        {
            ReleaseInfo rel = ReleaseInfo.Current;
            // Three outcomes: nothing installed, installed (current or not, possibly with issues),
            // or anything else, which is treated as damaged.
            switch (s.Kind)
            {
                case InstallKind.NotInstalled:
                    Page("Ready to install",
                        "Flora Client " + rel.Version + " will be installed for your Windows account.",
                        Glyph.Download,
                        new[] { "Version", rel.Version, "Install to", Env.AppDir },
                        "",
                        false);
                    SetButtons(new Btn("Install", BtnStyle.Primary, delegate { RunInstall(false); }, true));
                    break;

                case InstallKind.Installed:
                    // Compared without regard to case. A missing installed version never matches,
                    // so it reads as "a different version".
                    bool current = string.Equals(s.InstalledVersion, rel.Version, StringComparison.OrdinalIgnoreCase);
                    string note = "";
                    if (s.Issues.Count > 0)
                        note += "\n\nNeeds attention (Update repairs this):\n  • " + string.Join("\n  • ", s.Issues);
                    Page("Flora Client is installed",
                        current ? "You have the latest version." : "A different version is available.",
                        s.Issues.Count > 0 ? Glyph.Warn : Glyph.Ok,
                        new[]
                        {
                            "Installed version", s.InstalledVersion ?? "unknown",
                            "Available version", rel.Version,
                            "Location", Env.AppDir
                        },
                        note,
                        false);
                    // Listed left to right. SetButtons places Update rightmost and makes it the
                    // accept button.
                    SetButtons(
                        new Btn("Uninstall", BtnStyle.Danger, delegate { ConfirmAndUninstall(s); }, true),
                        new Btn("Launch", BtnStyle.Secondary, Launch, true),
                        new Btn("Update", BtnStyle.Primary, delegate { RunInstall(true); }, true));
                    break;

                default:
                    Page("Installation is incomplete or damaged",
                        "Flora Client's files are not in a usable state.",
                        Glyph.Warn,
                        null,
                        "  • " + string.Join("\n  • ", s.Issues.DefaultIfEmpty("Leftover files were found")) +
                        "\n\nReinstall to repair it, or uninstall to clean up the leftovers. Your data is not touched either way.",
                        false);
                    SetButtons(
                        new Btn("Uninstall", BtnStyle.Danger, delegate { ConfirmAndUninstall(s); }, true),
                        new Btn("Reinstall", BtnStyle.Primary, delegate { RunInstall(false); }, true));
                    break;
            }
        }

        /// <summary>
        /// Lays out the card: icon and headline in the header, then the
        /// progress block or the label/value rows, and the detail text in the
        /// space that remains below them.
        /// </summary>
        private void Page(string head, string sub, Glyph glyph, string[] kv, string note, bool showProgress)
        {
            headline.Text = head;
            headline.ForeColor = Theme.Text;
            subtitle.Text = sub ?? "";
            icon.Glyph = glyph;

            rows.SetRows(kv);
            errorBox.Visible = false;
            progress.Visible = showProgress;
            step.Visible = showProgress;
            percent.Visible = showProgress;
            step.Text = "";
            percent.Text = "";

            // Picks where the detail text starts. The progress block (bar at 120, step line at
            // 140) takes 64 units; rows push it below their bottom plus a 16-unit gap. At K = 1
            // with progress shown, detail starts at 178 and is 360 - 178 - 16 = 166 tall.
            int bodyTop = S(BodyTop);
            if (showProgress)
                bodyTop += S(64);
            else if (rows.Count > 0)
            {
                rows.Top = S(BodyTop);
                bodyTop = rows.Bottom + S(16);
            }

            detail.Text = note ?? "";
            detail.Visible = true;
            detail.Top = bodyTop;
            detail.Height = card.Height - bodyTop - S(16);
            // The window's accessible name follows the current headline.
            AccessibleName = head;
        }

        private void ShowBusy(string head)
        {
            Page(head, "Please keep this window open.", Glyph.Download, null, note: "", showProgress: true);
            progress.SetValue(-1);
            step.Text = "Starting…";
            // The Cancel button's enabled state comes from canCancel, which Run sets before
            // calling here, so an uninstall shows it disabled.
            SetButtons(new Btn("Cancel", BtnStyle.Secondary, CancelBusy, canCancel));
        }

        private void ShowSuccess(string head, string body, bool launchable)
        {
            // Not launchable means the success follows an uninstall. "Install again" then
            // re-detects through RefreshState.
            Page(head, launchable ? "Everything is ready." : "Thanks for trying Flora Client.",
                Glyph.Ok, null, body, false);
            if (launchable)
            {
                SetButtons(
                    new Btn("Close", BtnStyle.Secondary, Close, true),
                    new Btn("Launch Flora Client", BtnStyle.Primary, Launch, true));
            }
            else
            {
                SetButtons(
                    new Btn("Close", BtnStyle.Secondary, Close, true),
                    new Btn("Install again", BtnStyle.Primary, RefreshState, true));
            }
        }

        private void ShowError(string head, string message, Action retryAction)
        {
            Page(head, "Details are below and in the log.", Glyph.Error, null, "", false);
            // The read-only error box takes the detail label's place so that long messages can
            // scroll and be copied.
            detail.Visible = false;
            // A multiline TextBox breaks lines only on CRLF, so bare newlines are converted.
            errorBox.Text = message.Replace("\n", "\r\n");
            errorBox.Visible = true;
            retry = retryAction;

            List<Btn> list = new List<Btn>();
            list.Add(new Btn("Close", BtnStyle.Secondary, Close, true));
            if (Log.FilePath != null)
                list.Add(new Btn("View log", BtnStyle.Secondary, delegate
                {
                    // A failure to open the log is ignored, leaving the error page as it is.
                    try { Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); }
                    catch { }
                }, true));
            if (retryAction != null)
                list.Add(new Btn("Retry", BtnStyle.Primary, retryAction, true));
            SetButtons(list.ToArray());
        }

        // ------------------------------------------------------------- buttons

        private void SetButtons(params Btn[] specs)
        {
            // Unhooking first keeps each button at exactly one OnButton subscription across
            // repeated pages; removing a handler that was never added does nothing.
            foreach (FlatBtn b in buttons)
            {
                b.Visible = false;
                b.Click -= OnButton;
            }
            int right = ClientSize.Width - S(28);
            // i walks the specs from last to first while slot counts up from the right edge. With
            // Uninstall, Launch and Update, Update takes slot 0 at the right, Launch slot 1, and
            // Uninstall slot 2.
            for (int i = specs.Length - 1, slot = 0; i >= 0; i--, slot++)
            {
                FlatBtn b = buttons[slot];
                Btn spec = specs[i];
                b.Text = spec.Text;
                b.Style = spec.Style;
                b.Enabled = spec.Enabled;
                b.Tag = spec.Click;
                // Each button is at least 120 units wide, or its text width plus 40 units of
                // padding.
                b.Width = Math.Max(S(120), TextRenderer.MeasureText(spec.Text, b.Font).Width + S(40));
                right -= b.Width;
                b.Left = right;
                right -= S(10);
                b.Click += OnButton;
                b.Visible = true;
                b.Invalidate();
                // The rightmost button, which is the last spec, becomes the Enter-key button.
                if (slot == 0) AcceptButton = b;
            }
            // Focus moves to the rightmost button only when it is enabled, so a disabled Cancel
            // never takes focus.
            if (specs.Length > 0 && specs.Last().Enabled)
                ActiveControl = buttons[0];
        }

        private void OnButton(object sender, EventArgs e)
        {
            // The action travels in Tag, so one handler serves every slot whatever page is shown.
            Action a = ((Control)sender).Tag as Action;
            if (a != null) a();
        }

        private void Launch()
        {
            try
            {
                // The window closes only after the start succeeds; on failure it stays open behind
                // the message.
                ProcessUtil.LaunchApp();
                Close();
            }
            catch (Exception ex)
            {
                Log.Error("Launch failed", ex);
                MessageBox.Show(this, "Flora Client could not be started:\n" + ex.Message,
                    "Launch failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------------------------------------------------- operations

        private async void RunInstall(bool isUpdate)
        {
            // Passes uninstall=false, so the run can be cancelled until PointOfNoReturn. Retry
            // calls back into RunInstall with the same flag.
            await Run(isUpdate ? "Updating Flora Client" : "Installing Flora Client",
                delegate(SetupOperations ops) { return ops.InstallOrUpdate(); },
                delegate(OpResult r)
                {
                    ShowSuccess(isUpdate ? "Update complete" : "Installation complete",
                        r.Message + "\n\n", true);
                }, delegate { RunInstall(isUpdate); }, false);
        }

        private async Task ConfirmAndUninstall(InstallState s)
        {
            using (UninstallDialog dlg = new UninstallDialog(s.HasUserData, appIcon))
            {
                // Declining closes the window in uninstall mode; otherwise the same state is shown
                // again without re-detecting.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    if (opts.Mode == RunMode.Uninstall) Close();
                    else ShowState(s);
                    return;
                }
                // Copied into a local so the background work never touches the dialog, which is
                // disposed when this block ends.
                bool removeData = dlg.RemoveData;
                // Passes uninstall=true, so the run cannot be cancelled.
                await Run("Uninstalling Flora Client",
                    delegate(SetupOperations ops) { return ops.Uninstall(removeData); },
                    delegate(OpResult r)
                    {
                        CleanupOnExit = r.Ok;
                        string text = r.Message;
                        if (r.Notes.Count > 0)
                            text += "\n\n" + string.Join("\n", r.Notes);
                        if (r.Ok)
                            ShowSuccess("Flora Client was removed", text, false);
                        else
                            ShowError("Uninstall needs attention", text, delegate
                            {
                                // Retry re-runs detection synchronously on the UI thread before
                                // asking again.
                                ConfirmAndUninstall(Detector.Detect());
                            });
                    }, delegate { ConfirmAndUninstall(Detector.Detect()); }, true);
            }
        }

        private async Task Run(string title, Func<SetupOperations, OpResult> work,
            Action<OpResult> done, Action retryAction, bool uninstall)
        {
            // A second operation started while one is running is ignored rather than queued.
            if (busy) return;
            busy = true;
            canCancel = !uninstall;
            lastWasUninstall = uninstall;
            cts = new CancellationTokenSource();
            ShowBusy(title);
            try
            {
                // The token is taken into a local so the worker does not read the cts field, which
                // the finally block nulls.
                CancellationToken token = cts.Token;
                OpResult result = await Task.Run(() => work(new SetupOperations(this, token)));
                // busy is cleared before Close, because OnClosing vetoes every close while busy is
                // set.
                busy = false;
                // A close asked for after the work could no longer be cancelled is carried out
                // once it has ended.
                if (closeWhenIdle) { Close(); return; }
                done(result);
            }
            catch (OperationCanceledException)
            {
                busy = false;
                Log.Info("Cancelled by user");
                if (closeWhenIdle) { Close(); return; }
                // After a cancel the page is rebuilt from a fresh detection, not from the state
                // seen before the run.
                RefreshState();
            }
            catch (Exception ex)
            {
                busy = false;
                Log.Error(title + " failed", ex);
                if (closeWhenIdle) { Close(); return; }
                // The headline comes from the operation kind and the title prefix. SetupException
                // messages are shown as they are; any other exception gets an "Unexpected error"
                // prefix.
                ShowError(uninstall ? "Uninstall failed" :
                    (title.StartsWith("Updating") ? "Update failed" : "Installation failed"),
                    ex is SetupException ? ex.Message : "Unexpected error: " + ex.Message,
                    retryAction);
            }
            finally
            {
                // Repeated here so every path, including the early returns after Close, leaves the
                // form idle and the token source disposed.
                busy = false;
                if (cts != null) { cts.Dispose(); cts = null; }
            }
        }

        private void CancelBusy()
        {
            // Checked again because PointOfNoReturn disables the buttons only later through
            // BeginInvoke, so a click can still arrive after cancelling stopped being possible.
            if (!canCancel) return;
            if (MessageBox.Show(this,
                "Cancel the installation? Nothing has been changed yet; a partial download can be resumed later.",
                "Cancel", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // This only requests cancellation. Run reacts only if the work ends with
            // OperationCanceledException.
            if (cts != null) cts.Cancel();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // When idle, closing goes ahead untouched.
            if (!busy) return;
            // While busy the close is always vetoed; if the user agrees, Run performs it once the
            // work has stopped.
            e.Cancel = true;
            if (canCancel)
            {
                if (MessageBox.Show(this, "Cancel the installation and close?", "Flora Client Setup",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    closeWhenIdle = true;
                    if (cts != null) cts.Cancel();
                }
            }
            else
            {
                MessageBox.Show(this,
                    lastWasUninstall
                        ? "Flora Client is being removed. Please wait a moment."
                        : "Files are being replaced. Please wait a moment - closing now could leave a broken installation.",
                    "Flora Client Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // ---------------------------------------------------- IUi (background)

        public void Progress(string stepText, double fraction)
        {
            long now = Environment.TickCount;
            // TickCount is a signed int that is negative after about 24.9 days and wraps after
            // about 49.7; the difference is taken as an unsigned 32-bit value, so a negative start
            // and a wrap both count as time gone by.
            if (unchecked((uint)(now - lastProgressTick)) < 40 && fraction < 1 && fraction >= 0) return;
            lastProgressTick = now;
            try
            {
                // BeginInvoke does not wait, so the worker is never held up by painting. If the
                // window handle is gone, InvalidOperationException is swallowed.
                BeginInvoke(new Action(delegate
                {
                    step.Text = stepText;
                    progress.SetValue(fraction);
                    // 0.456 shows as "46%"; a negative fraction leaves the percentage empty while
                    // the bar is indeterminate.
                    percent.Text = fraction >= 0 ? (int)Math.Round(fraction * 100) + "%" : "";
                }));
            }
            catch (InvalidOperationException) { }
        }

        public bool Confirm(string title, string message)
        {
            bool result = false;
            try
            {
                // Invoke blocks the worker until the user answers. If the form can no longer
                // invoke, result stays false and counts as a refusal.
                Invoke(new Action(delegate
                {
                    result = MessageBox.Show(this, message, title,
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
                }));
            }
            catch (InvalidOperationException) { }
            return result;
        }

        public void PointOfNoReturn()
        {
            // Cleared at once on the calling thread so that CancelBusy and OnClosing see it before
            // the UI update below runs.
            canCancel = false;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    // Only visible buttons are touched, which disables the Cancel button of the
                    // running operation.
                    foreach (FlatBtn b in buttons)
                        if (b.Visible) b.Enabled = false;
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Describes one button for SetButtons; Click ends up in the button's Tag.
        /// </summary>
        private sealed class Btn
        {
            public string Text;
            public BtnStyle Style;
            public Action Click;
            public bool Enabled = true;

            public Btn(string text, BtnStyle style, Action click, bool enabled = true)
            {
                Text = text; Style = style; Click = click; Enabled = enabled;
            }
        }
    }
}
