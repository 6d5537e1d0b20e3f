using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace KKMAgent.Tests
{
    /// <summary>
    /// A server of stubs/ (KkmServer.exe, Utm.exe) as a process on a loopback port: what it is given goes to its input, what it gets comes on its output
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process _Process;
        private readonly StringBuilder _Output = new StringBuilder();

        public int Port { get; }

        public StubServer(string program, int port = 0, string arguments = "")
        {
            // Port 0 means a free port is picked. A given port lets a server be restarted at the
            // same address.
            Port = port != 0 ? port : FreePort();
            _Process = Process.Start(AgentProcess.StartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), Port + " " + arguments));
            // The handler is attached before reading starts. Lines arrive on another thread, so
            // the builder is locked.
            _Process.OutputDataReceived += (o, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.BeginOutputReadLine();
            // Returns only after the stub reports LISTENING, so no task is sent before it accepts
            // connections.
            AgentProcess.WaitFor(() => Output, "LISTENING", 10000);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a port. Stopping the listener frees it for
            // the stub.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Address => $"127.0.0.1:{Port}";

        public string Output
        {
            get { lock (_Output) return _Output.ToString(); }
        }

        /// <summary>
        /// A task for the KKM server stand-in to send to the agents
        /// </summary>
        public void SendTask(string queue, string uniqIdMessage, object data)
        {
            // A string goes in as Data unchanged, so unreadable payloads can be sent; anything
            // else is serialized to JSON.
            var task = new { Id = Guid.NewGuid().ToString(), Queue = queue, UniqIdMessage = uniqIdMessage, Data = data as string ?? JsonConvert.SerializeObject(data) };
            // One JSON object per line; Flush makes the stub get it now.
            _Process.StandardInput.WriteLine(JsonConvert.SerializeObject(task));
            _Process.StandardInput.Flush();
        }

        public string WaitFor(string expected, int timeoutMs = 30000) => AgentProcess.WaitFor(() => Output, expected, timeoutMs);

        public void Dispose()
        {
            if (!_Process.HasExited)
            {
                _Process.Kill();
                // Waiting for exit before returning lets a new server take the same port.
                _Process.WaitForExit();
            }
        }
    }
}
