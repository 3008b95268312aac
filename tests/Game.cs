/*
 * Runs the host example as a separate dotnet process against a throwaway game root in the temp
 * folder, feeding it text commands on standard input and gathering every line it writes into one
 * locked buffer. Tests seed files with Write, then either Play a whole script at once or Start,
 * Send batches and Quit. Send watches that buffer to know when the requested prints have arrived.
 * Static helpers cut a print's text apart, build route files, serve a folder over loopback HTTP
 * and locate the sample shared folder. Dispose kills a host still running and deletes the root.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Glissade3D.Tests
{
    /// <summary>
    /// A fresh game root, and the host example run on it in its own process, as a player starts
    /// it, driven by the player's commands.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each Game its own folder; it reaches the host as --root
        /// and Dispose removes it.
        /// </summary>
        public readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "glissade-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Appended from the process's output event on another thread, so every read and write
        /// takes a lock on it; each line is stored followed by a newline.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private Process _process;

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>
        /// With no parts this returns the root itself.
        /// </summary>
        public string Path(params string[] parts) { return System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray()); }

        public void Write(string relative, string text)
        {
            string path = Path(relative);
            // Missing folders are created first, so a test can seed a nested path such as
            // PluginData/Glissade3D/routes/mine.cfg before Start.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public Game Start(string language = "en-us", params string[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            // The host DLL is taken from the test output folder; the root and language always
            // follow as named arguments.
            foreach (string argument in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--root", Root, "--lang", language })
                info.ArgumentList.Add(argument);
            // Inherited GLISSADE_ variables are removed, so only those passed here reach the host;
            // ToList copies the keys before removing any.
            foreach (string key in info.Environment.Keys.Where(k => k.StartsWith("GLISSADE_")).ToList()) info.Environment.Remove(key);
            // Each entry splits at its first '=': "GLISSADE_DEBUG=1" sets GLISSADE_DEBUG to 1. An
            // entry without '=' uses the whole string as both key and value, because IndexOf
            // returns -1.
            foreach (string pair in environment) info.Environment[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            _process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine; standard error is not
            // redirected, so only standard output reaches the buffer.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_output) _output.Append(e.Data).Append('\n'); };
            _process.BeginOutputReadLine();
            return this;
        }

        /// <summary>
        /// Sends commands and waits until the host has done every print among them; returns the
        /// last print.
        /// </summary>
        public string Send(string commands)
        {
            // The target is the prints already seen plus one per line that is exactly "print"
            // after trimming: 3 earlier prints and "toolbar\nprint" give 4.
            int wanted = Prints(Output).Length + commands.Split('\n').Count(line => line.Trim() == "print");
            _process.StandardInput.Write(commands + "\n");
            _process.StandardInput.Flush();
            Stopwatch clock = Stopwatch.StartNew();
            // A print ends with the time scale line.
            while (Prints(Output).Length < wanted || (wanted > 0 && !Prints(Output)[wanted - 1].Contains("time scale")))
            {
                // Fails after 90 seconds, or as soon as the host has exited, and shows all output
                // gathered so far.
                Assert.True(clock.Elapsed.TotalSeconds < 90 && !_process.HasExited, "the host stopped:\n" + Output);
                Thread.Sleep(10);
            }
            string[] prints = Prints(Output);
            // With no print at all this returns an empty string.
            return prints.Length > 0 ? prints[prints.Length - 1] : "";
        }

        public string Quit()
        {
            _process.StandardInput.WriteLine("quit");
            // Closing standard input after quit gives the host end of input.
            _process.StandardInput.Close();
            Assert.True(_process.WaitForExit(90000), "the host did not end:\n" + Output);
            // The wait without a timeout also waits for the asynchronous reader to drain, so
            // Output holds the host's final lines.
            _process.WaitForExit();
            return Output;
        }

        /// <summary>
        /// Starts, plays the commands and quits; returns everything the host wrote.
        /// </summary>
        public string Play(string commands)
        {
            Start();
            // No print is awaited; Quit then sends quit after these commands and returns all
            // output.
            _process.StandardInput.Write(commands + "\n");
            return Quit();
        }

        /// <summary>
        /// What each print showed, with the log lines that followed it.
        /// </summary>
        public static string[] Prints(string output)
        {
            // Splits on the marker and drops whatever came before the first one: "boot\n-- print
            // A\n-- print B" gives " A\n" and " B". Each element runs to the next marker, so it
            // includes the log lines written in between.
            return output.Split("-- print").Skip(1).ToArray();
        }

        public static int Count(string text, string fragment)
        {
            // The fragment is escaped so characters such as '[' or '(' match literally; matches
            // never overlap.
            return Regex.Matches(text, Regex.Escape(fragment)).Count;
        }

        /// <summary>
        /// "#N" of the first control of a print whose line holds the fragment, after the line
        /// that holds the anchor.
        /// </summary>
        public static string Number(string print, string fragment, string anchor = "")
        {
            string[] lines = print.Split('\n');
            // An empty anchor matches the first line. A missing anchor gives -1, Skip(-1) skips
            // nothing, and the search then starts at the top.
            int start = Array.FindIndex(lines, line => line.Contains(anchor));
            // First throws if no line at or after the anchor starts with '#' and holds the
            // fragment.
            string found = lines.Skip(start).First(line => line.Contains(fragment) && line.TrimStart().StartsWith("#"));
            // The number is the first token of the trimmed line, so "#12 button \"Close\"" gives
            // "#12".
            return found.Trim().Split(' ')[0];
        }

        /// <summary>
        /// The screen position printed for the first rendered object of that name.
        /// </summary>
        public static float[] Screen(string print, string name)
        {
            // The name enters the pattern unescaped, and only the first match counts; the
            // invariant-culture parse keeps '.' as the decimal point under any test locale.
            Match match = Regex.Match(print, "object " + name + @" at \((-?[\d.]+), (-?[\d.]+)\)");
            Assert.True(match.Success, name + " is not rendered:\n" + print);
            return new[] { float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) };
        }

        public static string RouteFile(string id, string name, double lat, double lon, double alt, double heading, string extra = "")
        {
            // Braces are doubled because they are literal here. Extra goes just before the closing
            // brace, so it must bring its own tab and newline. Numbers use the invariant culture,
            // so -0.05 is written as -0.05.
            return string.Format(CultureInfo.InvariantCulture,
                "version = 1\nRoute\n{{\n\tid = {0}\n\tname = {1}\n\tbody = Kerbin\n\tlat = {2}\n\tlon = {3}\n\talt = {4}\n\theading = {5}\n{6}}}\n",
                id, name, lat, lon, alt, heading, extra);
        }

        /// <summary>
        /// Serves a folder over HTTP on 127.0.0.1 until disposed.
        /// </summary>
        public static HttpListener Serve(string folder, out string address)
        {
            // Port 0 lets the system choose a free loopback port; the probe is stopped at once so
            // HttpListener can bind to that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            address = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // Requests are served one at a time on a background task; GetContext throws once the
            // listener is stopped, and the task then returns.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // The request path, minus its leading slash, is resolved under the folder; a
                    // missing file gets a 404 with an empty body.
                    string file = System.IO.Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// The example's sample shared trajectories.
        /// </summary>
        public static string SharedSample()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(System.IO.Path.Combine(dir.FullName, "example", "shared", "index.cfg"))) dir = dir.Parent;
            return System.IO.Path.Combine(dir.FullName, "example", "shared");
        }

        public void Dispose()
        {
            // Kills only a host that is still running, so a test that never started or already
            // quit disposes cleanly; a failed folder delete is ignored.
            if (_process != null && !_process.HasExited) _process.Kill();
            try { Directory.Delete(Root, true); }
            catch (Exception) { }
        }
    }
}
