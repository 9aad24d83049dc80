/*
 * Decides for each file whether the gallery can use it as it is or needs a converted copy in a
 * cache folder. Each copy is named by CacheKey, so it is reused until the source file changes.
 * Video is converted by an external ffmpeg process. FindFfmpeg locates that process once and
 * caches the result under Gate. When no ffmpeg is found, PrepareVideo starts a background download
 * and fails with a retry message. InstallFfmpeg extracts ffmpeg.exe from the downloaded zip and
 * records its path as found. Images are converted in-process with GDI+ and do not need ffmpeg.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.IO.Compression;

namespace Continuum
{
    // Converts video that browsers cannot show natively into a cached H.264 mp4, and
    // images that browsers cannot show into a cached JPEG. Also downloads an ffmpeg
    // build into %LocalAppData%\Continuum\ffmpeg when the machine does not already
    // carry one.
    internal static class Media
    {
        /// <summary>
        /// Only the entry named ffmpeg.exe inside this archive is used.
        /// </summary>
        private const string DownloadUrl =
            "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
        /// <summary>
        /// Guards ffmpegChecked and ffmpegPath, which FindFfmpeg and InstallFfmpeg update from
        /// different threads.
        /// </summary>
        private static readonly object Gate = new object();
        private static string ffmpegPath;
        /// <summary>
        /// Once this is true, FindFfmpeg returns the cached path, even null, without searching
        /// again. Only a successful InstallFfmpeg changes the result after that.
        /// </summary>
        private static bool ffmpegChecked = false;
        /// <summary>
        /// Set while a download runs, so StartBackgroundInstall and InstallFfmpeg do not begin a
        /// second one.
        /// </summary>
        private static bool installing = false;

        public static string FfmpegDir
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(Path.Combine(local, "Continuum"), "ffmpeg");
            }
        }

        public static string FfmpegPath
        {
            get { return Path.Combine(FfmpegDir, "ffmpeg.exe"); }
        }

        public static bool Installing { get { return installing; } }

        /// <summary>
        /// Decides by extension only, case-insensitively through Ext. File contents are not
        /// inspected.
        /// </summary>
        public static bool IsVideo(string path)
        {
            string ext = Ext(path);
            return ext == ".mp4" || ext == ".m4v" || ext == ".mov" || ext == ".webm"
                || ext == ".mkv" || ext == ".avi" || ext == ".wmv" || ext == ".flv" || ext == ".3gp";
        }

        // browsers play these without any conversion
        public static bool IsGalleryVideo(string path)
        {
            string ext = Ext(path);
            return ext == ".mp4" || ext == ".m4v" || ext == ".mov";
        }

        public static bool IsGalleryImage(string path)
        {
            string ext = Ext(path);
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".heic"
                || ext == ".heif" || ext == ".gif";
        }

        /// <summary>
        /// Null gives "". The result keeps its dot and is lower-cased, e.g. "Clip.MOV" gives
        /// ".mov".
        /// </summary>
        private static string Ext(string path)
        {
            return Path.GetExtension(path ?? "").ToLowerInvariant();
        }

        // ---------------------------------------------------------------- ffmpeg

        public static string FindFfmpeg()
        {
            // The first call searches while holding the lock, so concurrent first callers cause a
            // single search and all get the same result.
            lock (Gate)
            {
                if (ffmpegChecked) return ffmpegPath;
                ffmpegChecked = true;
                ffmpegPath = Locate();
                return ffmpegPath;
            }
        }

        public static bool Available
        {
            get { return FindFfmpeg() != null; }
        }

        /// <summary>
        /// Search order is FfmpegDir, then Programs\Continuum\ffmpeg under local app data, then
        /// each PATH entry in order. The first existing ffmpeg.exe wins.
        /// </summary>
        private static string Locate()
        {
            if (File.Exists(FfmpegPath)) return FfmpegPath;
            string mine = Path.Combine(new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Continuum", "ffmpeg", "ffmpeg.exe"
            });
            if (File.Exists(mine)) return mine;
            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                foreach (string p in path.Split(';'))
                {
                    if (p.Trim().Length == 0) continue;
                    // Path.Combine throws on a PATH entry with invalid characters. Only that entry
                    // is skipped, and the search goes on.
                    try
                    {
                        string candidate = Path.Combine(p.Trim(), "ffmpeg.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // Downloads the ffmpeg build into the user's own folder (no admin needed).
        // Later calls reuse the result. Errors are reported through 'error'.
        public static bool InstallFfmpeg(Action<string> progress, out string error)
        {
            error = null;
            // Returns true at once when ffmpeg is already known, which also covers calls after a
            // finished install.
            if (FindFfmpeg() != null) return true;
            if (installing) { error = "Конвертер уже устанавливается. Подождите и повторите."; return false; }
            installing = true;
            // Each attempt downloads into a fresh temp folder, which finally removes whatever the
            // outcome.
            string tmp = Path.Combine(Path.GetTempPath(), "continuum-ffmpeg-" + Guid.NewGuid().ToString("N"));
            string zip = Path.Combine(tmp, "ffmpeg.zip");
            try
            {
                Directory.CreateDirectory(tmp);
                if (progress != null) progress("Скачивание ffmpeg…");
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(DownloadUrl);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                req.UserAgent = "Continuum";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                {
                    byte[] buf = new byte[1048576];
                    // ContentLength is -1 when the server sends no length, and then no percentage
                    // is reported. Otherwise, e.g., 40 MB done out of 80 MB reports 50%.
                    long total = resp.ContentLength;
                    long done = 0;
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        done += n;
                        if (progress != null && total > 0)
                        {
                            progress("Скачивание ffmpeg… " + (done * 100 / total) + "%");
                        }
                    }
                }
                if (progress != null) progress("Распаковка…");
                Directory.CreateDirectory(FfmpegDir);
                // Only the first entry whose file name is ffmpeg.exe is extracted, from whatever
                // folder it sits in, directly into FfmpegDir.
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                {
                    ZipArchiveEntry target = null;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (string.Equals(Path.GetFileName(entry.FullName), "ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            target = entry;
                            break;
                        }
                    }
                    if (target == null)
                    {
                        error = "В архиве ffmpeg не найден ffmpeg.exe.";
                        return false;
                    }
                    if (File.Exists(FfmpegPath)) File.Delete(FfmpegPath);
                    target.ExtractToFile(FfmpegPath, true);
                }
                // Records the new path as found, so FindFfmpeg stops returning an earlier null.
                lock (Gate)
                {
                    ffmpegChecked = true;
                    ffmpegPath = FfmpegPath;
                }
                return File.Exists(ffmpegPath);
            }
            catch (Exception ex)
            {
                // Network, disk and archive errors all end here with the exception message
                // appended.
                error = "Не удалось установить ffmpeg: " + ex.Message;
                return false;
            }
            finally
            {
                // Cleared in every case, including the early return when the archive has no
                // ffmpeg.exe.
                installing = false;
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
            }
        }

        // Makes sure ffmpeg is available, downloading it right away if needed.
        public static bool EnsureFfmpeg(out string error)
        {
            error = null;
            // Unlike StartBackgroundInstall, this blocks the caller for the whole download and
            // ignores the 12-hour stamp.
            if (Available) return true;
            return InstallFfmpeg(null, out error);
        }

        // Downloads ffmpeg on a background thread so the app starts instantly; whatever
        // arrives is picked up on the next request. It tries at most once in 12 hours, so a
        // machine without a net does not hammer the download over and over.
        public static void StartBackgroundInstall()
        {
            if (Available || installing) return;
            // The stamp holds the UTC time of the last attempt in round-trip "O" format. It is
            // read back with RoundtripKind, so the comparison with UtcNow stays in UTC.
            string stamp = Path.Combine(FfmpegDir, "last-attempt.txt");
            try
            {
                if (File.Exists(stamp))
                {
                    DateTime when;
                    // A missing, unreadable or unparsable stamp does not hold back a new attempt.
                    if (DateTime.TryParse(File.ReadAllText(stamp), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)
                        && DateTime.UtcNow - when < TimeSpan.FromHours(12)) return;
                }
            }
            catch { }
            try { Directory.CreateDirectory(FfmpegDir); } catch { }
            // Written before the download starts, so a failed or still-running attempt also counts
            // toward the 12 hours.
            try { File.WriteAllText(stamp, DateTime.UtcNow.ToString("O")); } catch { }
            // Runs on a thread-pool thread and reports nothing. The path InstallFfmpeg stores is
            // what later FindFfmpeg calls see.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                InstallFfmpeg(null, out error);
            });
        }

        // Folder the converted previews live in.
        public static string CacheDir(string dataRoot)
        {
            // Called on every conversion. Creating a folder that already exists is harmless.
            string dir = Path.Combine(dataRoot, "Cache");
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Key for a converted preview, tied to the file's path, size and write time.
        public static string CacheKey(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // A change in full path, length or last write time gives a different key, so an
                // edited file gets a new preview and not the old one.
                string basis = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(basis));
                    StringBuilder sb = new StringBuilder();
                    // Only the first 8 hash bytes are used, which gives 16 lower-case hex
                    // characters.
                    for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                    return sb.ToString();
                }
            }
            catch
            {
                // If the file cannot be inspected, a random key is used, so that output is never
                // found in the cache again.
                return Guid.NewGuid().ToString("N");
            }
        }

        // Returns a path the gallery can play. Video that browsers handle natively is
        // played straight from the source; everything else is converted with ffmpeg into
        // a cached H.264 mp4.
        public static string PrepareVideo(string source, string cacheDir, out string error)
        {
            error = null;
            // Natively playable files are returned as they are, even when ffmpeg is not installed.
            if (IsGalleryVideo(source)) return source;
            try { Directory.CreateDirectory(cacheDir); } catch { }
            string ffmpeg = FindFfmpeg();
            if (ffmpeg == null)
            {
                StartBackgroundInstall();
                error = "Компьютер готовит видео. Попробуйте через минуту.";
                return null;
            }
            // A non-empty cached mp4 is reused. A zero-length one is converted again.
            string target = Path.Combine(cacheDir, CacheKey(source) + ".mp4");
            if (File.Exists(target) && new FileInfo(target).Length > 0) return target;
            // ffmpeg writes to this side file first. Only a finished, non-empty result is moved to
            // the cache name, so a failed run never looks like a valid cache entry.
            string part = target + ".part.mp4";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = ffmpeg;
                // -y overwrites a leftover part file. libx264 with yuv420p and aac audio produce
                // an mp4 that browsers play. +faststart moves the index to the front so playback
                // can start before the whole file arrives.
                psi.Arguments = "-hide_banner -loglevel error -y -i " + Quote(source)
                    + " -c:v libx264 -preset veryfast -crf 23 -pix_fmt yuv420p -c:a aac -b:a 160k"
                    + " -movflags +faststart " + Quote(part);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                using (Process proc = Process.Start(psi))
                {
                    // Standard error is read to the end before waiting for exit. On failure, its
                    // first line becomes part of the error text.
                    string stderr = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    // A zero exit code is not enough: the output file must also exist and be
                    // non-empty.
                    if (proc.ExitCode != 0 || !File.Exists(part) || new FileInfo(part).Length == 0)
                    {
                        try { if (File.Exists(part)) File.Delete(part); } catch { }
                        error = "Не удалось конвертировать видео. " + FirstLine(stderr);
                        return null;
                    }
                }
                // File.Move fails if the destination exists, so any existing target is deleted
                // first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(part, target);
                return target;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(part)) File.Delete(part); } catch { }
                error = "Не удалось конвертировать видео: " + ex.Message;
                return null;
            }
        }

        // Returns a path the gallery can show. Images the gallery shows natively pass
        // through. Anything else GDI+ can decode is scaled down to at most 4096 px,
        // drawn on white and saved as a cached JPEG.
        public static string PrepareImage(string source, string cacheDir, out string error)
        {
            error = null;
            // HEIC and HEIF count as gallery images here and are passed through unconverted.
            if (IsGalleryImage(source)) return source;
            try { Directory.CreateDirectory(cacheDir); } catch { }
            string target = Path.Combine(cacheDir, CacheKey(source) + ".jpg");
            if (File.Exists(target) && new FileInfo(target).Length > 0) return target;
            try
            {
                // Image.FromFile throws for formats GDI+ cannot decode. The catch below turns that
                // into the error text.
                using (Image img = Image.FromFile(source))
                {
                    int width = img.Width;
                    int height = img.Height;
                    double scale;
                    // Only oversized images are scaled, by the smaller of the two factors so the
                    // aspect ratio is kept. E.g. 8000×3000 gives min(0.512, 1.365) = 0.512, which
                    // makes 4096×1536.
                    if (width > 4096 || height > 4096)
                    {
                        scale = Math.Min(4096.0 / width, 4096.0 / height);
                        width = Math.Max(1, (int)Math.Round(width * scale));
                        // Max(1, …) keeps a very thin image at least one pixel in each direction.
                        height = Math.Max(1, (int)Math.Round(height * scale));
                    }
                    using (Bitmap bitmap = new Bitmap(width, height))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            // The white fill keeps transparent areas from turning black, since
                            // JPEG has no alpha channel.
                            g.Clear(Color.White);
                            g.DrawImage(img, 0, 0, width, height);
                        }
                        EncoderParameters parms = new EncoderParameters(1);
                        try
                        {
                            // Quality 90 on JPEG's 0–100 scale.
                            parms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            ImageCodecInfo jpeg = null;
                            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
                            {
                                if (codec.FormatID == ImageFormat.Jpeg.Guid)
                                {
                                    jpeg = codec;
                                    break;
                                }
                            }
                            // The plain save is used only when no JPEG encoder is found, and then
                            // the quality setting is not passed.
                            if (jpeg != null)
                                bitmap.Save(target, jpeg, parms);
                            else
                                bitmap.Save(target, ImageFormat.Jpeg);
                        }
                        finally
                        {
                            parms.Dispose();
                        }
                    }
                }
                return target;
            }
            catch (Exception ex)
            {
                error = "Не удалось конвертировать изображение: " + ex.Message;
                return null;
            }
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Cuts at the first CR or LF, so only the first line of ffmpeg's error output reaches
            // the message.
            int cut = text.IndexOfAny(new char[] { '\r', '\n' });
            return (cut < 0 ? text.Trim() : text.Substring(0, cut).Trim());
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes for the ffmpeg command line and escapes inner
            // quotes with a backslash. Null becomes an empty quoted string.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }
    }
}
