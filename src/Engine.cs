using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JaldaBex
{
    /// <summary>
    /// Runs the gateway (runtime/node.exe beside the exe, with its script) on the data folder and
    /// port it was made with, appends its output to gateway.log there, and starts it again
    /// whenever it exits, until disposed.
    /// </summary>
    internal sealed class Engine : IDisposable
    {
        readonly string data = Wire.Data, port = Wire.Port;
        readonly object gate = new object(), log = new object();
        Process process;
        bool disposed;

        public void Start()
        {
            lock (gate)
            {
                if (disposed) return;
                Directory.CreateDirectory(data);
                var runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime");
                // Standard input stays open while the engine lives; the gateway ends when it closes.
                process = new Process { EnableRaisingEvents = true, StartInfo = new ProcessStartInfo(Path.Combine(runtime, "node.exe"), "\"" + Path.Combine(runtime, "gateway.js") + "\" \"" + data + "\" " + port) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = runtime, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                process.OutputDataReceived += (s, e) => Log(e.Data);
                process.ErrorDataReceived += (s, e) => Log(e.Data);
                process.Exited += (s, e) => { Thread.Sleep(500); Start(); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
        }

        void Log(string line)
        {
            if (line == null) return;
            lock (log) File.AppendAllText(Path.Combine(data, "gateway.log"), line + Environment.NewLine);
        }

        public void Dispose()
        {
            Process running;
            lock (gate) { disposed = true; running = process; }
            if (running == null) return;
            try { running.Kill(); running.WaitForExit(5000); } catch (InvalidOperationException) { }
            running.Dispose();
        }
    }
}
