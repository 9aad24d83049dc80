/*
 * Gives every test a fresh data folder, runs the real main window on its own STA thread, and talks
 * to its built-in server over raw TCP. WithForm calls NewDataHome and the optional prepare
 * callback before it enters OnSta, so XDG_DATA_HOME and any seeded files exist before MainForm is
 * constructed. XDG_DATA_HOME is a process-wide variable, which is why the assembly turns off test
 * parallelization. Http writes a hand-built HTTP/1.1 request and reads the socket until the server
 * closes it, and Reply splits that into status, headers and body. Api, Upload, Multipart and Part
 * add the access code and multipart bodies on top of Http, while Field and Click reach private
 * members by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Continuum.Tests
{
    /// <summary>
    /// Runs a real MainForm on its own STA thread over a fresh data folder (XDG_DATA_HOME), and
    /// talks to its server on 127.0.0.1 with plain HTTP/1.1.
    /// </summary>
    internal static class Harness
    {
        /// <summary>
        /// Creates a uniquely named folder under temp and makes its Continuum/ffmpeg subfolder in
        /// one CreateDirectory call. It returns the Continuum subfolder, which WithForm passes to
        /// prepare callbacks.
        /// </summary>
        public static string NewDataHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "continuum-test-" + Guid.NewGuid().ToString("N"));
            string ffmpegDir = Path.Combine(home, "Continuum", "ffmpeg");
            Directory.CreateDirectory(ffmpegDir);
            // This changes the whole process, so two tests running at once would overwrite each
            // other's data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // Debian's ffmpeg is linked in as the program expects it, so no test ever starts the
            // download of a Windows build.
            if (File.Exists("/usr/bin/ffmpeg"))
                Process.Start("ln", "-s /usr/bin/ffmpeg " + Path.Combine(ffmpegDir, "ffmpeg.exe")).WaitForExit();
            return Path.Combine(home, "Continuum");
        }

        /// <summary>
        /// Runs body on a new single-threaded-apartment thread, which WinForms and the clipboard
        /// require, and blocks until that thread ends. An exception is caught on that thread and
        /// rethrown on the caller's thread wrapped in a new Exception, so xUnit sees the failure
        /// and the inner exception keeps the original stack.
        /// </summary>
        public static void OnSta(Action body)
        {
            Exception error = null;
            Thread thread = new Thread(delegate ()
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    // Runs even when body throws. It copies OpenForms to a list first because
                    // closing a form changes the collection while it is being enumerated.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
                    // Lets the close messages be handled before the thread exits.
                    Application.DoEvents();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// A shown MainForm over a new data folder; prepare may put files there first.
        /// </summary>
        public static void WithForm(Action<MainForm> body, Action<string> prepare = null)
        {
            // Runs on the calling thread before the STA thread starts, so the form's constructor
            // already sees the new folder.
            string data = NewDataHome();
            if (prepare != null) prepare(data);
            OnSta(delegate
            {
                MainForm form = new MainForm();
                form.Show();
                // One message pass lets the shown form handle its startup messages before the test
                // body runs.
                Application.DoEvents();
                body(form);
            });
        }

        /// <summary>
        /// Checks the condition, then pumps messages and sleeps 10 ms, until the condition holds or
        /// more than ms milliseconds have passed. A condition that is already true returns at once,
        /// and Pump(() =&gt; false, 300) works as a 300 ms wait that keeps pumping.
        /// </summary>
        public static bool Pump(Func<bool> until, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!until())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static T Field<T>(object owner, string name)
        {
            // Looks only at the runtime type, so a private field declared on a base class is not
            // found. A wrong name makes GetField return null, and the chained GetValue call then
            // throws.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        public static SharedState State(MainForm form) { return Field<SharedState>(form, "state"); }

        public static void Click(Control control)
        {
            // Calls the protected OnClick method directly, so Click handlers run without any real
            // mouse input.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Opens a new connection for each call. The length argument lets a test declare a
        /// Content-Length that differs from the bytes actually sent; the over-limit upload test
        /// declares a length and sends no body at all.
        /// </summary>
        public static Reply Http(MainForm form, string method, string target, byte[] body = null, string headers = "", long length = -1)
        {
            int port = Field<ContinuumServer>(form, "server").Port;
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            using (NetworkStream stream = client.GetStream())
            {
                // Reading blocks until the server closes the connection, so this limits a hang to
                // one minute. Slow routes such as video conversion must finish within it.
                client.ReceiveTimeout = 60000;
                if (length < 0) length = body == null ? 0 : body.Length;
                // Each line in headers must end in CRLF, because the string is spliced in between
                // Host and Content-Length.
                byte[] head = Encoding.UTF8.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + headers +
                    "Content-Length: " + length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                if (body != null) stream.Write(body, 0, body.Length);
                MemoryStream all = new MemoryStream();
                // CopyTo reads to the end of the stream, so the reply is complete only once the
                // server closes the socket.
                stream.CopyTo(all);
                return new Reply(all.ToArray());
            }
        }

        /// <summary>
        /// An authorized request: the form's code is added to the query.
        /// </summary>
        public static Reply Api(MainForm form, string method, string target, byte[] body = null, string headers = "")
        {
            // Appends c with & when the target already has a query and with ? otherwise. The code
            // is inserted as it is.
            return Http(form, method, target + (target.Contains("?") ? "&" : "?") + "c=" + State(form).Code, body, headers);
        }

        /// <summary>
        /// The same value is used for Multipart's delimiters and for Upload's Content-Type header,
        /// so the two always agree.
        /// </summary>
        public static string Boundary = "----continuum-test";

        /// <summary>
        /// Every part is named file, and each part's bytes are followed by CRLF before the next
        /// delimiter. For example, Part("a.txt","hi") gives --boundary, the part head, a blank
        /// line, hi, CRLF, then --boundary--. Repeated filenames stay separate parts, and a call
        /// with no files yields only the closing delimiter.
        /// </summary>
        public static byte[] Multipart(params KeyValuePair<string, byte[]>[] files)
        {
            MemoryStream m = new MemoryStream();
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                byte[] head = Encoding.UTF8.GetBytes("--" + Boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + f.Key +
                    "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                m.Write(head, 0, head.Length);
                m.Write(f.Value, 0, f.Value.Length);
                m.Write(new byte[] { 13, 10 }, 0, 2);
            }
            byte[] end = Encoding.ASCII.GetBytes("--" + Boundary + "--\r\n");
            m.Write(end, 0, end.Length);
            return m.ToArray();
        }

        public static Reply Upload(MainForm form, params KeyValuePair<string, byte[]>[] files)
        {
            return Api(form, "POST", "/api/upload", Multipart(files), "Content-Type: multipart/form-data; boundary=" + Boundary + "\r\n");
        }

        public static KeyValuePair<string, byte[]> Part(string name, string text)
        {
            // The filename is sent unchanged, so names like ../photo.txt reach the server as
            // typed.
            return new KeyValuePair<string, byte[]>(name, Encoding.UTF8.GetBytes(text));
        }
    }

    /// <summary>
    /// Parses a raw response captured by Http.
    /// </summary>
    internal sealed class Reply
    {
        public int Code;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;

        public Reply(byte[] raw)
        {
            // end becomes the index of the blank line after the head. For "HTTP/1.1 200 OK\r\nA:
            // b\r\n\r\nxy" it stops at 21, and the body is read from index 25 as xy.
            int end = 0;
            while (end + 3 < raw.Length && !(raw[end] == 13 && raw[end + 1] == 10 && raw[end + 2] == 13 && raw[end + 3] == 10)) end++;
            string[] lines = Encoding.UTF8.GetString(raw, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The status code is the second space-separated token of the status line.
            Code = int.Parse(lines[0].Split(' ')[1]);
            // Each header line is split at its first colon. A repeated name keeps its last value,
            // and lookups ignore case.
            foreach (string line in lines.Skip(1))
                Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            Body = raw.Skip(end + 4).ToArray();
        }

        public string Text { get { return Encoding.UTF8.GetString(Body); } }

        /// <summary>
        /// Deserializes the body again on every read. JavaScriptSerializer returns small integers
        /// as int, which is why tests compare them with int literals, and it returns arrays as
        /// non-generic collections, which tests enumerate through IEnumerable.
        /// </summary>
        public Dictionary<string, object> Json { get { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Text); } }
    }
}
