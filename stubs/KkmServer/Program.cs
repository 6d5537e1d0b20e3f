// Stand-in for the WebSocket KKM server (the central server that commands the agents; not rebuilt).
// Listens on 127.0.0.1:PORT (first argument, default 8765) and speaks the agent's protocol:
// - every message from an agent is shown on standard output as "RECEIVED <json>" (login: Type
//   "system" with the agent id, acknowledgements: Type "system", Info 1, the message id; "message":
//   RequestRabbit exchange / route / data for the central system);
// - "ping" is answered with a {"Id":"pong"} message;
// - each line of standard input is a task (ResponseSample JSON: Id, Queue, UniqIdMessage, Data) sent
//   to the connected agents.
// The WebSocket handshake and framing are written here: Mono's HttpListener has no WebSocket support.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace KkmServer
{
    public static class Program
    {
        private static readonly List<Stream> _Agents = new List<Stream>();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"LISTENING ws://127.0.0.1:{port}/");
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (_Agents)
                {
                    foreach (var agent in _Agents) Send(agent, line);
                }
                Console.WriteLine("SENT " + line);
            }
        }

        private static void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            try
            {
                var request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n")) request.Append((char)stream.ReadByte());
                var key = "";
                foreach (var header in request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                {
                    if (header.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = header.Substring(18).Trim();
                }
                var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                stream.Write(response, 0, response.Length);
                lock (_Agents) _Agents.Add(stream);
                Console.WriteLine("CONNECTED");

                string message;
                while ((message = Receive(stream)) != null)
                {
                    Console.WriteLine("RECEIVED " + message.Trim());
                    if (message.Contains("\"Type\":\"ping\"")) lock (_Agents) Send(stream, "{\"Id\":\"pong\"}");
                }
            }
            catch (IOException)
            {
            }
            lock (_Agents) _Agents.Remove(stream);
            client.Close();
            Console.WriteLine("DISCONNECTED");
        }

        /// <summary>
        /// Next text message of the agent, null when it closes
        /// </summary>
        private static string Receive(Stream stream)
        {
            var data = new MemoryStream();
            while (true)
            {
                var head = ReadExactly(stream, 2);
                var opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                if (length >= 126)
                {
                    var size = length == 126 ? 2 : 8;
                    length = 0;
                    foreach (var b in ReadExactly(stream, size)) length = (length << 8) | b;
                }
                var mask = (head[1] & 0x80) != 0 ? ReadExactly(stream, 4) : new byte[4];
                var payload = ReadExactly(stream, (int)length);
                for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                switch (opcode)
                {
                    case 8:
                        return null;
                    case 9:
                        lock (_Agents) Send(stream, payload, 0x8A);
                        continue;
                    case 10:
                        continue;
                }
                data.Write(payload, 0, payload.Length);
                if ((head[0] & 0x80) != 0) return Encoding.UTF8.GetString(data.ToArray());
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new IOException("closed");
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, string text) => Send(stream, Encoding.UTF8.GetBytes(text), 0x81);

        private static void Send(Stream stream, byte[] payload, byte first)
        {
            var frame = new MemoryStream();
            frame.WriteByte(first);
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (var i = 7; i >= 0; i--) frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
            }
            frame.Write(payload, 0, payload.Length);
            try
            {
                stream.Write(frame.ToArray(), 0, (int)frame.Length);
            }
            catch (IOException)
            {
            }
        }
    }
}
