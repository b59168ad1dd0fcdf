/*
 * Starts the program once as an HTTP service on a free loopback port, and the xUnit class fixture
 * shares it across every test in ServiceTests. Service speaks raw HTTP/1.1 over TCP so status
 * codes and headers can be checked exactly, and Json wraps that to parse the reply body. The tests
 * cover the start banner, a second start on the same port, the status page, the JSON endpoints,
 * printing to a file and CORS preflight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DraleNix;
using Xunit;

namespace DraleNix.Tests
{
    // 像用户那样起服务：mono DraleNix.exe --noopen --port N，打印机主机是 stubs/printer-host.sh 建的 CUPS
    public class Service : IDisposable
    {
        public readonly int Port;
        public readonly string Banner;
        readonly Process proc;

        public Service()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped so the program
            // can bind that number itself.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            proc = Process.Start(RenderTests.MonoExe("--noopen --port " + Port));
            StringBuilder b = new StringBuilder();
            string line;
            // Lines are gathered until the started status line, so the constructor returns once
            // the service reports it is up; if the process exits first, ReadLine gives null and
            // Banner holds whatever was printed.
            while ((line = proc.StandardOutput.ReadLine()) != null)
            {
                b.AppendLine(line);
                if (line.StartsWith("状态：已启动")) break;
            }
            Banner = b.ToString();
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; that is ignored.
            try { proc.Kill(); } catch { }
        }

        // 一次 HTTP 往返：返回状态码，头和正文分别给出
        public int Call(string method, string path, string body, out string head, out string text)
        {
            using (TcpClient c = new TcpClient("127.0.0.1", Port))
            using (NetworkStream ns = c.GetStream())
            {
                byte[] bb = Encoding.UTF8.GetBytes(body ?? "");
                // Content-Length counts UTF-8 bytes, not characters, so non-ASCII bodies are sized
                // correctly.
                byte[] req = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + bb.Length + "\r\n\r\n");
                ns.Write(req, 0, req.Length);
                ns.Write(bb, 0, bb.Length);
                MemoryStream ms = new MemoryStream();
                // Reading to end of stream means the reply is only complete once the server closes
                // the connection.
                ns.CopyTo(ms);
                string all = Encoding.UTF8.GetString(ms.ToArray());
                int cut = all.IndexOf("\r\n\r\n");
                head = all.Substring(0, cut);
                text = all.Substring(cut + 4);
                // A status line such as "HTTP/1.1 200 OK" splits on spaces to give 200.
                return int.Parse(head.Split(' ')[1]);
            }
        }

        public Dictionary<string, object> Json(string method, string path, string body)
        {
            string head, text;
            Call(method, path, body, out head, out text);
            // The status code is ignored here; the body must be a JSON object or the cast throws.
            return (Dictionary<string, object>)DraleNix.Json.Parse(text);
        }
    }

    public class ServiceTests : IClassFixture<Service>
    {
        readonly Service svc;

        public ServiceTests(Service svc)
        {
            this.svc = svc;
        }

        static string Job(string extra, int labels)
        {
            // extra goes before "labels", so it must end with a comma; Job("\"w\":50,", 2) gives
            // two labels with texts A-100 and A-101, each also holding a 46 mm line.
            StringBuilder s = new StringBuilder("{" + extra + "\"labels\":[");
            for (int i = 0; i < labels; i++)
                s.Append(i > 0 ? "," : "").Append("{\"els\":[{\"t\":\"line\",\"x\":2,\"y\":8,\"len\":46},{\"txt\":\"A-10" + i + "\",\"x\":2,\"y\":1}]}");
            return s.Append("]}").ToString();
        }

        static string TempPs()
        {
            return Path.Combine(Path.GetTempPath(), "dralenix-" + Guid.NewGuid().ToString("N") + ".ps");
        }

        [Fact]
        public void StartBannerListsPrintersAndPaper()
        {
            Assert.Contains("· Office（本机）  ← 默认", svc.Banner);
            Assert.Contains("· Label_Printer（本机）  ← 像是标签机", svc.Banner);
            Assert.Contains("这次会打到：Label_Printer", svc.Banner);
            Assert.Contains("50×20 纸型：有（", svc.Banner);
        }

        [Fact]
        public void SecondStartOnSamePortSaysBusyAndExits()
        {
            using (Process p = Process.Start(RenderTests.MonoExe("--noopen --port " + svc.Port)))
            {
                // Standard input is closed at once so any read gets end of input, and the
                // 20-second wait fails the test instead of hanging it.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(20000));
                Assert.Contains("端口 " + svc.Port + " 打不开", output);
            }
        }

        [Theory]
        [InlineData("/")]
        [InlineData("/index.html")]
        public void StatusPageNamesPrinterAndPaper(string path)
        {
            string head, page;
            Assert.Equal(200, svc.Call("GET", path, null, out head, out page));
            Assert.Contains("<b id=\"prn\">Label_Printer</b>", page);
            Assert.Contains("50×20 纸型：有（", page);
        }

        [Fact]
        public void PingNamesLabelPrinter()
        {
            Dictionary<string, object> j = svc.Json("GET", "/ping", null);
            Assert.Equal(true, j["ok"]);
            Assert.Equal("dralenix-print", j["app"]);
            Assert.Equal("1.0.1", j["ver"]);
            // Numbers come back as doubles, so the port is compared as one.
            Assert.Equal((double)svc.Port, j["port"]);
            Assert.Equal("Label_Printer", j["printer"]);
            Assert.Equal(true, j["isLabel"]);
            Assert.Equal(2, ((List<object>)j["printers"]).Count);
        }

        [Fact]
        public void PrintersListsLabelPapersInMm()
        {
            Dictionary<string, object> j = svc.Json("GET", "/printers", null);
            Assert.Equal(2, ((List<object>)j["printers"]).Count);
            List<string> sizes = new List<string>();
            foreach (object o in (List<object>)j["papers"])
            {
                Dictionary<string, object> p = (Dictionary<string, object>)o;
                sizes.Add(Math.Round((double)p["w"]) + "x" + Math.Round((double)p["h"]));
            }
            // Sizes are rounded to whole millimetres and compared in order.
            Assert.Equal(new string[] { "50x20", "40x30" }, sizes.ToArray());
        }

        [Fact]
        public void PrintTwoLabelsToFile()
        {
            // 网页给的路径只取文件名，文件落在临时目录，给的目录里什么也不写
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dralenix-" + Guid.NewGuid().ToString("N"))).FullName;
            string file = TempPs();
            Dictionary<string, object> j = svc.Json("POST", "/print", Job("\"w\":50,\"h\":20,\"file\":\"" + Path.Combine(dir, Path.GetFileName(file)) + "\",", 2));
            Assert.Equal(true, j["ok"]);
            Assert.Equal(2.0, j["pages"]);
            Assert.Equal("Label_Printer", j["printer"]);
            Assert.Equal("", j["warn"]);
            string ps = File.ReadAllText(file);
            Assert.Contains("%%Pages: 2", ps);
            // Multiline anchoring, with a space after the colon, counts only %%Page: lines and not
            // the %%Pages: header.
            Assert.Equal(2, Regex.Matches(ps, "^%%Page: ", RegexOptions.Multiline).Count);
            // 141 and 56 match 50 and 20 mm in whole PostScript points: 50 × 72 / 25.4 ≈ 141.7 and
            // 20 × 72 / 25.4 ≈ 56.7.
            Assert.Matches("%%DocumentMedia: \\S+ 141 56 ", ps);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void PrintSizeTheDriverLacksWarns()
        {
            string file = TempPs();
            Dictionary<string, object> j = svc.Json("POST", "/print", Job("\"w\":60,\"h\":40,\"file\":\"" + file + "\",", 1));
            Assert.Equal(true, j["ok"]);
            // The listed papers are 50x20 and 40x30, so 60×40 is still printed, with a warning
            // that names that size.
            Assert.Contains("60×40", (string)j["warn"]);
        }

        [Fact]
        public void PrintPicksPrinterByPartOfName()
        {
            string file = TempPs();
            // The lower-case fragment offi must select Office.
            Dictionary<string, object> j = svc.Json("POST", "/print", Job("\"printer\":\"offi\",\"file\":\"" + file + "\",", 1));
            Assert.Equal(true, j["ok"]);
            Assert.Equal("Office", j["printer"]);
        }

        [Theory]
        [InlineData("{\"w\":50,", null)]
        [InlineData("[1,2]", "内容看不懂")]
        [InlineData("{\"w\":50,\"labels\":[]}", "没有要打的内容")]
        public void PrintErrorAnswers(string body, string error)
        {
            Dictionary<string, object> j = svc.Json("POST", "/print", body);
            Assert.Equal(false, j["ok"]);
            Assert.False(string.IsNullOrEmpty((string)j["error"]));
            // The truncated body only has to give some error text; the other two must match
            // exactly.
            if (error != null) Assert.Equal(error, j["error"]);
        }

        [Fact]
        public void OptionsAndUnknownPath()
        {
            string head, text;
            // Preflight answers 204 with CORS headers; an unknown path still answers with a JSON
            // body.
            Assert.Equal(204, svc.Call("OPTIONS", "/print", null, out head, out text));
            Assert.Contains("Access-Control-Allow-Origin: *", head);
            Assert.Contains("Access-Control-Allow-Methods: GET,POST,OPTIONS", head);
            Assert.Contains("Access-Control-Allow-Headers: content-type", head);
            Assert.Equal(404, svc.Call("GET", "/nope", null, out head, out text));
            Assert.Equal(false, ((Dictionary<string, object>)Json.Parse(text))["ok"]);
        }
    }
}
