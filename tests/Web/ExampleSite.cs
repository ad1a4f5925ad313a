using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BackEnd.Tests.Web
{
    /// <summary>
    /// The example site (example/, built with the tests) copied to a scratch folder and started there with example/serve.sh:
    /// fastcgi-mono-server4 behind nginx on 127.0.0.1. Both servers are stopped by their PIDs.
    /// </summary>
    public sealed class ExampleSite : IDisposable
    {
        public static readonly string ExampleFolder = FindExampleFolder();

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "eq-site-" + Guid.NewGuid().ToString("N"));
        readonly int _port = FreePortPair();
        readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        readonly List<int> _pids = new List<int>();

        static string FindExampleFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "example", "serve.sh")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "example");
        }

        static int FreePortPair()
        {
            while (true) {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                if (port >= 65535) continue;
                try {
                    var next = new TcpListener(IPAddress.Loopback, port + 1);
                    next.Start();
                    next.Stop();
                    return port;
                } catch (SocketException) { }
            }
        }

        /// <summary>Copies the example site (or one folder of it, such as App_Data) into target, without the sources and the database.</summary>
        public static void CopySite(string target, string folder = "")
        {
            foreach (var file in Directory.GetFiles(Path.Combine(ExampleFolder, folder), "*", SearchOption.AllDirectories)) {
                var relative = file.Substring(ExampleFolder.Length + 1);
                if (relative.StartsWith("obj") || relative.StartsWith("src") || relative.EndsWith("demo.db")) continue;
                var copy = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
        }

        public ExampleSite()
        {
            CopySite(Folder);
            var serve = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(ExampleFolder, "serve.sh")}\" --detach \"{Folder}\" {_port}") {
                UseShellExecute = false, RedirectStandardOutput = true, EnvironmentVariables = { ["TMPDIR"] = Folder }
            });
            serve.StandardOutput.ReadToEnd();
            serve.WaitForExit();
            foreach (var name in new[] { "fastcgi.pid", "nginx.pid" })
                _pids.Add(int.Parse(File.ReadAllText(Path.Combine(Folder, "eq-example-" + _port, name)).Trim()));
            // Wait until nginx listens and FastCGI answers it (502 before); the first request also starts the application,
            // which on a slow machine may outlast nginx's 60 s FastCGI timeout (504: the application goes on starting).
            for (var i = 0; ; i++) {
                try {
                    using (var response = _client.GetAsync(Url("EqService.asmx")).Result)
                        if (response.StatusCode != HttpStatusCode.BadGateway && response.StatusCode != HttpStatusCode.GatewayTimeout || i == 240) break;
                } catch (AggregateException) when (i < 240) { }
                Thread.Sleep(500);
            }
        }

        public string Url(string path) => $"http://127.0.0.1:{_port}/{path}";

        /// <summary>POSTs form fields to a path of the site and returns the status code and the body.</summary>
        public (HttpStatusCode Status, string Body) Post(string path, params (string Name, string Value)[] fields)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var field in fields)
                pairs.Add(new KeyValuePair<string, string>(field.Name, field.Value));
            using (var response = _client.PostAsync(Url(path), new FormUrlEncodedContent(pairs)).Result)
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            _client.Dispose();
            foreach (var pid in _pids) {
                try {
                    using (var process = Process.GetProcessById(pid)) {
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                } catch (ArgumentException) { }
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("ExampleSite")]
    public class ExampleSiteCollection : ICollectionFixture<ExampleSite> { }
}
