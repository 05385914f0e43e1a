using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace PdfToTxt
{
    /// <summary>
    /// 탐색기 우클릭으로 PDF 여러 개를 골랐을 때 창도 하나만 뜨게 한다.
    ///
    /// 뮤텍스로 첫 창을 가리고, 다른 프로세스는 이름 있는 파이프로 경로를 첫 창에 보낸다.
    /// </summary>
    static class SingleInstance
    {
        /// <summary>
        /// Pipe names are machine-wide, so the user name keeps different users' windows apart. The
        /// mutex is also under Local\.
        /// </summary>
        static readonly string Id = "IzPdfToTxt_RC_" + Environment.UserName;
        static Mutex mutex;

        /// <summary>true 면 이 프로세스가 첫 창,  false 면 이미 떠 있는 창에 보내고 끝낸다.</summary>
        public static bool TryBecomePrimary()
        {
            // Kept in a static field so ownership lasts as long as the process. A handle that did not
            // get ownership is closed, or it would keep the mutex alive after the first window is
            // gone and no later try could take over.
            mutex = new Mutex(true, @"Local\" + Id, out bool first);
            if (!first) mutex.Dispose();
            return first;
        }

        /// <summary>첫 창에 경로를 보낸다. 연결이 안 되면 잠깐 쉬었다가 40번까지 다시 해 본다.</summary>
        public static bool SendToPrimary(string path)
        {
            // Up to 40 tries of a 100 ms connect plus a 100 ms sleep, about 8 s, to wait for a
            // first window that is still starting to listen.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    using (var p = new NamedPipeClientStream(".", Id, PipeDirection.Out))
                    {
                        p.Connect(100);
                        // One path per line; the listener trims lines and skips blank ones.
                        byte[] b = Encoding.UTF8.GetBytes(path + "\n");
                        p.Write(b, 0, b.Length);
                        p.Flush();
                        return true;
                    }
                }
                catch { Thread.Sleep(100); }
            }
            return false;
        }

        /// <summary>첫 창만 듣는다. 연결이 끝나면 다시 만든다.</summary>
        public static void Listen(Action<string> onPath)
        {
            new Thread(() =>
            {
                // A fresh server is made after every client. Errors wait 50 ms so the loop does
                // not spin.
                while (true)
                {
                    try
                    {
                        // One instance at a time; other senders fail to connect and retry.
                        using (var s = new NamedPipeServerStream(Id, PipeDirection.In, 1))
                        {
                            s.WaitForConnection();
                            using (var r = new StreamReader(s, Encoding.UTF8))
                                for (string line; (line = r.ReadLine()) != null;)
                                    if (line.Trim().Length > 0) onPath(line.Trim());
                        }
                    }
                    catch { Thread.Sleep(50); }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
