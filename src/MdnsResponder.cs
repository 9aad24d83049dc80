/*
 * Runs a minimal mDNS responder. Start binds one UDP socket to port 5353, joins the multicast
 * group and starts a background thread running Loop, which hands each received packet to Answer.
 * Answer skips responses and parses the questions with ReadName. Only when a question asks for an
 * A or ANY record of HostName does it build a one-answer reply with BuildResponse and EncodeName.
 * Stop clears running and closes the socket, and the worker then leaves its loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Continuum
{
    // Answers mDNS queries for "continuum.local" (multicast UDP 224.0.0.251:5353),
    // so the server can be opened by that name from other devices in the same LAN.
    // Only the A record for the server's own name is served; nothing else is
    // changed on the machine.
    internal sealed class MdnsResponder : IDisposable
    {
        public const string DefaultHost = "continuum";

        // optional diagnostics: the caller decides how to log
        public static Action<string> Trace = null;
        /// <summary>
        /// The delegate is copied to a local first, so Trace being set to null between the check
        /// and the call cannot throw.
        /// </summary>
        private static void Log(string text) { Action<string> t = Trace; if (t != null) t(text); }

        private readonly object gate = new object();
        private readonly string host;
        private Socket socket;
        private Thread thread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Loop reads it on the worker
        /// thread.
        /// </summary>
        private volatile bool running;
        private string address;

        public MdnsResponder(string host)
        {
            // Null falls back to DefaultHost. The name is stored trimmed and lower-cased, so "
            // MyPC " is answered as "mypc.local".
            this.host = (host ?? DefaultHost).Trim().ToLowerInvariant();
        }

        public bool Running { get { return running; } }

        public string HostName { get { return host + ".local"; } }

        public void Start()
        {
            if (running) return;
            address = NetworkUtil.BestLanIp();
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Set before Bind so the port can be shared with other mDNS listeners on the same
                // machine.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, 5353));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(IPAddress.Parse("224.0.0.251")));
                // The one-second timeout wakes ReceiveFrom regularly so Loop notices running
                // becoming false. Each timeout arrives as a SocketException, which Loop skips.
                socket.ReceiveTimeout = 1000;
                running = true;
                thread = new Thread(Loop);
                thread.IsBackground = true;
                thread.Name = "Continuum mDNS";
                thread.Start();
            }
            catch
            {
                // Any setup failure leaves the responder not running with no socket. Running
                // reports this.
                running = false;
                try { if (socket != null) socket.Close(); } catch { }
                socket = null;
            }
        }

        public void Stop()
        {
            running = false;
            try { if (socket != null) socket.Close(); } catch { }
            socket = null;
            thread = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Loop()
        {
            byte[] buf = new byte[4096];
            while (running)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = socket.ReceiveFrom(buf, ref from);
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                catch { continue; }
                if (n <= 0) continue;
                Log("recv " + n + " bytes from " + from);
                try { Answer(buf, n, (IPEndPoint)from); }
                catch (Exception ex) { Log("answer error: " + ex.Message); }
            }
        }

        private void Answer(byte[] data, int length, IPEndPoint from)
        {
            // The fixed DNS header is 12 bytes. Flags are bytes 2–3 and the question count bytes
            // 4–5, both big-endian. Flag bit 0x8000 marks a response, and responses are not
            // answered.
            if (length < 12) return;
            int flags = (data[2] << 8) | data[3];
            bool isResponse = (flags & 0x8000) != 0;
            if (isResponse) return;
            int qdCount = (data[4] << 8) | data[5];
            if (qdCount <= 0) return;

            // The address is looked up on every query, so a changed LAN address is served without
            // a restart. An empty lookup keeps the previous address.
            string current = NetworkUtil.BestLanIp();
            if (!string.IsNullOrEmpty(current)) address = current;
            IPAddress ip;
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out ip)) return;

            int offset = 12;
            bool wantsHost = false;
            for (int i = 0; i < qdCount; i++)
            {
                string name = ReadName(data, length, ref offset);
                if (offset + 4 > length) return;
                int qType = (data[offset] << 8) | data[offset + 1];
                offset += 4;
                if (name == null) return;
                // Type 1 is A and 255 is ANY. Every question is still read, so offset ends just
                // past the question section, which the legacy reply copies.
                if (qType == 1 || qType == 255) // A or ANY
                {
                    if (string.Equals(name, HostName, StringComparison.OrdinalIgnoreCase))
                        wantsHost = true;
                }
            }
            if (!wantsHost) return;
            Log("answer " + HostName + " -> " + ip + " (to " + from + ")");

            // A query from source port 5353 is a full mDNS query and gets the cache-flush bit. Any
            // other port is treated as a one-shot resolver.
            byte[] reply = BuildResponse(ip, from.Port == 5353);
            if (from.Port != 5353)
            {
                // a legacy unicast query gets its own ID and questions back (RFC 6762 6.7)
                List<byte> legacy = new List<byte>(reply);
                // Inserts the original question bytes (12 up to offset) right after the reply
                // header, then copies the query ID (bytes 0–1) and question count (bytes 4–5), so
                // the resolver can match the answer to its query.
                legacy.InsertRange(12, new ArraySegment<byte>(data, 12, offset - 12));
                legacy[0] = data[0]; legacy[1] = data[1]; legacy[4] = data[4]; legacy[5] = data[5];
                reply = legacy.ToArray();
            }
            // answers to a multicast question go back to the multicast group,
            // unicast questions get a unicast answer (RFC 6762)
            try
            {
                if (from.Port == 5353)
                {
                    socket.SendTo(reply, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
                }
                else
                {
                    socket.SendTo(reply, from);
                }
            }
            catch { }
        }

        /// <summary>
        /// The header flags 0x84 0x00 mark an authoritative response with one answer. The answer is
        /// an A record for HostName with a 120-second TTL and the four IPv4 octets.
        /// </summary>
        private byte[] BuildResponse(IPAddress ip, bool cacheFlush)
        {
            List<byte> packet = new List<byte>(128);
            // header
            packet.Add(0); packet.Add(0);       // id
            packet.Add(0x84);                   // response, authoritative
            packet.Add(0);
            packet.Add(0); packet.Add(0);       // questions
            packet.Add(0); packet.Add(1);       // 1 answer
            packet.Add(0); packet.Add(0);       // authority
            packet.Add(0); packet.Add(0);       // additional
            // answer
            foreach (byte b in EncodeName(HostName)) packet.Add(b);
            packet.Add(0); packet.Add(1);       // type A
            // Class IN is 1. The top bit turns it into 0x8001, which tells listeners to replace
            // cached entries for the name.
            packet.Add(cacheFlush ? (byte)0x80 : (byte)0); packet.Add(1); // class IN, cache-flush bit
            packet.Add(0); packet.Add(0); packet.Add(0); packet.Add(120); // TTL 120s
            packet.Add(0); packet.Add(4);       // rdlength
            byte[] octets = ip.GetAddressBytes();
            packet.Add(octets[0]); packet.Add(octets[1]); packet.Add(octets[2]); packet.Add(octets[3]);
            return packet.ToArray();
        }

        /// <summary>
        /// Writes each label as a length byte followed by its ASCII bytes and ends with a zero
        /// byte, e.g. "continuum.local" becomes 9 continuum 5 local 0. Empty labels are dropped.
        /// </summary>
        private static IEnumerable<byte> EncodeName(string name)
        {
            List<byte> list = new List<byte>();
            foreach (string label in name.Split('.'))
            {
                if (label.Length == 0) continue;
                byte[] bytes = Encoding.ASCII.GetBytes(label);
                list.Add((byte)bytes.Length);
                list.AddRange(bytes);
            }
            list.Add(0);
            return list;
        }

        // DNS name parsing with compression pointers; the guard counts labels and pointers
        // across the whole chain, so a pointer loop ends it
        private static string ReadName(byte[] data, int length, ref int offset, int guard = 0)
        {
            StringBuilder sb = new StringBuilder();
            while (offset < length)
            {
                // guard grows with every label and pointer and is passed into the pointer
                // recursion. After 65 steps in total the name is rejected with null.
                if (guard++ > 64) return null;
                int len = data[offset];
                if (len == 0)
                {
                    offset += 1;
                    return sb.ToString().TrimEnd('.');
                }
                // When the top two bits are set, the byte starts a compression pointer whose low
                // 14 bits give an offset from the packet start, e.g. C0 0C points to offset 12.
                if ((len & 0xC0) == 0xC0) // pointer
                {
                    if (offset + 1 >= length) return null;
                    int ptr = ((len & 0x3F) << 8) | data[offset + 1];
                    // The caller's offset moves past only the two pointer bytes. The rest of the
                    // name is read through a separate offset, because a pointer always ends the
                    // name.
                    offset += 2;
                    int p = ptr;
                    string rest = ReadName(data, length, ref p, guard);
                    if (rest == null) return null;
                    if (sb.Length > 0) sb.Append('.');
                    sb.Append(rest);
                    return sb.ToString();
                }
                offset += 1;
                if (offset + len > length) return null;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(data, offset, len));
                offset += len;
            }
            return null;
        }
    }
}
