/*
 * Covers server-side video conversion with the system ffmpeg and the subscription window. The
 * conversion tests put a real video or random junk into the outbox, request it with fmt=mp4, and
 * check the MP4 output, the cache reuse and the failure status. The plans tests open
 * SubscriptionForm over a live main form and read its private footer, pay button and key field by
 * reflection. One of them types into the key field with real keystrokes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Continuum.Tests.Harness;

namespace Continuum.Tests
{
    /// <summary>
    /// Conversion with Debian's ffmpeg linked in, and the plans window over the pay.txt address.
    /// Pay is never clicked: it opens a browser.
    /// </summary>
    public class PlansAndMediaTests
    {
        [Fact]
        public void VideoIsConvertedToMp4AndCached()
        {
            WithForm(form =>
            {
                // True here because NewDataHome linked the system ffmpeg into the data folder.
                Assert.True(Media.Available);
                string avi = Path.Combine(State(form).OutboxDir, "clip.avi");
                // Generates a one-second 160x120 test pattern, encoded as MPEG-4 in an AVI file,
                // straight into the outbox. The tool is started directly, not through the shell,
                // and WaitForExit makes sure the file is complete before it is requested.
                Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=1:size=160x120:rate=10 -c:v mpeg4 \"" + avi + "\"")
                    { UseShellExecute = false }).WaitForExit();

                Reply first = Api(form, "GET", "/api/file?box=outbox&name=clip.avi&fmt=mp4");
                Assert.Equal(200, first.Code);
                Assert.Equal("video/mp4", first.Headers["Content-Type"]);
                // An MP4 file carries the ftyp box type at byte offset 4, just after the four-byte
                // box size.
                Assert.Equal("ftyp", Encoding.ASCII.GetString(first.Body, 4, 4));
                // Exactly one converted file is left in the cache folder.
                string cached = Directory.GetFiles(Media.CacheDir(State(form).DataRoot), "*.mp4").Single();
                DateTime made = File.GetLastWriteTimeUtc(cached);

                // The second request returns identical bytes and leaves the cached file's write
                // time unchanged, so it was served from the cache and not converted again.
                Reply second = Api(form, "GET", "/api/file?box=outbox&name=clip.avi&fmt=mp4");
                Assert.Equal(first.Body, second.Body);
                Assert.Equal(made, File.GetLastWriteTimeUtc(cached));
            });
        }

        [Fact]
        public void BrokenVideoIs424()
        {
            WithForm(form =>
            {
                Assert.True(Media.Available);
                byte[] junk = new byte[4096];
                // A fixed seed makes the junk bytes identical on every run.
                new Random(2).NextBytes(junk);
                File.WriteAllBytes(Path.Combine(State(form).OutboxDir, "bad.avi"), junk);
                Reply reply = Api(form, "GET", "/api/file?box=outbox&name=bad.avi&fmt=mp4");
                // A conversion failure gives 424 with a JSON error message, not a 404 or a 500.
                Assert.Equal(424, reply.Code);
                Assert.StartsWith("Не удалось конвертировать видео", (string)reply.Json["error"]);
            });
        }

        /// <summary>
        /// Opens the subscription window for the form, passes the body its private footer label and
        /// pay button, and disposes the window when the body returns.
        /// </summary>
        static void Plans(MainForm form, Action<SubscriptionForm, Label, RoundButton> body)
        {
            using (SubscriptionForm plans = new SubscriptionForm(form))
            {
                plans.Show();
                body(plans, Field<Label>(plans, "footer"), Field<RoundButton>(plans, "payButton"));
            }
        }

        [Fact]
        public void PayNeedsPayAddress()
        {
            WithForm(form =>
            {
                Plans(form, (plans, footer, pay) =>
                {
                    // Without pay.txt, choosing a paid plan puts a hint naming pay.txt in the
                    // footer and disables the pay button.
                    Click(plans.Controls.OfType<PlanCard>().Single(c => c.PlanName == "Pro"));
                    Assert.Contains("pay.txt", footer.Text);
                    Assert.False(pay.Enabled);
                });
                File.WriteAllText(Path.Combine(State(form).DataRoot, "pay.txt"), " http://127.0.0.1:9 \n");
                // The spaces and newline around the address are trimmed. The same form sees a file
                // written after it started.
                Assert.Equal("http://127.0.0.1:9", form.PayAddress);
                Plans(form, (plans, footer, pay) =>
                {
                    Click(plans.Controls.OfType<PlanCard>().Single(c => c.PlanName == "Plus"));
                    // With an address present, the footer loses the hint and paying is enabled.
                    Assert.DoesNotContain("pay.txt", footer.Text);
                    Assert.True(pay.Enabled);
                });
            });
        }

        [Fact]
        public void RefusedActivationShowsErrorInFooter()
        {
            WithForm(form =>
            {
                Plans(form, (plans, footer, pay) =>
                {
                    // Typed as a user types: a click into the field, keystrokes (xdotool), then Enter.
                    TextBox key = Field<TextBox>(plans, "keyInput");
                    Point at = key.PointToScreen(new Point(10, 10));
                    Application.DoEvents();
                    // Keystrokes go to whatever has focus, so the click into the field comes
                    // first. Return is sent as a separate command afterwards.
                    Process.Start("xdotool", "mousemove " + at.X + " " + at.Y + " click 1 type not-a-key").WaitForExit();
                    Process.Start("xdotool", "key Return").WaitForExit();
                    // Waits for the footer to change, then the exact text is checked.
                    Pump(() => footer.Text.StartsWith("Ключ"));
                    Assert.Equal("Ключ не подходит или срок действия истёк.", footer.Text);
                    // The field holds the typed key in upper case, and the plan stays Free.
                    Assert.Equal("NOT-A-KEY", key.Text);
                    Assert.Equal("Free", form.CurrentLicense.Plan);
                });
            });
        }
    }
}
