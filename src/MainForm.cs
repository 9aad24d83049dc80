/*
 * The program's window. It makes the data folder, starts the HTTP server for the phone and the
 * mDNS responder, and shows the connection state, the shared clipboard, the history of files
 * sent both ways and the buttons for pairing, sending files and plans. The server calls the
 * Receive methods on its pool threads; each hands its work to the UI thread with BeginInvoke. A
 * one-second timer refreshes the status pill and passes new PC clipboard text to the phone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Continuum.Classes;

namespace Continuum
{
    /// <summary>
    /// The server is given the form itself so it can call the Receive methods and ClearHistory.
    /// Each of them wraps its work in BeginInvoke, so controls are only touched on the thread that
    /// made them. BeginInvoke needs the window handle, so such calls only work once the handle
    /// exists.
    /// </summary>
    internal sealed class MainForm : Form
    {
        internal static Projector projector = new Projector();
        /// <summary>
        /// Assigned as the constructor's first step, so it always refers to the most recently
        /// constructed form.
        /// </summary>
        internal static MainForm InstanceRef;
        public bool HasChanged;

        public LicenseInfo CurrentLicense;

        readonly SharedState state = new SharedState();
        readonly ContinuumServer server;
        readonly MdnsResponder mdns = new MdnsResponder(MdnsResponder.DefaultHost);
        readonly string licenseFile, payFile;
        readonly StatusPill status = new StatusPill();
        readonly ClipBox clip = new ClipBox();
        readonly HistoryList history = new HistoryList();
        /// <summary>
        /// This is the Windows Forms timer, so Poll runs on the UI thread and can read the
        /// clipboard and set controls directly.
        /// </summary>
        readonly Timer timer = new Timer();
        /// <summary>
        /// The PC clipboard text last seen, so only a change is passed on to the phone.
        /// </summary>
        string lastPcClip;

        public MainForm()
        {
            InstanceRef = this;
            Text = "Continuum — iPhone и ПК";
            BackColor = Ui.Toast;
            ForeColor = Ui.Text;
            Font = Ui.Font(9.5f);
            ClientSize = new Size(720, 640);
            MinimumSize = new Size(560, 480);
            StartPosition = FormStartPosition.CenterScreen;

            // All data lives under the per-user local application data folder. Creating Inbox and
            // Outbox also creates the root, and does nothing when they already exist.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Continuum");
            state.DataRoot = root;
            state.InboxDir = Path.Combine(root, "Inbox");
            state.OutboxDir = Path.Combine(root, "Outbox");
            state.HistoryClearedFile = Path.Combine(root, "history-cleared.txt");
            Directory.CreateDirectory(state.InboxDir);
            Directory.CreateDirectory(state.OutboxDir);
            licenseFile = Path.Combine(root, "license.json");
            payFile = Path.Combine(root, "pay.txt");
            // A missing, unreadable or unparsable file leaves HistoryCleared at SharedState's
            // starting value. RoundtripKind reads back the "O" text that ClearAll writes, keeping
            // its UTC kind.
            try
            {
                DateTime cleared;
                if (File.Exists(state.HistoryClearedFile) && DateTime.TryParse(File.ReadAllText(state.HistoryClearedFile).Trim(),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out cleared)) state.HistoryCleared = cleared;
            }
            catch { }
            // The pairing code is four random bytes read as an unsigned integer, reduced mod
            // 1,000,000 and padded to six digits. For example, 1,001,234 becomes 1234 and shows as
            // "001234". A new code is made on every start.
            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            state.Code = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");

            // The limit is set before the server starts, because HttpMsg.Read checks body lengths
            // against the static LimitBytes.
            CurrentLicense = License.Load(licenseFile);
            HttpMsg.LimitBytes = CurrentLicense.LimitBytes;

            // The controls are built and the history filled before the server starts, so a server
            // callback finds them in place.
            BuildWindow();
            LoadHistory();

            server = new ContinuumServer(state, this);
            string error;
            // A failed start only warns; the form still opens, and mDNS and the timer still run.
            if (!server.Start(out error)) MessageBox.Show(error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            mdns.Start();

            // The timer only starts in OnLoad, so this first Poll fills the status and clipboard
            // box before the window shows.
            timer.Interval = 1000;
            timer.Tick += delegate { Poll(); };
            Poll();
        }

        /// <summary>
        /// The payment server's address from pay.txt in the data folder, "" when there is none.
        /// </summary>
        public string PayAddress
        {
            get
            {
                // The file is re-read on every access, so an edited pay.txt is used by the next
                // activation. Any read error counts as no address.
                try { return File.Exists(payFile) ? File.ReadAllText(payFile).Trim() : ""; }
                catch { return ""; }
            }
        }

        void BuildWindow()
        {
            Label title = new Label();
            title.Text = "Continuum";
            title.Font = Ui.Font(16f, FontStyle.Bold);
            title.ForeColor = Ui.Text;
            title.Bounds = new Rectangle(24, 20, 220, 34);
            Controls.Add(title);

            status.Location = new Point(24, 60);
            Controls.Add(status);

            RoundButton plans = new RoundButton("Тарифы");
            plans.Ghost = true;
            // Positions come from ClientSize at build time: 720 − 252 = 468 and 720 − 144 = 576.
            // The right anchor keeps that distance from the edge when the window is resized.
            plans.Bounds = new Rectangle(ClientSize.Width - 252, 22, 100, 38);
            plans.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            plans.Click += delegate { using (SubscriptionForm f = new SubscriptionForm(this)) f.ShowDialog(this); };
            Controls.Add(plans);

            RoundButton qr = new RoundButton("QR");
            qr.Bounds = new Rectangle(ClientSize.Width - 144, 22, 120, 38);
            qr.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            qr.Click += delegate
            {
                // The link carries the best LAN address, the server's port and the pairing code as
                // the c query value.
                string url = "http://" + NetworkUtil.BestLanIp() + ":" + server.Port + "/?c=" + state.Code;
                using (QrForm f = new QrForm(url, state.Code)) f.ShowDialog(this);
            };
            Controls.Add(qr);

            Controls.Add(Caption("Буфер обмена", 110));
            // lastPcClip is set before the clipboard write, so the next Poll sees the same text
            // and does not pass it to the phone as a new PC copy. Clipboard errors, such as
            // another program holding it, are ignored.
            Controls.Add(CornerButton(IconButton.GlyphCopy, "Копировать", 104, delegate
            {
                if (clip.Input.Text.Length == 0) return;
                lastPcClip = clip.Input.Text;
                try { Clipboard.SetText(clip.Input.Text); } catch { }
            }));
            clip.Bounds = new Rectangle(24, 138, ClientSize.Width - 48, 96);
            clip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(clip);

            RoundButton send = new RoundButton("Отправить на iPhone");
            send.Primary = true;
            send.Bounds = new Rectangle(24, 250, 220, 40);
            send.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Multiselect = true;
                    dialog.Title = "Файлы для iPhone";
                    if (dialog.ShowDialog(this) == DialogResult.OK) SendFiles(dialog.FileNames);
                }
            };
            Controls.Add(send);

            Controls.Add(Caption("История", 310));
            Controls.Add(CornerButton(IconButton.GlyphTrash, "Очистить историю", 304, delegate { ClearAll(); }));
            // The list fills the rest of the window: at 640 px high it gets 640 − 362 = 278 px,
            // ending at 616 and leaving a 24 px bottom margin.
            history.Bounds = new Rectangle(24, 338, ClientSize.Width - 48, ClientSize.Height - 362);
            history.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Double-click opens the entry's file or folder through OpenUrl.
            history.DoubleClick += delegate { if (history.SelectedItem != null) OpenUrl(history.SelectedItem.FullPath); };
            Controls.Add(history);
        }

        IconButton CornerButton(string glyph, string tip, int y, EventHandler click)
        {
            IconButton button = new IconButton();
            button.Glyph = glyph;
            button.Tip = tip;
            // Corner buttons sit 52 px from the right edge at the caller's y, a few pixels above
            // their caption (104 against 110, 304 against 310).
            button.Location = new Point(ClientSize.Width - 52, y);
            button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button.Click += click;
            return button;
        }

        static Label Caption(string text, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.Font = Ui.Font(10.5f, FontStyle.Bold);
            label.ForeColor = Ui.Muted;
            label.Bounds = new Rectangle(24, y, 300, 22);
            return label;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            timer.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar is styled here because a handle only exists from this point, and it is
            // restyled whenever the handle is recreated.
            NativeMethods.UseDarkTitleBar(Handle);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer, the server and the responder are shut down before the base class finishes
            // closing.
            timer.Stop();
            server.Stop();
            mdns.Stop();
            base.OnFormClosed(e);
        }

        void Poll()
        {
            // PeerName is read under state.Gate like other shared fields; an empty name falls back
            // to "iPhone".
            bool online = state.PhoneOnline();
            string peer;
            lock (state.Gate) peer = state.PeerName;
            status.Set(online ? (peer.Length > 0 ? peer : "iPhone") + " на связи" : "iPhone не подключён", online);

            string text = null;
            // If the clipboard can't be read this tick, nothing is sent. Only non-empty text that
            // differs from lastPcClip reaches the state, so an unchanged clipboard is passed on
            // once.
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            if (!string.IsNullOrEmpty(text) && text != lastPcClip)
            {
                lastPcClip = text;
                state.SetClipboard(text, false);
            }
            // The box mirrors the shared clipboard whichever side set it. It is written only on a
            // difference, so the text is not rewritten every second.
            string shared = state.SnapshotClipboard();
            if (clip.Input.Text != shared) clip.Input.Text = shared;
        }

        /// <summary>
        /// The inbox and outbox since the last clear, newest first.
        /// </summary>
        void LoadHistory()
        {
            DateTime since;
            // HistoryCleared is read under the lock because ClearAll and server threads write it.
            // Sorting by At descending interleaves inbox and outbox, newest first.
            lock (state.Gate) since = state.HistoryCleared;
            List<HistoryEntry> entries = new List<HistoryEntry>();
            AddEntries(entries, state.InboxDir, "inbox", since, true);
            AddEntries(entries, state.OutboxDir, "outbox", since, false);
            entries.Sort(delegate (HistoryEntry a, HistoryEntry b) { return b.At.CompareTo(a.At); });
            history.Items.Clear();
            history.Items.AddRange(entries);
            history.RefreshLayout();
        }

        static void AddEntries(List<HistoryEntry> entries, string dir, string box, DateTime since, bool incoming)
        {
            // The casts expect "at" as a long of UTC ticks, "name" and "sizeText" as strings, and
            // "dir" as a bool. Any other type throws InvalidCastException.
            foreach (Dictionary<string, object> item in FileIndex.List(dir, box, since))
            {
                DateTime at = new DateTime((long)item["at"], DateTimeKind.Utc);
                entries.Add(new HistoryEntry
                {
                    Name = (string)item["name"],
                    Detail = (string)item["sizeText"],
                    Time = at.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                    Incoming = incoming,
                    IsFolder = (bool)item["dir"],
                    FullPath = Path.Combine(dir, (string)item["name"]),
                    At = at
                });
            }
        }

        /// <summary>
        /// Copies the files into the outbox, stamped with the current time so they count as new,
        /// and tells the phone to re-read its lists.
        /// </summary>
        internal void SendFiles(string[] paths)
        {
            foreach (string path in paths)
            {
                // Only the source's file name is kept. If that name is taken, the local time is
                // appended: "photo.jpg" sent at 14:05:09 becomes "photo-140509.jpg". File.Copy
                // overwrites an existing destination.
                string name = SafeFileName(Path.GetFileName(path));
                string dest = Path.Combine(state.OutboxDir, name);
                if (File.Exists(dest))
                    dest = Path.Combine(state.OutboxDir, Path.GetFileNameWithoutExtension(name) + "-" + DateTime.Now.ToString("HHmmss") + Path.GetExtension(name));
                File.Copy(path, dest, true);
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
            }
            LoadHistory();
            // The form reloads its own list first, then the server is signalled so the phone
            // re-reads.
            server.SignalHistory();
        }

        /// <summary>
        /// Clears the history as the phone's clear does: the clear time is kept in memory and in
        /// HistoryClearedFile, and the files stay on disk.
        /// </summary>
        void ClearAll()
        {
            DateTime now = DateTime.UtcNow;
            // The clear time and the revision bump share one lock, so readers see both together.
            lock (state.Gate)
            {
                state.HistoryCleared = now;
                state.HistoryRev++;
            }
            // The "O" format round-trips through the constructor's parse. A failed write keeps the
            // clear only until restart.
            try { File.WriteAllText(state.HistoryClearedFile, now.ToString("O"), Encoding.UTF8); } catch { }
            ClearHistory();
        }

        public LicenseInfo ActivateLicense(string key, out string error)
        {
            // On failure nothing changes and error carries the reason. On success the licence is
            // saved and kept, and its limit applies to the next request read.
            LicenseInfo info = License.Verify(PayAddress, key, out error);
            if (info != null)
            {
                License.Save(licenseFile, info);
                CurrentLicense = info;
                HttpMsg.LimitBytes = info.LimitBytes;
            }
            return info;
        }

        public void ReceiveClipboard(string text)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // Here SetClipboard gets true, where Poll passes false. Setting lastPcClip before
                // the PC clipboard write keeps the next Poll from sending the same text back.
                // Empty text is stored but not put on the PC clipboard.
                state.SetClipboard(text, true);
                lastPcClip = text;
                try { if (text.Length > 0) Clipboard.SetText(text); } catch { }
                clip.Input.Text = state.SnapshotClipboard();
            });
        }

        public void ReceiveHandoff(string url)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // The URL is both the toast's text and its third argument; the action button is
                // labelled to open it.
                ToastForm toast = new ToastForm("Ссылка с iPhone", url, url);
                toast.ActionText = "Открыть";
                toast.Show();
            });
        }

        public void ReceiveFile(string savedName)
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // Both folders are reloaded, so the new file takes its place by time. The toast's
                // action opens the saved file through OpenUrl.
                LoadHistory();
                string path = Path.Combine(state.InboxDir, savedName);
                ToastForm toast = new ToastForm("Файл с iPhone", savedName, null);
                toast.Action = delegate { OpenUrl(path); };
                toast.Show();
            });
        }

        /// <summary>
        /// ClearHistory is marshalled like the Receive methods, so both ClearAll on the UI thread
        /// and the server can call it.
        /// </summary>
        public void ClearHistory()
        {
            BeginInvoke((MethodInvoker)delegate
            {
                history.Items.Clear();
                history.RefreshLayout();
            });
        }

        /// <summary>
        /// The last segment of a path with the characters a file name can't hold replaced; "file"
        /// when nothing usable is left.
        /// </summary>
        public static string SafeFileName(string name)
        {
            if (name == null) return "file";
            // The text after the last '/' or '\' is kept, so "a/b\c.txt" gives "c.txt", and
            // invalid characters become '_'. A name left empty or made only of dots, such as "..",
            // gives "file".
            string s = name.Substring(Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\')) + 1);
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            s = s.Trim();
            return s.Trim('.').Length == 0 ? "file" : s;
        }

        public static void OpenUrl(string url)
        {
            // Mono on Linux does not hand a link or a file to the desktop's opener by itself, so
            // xdg-open is asked directly when the shell can't start it.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch
            {
                // The URL is quoted so a path with spaces reaches xdg-open as one argument; if
                // that fails too, nothing happens.
                try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }); }
                catch { }
            }
        }

        public static string FormatCode(string code)
        {
            // A six-character code is split 3 + 3, so "001234" shows as "001 234". Other lengths
            // are returned unchanged, and null returns "".
            if (code == null || code.Length != 6) return code ?? "";
            return code.Substring(0, 3) + " " + code.Substring(3);
        }
    }
}
