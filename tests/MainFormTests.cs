/*
 * Drives MainForm end to end through the harness. It checks that clipboard text flows both ways
 * between the phone route and the system clipboard, that sent files and history clearing show up
 * in the server's state and survive a restart, and that license activation, file-name cleaning,
 * the mDNS responder and two dialogs behave as expected. Most tests run inside WithForm, so each
 * gets its own data folder and STA thread. Effects that arrive asynchronously are awaited with
 * Pump rather than asserted at once, and the drag test sends real mouse input with xdotool.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Continuum.Classes;
using Xunit;
using static Continuum.Tests.Harness;

namespace Continuum.Tests
{
    /// <summary>
    /// The window's own jobs, the members other files call on it, and the dialog from the other
    /// version that runs over it.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Counts the entries in a JSON array of a state reply, such as inbox or outbox.
        /// </summary>
        static int Count(Reply state, string box) { return ((IEnumerable)state.Json[box]).Cast<object>().Count(); }

        [Fact]
        public void PhoneClipboardReachesStateAndClipBox()
        {
            WithForm(form =>
            {
                Assert.Equal(200, Api(form, "POST", "/api/clip", Encoding.UTF8.GetBytes("{\"text\":\"с телефона\"}")).Code);
                ClipBox clip = Field<ClipBox>(form, "clip");
                // The change reaches the ClipBox asynchronously, so it is awaited before the state
                // checks.
                Assert.True(Pump(() => clip.Input.Text == "с телефона"));
                Assert.Equal("с телефона", State(form).SnapshotClipboard());
                // One clipboard change from a fresh state gives version 1.
                Assert.Equal(1, State(form).ClipVersion);
            });
        }

        [Fact]
        public void PcClipboardReachesState()
        {
            WithForm(form =>
            {
                Clipboard.SetText("с компьютера");
                // The form only picks up the system clipboard while messages are pumped, so the
                // state is polled until it matches.
                Assert.True(Pump(() => State(form).SnapshotClipboard() == "с компьютера"));
                Assert.Equal("с компьютера", Api(form, "GET", "/api/state").Json["clipboard"]);
            });
        }

        [Fact]
        public void SendingFilePutsItInOutboxAndRaisesHistoryRev()
        {
            WithForm(form =>
            {
                string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(source, "to phone");
                File.SetLastWriteTimeUtc(source, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                form.SendFiles(new[] { source });
                // SendFiles has already written the copy when it returns, under the source's file
                // name.
                Assert.Equal("to phone", File.ReadAllText(Path.Combine(State(form).OutboxDir, Path.GetFileName(source))));
                Reply state = Api(form, "GET", "/api/state");
                // A fresh folder starts at revision 0, and one send raises it to 1.
                Assert.Equal(1, state.Json["historyRev"]);
                Assert.Equal(1, Count(state, "outbox"));
                // The single history entry is outgoing.
                Assert.False(Field<HistoryList>(form, "history").Items.Single().Incoming);
            });
        }

        [Fact]
        public void TrashEmptiesHistoryAndSurvivesRestart()
        {
            WithForm(form =>
            {
                HistoryList history = Field<HistoryList>(form, "history");
                // The two entries come from the files that the prepare callback below seeds, one
                // in each box.
                Assert.Equal(2, history.Items.Count);
                // The trash button is found by its glyph, and it must be the only such button.
                Click(form.Controls.OfType<IconButton>().Single(b => b.Glyph == IconButton.GlyphTrash));
                Assert.True(Pump(() => history.Items.Count == 0));
                Reply state = Api(form, "GET", "/api/state");
                Assert.Equal(0, Count(state, "inbox") + Count(state, "outbox"));
                // A second MainForm is then built over the same XDG_DATA_HOME, which checks that
                // the clear was written to disk and not held only in memory.
                form.Close();

                MainForm again = new MainForm();
                again.Show();
                Assert.Empty(Field<HistoryList>(again, "history").Items);
                // After the restart, the clear time loaded from disk is a real value.
                Assert.NotEqual(DateTime.MinValue, State(again).HistoryCleared);
            }, data =>
            {
                // Runs before the form exists, so the form starts with one inbox file and one
                // outbox file.
                Directory.CreateDirectory(Path.Combine(data, "Inbox"));
                Directory.CreateDirectory(Path.Combine(data, "Outbox"));
                File.WriteAllText(Path.Combine(data, "Inbox", "in.txt"), "1");
                File.WriteAllText(Path.Combine(data, "Outbox", "out.txt"), "2");
            });
        }

        [Fact]
        public void ActivateLicenseRefusesEmptyAndMalformedKeys()
        {
            WithForm(form =>
            {
                string error;
                // Input that is only whitespace counts as empty and gets the prompt message. A
                // null return means nothing was activated.
                Assert.Null(form.ActivateLicense("  ", out error));
                Assert.Equal("Введите ключ подписки.", error);
                // A key that does not verify gets the invalid-or-expired message.
                Assert.Null(form.ActivateLicense("CNT-PRO-XYZ", out error));
                Assert.Equal("Ключ не подходит или срок действия истёк.", error);
                Assert.Equal("Free", form.CurrentLicense.Plan);
                // HttpMsg.LimitBytes is static, so this checks that the failed activation left the
                // server-wide upload limit at the Free value.
                Assert.Equal(License.LimitFor("Free"), HttpMsg.LimitBytes);
            });
        }

        [Fact]
        public void SafeFileNameKeepsLastSegmentOnly()
        {
            // Both slash kinds separate segments and only the last one is kept. A NUL becomes an
            // underscore. Null, a trailing separator, and a path made only of .. segments all fall
            // back to file.
            Assert.Equal("c.txt", MainForm.SafeFileName("a/b\\c.txt"));
            Assert.Equal("a_b.txt", MainForm.SafeFileName("a\0b.txt"));
            Assert.Equal("file", MainForm.SafeFileName(null));
            Assert.Equal("file", MainForm.SafeFileName("dir/"));
            Assert.Equal("file", MainForm.SafeFileName("../.."));
        }

        [Fact]
        public void MdnsAnswersContinuumLocal()
        {
            WithForm(form =>
            {
                // Writes the name continuum.local as length-prefixed labels after a fixed 12-byte
                // header, followed by fixed trailing bytes.
                byte[] query = new byte[] { 0, 7, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }
                    .Concat(new byte[] { 9 }).Concat(Encoding.ASCII.GetBytes("continuum"))
                    .Concat(new byte[] { 5 }).Concat(Encoding.ASCII.GetBytes("local"))
                    .Concat(new byte[] { 0, 0, 1, 0, 1 }).ToArray();
                // Bound to loopback on a free port, so replies come back to this socket. With the
                // 3-second timeout, a missing reply makes Receive throw instead of hanging.
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    udp.Client.ReceiveTimeout = 3000;
                    // A name whose compression pointer points at itself is dropped without a reply.
                    byte[] loop = { 0, 1, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1 };
                    // The looping packet goes first. A responder that hung on it would leave the
                    // real query unanswered, and one that answered it would make the first
                    // datagram received fail the checks below.
                    udp.Send(loop, loop.Length, new IPEndPoint(IPAddress.Loopback, 5353));
                    udp.Send(query, query.Length, new IPEndPoint(IPAddress.Loopback, 5353));
                    IPEndPoint from = null;
                    byte[] answer = udp.Receive(ref from);
                    Assert.Equal(0x84, answer[2]);
                    // The last four bytes of the answer hold the advertised IPv4 address, which
                    // must equal the LAN address the app picks.
                    Assert.Equal(NetworkUtil.BestLanIp(), new IPAddress(answer.Skip(answer.Length - 4).ToArray()).ToString());
                }
            });
        }

        [Fact]
        public void QrDialogFollowsTheCursorWhenDraggedByItsTitle()
        {
            WithForm(form =>
            {
                using (QrForm qr = new QrForm("http://127.0.0.1:8787/?c=123456", "123456"))
                {
                    qr.Show();
                    Application.DoEvents();
                    // at is the point 100,40 inside the dialog, which the test treats as its title
                    // area.
                    Point start = qr.Location, at = qr.PointToScreen(new Point(100, 40));
                    // Each xdotool step is followed by 300 ms of message pumping, so the dialog
                    // handles the mouse events before the next step.
                    void Xdo(string args) { Process.Start("xdotool", args).WaitForExit(); Pump(() => false, 300); }
                    Xdo("mousemove " + at.X + " " + at.Y + " mousedown 1");
                    Xdo("mousemove " + (at.X + 50) + " " + (at.Y + 40));
                    Xdo("mousemove " + (at.X + 100) + " " + (at.Y + 80) + " mouseup 1");
                    // The dialog must have moved by exactly the total cursor offset of 100 by 80.
                    Assert.Equal(new Point(start.X + 100, start.Y + 80), qr.Location);
                }
            });
        }

        [Fact]
        public void GuidedTransactionSavesOnceOnlyActorOncePerName()
        {
            WithForm(form =>
            {
                // projector is static, so this fund is shared with every other test in the
                // process. Having one fund makes SelectedIndex 0 valid below.
                MainForm.projector.Funds.Add(new Fund { Name = "Cash" });
                GuidedTransaction dialog = new GuidedTransaction();
                dialog.Show();
                Control Find(string name) { return dialog.Controls.Find(name, true).Single(); }
                Find("txtActorName").Text = "Rent";
                ((DateTimePicker)Find("dtpTransactionDate")).Value = new DateTime(2027, 3, 4);
                Find("txtTransactionAmount").Text = "12.50";
                ((ComboBox)Find("ddlPrimaryFund")).SelectedIndex = 0;
                ((CheckBox)Find("chkLeaveOpen")).Checked = true;

                ((Button)Find("btnSave")).PerformClick();
                Actor actor = MainForm.projector.FindActor("Rent");
                // A guided save with these fields gives a once-only actor that carries the entered
                // date, amount and fund.
                Assert.Equal(ActorPeriodicityEnum.OnceOnly, actor.Periodicity);
                Assert.Equal(new DateTime(2027, 3, 4), actor.StartDate);
                Assert.Equal(12.50m, actor.Amount);
                Assert.Equal("Cash", actor.PrimaryFund);
                // The save also marks the main form as changed.
                Assert.True(form.HasChanged);

                // The second save shows ValidateForm's message box; a timer ticking inside its
                // modal loop closes it.
                Timer closer = new Timer { Interval = 100 };
                closer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                        if (open != form && open != dialog) open.Close();
                };
                closer.Start();
                Find("txtActorName").Text = "Rent";
                ((Button)Find("btnSave")).PerformClick();
                // Stopped as soon as the blocking save returns, so the timer cannot close windows
                // later in the test.
                closer.Stop();
                // There is still exactly one Rent actor, so the duplicate name was refused and not
                // added.
                Assert.Single(MainForm.projector.Actors, a => a.Name == "Rent");
            });
        }
    }
}
