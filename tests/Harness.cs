using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// The programs share fixed ports and the reader folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A built program run with mono as a child process in a folder of its own, its output kept.
    /// </summary>
    public sealed class Child : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public Child(string exe, string folder, string args = "", params string[] environment)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            for (int i = 0; i < environment.Length; i += 2)
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            Process = Process.Start(info);
        }

        /// <summary>Reads the output in the background, for a child that answers HTTP.</summary>
        public Child Collect()
        {
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            return this;
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit(5000);
            }
        }
    }

    public static class Harness
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Sends one request, as a page of the origin when one is given, and returns the status code, the body and the headers, errors included.</summary>
        public static Tuple<int, string, WebHeaderCollection> Http(string method, string url, string body = null, string origin = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (origin != null)
                request.Headers["Origin"] = origin;
            request.Timeout = 90000;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd(), response.Headers);
        }

        /// <summary>Waits until the condition holds; false when the time runs out.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (WebException)
                {
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>Waits until the url answers, as a child service starts.</summary>
        public static void WaitUntilServing(string url)
        {
            Assert.True(WaitFor(() => Http("GET", url).Item1 > 0), "no answer from " + url);
        }
    }
}
