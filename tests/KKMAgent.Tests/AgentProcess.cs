using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace KKMAgent.Tests
{
    /// <summary>
    /// The KKMAgent program started as a separate process (the way it runs on a cash desk) with its own
    /// settings file, copy of the program folder and device stand-in output file.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        private readonly Process _Process;
        private readonly StringBuilder _Console = new StringBuilder();

        public string AgentId { get; }
        public string Folder { get; }
        public string DeviceFile => Path.Combine(Folder, "device.txt");
        public string SettingsFile => Path.Combine(Folder, "settings.xml");

        public AgentProcess(Action<XElement> changeSettings = null, Action<string> prepareFolder = null)
        {
            AgentId = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Folder = CopyProgram();
            var settings = XDocument.Load(Path.Combine(Folder, "settings.example.xml"));
            var changed = settings.Root.Element("ChangedParameters");
            changed.Element("AgentId").Value = AgentId;
            changeSettings?.Invoke(settings.Root);
            settings.Save(SettingsFile);
            prepareFolder?.Invoke(Folder);

            var info = StartInfo(Path.Combine(Folder, "KKMAgent.exe"), $"\"{SettingsFile}\"");
            info.WorkingDirectory = Folder;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["KKM_STUB_OUTPUT"] = DeviceFile;
            // the agent's application data (the saved order list) stays in its folder
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Folder;
            _Process = Process.Start(info);
            // started the way a service is: with no standard input
            _Process.StandardInput.Close();
            _Process.OutputDataReceived += (o, e) => { lock (_Console) _Console.AppendLine(e.Data); };
            _Process.ErrorDataReceived += (o, e) => { lock (_Console) _Console.AppendLine(e.Data); };
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
            WaitForConsole("ККМ агент - запущен");
        }

        /// <summary>
        /// A .NET program of this solution, run by Mono where the tests run under Mono
        /// </summary>
        public static ProcessStartInfo StartInfo(string exe, string arguments)
        {
            var mono = Type.GetType("Mono.Runtime") != null;
            return new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
        }

        private static string CopyProgram()
        {
            var source = AppDomain.CurrentDomain.BaseDirectory;
            var target = Path.Combine(Path.GetTempPath(), "kkm-agent-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(x => !x.Contains("LocalQueue")))
            {
                var copy = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        public string ConsoleText
        {
            get { lock (_Console) return _Console.ToString(); }
        }

        public string DeviceText => File.Exists(DeviceFile) ? File.ReadAllText(DeviceFile) : "";

        public static string WaitFor(Func<string> read, string expected, int timeoutMs)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            string text;
            while (!(text = read()).Contains(expected))
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException($"'{expected}' not found in:\n{text}");
                }
                Thread.Sleep(100);
            }
            return text;
        }

        public string WaitForConsole(string expected, int timeoutMs = 30000) => WaitFor(() => ConsoleText, expected, timeoutMs);

        /// <summary>
        /// The device output from the start of the document that holds marker to the end
        /// </summary>
        public string WaitForDevice(string marker, int timeoutMs = 30000)
        {
            WaitFor(() => DeviceText, marker, timeoutMs);
            Thread.Sleep(300);
            var lines = DeviceText.Split('\n');
            var at = Array.FindIndex(lines, x => x.Contains(marker));
            var start = Array.FindLastIndex(lines, at, x => x.Contains("] ЧЕК ") || x.Contains("НЕФИСКАЛЬНЫЙ ДОКУМЕНТ"));
            return string.Join("\n", lines.Skip(start < 0 ? at : start));
        }

        /// <summary>
        /// The agent runs until it is killed (under Mono without a terminal Ctrl+C does not reach it)
        /// </summary>
        public void Stop()
        {
            if (!_Process.HasExited)
            {
                _Process.Kill();
                _Process.WaitForExit(20000);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
