/*
 * Runs a small HTTP server on the first free port from 8787 to 8800. A background thread accepts
 * connections and hands each to a thread-pool worker, which reads one request, routes it by method
 * and path, and then closes the connection. The page, icons and the hello reply need no code;
 * every later route needs the "c" query value to pass the shared state's check. Uploads are split
 * out of multipart bodies into a per-request temporary folder and then moved into the inbox.
 * Downloads come from the inbox or outbox, optionally converted, with single byte-range support.
 * FileIndex builds the recent-file lists for the state reply, WebFiles finds the page files, and
 * shared counters and times are read and written under state.Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Continuum
{
    // ---------- HTTP-сервер ----------
    internal sealed class ContinuumServer
    {
        /// <summary>
        /// Shared with the form; holds the inbox and outbox folders, clipboard and history fields,
        /// and the Gate lock that guards them.
        /// </summary>
        private readonly SharedState state;
        private readonly MainForm form;
        /// <summary>
        /// Assigned only in Start, once a bind succeeds; it stays null if every port failed.
        /// </summary>
        private TcpListener listener;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while AcceptLoop reads it on the
        /// accept thread.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// The port that actually bound, 8787 if it was free; meaningful only after Start returns
        /// true.
        /// </summary>
        public int Port;

        public ContinuumServer(SharedState state, MainForm form)
        {
            this.state = state;
            this.form = form;
        }

        public bool Start(out string error)
        {
            error = null;
            // Ports are tried in order and the first that TcpListener.Start accepts is kept; a
            // bind failure, such as a port already in use, is swallowed and the next port is
            // tried, fourteen in all.
            for (int port = 8787; port <= 8800; port++)
            {
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Any, port);
                    l.Start();
                    listener = l;
                    Port = port;
                    break;
                }
                catch { }
            }
            if (listener == null)
            {
                error = "Не удалось открыть порт 8787–8800. Его занимает другая программа.";
                return false;
            }
            running = true;
            // A background thread does not keep the process alive, so the program can exit without
            // calling Stop first.
            Thread thread = new Thread(AcceptLoop);
            thread.IsBackground = true;
            thread.Name = "continuum-http";
            thread.Start();
            return true;
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops, so the exception that the blocked
            // AcceptTcpClient then throws is read as shutdown and the loop returns instead of
            // retrying.
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client = null;
                // AcceptTcpClient blocks until a client arrives; an accept error while still
                // running is skipped and the loop waits again.
                try { client = listener.AcceptTcpClient(); }
                catch
                {
                    if (!running) return;
                    continue;
                }
                // Each connection runs on a pool worker, so a slow client never holds up the
                // accept loop.
                ThreadPool.QueueUserWorkItem(Handle, client);
            }
        }

        /// <summary>
        /// Serves exactly one request per connection; the client and its stream are disposed as
        /// soon as Route returns, and any exception just drops the connection without a reply.
        /// </summary>
        private void Handle(object obj)
        {
            TcpClient client = (TcpClient)obj;
            HttpMsg msg = null;
            try
            {
                // 120-second timeouts bound how long a stalled phone can hold a pool worker during
                // reading or writing.
                client.ReceiveTimeout = 120000;
                client.SendTimeout = 120000;
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    msg = HttpMsg.Read(stream);
                    if (msg == null) return;
                    Route(stream, msg);
                }
            }
            catch { }
            finally
            {
                // BodyFile holds a large request body on disk; it is deleted on every outcome,
                // including exceptions thrown while routing.
                if (msg != null && msg.BodyFile != null)
                {
                    try { File.Delete(msg.BodyFile); } catch { }
                }
            }
        }

        /// <summary>
        /// The order of checks matters: size limit, "..", public page, hello and assets come before
        /// authorization, so those answer without a code, and every route after the code check
        /// needs one.
        /// </summary>
        private void Route(NetworkStream stream, HttpMsg msg)
        {
            string path = msg.Path;

            // Checked first, so an oversized request gets a 413 that names the plan's limit even
            // before its code is checked.
            if (msg.TooLarge)
            {
                WriteJson(stream, 413, "{\"ok\":false,\"error\":\"Файл больше " + License.LimitShort(form.CurrentLicense.Plan) + "\"}");
                return;
            }

            // Any path containing ".." is refused with 400 before any file lookup.
            if (path.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                HttpMsg.Write(stream, 400, "Bad Request", "application/json; charset=utf-8", null, Bytes("{\"ok\":false}"));
                return;
            }

            if (msg.Method == "GET" && (path == "/" || path == "/index.html" || path == "/phone.html"))
            {
                // PhoneHtml throws when the page is missing; Handle swallows the exception, so the
                // phone sees the connection close with no reply.
                byte[] body = File.ReadAllBytes(WebFiles.PhoneHtml());
                HttpMsg.Write(stream, 200, "OK", "text/html; charset=utf-8", null, body);
                return;
            }

            if (msg.Method == "GET" && path == "/api/hello")
            {
                WriteJson(stream, 200, HelloJson());
                return;
            }

            // Иконка и манифест приложения (браузер запрашивает их без кода)
            if (msg.Method == "GET")
            {
                // Asset returns null for names outside its allow list, so other GETs fall through
                // to the code check below.
                string asset = WebFiles.Asset(path);
                if (asset != null)
                {
                    byte[] data = File.ReadAllBytes(asset);
                    HttpMsg.Write(stream, 200, "OK", Mime(asset), null, data);
                    return;
                }
            }

            // The access code travels in the query string as "c"; a failed check answers 401 with
            // error "code".
            string code = msg.QueryValue("c");
            if (!state.Authorize(code))
            {
                WriteJson(stream, 401, "{\"ok\":false,\"error\":\"code\"}");
                return;
            }

            // Reached only by authorized requests, passing the phone's user-agent header.
            state.Touch(msg.Header("user-agent"));

            // The GET form only reports ffmpeg status; the POST form calls EnsureFfmpeg and
            // answers 200 or 500 with its error text, empty when there is none.
            if (msg.Method == "GET" && path == "/api/ffmpeg")
            {
                WriteJson(stream, 200, "{\"ok\":true,\"available\":" + (Media.Available ? "true" : "false") +
                    ",\"installing\":" + (Media.Installing ? "true" : "false") +
                    ",\"dir\":" + Json(Media.FfmpegDir) + "}");
            }
            else if (msg.Method == "POST" && path == "/api/ffmpeg")
            {
                string error;
                bool ok = Media.EnsureFfmpeg(out error);
                WriteJson(stream, ok ? 200 : 500, "{\"ok\":" + (ok ? "true" : "false") +
                    ",\"available\":" + (Media.Available ? "true" : "false") +
                    ",\"error\":" + Json(error ?? "") + "}");
            }
            else if (msg.Method == "GET" && path == "/api/state")
            {
                WriteJson(stream, 200, BuildState());
            }
            else if (msg.Method == "POST" && path == "/api/clip")
            {
                // JsonField returns null for a missing field or an unparsable body, so the form
                // then receives an empty string.
                string text = JsonField(msg.BodyText(), "text");
                form.ReceiveClipboard(text ?? "");
                WriteJson(stream, 200, "{\"ok\":true}");
            }
            else if (msg.Method == "POST" && path == "/api/handoff")
            {
                string link = JsonField(msg.BodyText(), "text");
                // Empty text is refused with 400; longer text keeps only its first 2000
                // characters, so a 2500-character link arrives as 2000.
                if (string.IsNullOrEmpty(link)) { WriteJson(stream, 400, "{\"ok\":false}"); return; }
                if (link.Length > 2000) link = link.Substring(0, 2000);
                form.ReceiveHandoff(link);
                WriteJson(stream, 200, "{\"ok\":true}");
            }
            else if (msg.Method == "POST" && path == "/api/upload")
            {
                string saved;
                // SaveUpload returns error text or null; on success saved is the stored file name
                // or album folder name, which is both shown by the form and echoed back.
                string error = SaveUpload(msg, out saved);
                if (error != null) WriteJson(stream, 400, "{\"ok\":false,\"error\":" + Json(error) + "}");
                else
                {
                    form.ReceiveFile(saved);
                    WriteJson(stream, 200, "{\"ok\":true,\"name\":" + Json(saved) + "}");
                }
            }
            else if ((msg.Method == "GET" || msg.Method == "HEAD") && path == "/api/file")
            {
                // HEAD shares SendFile, which then writes headers without the file body.
                SendFile(stream, msg);
            }
            else if (msg.Method == "POST" && path == "/api/history/clear")
            {
                // One timestamp is taken so the state field and the stored file hold the same
                // value; the revision bump under the lock lets a phone polling /api/state notice
                // the change.
                DateTime now = DateTime.UtcNow;
                lock (state.Gate)
                {
                    state.HistoryCleared = now;
                    state.HistoryRev++;
                }
                // Сохраняем отметку очистки в файл.
                try { if (!string.IsNullOrEmpty(state.HistoryClearedFile)) File.WriteAllText(state.HistoryClearedFile, now.ToString("O"), Encoding.UTF8); } catch { }
                form.ClearHistory();
                WriteJson(stream, 200, "{\"ok\":true}");
            }
            else
            {
                WriteJson(stream, 404, "{\"ok\":false}");
            }
        }

        // Сообщает телефону, что лента файлов изменилась (без новых сообщений).
        public void SignalHistory()
        {
            // Bumps the revision without touching the clear time, so phones re-read the lists
            // through /api/state.
            lock (state.Gate) { state.HistoryRev++; }
        }

        /// <summary>
        /// File lists are read from disk outside the lock; the shared fields are then copied under
        /// one lock so the reply shows a single consistent moment.
        /// </summary>
        private string BuildState()
        {
            DateTime cleared;
            lock (state.Gate) { cleared = state.HistoryCleared; }
            List<Dictionary<string, object>> inbox = FileIndex.List(state.InboxDir, "inbox", cleared);
            List<Dictionary<string, object>> outbox = FileIndex.List(state.OutboxDir, "outbox", cleared);
            JavaScriptSerializer ser = new JavaScriptSerializer();
            // Raised above the serializer's default limit so long clipboard text and two 30-item
            // lists still serialize.
            ser.MaxJsonLength = 8000000;
            Dictionary<string, object> r = new Dictionary<string, object>();
            lock (state.Gate)
            {
                r["ok"] = true;
                r["pc"] = Environment.MachineName;
                r["peer"] = state.PeerName;
                r["clipboard"] = state.ClipboardText ?? "";
                r["clipVersion"] = state.ClipVersion;
                r["clipAt"] = state.ClipAtMs;
                r["plan"] = form.CurrentLicense.Plan;
                r["maxBytes"] = form.CurrentLicense.LimitBytes;
                r["historyRev"] = state.HistoryRev;
                // 0 means never cleared; otherwise the value is in ticks, the same units as each
                // list item's "at".
                r["historyCleared"] = state.HistoryCleared == DateTime.MinValue ? 0L : state.HistoryCleared.Ticks;
                r["inbox"] = inbox;
                r["outbox"] = outbox;
            }
            return ser.Serialize(r);
        }

        /// <summary>
        /// Served without a code, so the page can show the plan, byte limit and its short text
        /// before a code is entered; PayAddress falls back to an empty string.
        /// </summary>
        private string HelloJson()
        {
            LicenseInfo lic = form.CurrentLicense;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = true;
            r["pc"] = Environment.MachineName;
            r["plan"] = lic.Plan;
            r["maxBytes"] = lic.LimitBytes;
            r["maxText"] = License.LimitShort(lic.Plan);
            r["pay"] = form.PayAddress ?? "";
            return ser.Serialize(r);
        }

        /// <summary>
        /// Requires a multipart content type with a boundary; each upload gets its own GUID-named
        /// temp folder, removed in finally whether or not its parts were moved into the inbox.
        /// </summary>
        private string SaveUpload(HttpMsg msg, out string savedName)
        {
            savedName = null;
            string contentType = msg.Header("content-type");
            if (contentType == null || contentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) < 0)
                return "Ожидался файл";
            string boundary = Boundary(contentType);
            if (boundary == null) return "Не разобрать файл";

            string tempDir = Path.Combine(Path.GetTempPath(), "continuum-up-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                List<MultipartPart> parts;

                // Большие тела уже сброшены на диск; маленькие разбираются в памяти.
                if (msg.BodyFile != null)
                {
                    // FinalizeUpload moves parts by TempPath, so both branches must leave every
                    // part with a TempPath set.
                    parts = MultipartStream.Extract(msg.BodyFile, boundary, tempDir);
                }
                else
                {
                    // In-memory path: an empty body is refused before parsing.
                    if (msg.Body == null || msg.Body.Length == 0) return "Пустой файл";
                    List<MultipartPart> found = Multipart.AllFiles(msg.Body, boundary);
                    for (int i = 0; i < found.Count; i++)
                    {
                        // Parts are numbered with four digits, so the third part becomes
                        // 0002.part; Data is cleared after writing so the bytes are not held
                        // twice.
                        string path = Path.Combine(tempDir, i.ToString("D4") + ".part");
                        File.WriteAllBytes(path, found[i].Data);
                        found[i].TempPath = path;
                        found[i].Data = null;
                    }
                    parts = found;
                }

                // A body with no file part, only plain fields, ends here with "Файл не найден".
                if (parts.Count == 0) return "Файл не найден";
                return FinalizeUpload(parts, out savedName);
            }
            finally
            {
                CleanupFolder(tempDir);
            }
        }

        /// <summary>
        /// Moves parts out of the temp folder into the inbox and reports the name to show; returns
        /// null on success, and any move error propagates to Handle.
        /// </summary>
        private string FinalizeUpload(List<MultipartPart> parts, out string savedName)
        {
            savedName = null;
            // Один файл остаётся обычным файлом; несколько файлов складываются
            // в отдельную папку.
            if (parts.Count == 1)
            {
                string name = MainForm.SafeFileName(parts[0].FileName);
                string dest = Path.Combine(state.InboxDir, name);
                // A clash gets the current time appended, so photo.jpg saved at 14:05:09 becomes
                // photo-140509.jpg.
                if (File.Exists(dest))
                {
                    string stem = Path.GetFileNameWithoutExtension(name);
                    string ext = Path.GetExtension(name);
                    dest = Path.Combine(state.InboxDir, stem + "-" + DateTime.Now.ToString("HHmmss") + ext);
                }
                File.Move(parts[0].TempPath, dest);
                savedName = Path.GetFileName(dest);
                return null;
            }

            // Several parts go into a new album folder named by day and minute, made unique by
            // UniqueFolder; savedName is the folder name.
            string folderName = UniqueFolder(state.InboxDir,
                "Альбом " + DateTime.Now.ToString("dd.MM.yyyy HH-mm"));
            string album = Path.Combine(state.InboxDir, folderName);
            Directory.CreateDirectory(album);

            for (int i = 0; i < parts.Count; i++)
            {
                string name = MainForm.SafeFileName(parts[i].FileName);
                string dest = Path.Combine(album, name);
                // Inside the album a clash gets the part's one-based position, so a second part
                // also named a.jpg becomes a-2.jpg.
                if (File.Exists(dest))
                {
                    string stem = Path.GetFileNameWithoutExtension(name);
                    string ext = Path.GetExtension(name);
                    dest = Path.Combine(album, stem + "-" + (i + 1) + ext);
                }
                File.Move(parts[i].TempPath, dest);
            }
            savedName = folderName;
            return null;
        }

        private static void CleanupFolder(string dir)
        {
            // Recursive delete; failures are ignored, so leftovers may stay in the temp folder.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Tries the name as is, then "name (2)", "name (3)" and so on, so a second album in the
        /// same minute gets " (2)".
        /// </summary>
        private static string UniqueFolder(string root, string name)
        {
            string candidate = name;
            int n = 2;
            while (Directory.Exists(Path.Combine(root, candidate)))
            {
                candidate = name + " (" + n + ")";
                n++;
            }
            return candidate;
        }

        /// <summary>
        /// Only "outbox" or "inbox" pick a root, anything else answers 400; the cleaned name must
        /// resolve inside that root and be an existing file, so folders also get 404.
        /// </summary>
        private void SendFile(NetworkStream stream, HttpMsg msg)
        {
            string box = msg.QueryValue("box");
            string name = msg.QueryValue("name");
            string root = box == "outbox" ? state.OutboxDir : (box == "inbox" ? state.InboxDir : null);
            if (root == null) { WriteJson(stream, 400, "{\"ok\":false}"); return; }
            string safe = MainForm.SafeFileName(name);
            string full = Path.GetFullPath(Path.Combine(root, safe));
            // The trailing directory separator makes the prefix check compare whole folder names: a
            // root of C:\In does not match C:\Inbox2\x.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
            {
                WriteJson(stream, 404, "{\"ok\":false}");
                return;
            }
            long length;
            try { length = new FileInfo(full).Length; }
            catch { WriteJson(stream, 500, "{\"ok\":false}"); return; }

            // На HEAD отдаются только заголовки, без тела файла.
            bool headOnly = msg.Method == "HEAD";

            // ?fmt=mp4|jpg — отдать версию файла, сконвертированную в этот формат.
            string fmt = (msg.QueryValue("fmt") ?? "").Trim().ToLowerInvariant();
            bool converted = false;
            // Conversion runs only for mp4 or jpg and never for HEAD, so HEAD reports the original
            // file's size; a failed conversion answers 424 with its error.
            if ((fmt == "mp4" || fmt == "jpg") && !headOnly)
            {
                string cache = Media.CacheDir(state.DataRoot);
                string err;
                string result = fmt == "mp4"
                    ? Media.PrepareVideo(full, cache, out err)
                    : Media.PrepareImage(full, cache, out err);
                if (result == null)
                {
                    WriteJson(stream, 424, "{\"ok\":false,\"error\":" + Json(err ?? "Конвертация не удалась") + "}");
                    return;
                }
                // A result equal to the original path means nothing was converted, and the
                // original is served unchanged.
                if (!string.Equals(result, full, StringComparison.OrdinalIgnoreCase))
                {
                    full = result;
                    converted = true;
                    // Length is re-read so ranges below are checked against the converted file's
                    // size.
                    length = new FileInfo(full).Length;
                }
            }

            // ?dl=1 просит скачать; картинки, видео, аудио и текст без него
            // открываются встроенно, прочие файлы всегда уходят как вложение.
            string dl = msg.QueryValue("dl");
            // Anything KindOf calls "file" is always an attachment, whatever dl says.
            bool attachment = (KindOf(full) == "file") || dl == "1" || dl == "true";
            // The header name comes from GalleryName and is percent-encoded for the
            // filename*=UTF-8'' form.
            string enc = Uri.EscapeDataString(GalleryName(full, name, converted));

            StringBuilder extra = new StringBuilder();
            extra.Append("Content-Disposition: ").Append(attachment ? "attachment" : "inline");
            extra.Append("; filename*=UTF-8''").Append(enc).Append("\r\n");
            extra.Append("Accept-Ranges: bytes\r\n");
            extra.Append("X-Content-Type-Options: nosniff\r\n");
            // SVG открывается как картинка, но без сценариев и в отдельном источнике.
            if (Mime(full) == "image/svg+xml")
                extra.Append("Content-Security-Policy: default-src 'none'; img-src data:; style-src 'unsafe-inline'; sandbox\r\n");

            // Defaults cover the whole file; for an empty file end is -1, so the count sent below
            // is 0.
            long start = 0;
            long end = length - 1;
            int code = 200;
            string phrase = "OK";
            // <video>/<audio> в браузере запрашивают диапазоны — иначе перемотка
            // не работает. Диапазоны отдаём только файлам, открываемым встроенно;
            // для скачивания ответ остаётся целиком.
            string rangeHeader = msg.Header("range");
            if (!attachment && !string.IsNullOrEmpty(rangeHeader))
            {
                long s, e;
                if (TryRange(rangeHeader, length, out s, out e))
                {
                    start = s; end = e; code = 206; phrase = "Partial Content";
                    extra.Append("Content-Range: bytes ").Append(start).Append('-').Append(end).Append('/').Append(length).Append("\r\n");
                }
                else
                {
                    HttpMsg.Write(stream, 416, "Range Not Satisfiable", "text/plain; charset=utf-8",
                        "Content-Range: bytes */" + length + "\r\n", new byte[0]);
                    return;
                }
            }

            // The byte count is end - start + 1, so bytes=100-199 sends 100 bytes with status 206.
            HttpMsg.WriteFile(stream, code, phrase, Mime(full), extra.ToString(), full, start, end - start + 1, headOnly);
        }

        // Имя файла для заголовка: основа от запрошенного имени, расширение —
        // от отдаваемого файла (photo.heic -> photo.jpg).
        private static string GalleryName(string full, string requested, bool converted)
        {
            // Stem from the requested name, or from the served path when none was given, extension
            // from the served file; a name like ".jpg" has an empty stem and becomes file.jpg.
            string stem = Path.GetFileNameWithoutExtension(requested ?? full);
            if (string.IsNullOrEmpty(stem)) stem = "file";
            return stem + Path.GetExtension(full);
        }

        // bytes=START-END, bytes=START- или bytes=-SUFFIX (последние N байт)
        private static bool TryRange(string header, long length, out long start, out long end)
        {
            // Only the first range is used; with a 1000-byte file, "bytes=-100" gives 900–999,
            // "bytes=500-" gives 500–999, "bytes=200-5000" is clamped to 200–999, and
            // "bytes=1000-" fails. A zero-length file always fails.
            start = 0; end = length - 1;
            if (length <= 0) return false;
            string h = (header ?? "").Trim();
            if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
            h = h.Substring(6).Split(',')[0].Trim();   // несколько диапазонов не поддерживаем
            int dash = h.IndexOf('-');
            if (dash < 0) return false;
            string a = h.Substring(0, dash).Trim();
            string b = h.Substring(dash + 1).Trim();
            if (a.Length == 0)                         // последние N байт
            {
                long suffix;
                if (!long.TryParse(b, out suffix) || suffix <= 0) return false;
                // A suffix longer than the file selects the whole file.
                if (suffix > length) suffix = length;
                start = length - suffix;
                return true;
            }
            if (!long.TryParse(a, out start) || start < 0 || start >= length) return false;
            if (b.Length > 0)
            {
                long e;
                // An end before the start is refused; an end past the file is clamped to the last
                // byte.
                if (!long.TryParse(b, out e) || e < start) return false;
                end = Math.Min(e, length - 1);
            }
            return true;
        }

        private static void WriteJson(NetworkStream stream, int code, string json)
        {
            // Only 200, 401 and 404 get their own phrase; 400, 413, 424 and 500 all carry "Error".
            string phrase = code == 200 ? "OK" : (code == 401 ? "Unauthorized" : (code == 404 ? "Not Found" : "Error"));
            HttpMsg.Write(stream, code, phrase, "application/json; charset=utf-8", null, Bytes(json));
        }

        // ---- разбор JSON и составная часть multipart ----

        private static string JsonField(string json, string field)
        {
            // Deserializes the whole body into a dictionary and returns the field via ToString, so
            // a number 5 becomes "5"; any parse error or missing field gives null.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> d = ser.Deserialize<Dictionary<string, object>>(json);
                object v;
                if (d != null && d.TryGetValue(field, out v) && v != null) return v.ToString();
            }
            catch { }
            return null;
        }

        private static string Json(string text)
        {
            // Produces a quoted, escaped JSON string literal for splicing into hand-built replies;
            // null becomes "".
            JavaScriptSerializer ser = new JavaScriptSerializer();
            return ser.Serialize(text ?? "");
        }

        private static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? "");
        }

        private static string Boundary(string contentType)
        {
            // Takes the text after "boundary=" and cuts it at the next ';', so
            // "multipart/form-data; boundary=----X; charset=utf-8" gives "----X"; an empty result
            // becomes null.
            int i = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            string b = contentType.Substring(i + 9).Trim();
            if (b.StartsWith("\"")) b = b.Trim('"');
            int semi = b.IndexOf(';');
            if (semi >= 0) b = b.Substring(0, semi);
            b = b.Trim();
            return b.Length == 0 ? null : b;
        }

        private static string Mime(string path)
        {
            // Decided by lowercased extension only; anything unlisted is octet-stream, which
            // KindOf reports as "file".
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg") return "image/jpeg";
            if (ext == ".png") return "image/png";
            if (ext == ".gif") return "image/gif";
            if (ext == ".webp") return "image/webp";
            if (ext == ".heic") return "image/heic";
            if (ext == ".heif") return "image/heif";
            if (ext == ".bmp") return "image/bmp";
            if (ext == ".svg") return "image/svg+xml";

            if (ext == ".pdf") return "application/pdf";
            if (ext == ".txt") return "text/plain; charset=utf-8";
            if (ext == ".md") return "text/plain; charset=utf-8";
            if (ext == ".log") return "text/plain; charset=utf-8";

            if (ext == ".mp4") return "video/mp4";
            if (ext == ".m4v") return "video/mp4";
            if (ext == ".mov") return "video/quicktime";
            if (ext == ".webm") return "video/webm";
            if (ext == ".mkv") return "video/x-matroska";
            if (ext == ".avi") return "video/x-msvideo";

            if (ext == ".mp3") return "audio/mpeg";
            if (ext == ".m4a") return "audio/mp4";
            if (ext == ".wav") return "audio/wav";

            if (ext == ".ico") return "image/x-icon";
            if (ext == ".webmanifest") return "application/manifest+json; charset=utf-8";

            return "application/octet-stream";
        }

        public static string KindOf(string path)
        {
            // Drives both the list's "kind" and the inline-or-attachment choice; PDF counts as
            // "text".
            string m = Mime(path);
            if (m.StartsWith("image/", StringComparison.Ordinal)) return "image";
            if (m.StartsWith("video/", StringComparison.Ordinal)) return "video";
            if (m.StartsWith("audio/", StringComparison.Ordinal)) return "audio";
            if (m.StartsWith("text/", StringComparison.Ordinal) || m == "application/pdf") return "text";
            return "file";
        }
    }

    // ---------- Список файлов ----------

    internal static class FileIndex
    {
        /// <summary>
        /// Folders and files are merged, sorted newest first, cut to the first 30, and only then
        /// filtered by the clear time, so the result may be shorter than 30. A missing folder gives
        /// an empty list, and a listing error leaves that kind out.
        /// </summary>
        public static List<Dictionary<string, object>> List(string dir, string box, DateTime since)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            if (!Directory.Exists(dir)) return result;
            // Отдаём только 30 самых свежих записей.
            const int Recent = 30;
            DirectoryInfo di = new DirectoryInfo(dir);
            List<FileSystemInfo> infos = new List<FileSystemInfo>();
            try { infos.AddRange(di.GetDirectories()); } catch { }
            try { infos.AddRange(di.GetFiles()); } catch { }
            infos.Sort(delegate (FileSystemInfo a, FileSystemInfo b)
            {
                return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
            });
            int n = Math.Min(Recent, infos.Count);
            for (int i = 0; i < n; i++)
            {
                // Marked UTC so its ticks are in the same units as the stored clear time they are
                // compared with.
                DateTime written = DateTime.SpecifyKind(infos[i].LastWriteTimeUtc, DateTimeKind.Utc);
                // История считается с момента очистки. Файлы остаются на диске.
                if (since != DateTime.MinValue && written <= since) continue;
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["name"] = infos[i].Name;
                item["box"] = box;
                item["at"] = written.Ticks;
                DirectoryInfo asDir = infos[i] as DirectoryInfo;
                if (asDir != null)
                {
                    int count = 0;
                    try { count = asDir.GetFiles().Length; } catch { }
                    // Folders report size 0 and count only the files directly inside them.
                    item["size"] = 0;
                    item["sizeText"] = "папка · " + count + " " + Plural(count, "файл", "файла", "файлов");
                    item["dir"] = true;
                    item["kind"] = "folder";
                }
                else
                {
                    FileInfo fi = (FileInfo)infos[i];
                    item["size"] = fi.Length;
                    item["sizeText"] = SizeText(fi.Length);
                    item["dir"] = false;
                    item["kind"] = ContinuumServer.KindOf(fi.Name);
                }
                result.Add(item);
            }
            return result;
        }

        private static string Plural(int count, string one, string few, string many)
        {
            // Russian plural forms: 1 and 21 take one; 2–4 and 22–24 take few; 0, 5–20 and 111–114
            // take many, so 12 gives n=2, m=12 and returns many.
            int n = count % 10, m = count % 100;
            if (n == 1 && m != 11) return one;
            if (n >= 2 && n <= 4 && (m < 12 || m > 14)) return few;
            return many;
        }

        private static string SizeText(long size)
        {
            // Whole units, truncated below a gigabyte, so 1536 bytes shows as "1 КБ"; gigabytes
            // keep one decimal in the current culture's format.
            if (size < 1024) return size + " Б";
            if (size < 1024 * 1024) return (size / 1024) + " КБ";
            if (size < 1024L * 1024 * 1024) return (size / (1024 * 1024)) + " МБ";
            return (size / (1024.0 * 1024 * 1024)).ToString("0.#") + " ГБ";
        }
    }


    /// <summary>
    /// Holds a part either in memory (Data) or on disk (TempPath); SaveUpload writes in-memory
    /// parts to disk and clears Data.
    /// </summary>
    internal sealed class MultipartPart
    {
        public string FileName;
        public byte[] Data;
        public string TempPath;
    }

    internal static class Multipart
    {
        // Возврат списка файлов, найденных в составном теле.
        public static List<MultipartPart> AllFiles(byte[] body, string boundary)
        {
            // Each part starts after a "--boundary" marker, its headers end at the first blank
            // line, and its data runs to the next marker minus the CRLF before it. Parts without a
            // file name are skipped, and a part with no following marker or no header end stops
            // the scan.
            List<MultipartPart> parts = new List<MultipartPart>();
            byte[] sep = Encoding.ASCII.GetBytes("--" + boundary);
            int pos = IndexOf(body, sep, 0);
            while (pos >= 0)
            {
                int afterSep = pos + sep.Length;
                // "--" после разделителя означает конец тела
                if (afterSep + 1 < body.Length && body[afterSep] == (byte)'-' && body[afterSep + 1] == (byte)'-') break;
                // The CRLF that ends the marker line is skipped so the headers start on their
                // first byte.
                if (afterSep + 1 < body.Length && body[afterSep] == (byte)'\r' && body[afterSep + 1] == (byte)'\n') afterSep += 2;
                // Заголовки части заканчиваются пустой строкой
                int headerEnd = IndexOf(body, new byte[] { 13, 10, 13, 10 }, afterSep);
                if (headerEnd < 0) break;
                string headers = Encoding.UTF8.GetString(body, afterSep, headerEnd - afterSep);
                int dataStart = headerEnd + 4;
                int next = IndexOf(body, sep, dataStart);
                if (next < 0) break;
                int dataEnd = next;
                // The CRLF before the next marker belongs to the framing, not to the file bytes.
                if (dataEnd >= 2 && body[dataEnd - 2] == (byte)'\r' && body[dataEnd - 1] == (byte)'\n') dataEnd -= 2;
                string name = FileNameOf(headers);
                if (name != null)
                {
                    int len = Math.Max(0, dataEnd - dataStart);
                    byte[] data = new byte[len];
                    Buffer.BlockCopy(body, dataStart, data, 0, len);
                    parts.Add(new MultipartPart { FileName = name, Data = data });
                }
                pos = next;
            }
            return parts;
        }

        // Первый найденный файл и его данные
        public static byte[] FirstFile(byte[] body, string boundary, out string fileName)
        {
            // Returns null, with fileName null, when the body holds no file part.
            fileName = null;
            List<MultipartPart> list = AllFiles(body, boundary);
            if (list.Count == 0) return null;
            fileName = list[0].FileName;
            return list[0].Data;
        }

        public static string FileNameOf(string headers)
        {
            // Any filename*= line wins over a plain filename=, and its value after the '' is
            // percent-decoded, so filename*=UTF-8''a%20b.txt gives "a b.txt"; a plain value loses
            // its quotes and anything after ';'.
            string[] lines = headers.Split(new char[] { '\n' });
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // имя файла в кодировке UTF-8 по RFC 5987
                int ast = line.IndexOf("filename*=", StringComparison.OrdinalIgnoreCase);
                if (ast >= 0)
                {
                    string val = line.Substring(ast + 10).Trim().Trim('"');
                    int q = val.IndexOf("''", StringComparison.Ordinal);
                    if (q >= 0) val = val.Substring(q + 2);
                    return Uri.UnescapeDataString(val);
                }
            }
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                int fn = line.IndexOf("filename=", StringComparison.OrdinalIgnoreCase);
                if (fn >= 0)
                {
                    string val = line.Substring(fn + 9).Trim().Trim('"');
                    int semi = val.IndexOf(';');
                    if (semi >= 0) val = val.Substring(0, semi).Trim().Trim('"');
                    return val;
                }
            }
            return null;
        }

        private static int IndexOf(byte[] hay, byte[] needle, int start)
        {
            // Plain byte-by-byte search returning the first match at or after start; an empty
            // needle or negative start gives -1.
            if (needle.Length == 0 || start < 0) return -1;
            for (int i = start; i <= hay.Length - needle.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (hay[i + j] != needle[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }
    }

    // ---------- Страницы, которые отдаёт сервер ----------

    internal static class WebFiles
    {
        /// <summary>
        /// Only these names are served by Asset, matched without case after leading slashes are
        /// removed, so "/Favicon.ico" serves favicon.ico.
        /// </summary>
        private static readonly string[] Allowed = new string[] {
            "phone.html", "favicon.ico", "manifest.webmanifest", "icon-180.png", "icon-192.png", "icon-512.png" };

        public static string PhoneHtml()
        {
            string f = Find("phone.html");
            if (f == null) throw new FileNotFoundException("Не найдена страница iPhone (www\\phone.html).");
            return f;
        }

        // Файл страницы по его адресу; null — такой файл не отдаём
        public static string Asset(string path)
        {
            // Any other path, including subfolders, gives null.
            string rel = (path ?? "").TrimStart('/');
            for (int i = 0; i < Allowed.Length; i++)
                if (string.Equals(Allowed[i], rel, StringComparison.OrdinalIgnoreCase))
                    return Find(Allowed[i]);
            return null;
        }

        private static string Find(string name)
        {
            // Looks for www under the program folder, then one and two levels up; the first
            // existing file wins.
            string[] bases = new string[] {
                AppDomain.CurrentDomain.BaseDirectory,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")
            };
            for (int i = 0; i < bases.Length; i++)
            {
                string path = Path.GetFullPath(Path.Combine(bases[i], "www", name));
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
