/*
 * Starts an HTTP server with python3 on a free loopback port and runs the program against it.
 * Error reports are posted, and the files the server saves are compared byte for byte with what
 * was sent. Failure is provoked three ways: no server, a server that refuses POST, and an
 * attachment that does not exist. The update check runs in this test process and is pointed at the
 * server through IZ_UPDATE_URL. Each server is killed in a finally block, so a failed assertion
 * still stops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PdfToTxt.Tests
{
    /// <summary>오류 신고와 새 판 확인: stubs/server.py (이 기계의 127.0.0.1) 에 보낸다.</summary>
    public class ReportTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS choose an unused port, which is read back from the local
        /// endpoint; the listener is stopped before returning so the server can bind the same
        /// number.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>python3 으로 서버를 띄우고 포트가 열릴 때까지 기다린다.</summary>
        static Process Serve(int port, string args)
        {
            var p = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Polls up to 100 times at 100 ms, so a server that never accepts connections fails
            // after about ten seconds; a successful connection is closed at once and only proves
            // the port is open.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return p; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            p.Kill();
            throw new TimeoutException("server");
        }

        /// <summary>
        /// The script gets the port, a version string and the folder for received reports; the
        /// script path and the folder are quoted so spaces survive.
        /// </summary>
        static Process StandIn(int port, string version, string dir)
            => Serve(port, "\"" + Path.Combine(Run.Root, "stubs", "server.py") + "\" " + port + " " + version + " \"" + dir + "\"");

        [Fact]
        public void ReportWithBodyMailAndAttachmentArrivesWhole()
        {
            string dir = Run.NewDir(), got = Path.Combine(dir, "reports");
            int port = FreePort();
            string att = Path.Combine(dir, "sample.bin");
            // 3000 values of i*7 truncated to a byte give a repeating non-text pattern, so the
            // byte comparison below catches any text or encoding change in the upload.
            var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(att, bytes);
            using (var server = StandIn(port, "1.0.0.0", got))
            {
                try
                {
                    string log = Run.Test(dir, null, out int code, "report=http://127.0.0.1:" + port + "/report",
                        "body=변환한 글이 깨집니다", "mail=user@example.com", "attach=" + att);
                    Assert.Contains("REPORT OK", log);
                    Assert.Equal(0, code);
                }
                finally { server.Kill(); }
            }
            // Single throws unless exactly one report folder was created, so a lost or duplicated
            // upload also fails.
            string one = Directory.GetDirectories(got).Single();
            Assert.Equal("변환한 글이 깨집니다", File.ReadAllText(Path.Combine(one, "body.txt")));
            Assert.Equal("user@example.com", File.ReadAllText(Path.Combine(one, "mail.txt")));
            Assert.Contains(AppInfo.VersionText, File.ReadAllText(Path.Combine(one, "info.txt")));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(one, "sample.bin")));
        }

        [Fact]
        public void RefusingOrAbsentServerAndAMissingAttachmentFail()
        {
            string dir = Run.NewDir();
            int port = FreePort();
            // Nothing listens on the freshly freed port yet, so the report fails on connection and
            // the exit code, the count of failures, is 1.
            string log = Run.Test(dir, null, out int code, "report=http://127.0.0.1:" + port + "/report", "body=x");
            Assert.StartsWith("REPORT FAIL\t", Run.Line(log, "REPORT"));
            Assert.Equal(1, code);

            // python3 -m http.server 는 POST 를 받지 않는다 (501)
            using (var server = Serve(port, "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + dir + "\""))
            {
                try { log = Run.Test(dir, "report=http://127.0.0.1:" + port + "/report", "body=x"); }
                finally { server.Kill(); }
            }
            Assert.StartsWith("REPORT FAIL\tHTTP 501", Run.Line(log, "REPORT"));

            // The server is gone by now; this run names an attachment path that was never written
            // and must still report FAIL.
            log = Run.Test(dir, "report=http://127.0.0.1:" + port + "/report", "body=x", "attach=" + Path.Combine(dir, "none.bin"));
            Assert.StartsWith("REPORT FAIL\t", Run.Line(log, "REPORT"));
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdateCheckNamesOnlyANewerVersion()
        {
            string old = Environment.GetEnvironmentVariable("IZ_UPDATE_URL");
            try
            {
                // A served version above the built one must come back as that version, and one
                // below must give null.
                foreach (var (served, expected) in new[] { ("9.0.0.0", "9.0.0.0"), ("0.9.0.0", null) })
                {
                    int port = FreePort();
                    Environment.SetEnvironmentVariable("IZ_UPDATE_URL", "http://127.0.0.1:" + port + "/version.json");
                    using (var server = StandIn(port, served, Run.NewDir()))
                    {
                        // The variable is set in this process because NewerVersionAsync runs here,
                        // not in a launched program; the outer finally restores the earlier value.
                        try { Assert.Equal(expected, await UpdateCheck.NewerVersionAsync()); }
                        finally { server.Kill(); }
                    }
                }
            }
            finally { Environment.SetEnvironmentVariable("IZ_UPDATE_URL", old); }
        }
    }
}
