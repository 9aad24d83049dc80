/*
 * Splits a saved multipart body into one temporary file per part that carries a file name,
 * streaming through a fixed buffer so memory use does not grow with the upload.
 * MultipartStream.Extract drives a StreamScanner through the body. It skips to the first boundary,
 * reads each part's header block and copies that part's body up to the next CRLF-prefixed
 * boundary. It stops at the closing boundary, which is marked by two dashes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Continuum {
    internal sealed class StreamScanner {
        private readonly Stream source;
        private readonly byte[] buffer;
        private int start;
        private int end;
        private bool eof;

        public StreamScanner(Stream source, int bufferSize) {
            this.source = source;
            // The buffer is at least 64 KB, whatever size is requested.
            this.buffer = new byte[Math.Max(64 * 1024, bufferSize)];
        }

        /// <summary>
        /// Shifts unread bytes to the front of the buffer, then reads into the free tail. Returns
        /// false at end of stream, or when the buffer is already full of unread data.
        /// </summary>
        private bool Fill() {
            if (eof) return false;
            if (start > 0) {
                int count = end - start;
                if (count > 0) Buffer.BlockCopy(buffer, start, buffer, 0, count);
                start = 0;
                end = count;
            }
            if (end >= buffer.Length) return false;
            int read = source.Read(buffer, end, buffer.Length - end);
            if (read <= 0) {
                eof = true;
                return false;
            }
            end += read;
            return true;
        }

        public int Peek(int offset) {
            while (end - start <= offset) {
                if (!Fill()) return -1;
            }
            return buffer[start + offset];
        }

        /// <summary>
        /// Writes bytes before the marker to dest (null discards them) and consumes the marker.
        /// While searching, it flushes all but the last marker-length-minus-one bytes, because they
        /// could begin a marker split across reads. If the stream ends first, it writes the
        /// remainder and returns false.
        /// </summary>
        public bool CopyUntil(Stream dest, byte[] marker) {
            while (true) {
                int at = IndexOf(marker);
                if (at >= 0) {
                    if (dest != null && at > start) dest.Write(buffer, start, at - start);
                    start = at + marker.Length;
                    return true;
                }
                int safe = end - (marker.Length - 1);
                if (safe > start) {
                    if (dest != null) dest.Write(buffer, start, safe - start);
                    start = safe;
                }
                if (!Fill()) {
                    if (dest != null && end > start) dest.Write(buffer, start, end - start);
                    start = end;
                    return false;
                }
            }
        }

        private int IndexOf(byte[] marker) {
            int limit = end - marker.Length;
            byte first = marker[0];
            for (int i = start; i <= limit; i++) {
                if (buffer[i] != first) continue;
                int j = 1;
                while (j < marker.Length && buffer[i + j] == marker[j]) j++;
                if (j == marker.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// Reads one char per byte, up to and including the blank line that ends the headers; also
        /// stops at a zero byte, at end of data or past 32768 chars.
        /// </summary>
        public string ReadHeaderBlock() {
            StringBuilder sb = new StringBuilder(256);
            while (true) {
                if (start >= end && !Fill()) break;
                if (start >= end) break;
                byte b = buffer[start++];
                if (b == 0) break;
                sb.Append((char)b);
                int n = sb.Length;
                if (n >= 4 && b == (byte)'\n' && sb[n - 2] == '\r' && sb[n - 3] == '\n' && sb[n - 4] == '\r') break;
                if (n > 32768) break;
            }
            return sb.ToString();
        }
    }

    internal static class MultipartStream {
        public static List<MultipartPart> Extract(string filePath, string boundary, string tempDir) {
            List<MultipartPart> parts = new List<MultipartPart>();
            byte[] startMarker = Encoding.ASCII.GetBytes("--" + boundary);
            // The end marker includes the CRLF before each later boundary, so that line break is
            // never written into a part's file; the first boundary opens the body and has no CRLF
            // before it.
            byte[] endMarker = Encoding.ASCII.GetBytes("\r\n--" + boundary);

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20)) {
                StreamScanner scanner = new StreamScanner(fs, 1 << 20);
                if (!scanner.CopyUntil(null, startMarker)) return parts;

                int guard = 0;
                while (guard++ < 100000) {
                    // Two dashes right after a boundary mark the closing delimiter; guard caps the
                    // loop at 100000 parts.
                    if (scanner.Peek(0) == '-' && scanner.Peek(1) == '-') break;

                    string headers = scanner.ReadHeaderBlock();
                    if (headers.Length == 0) break;

                    string fileName = Multipart.FileNameOf(headers);
                    string path = null;
                    FileStream part = null;
                    if (fileName != null) {
                        // Files are numbered by the count of saved parts (0000.part, 0001.part and
                        // so on), and CreateNew fails rather than overwrite an existing file.
                        path = Path.Combine(tempDir, parts.Count.ToString("D4") + ".part");
                        part = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                    }
                    try {
                        // A part without a file name is still read through, with its body
                        // discarded; a part whose boundary never arrives is not added to the list.
                        if (!scanner.CopyUntil(part, endMarker)) break;
                    } finally {
                        if (part != null) part.Dispose();
                    }
                    if (fileName != null) {
                        MultipartPart p = new MultipartPart();
                        p.FileName = fileName;
                        p.TempPath = path;
                        parts.Add(p);
                    }
                }
            }
            return parts;
        }
    }
}
