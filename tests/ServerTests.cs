/*
 * Exercises the built-in HTTP server route by route against a live MainForm, sending raw requests
 * and checking status codes, headers, bodies and JSON. The page, manifest, icon and hello routes
 * answer without a code, while the others must carry the form's code, which Api appends. Helpers
 * write files straight into the outbox and read item names from state replies. The last test runs
 * HttpMsg's parser on an in-memory stream with no form at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Continuum.Tests.Harness;

namespace Continuum.Tests
{
    /// <summary>
    /// Every route of the server as a phone browser calls it, through a real MainForm.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// Writes the bytes into the outbox folder directly, without going through the form, and
        /// returns the full path.
        /// </summary>
        static string Put(MainForm form, string name, byte[] data)
        {
            string path = Path.Combine(State(form).OutboxDir, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Names of the items in one box of a state reply.
        /// </summary>
        static IEnumerable<string> Names(Reply state, string box)
        {
            return ((IEnumerable)state.Json[box]).Cast<Dictionary<string, object>>().Select(i => (string)i["name"]);
        }

        [Fact]
        public void PageAndAssetsAnswerWithoutCode()
        {
            WithForm(form =>
            {
                Reply page = Http(form, "GET", "/");
                Assert.Equal(200, page.Code);
                Assert.StartsWith("text/html", page.Headers["Content-Type"]);
                Assert.Contains("/api/state", page.Text);
                Reply manifest = Http(form, "GET", "/manifest.webmanifest");
                Assert.Equal(200, manifest.Code);
                Assert.Contains("\"start_url\": \"/\"", manifest.Text);
                Assert.Equal(200, Http(form, "GET", "/icon-180.png").Code);
            });
        }

        [Fact]
        public void HelloTellsPlanAndLimitWithoutCode()
        {
            WithForm(form =>
            {
                Dictionary<string, object> hello = Http(form, "GET", "/api/hello").Json;
                // A fresh folder has no pay.txt, so hello reports the Free plan, the 512 МБ limit
                // and an empty pay address.
                Assert.Equal("Free", hello["plan"]);
                Assert.Equal("512 МБ", hello["maxText"]);
                Assert.Equal("", hello["pay"]);
            });
        }

        [Fact]
        public void MissingOrWrongCodeIsRefused()
        {
            WithForm(form =>
            {
                Assert.Equal(401, Http(form, "GET", "/api/state").Code);
                // Appending a digit gives a code that cannot match, so the reply is 401 with error
                // set to code.
                Reply wrong = Http(form, "GET", "/api/state?c=" + State(form).Code + "1");
                Assert.Equal(401, wrong.Code);
                Assert.Equal("code", wrong.Json["error"]);
            });
        }

        [Fact]
        public void StateListsOutboxFile()
        {
            WithForm(form =>
            {
                // 1536 bytes, which is 1.5 KB, is listed as 1 КБ, and a .txt file is of kind text.
                Put(form, "notes.txt", new byte[1536]);
                Reply state = Api(form, "GET", "/api/state");
                Dictionary<string, object> item = ((IEnumerable)state.Json["outbox"]).Cast<Dictionary<string, object>>().Single();
                Assert.Equal("notes.txt", item["name"]);
                Assert.Equal("1 КБ", item["sizeText"]);
                Assert.Equal("text", item["kind"]);
            });
        }

        [Fact]
        public void HandoffShowsToastAndRefusesEmptyText()
        {
            WithForm(form =>
            {
                // Non-empty text is accepted and a toast appears asynchronously. Empty text is
                // refused with 400.
                Assert.Equal(200, Api(form, "POST", "/api/handoff", Encoding.UTF8.GetBytes("{\"text\":\"https://example.org/a\"}")).Code);
                Assert.True(Pump(() => Application.OpenForms.OfType<ToastForm>().Any()));
                Assert.Equal(400, Api(form, "POST", "/api/handoff", Encoding.UTF8.GetBytes("{\"text\":\"\"}")).Code);
            });
        }

        [Fact]
        public void UploadOfOneFileLandsInInboxAndHistory()
        {
            WithForm(form =>
            {
                Reply reply = Upload(form, Part("../photo.txt", "hello"));
                Assert.Equal(200, reply.Code);
                Assert.Equal("photo.txt", reply.Json["name"]);
                Assert.Equal("hello", System.IO.File.ReadAllText(Path.Combine(State(form).InboxDir, "photo.txt")));
                HistoryList history = Field<HistoryList>(form, "history");
                Assert.True(Pump(() => history.Items.Any(e => e.Name == "photo.txt" && e.Incoming)));
                Assert.True(Pump(() => Application.OpenForms.OfType<ToastForm>().Any()));
            });
        }

        [Fact]
        public void UploadOfSeveralFilesMakesAlbum()
        {
            WithForm(form =>
            {
                // Two parts in one upload become an album folder in the inbox whose name starts
                // with Альбом. The first a.jpg keeps its name and the second becomes a-2.jpg.
                Reply reply = Upload(form, Part("a.jpg", "one"), Part("a.jpg", "two"));
                string album = (string)reply.Json["name"];
                Assert.StartsWith("Альбом ", album);
                string dir = Path.Combine(State(form).InboxDir, album);
                Assert.Equal("one", System.IO.File.ReadAllText(Path.Combine(dir, "a.jpg")));
                Assert.Equal("two", System.IO.File.ReadAllText(Path.Combine(dir, "a-2.jpg")));
            });
        }

        [Fact]
        public void LargeUploadGoesThroughBodyFile()
        {
            WithForm(form =>
            {
                // One byte more than 12345 past HttpMsg.MemoryLimit makes the body too big to keep
                // in memory. The saved file must match byte for byte.
                byte[] data = new byte[HttpMsg.MemoryLimit + 12345];
                new Random(1).NextBytes(data);
                Reply reply = Upload(form, new KeyValuePair<string, byte[]>("big.bin", data));
                Assert.Equal(200, reply.Code);
                Assert.Equal(data, System.IO.File.ReadAllBytes(Path.Combine(State(form).InboxDir, "big.bin")));
            });
        }

        [Fact]
        public void UploadOverPlanLimitIs413()
        {
            WithForm(form =>
            {
                // Only the head is sent, declaring one byte over the Free limit. The server
                // answers 413 from Content-Length alone, since no body ever arrives.
                Reply reply = Http(form, "POST", "/api/upload?c=" + State(form).Code, null,
                    "Content-Type: multipart/form-data; boundary=x\r\n", License.LimitFor("Free") + 1);
                Assert.Equal(413, reply.Code);
                Assert.Equal("Файл больше 512 МБ", reply.Json["error"]);
            });
        }

        [Fact]
        public void DownloadHonoursRangeHeadAndAttachment()
        {
            WithForm(form =>
            {
                Put(form, "r.txt", Encoding.ASCII.GetBytes("0123456789"));
                // bytes=2-4 is inclusive: offsets 2, 3 and 4 give 234, and Content-Range reports
                // the total length of 10.
                Reply part = Api(form, "GET", "/api/file?box=outbox&name=r.txt", null, "Range: bytes=2-4\r\n");
                Assert.Equal(206, part.Code);
                Assert.Equal("234", part.Text);
                Assert.Equal("bytes 2-4/10", part.Headers["Content-Range"]);

                Reply past = Api(form, "GET", "/api/file?box=outbox&name=r.txt", null, "Range: bytes=10-\r\n");
                Assert.Equal(416, past.Code);
                Assert.Equal("bytes */10", past.Headers["Content-Range"]);

                // HEAD reports the full length and sends no body.
                Reply head = Api(form, "HEAD", "/api/file?box=outbox&name=r.txt");
                Assert.Equal(200, head.Code);
                Assert.Equal("10", head.Headers["Content-Length"]);
                Assert.Empty(head.Body);

                // With dl=1 the Range header is ignored: the whole file comes back with 200 as an
                // attachment.
                Reply download = Api(form, "GET", "/api/file?box=outbox&name=r.txt&dl=1", null, "Range: bytes=2-4\r\n");
                Assert.Equal(200, download.Code);
                Assert.Equal("0123456789", download.Text);
                Assert.StartsWith("attachment;", download.Headers["Content-Disposition"]);

                // The file exists only in the outbox, so asking the inbox gives 404. An unknown
                // box name gives 400.
                Assert.Equal(404, Api(form, "GET", "/api/file?box=inbox&name=r.txt").Code);
                Assert.Equal(400, Api(form, "GET", "/api/file?box=other&name=r.txt").Code);
            });
        }

        [Fact]
        public void ImageFormatJpgConvertsBmp()
        {
            WithForm(form =>
            {
                string path = Path.Combine(State(form).OutboxDir, "pic.bmp");
                using (Bitmap bmp = new Bitmap(8, 6)) bmp.Save(path, ImageFormat.Bmp);
                // fmt=jpg re-encodes the image, and the suggested file name gets the .jpg
                // extension in the UTF-8 filename* form.
                Reply reply = Api(form, "GET", "/api/file?box=outbox&name=pic.bmp&fmt=jpg");
                Assert.Equal("image/jpeg", reply.Headers["Content-Type"]);
                Assert.Contains("filename*=UTF-8''pic.jpg", reply.Headers["Content-Disposition"]);
                using (Image img = Image.FromStream(new MemoryStream(reply.Body)))
                {
                    // The body decodes as a JPEG of the same 8-pixel width.
                    Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
                    Assert.Equal(8, img.Width);
                }
            });
        }

        [Fact]
        public void HistoryClearEmptiesListsAndIsKept()
        {
            WithForm(form =>
            {
                Put(form, "old.txt", new byte[3]);
                // After the clear, the seeded outbox file is no longer listed, the revision goes
                // from 0 to 1, the clear marker file exists, and the window's history empties
                // asynchronously.
                Assert.Equal(200, Api(form, "POST", "/api/history/clear").Code);
                Reply state = Api(form, "GET", "/api/state");
                Assert.Empty(Names(state, "outbox"));
                Assert.Equal(1, state.Json["historyRev"]);
                Assert.True(System.IO.File.Exists(State(form).HistoryClearedFile));
                Assert.True(Pump(() => Field<HistoryList>(form, "history").Items.Count == 0));
            });
        }

        [Fact]
        public void DotDotIs400AndUnknownRouteIs404()
        {
            WithForm(form =>
            {
                // A path with a .. segment is refused with 400, even though it would resolve to
                // /api/state.
                Assert.Equal(400, Api(form, "GET", "/a/../api/state").Code);
                Assert.Equal(404, Api(form, "GET", "/api/nothing").Code);
            });
        }

        [Fact]
        public void HttpMsgDecodesQueryAndMatchesHeadersWithoutCase()
        {
            // + in the query decodes to a space, while %2B decodes to a literal plus, as the
            // expected value ф a+b shows.
            byte[] raw = Encoding.UTF8.GetBytes("POST /api/x?name=%D1%84+a%2Bb&empty=&c=1 HTTP/1.1\r\nX-Thing: v\r\nContent-Length: 2\r\n\r\nhi");
            HttpMsg msg = HttpMsg.Read(new MemoryStream(raw));
            Assert.Equal("/api/x", msg.Path);
            Assert.Equal("ф a+b", msg.QueryValue("name"));
            // A key with an empty value gives an empty string, and an absent key gives null.
            // Header names are matched without case.
            Assert.Equal("", msg.QueryValue("empty"));
            Assert.Null(msg.QueryValue("missing"));
            Assert.Equal("v", msg.Header("x-thing"));
            Assert.Null(msg.Header("other"));
            Assert.Equal("hi", msg.BodyText());
            // An empty stream gives null, not a message.
            Assert.Null(HttpMsg.Read(new MemoryStream()));
        }
    }
}
