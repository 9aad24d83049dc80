/*
 * One HTTP/1.1 request read from a connection, and the two ways the server answers. The request
 * line and headers are read byte by byte up to the blank line, so nothing past them is consumed;
 * the body then follows its Content-Length. A small body stays in memory, a larger one goes to a
 * temporary file that the caller deletes, and a body over the plan's per-file limit is not read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Continuum
{
    internal sealed class HttpMsg
    {
        /// <summary>
        /// Bodies longer than this are written to BodyFile instead of Body.
        /// </summary>
        public const int MemoryLimit = 4 * 1024 * 1024;

        /// <summary>
        /// The plan's per-file limit; the form sets it whenever its licence changes.
        /// </summary>
        public static long LimitBytes = License.LimitFor("Free");

        public string Method;
        public string Path;
        public byte[] Body;
        public string BodyFile;
        public bool TooLarge;
        string query = "";
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the connection ends before a request line arrives.
        /// </summary>
        public static HttpMsg Read(Stream stream)
        {
            string line = ReadLine(stream);
            while (line != null && line.Length == 0) line = ReadLine(stream);
            if (line == null) return null;
            string[] parts = line.Split(' ');
            if (parts.Length < 2) return null;

            HttpMsg msg = new HttpMsg();
            msg.Method = parts[0].ToUpperInvariant();
            string target = parts[1];
            int q = target.IndexOf('?');
            msg.Path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0) msg.query = target.Substring(q + 1);

            while ((line = ReadLine(stream)) != null && line.Length > 0)
            {
                int colon = line.IndexOf(':');
                if (colon > 0) msg.headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            long length;
            if (!long.TryParse(msg.Header("content-length"), out length) || length <= 0) return msg;
            if (length > LimitBytes)
            {
                msg.TooLarge = true;
                return msg;
            }
            if (length <= MemoryLimit)
            {
                MemoryStream body = new MemoryStream((int)length);
                CopyBody(stream, body, length);
                msg.Body = body.ToArray();
                return msg;
            }
            msg.BodyFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "continuum-body-" + Guid.NewGuid().ToString("N"));
            using (FileStream file = new FileStream(msg.BodyFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                CopyBody(stream, file, length);
            return msg;
        }

        /// <summary>
        /// Copies exactly length bytes of the request body; a connection that ends first throws.
        /// </summary>
        static void CopyBody(Stream stream, Stream dest, long length)
        {
            byte[] buffer = new byte[1 << 16];
            while (length > 0)
            {
                int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (n <= 0) throw new EndOfStreamException();
                dest.Write(buffer, 0, n);
                length -= n;
            }
        }

        static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (b == '\n') break;
                bytes.Add((byte)b);
                if (bytes.Count > 65536) throw new InvalidDataException();
            }
            if (bytes.Count > 0 && bytes[bytes.Count - 1] == '\r') bytes.RemoveAt(bytes.Count - 1);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// The percent-decoded value of the first query pair with this name ('+' reads as a
        /// space), or null.
        /// </summary>
        public string QueryValue(string name)
        {
            foreach (string pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                string key = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                if (key == name) return eq < 0 ? "" : Decode(pair.Substring(eq + 1));
            }
            return null;
        }

        static string Decode(string text)
        {
            try { return Uri.UnescapeDataString(text.Replace('+', ' ')); }
            catch { return text; }
        }

        public string Header(string name)
        {
            string value;
            return headers.TryGetValue(name, out value) ? value : null;
        }

        public string BodyText()
        {
            return Body == null ? "" : Encoding.UTF8.GetString(Body);
        }

        public static void Write(Stream stream, int code, string phrase, string contentType, string extraHeaders, byte[] body)
        {
            int length = body == null ? 0 : body.Length;
            byte[] head = Head(code, phrase, contentType, extraHeaders, length);
            stream.Write(head, 0, head.Length);
            if (length > 0) stream.Write(body, 0, length);
            stream.Flush();
        }

        /// <summary>
        /// Sends count bytes of the file from offset start; HEAD gets the same headers and no
        /// bytes.
        /// </summary>
        public static void WriteFile(Stream stream, int code, string phrase, string contentType, string extraHeaders, string path, long start, long count, bool headOnly)
        {
            if (count < 0) count = 0;
            byte[] head = Head(code, phrase, contentType, extraHeaders, count);
            stream.Write(head, 0, head.Length);
            if (!headOnly && count > 0)
            {
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                {
                    file.Seek(start, SeekOrigin.Begin);
                    byte[] buffer = new byte[1 << 16];
                    while (count > 0)
                    {
                        int n = file.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                        if (n <= 0) break;
                        stream.Write(buffer, 0, n);
                        count -= n;
                    }
                }
            }
            stream.Flush();
        }

        static byte[] Head(int code, string phrase, string contentType, string extraHeaders, long length)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(code).Append(' ').Append(phrase).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(length).Append("\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append(extraHeaders ?? "");
            sb.Append("\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
