/*
 * Runs a small HTTP service on the loopback address that takes label jobs as JSON from a web page,
 * lays each label out in millimetres with GDI+, and prints it on an installed printer. With
 * --render it instead draws the first label of a JSON file to a PNG and exits without opening a
 * port. Main starts a TcpListener and hands each accepted connection to the thread pool, where
 * Handle parses one HTTP request by hand and routes it to the status page, /ping, /printers or
 * /print. Printing runs DoPrint → PrintJob → DrawOne once per page under a static lock. Printer
 * choice and paper lookup are recomputed from the installed printer list on every request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DraleNix
{
    // teltetec · 标签直连打印
    //
    // 本机小服务：网页经 http://127.0.0.1 把标签内容交过来，
    // 这里按毫米自己排版画出来，用驱动里匹配的纸型（缺省 50×20）直接送打印机。
    //
    // 运行：
    //   DraleNix.exe               启动服务并打开状态页
    //   DraleNix.exe --port 9123   换一个本机端口
    //   DraleNix.exe --noopen      不打开状态页
    //   DraleNix.exe --render out.png --json job.json --printer 名称   仅出图、不打印
    //
    // HTTP（全部只监听 127.0.0.1，CORS 放开）
    //   GET  /ping      版本 + 打印机 + 50×20 纸型是否齐全
    //   GET  /printers  打印机清单
    //   POST /print     { printer, w, h, file, labels:[ { els:[...] } ] }
    //
    class Program
    {
        /// <summary>
        /// Reported as "app" in /ping; the status page script carries the same tag and drops window
        /// messages whose app field differs.
        /// </summary>
        const string APP = "dralenix-print";
        const string VER = "1.0.1";

        /// <summary>
        /// Default listening port; --port replaces it before the listener is created, and the
        /// banner, status page link and /ping all echo the value in effect.
        /// </summary>
        static int Port = 17777;
        static TcpListener Srv = null;
        /// <summary>
        /// Handlers run concurrently on thread-pool threads, so PrintJob takes this lock to let
        /// only one PrintDocument be built and printed at a time.
        /// </summary>
        static readonly object PrintLock = new object();
        /// <summary>
        /// PaperSize reports hundredths of an inch, so millimetres = value / 100 * 25.4; for
        /// example 197 → 50.04 mm and 79 → 20.07 mm.
        /// </summary>
        const double MM_PER_INCH = 25.4;

        // ============================================================
        //  入口
        // ============================================================
        static void Main(string[] argv)
        {
            // Setting the output encoding can throw when no console is attached; it is ignored so
            // startup continues either way.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }

            string renderPng = null, jsonFile = null, printerArg = null;
            bool openIt = true;
            // Options that take a value consume the next argument through ++k; an option given
            // last with no value, or any unknown argument, is ignored.
            for (int k = 0; k < argv.Length; k++)
            {
                string a = argv[k];
                if (a == "--port" && k + 1 < argv.Length) { int.TryParse(argv[++k], out Port); }
                else if (a == "--noopen") { openIt = false; }
                else if (a == "--render" && k + 1 < argv.Length) { renderPng = argv[++k]; }
                else if (a == "--json" && k + 1 < argv.Length) { jsonFile = argv[++k]; }
                else if (a == "--printer" && k + 1 < argv.Length) { printerArg = argv[++k]; }
            }

            // Render mode returns before the listener exists, so no port is opened and nothing is
            // printed.
            if (renderPng != null) { RenderToFile(renderPng, jsonFile, printerArg); return; }

            Banner();

            try
            {
                // Bound to IPAddress.Loopback, so only processes on this machine can connect.
                Srv = new TcpListener(IPAddress.Loopback, Port);
                Srv.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("！！端口 " + Port + " 打不开：" + e.Message);
                Console.WriteLine("   多半是已经开着一个了（看任务栏有没有另一个黑窗口），");
                Console.WriteLine("   或者这个端口被别的软件占了。");
                Pause();
                return;
            }

            Console.WriteLine("状态：已启动 —— 回到网页点「检测打印机」就行。");
            Console.WriteLine("（这个窗口别关；不用的时候关掉它就停止服务）");
            Console.WriteLine();
            Console.WriteLine("小提示：浏览器打开 http://127.0.0.1:" + Port + "/ 应该能看到本页。");
            Console.WriteLine("        要是打不开，多半是公司电脑设了代理把本机地址也转走了：");
            Console.WriteLine("        设置 → 网络 → 代理 → 例外里加 127.0.0.1;localhost");
            Console.WriteLine();

            if (openIt)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "http://127.0.0.1:" + Port + "/", UseShellExecute = true });
                    Console.WriteLine("已经把状态页打开在浏览器里了。");
                }
                catch { }
            }

            // The accept loop never ends; an accept failure is logged, and the 300 ms sleep keeps
            // a repeating failure from spinning the CPU.
            while (true)
            {
                try
                {
                    TcpClient cl = Srv.AcceptTcpClient();
                    // cl is declared inside the loop body, so each queued delegate captures its
                    // own client and not a shared variable.
                    ThreadPool.QueueUserWorkItem(delegate { Handle(cl); });
                }
                catch (Exception e)
                {
                    Console.WriteLine("接连接出错：" + e.Message);
                    Thread.Sleep(300);
                }
            }
        }

        static void Pause()
        {
            try { Console.WriteLine("按回车关掉这个窗口…"); Console.ReadLine(); } catch { }
        }

        static void Banner()
        {
            Console.WriteLine("==================================================");
            Console.WriteLine("  teltetec · 标签直连打印   v" + VER);
            Console.WriteLine("--------------------------------------------------");
            Console.WriteLine("  这个窗口别关（关了网页就连不上打印机）");
            Console.WriteLine("  网页： https://www.label-site.example/colorcard/");
            Console.WriteLine("  本机： http://127.0.0.1:" + Port + "/ping");
            Console.WriteLine("--------------------------------------------------");
            // Lists every printer with its default and label-looking flags, then shows which
            // printer PickPrinter(null) would choose and whether it has a 50×20 paper size.
            List<PrinterPick> all = ListPrinters();
            if (all.Count == 0)
            {
                Console.WriteLine("  ！ 本机一台打印机都没找到");
                Console.WriteLine("    先把佳博的驱动装上（控制面板 → 设备和打印机）。");
            }
            else
            {
                Console.WriteLine("  找到的打印机：");
                foreach (PrinterPick p in all)
                {
                    string tag = "";
                    if (p.IsDefault) tag += "  ← 默认";
                    if (p.LooksLikeLabel) tag += "  ← 像是标签机";
                    Console.WriteLine("   · " + p.Name + "（" + p.Port + "）" + tag);
                }
                PrinterPick use = PickPrinter(null);
                if (use != null) Console.WriteLine("  这次会打到：" + use.Name);
                string paperNote = PaperReport();
                if (paperNote != null) Console.WriteLine("  50×20 纸型：" + paperNote);
            }
            Console.WriteLine("==================================================");
            Console.WriteLine();
        }

        // ============================================================
        //  HTTP
        // ============================================================
        static void Handle(TcpClient cl)
        {
            try
            {
                // The 15 s timeouts make a stalled client end in an exception, caught below,
                // instead of holding a pool thread indefinitely.
                cl.ReceiveTimeout = 15000;
                using (NetworkStream ns = cl.GetStream())
                {
                    ns.ReadTimeout = 15000;
                    string head = ReadHead(ns);
                    // A null head means the peer closed before sending a single byte, so nothing
                    // is answered.
                    if (head == null) return;
                    string[] lines = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    // The request line is split on spaces; a missing path falls back to "/", and
                    // the query string is cut off so "/ping?x=1" routes as "/ping".
                    string[] first = lines[0].Split(' ');
                    string method = first.Length > 0 ? first[0].ToUpperInvariant() : "";
                    string path = first.Length > 1 ? first[1] : "/";
                    int q = path.IndexOf('?');
                    if (q >= 0) path = path.Substring(0, q);

                    // Only a Content-Length header sizes the body; 15 is the length of
                    // "Content-Length:". Without that header the body stays empty.
                    int clen = 0;
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (lines[i].StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(lines[i].Substring(15).Trim(), out clen);
                    }
                    string body = "";
                    if (clen > 0)
                    {
                        // Read can return fewer bytes than asked, so it loops until the declared
                        // length arrives; if the peer closes early, only the bytes received are
                        // decoded.
                        byte[] bb = new byte[clen];
                        int got = 0;
                        while (got < clen)
                        {
                            int r = ns.Read(bb, got, clen - got);
                            if (r <= 0) break;
                            got += r;
                        }
                        body = Encoding.UTF8.GetString(bb, 0, got);
                    }

                    // A browser preflight gets 204 with no body; the CORS headers that let the
                    // real request through come from Write.
                    if (method == "OPTIONS") { Write(ns, 204, "text/plain", ""); return; }
                    if (method == "GET" && (path == "/" || path == "/index.html"))
                    {
                        Write(ns, 200, "text/html; charset=utf-8", InfoPage());
                        return;
                    }
                    if (method == "GET" && path == "/ping") { Write(ns, 200, "application/json; charset=utf-8", PingJson()); return; }
                    if (method == "GET" && path == "/printers") { Write(ns, 200, "application/json; charset=utf-8", PrintersJson()); return; }
                    if (method == "POST" && path == "/print")
                    {
                        // /print always answers HTTP 200; success or failure is carried in the
                        // JSON "ok" field built by DoPrint.
                        Write(ns, 200, "application/json; charset=utf-8", DoPrint(body));
                        return;
                    }
                    Write(ns, 404, "application/json; charset=utf-8", "{\"ok\":false,\"error\":\"没有这个地址\"}");
                }
            }
            catch (Exception e)
            {
                // Tries to report the exception as a 500 JSON reply; if the stream is already
                // broken, that second failure is swallowed.
                try
                {
                    NetworkStream ns = cl.GetStream();
                    Write(ns, 500, "application/json; charset=utf-8", "{\"ok\":false,\"error\":" + JsonStr(e.Message) + "}");
                }
                catch { }
            }
            finally
            {
                // The client is closed in every path, which matches the "Connection: close" header
                // sent by Write.
                try { cl.Close(); } catch { }
            }
        }

        // 一直读到空行结束的请求头
        static string ReadHead(NetworkStream ns)
        {
            // Reads one byte at a time so it stops exactly at the blank line, leaving any body
            // bytes in the stream for Handle to read.
            MemoryStream ms = new MemoryStream();
            byte[] one = new byte[1];
            // nl counts line feeds with only '\r' between them; any other byte resets it, so
            // "\r\n\r\n" reaches 2 and ends the header.
            int nl = 0;
            while (true)
            {
                int r = ns.Read(one, 0, 1);
                if (r <= 0) break;
                ms.WriteByte(one[0]);
                if (one[0] == '\n')
                {
                    nl++;
                    if (nl >= 2) break;
                }
                else if (one[0] != '\r') nl = 0;
                // Stops after 64 KB even without a blank line, so an endless header cannot grow
                // memory without bound.
                if (ms.Length > 65536) break;
            }
            // Returns null only when the connection closed before any byte arrived.
            if (ms.Length == 0) return null;
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        static void Write(NetworkStream ns, int code, string ctype, string body)
        {
            // Content-Length is the UTF-8 byte count, not the character count; "没有" is 2
            // characters but 6 bytes.
            byte[] bb = Encoding.UTF8.GetBytes(body ?? "");
            StringBuilder s = new StringBuilder();
            s.Append("HTTP/1.1 ").Append(code).Append(
                code == 200 ? " OK" : code == 204 ? " No Content" : code == 404 ? " Not Found" : " Error").Append("\r\n");
            s.Append("Content-Type: ").Append(ctype).Append("\r\n");
            s.Append("Content-Length: ").Append(bb.Length).Append("\r\n");
            s.Append("Access-Control-Allow-Origin: *\r\n");
            s.Append("Access-Control-Allow-Methods: GET,POST,OPTIONS\r\n");
            s.Append("Access-Control-Allow-Headers: content-type\r\n");
            // Answers the Private Network Access preflight that browsers send when a public web
            // page calls a loopback address.
            s.Append("Access-Control-Allow-Private-Network: true\r\n");
            s.Append("Cache-Control: no-store\r\n");
            s.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(s.ToString());
            ns.Write(head, 0, head.Length);
            if (bb.Length > 0) ns.Write(bb, 0, bb.Length);
            ns.Flush();
        }

        // ============================================================
        //  打印机
        // ============================================================
        class PrinterPick
        {
            /// <summary>
            /// Filled by ListPrinters: Port is set to "本机" when the settings report valid and to
            /// empty otherwise, and Driver is set to the printer name.
            /// </summary>
            public string Name;
            public string Port;
            public string Driver;
            public bool IsDefault;
            public bool LooksLikeLabel;
        }

        /// <summary>
        /// Builds a fresh list from the installed printers on every call. Each step has its own
        /// try, so a driver that throws still leaves an entry with whatever fields were set.
        /// </summary>
        static List<PrinterPick> ListPrinters()
        {
            List<PrinterPick> outs = new List<PrinterPick>();
            string defName = "";
            try
            {
                PrinterSettings ps0 = new PrinterSettings();
                // A new PrinterSettings starts on the system default printer, so its name
                // identifies the default.
                defName = ps0.PrinterName ?? "";
            }
            catch { }
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                {
                    PrinterPick p = new PrinterPick();
                    p.Name = name;
                    try
                    {
                        PrinterSettings ps = new PrinterSettings();
                        ps.PrinterName = name;
                        p.Driver = name;
                    }
                    catch { }
                    // The default flag compares names case-insensitively.
                    p.IsDefault = string.Equals(name, defName, StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        PrinterSettings ps = new PrinterSettings();
                        ps.PrinterName = name;
                        p.Port = ps.IsValid ? "本机" : "";
                    }
                    catch { }
                    // Label detection is a substring test on the lower-cased name; "GP-1324D"
                    // becomes "gp-1324d", which contains "gp-", so it counts as a label printer.
                    string low = name.ToLowerInvariant();
                    p.LooksLikeLabel =
                        low.Contains("gprinter") || low.Contains("佳博") || low.Contains("gp-")
                        || low.Contains("1324") || low.Contains("1124") || low.Contains("tsc")
                        || low.Contains("zebra") || low.Contains("标签") || low.Contains("label");
                    outs.Add(p);
                }
            }
            catch { }
            // Returns an empty list when enumeration itself fails.
            return outs;
        }

        // want 非空就按名字找（先全名，再包含）；否则优先标签机，再其次默认机
        static PrinterPick PickPrinter(string want)
        {
            // Re-enumerates the printers each time. A requested name that matches nothing falls
            // through to the automatic choice rather than failing: with printers "Office" and
            // "GP-1324D", want "1324" has no exact match, so the substring pass returns GP-1324D.
            List<PrinterPick> all = ListPrinters();
            if (want != null && want.Trim().Length > 0)
            {
                foreach (PrinterPick p in all)
                    if (string.Equals(p.Name, want.Trim(), StringComparison.OrdinalIgnoreCase)) return p;
                foreach (PrinterPick p in all)
                    if (p.Name.IndexOf(want.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return p;
            }
            // The first label-looking printer in enumeration order wins over the default printer;
            // if neither exists, the first listed printer is used.
            foreach (PrinterPick p in all) if (p.LooksLikeLabel) return p;
            foreach (PrinterPick p in all) if (p.IsDefault) return p;
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// "printer" and "isLabel" describe the printer that PickPrinter(null) would use;
        /// "printers" lists every installed one.
        /// </summary>
        static string PingJson()
        {
            List<PrinterPick> all = ListPrinters();
            PrinterPick use = PickPrinter(null);
            StringBuilder s = new StringBuilder();
            s.Append("{\"ok\":true,\"app\":").Append(JsonStr(APP));
            s.Append(",\"ver\":").Append(JsonStr(VER));
            s.Append(",\"port\":").Append(Port);
            s.Append(",\"hasPrinter\":").Append(all.Count > 0 ? "true" : "false");
            s.Append(",\"printer\":").Append(JsonStr(use == null ? "" : use.Name));
            s.Append(",\"isLabel\":").Append(use != null && use.LooksLikeLabel ? "true" : "false");
            s.Append(",\"paper\":").Append(JsonStr(PaperReport() ?? ""));
            s.Append(",\"printers\":[");
            for (int i = 0; i < all.Count; i++)
            {
                if (i > 0) s.Append(",");
                s.Append("{\"name\":").Append(JsonStr(all[i].Name));
                s.Append(",\"default\":").Append(all[i].IsDefault ? "true" : "false");
                s.Append(",\"label\":").Append(all[i].LooksLikeLabel ? "true" : "false").Append("}");
            }
            s.Append("]}");
            return s.ToString();
        }

        static string PrintersJson()
        {
            List<PrinterPick> all = ListPrinters();
            StringBuilder s = new StringBuilder("{\"ok\":true,\"printers\":[");
            for (int i = 0; i < all.Count; i++)
            {
                if (i > 0) s.Append(",");
                s.Append("{\"name\":").Append(JsonStr(all[i].Name));
                s.Append(",\"default\":").Append(all[i].IsDefault ? "true" : "false");
                s.Append(",\"label\":").Append(all[i].LooksLikeLabel ? "true" : "false").Append("}");
            }
            // Paper sizes are listed only for the automatically chosen printer, not for each
            // printer in the list.
            s.Append("],\"papers\":").Append(PapersJson(PickPrinter(null))).Append("}");
            return s.ToString();
        }

        /// <summary>
        /// Returns "[]" when no printer is given; if the driver query throws partway, the sizes
        /// collected so far are still closed into valid JSON.
        /// </summary>
        static string PapersJson(PrinterPick p)
        {
            if (p == null) return "[]";
            StringBuilder s = new StringBuilder("[");
            try
            {
                PrinterSettings ps = new PrinterSettings();
                ps.PrinterName = p.Name;
                bool first = true;
                foreach (PaperSize sz in ps.PaperSizes)
                {
                    double wmm = sz.Width / 100.0 * MM_PER_INCH;
                    double hmm = sz.Height / 100.0 * MM_PER_INCH;
                    if (!first) s.Append(",");
                    first = false;
                    s.Append("{\"n\":").Append(JsonStr(sz.PaperName));
                    // The "0.#" format with the invariant culture always writes '.' as the decimal
                    // mark, keeping the JSON valid on any locale; 50.04 mm prints as "50".
                    s.Append(",\"w\":").Append(wmm.ToString("0.#", CultureInfo.InvariantCulture));
                    s.Append(",\"h\":").Append(hmm.ToString("0.#", CultureInfo.InvariantCulture)).Append("}");
                }
            }
            catch { }
            s.Append("]");
            return s.ToString();
        }

        // 按毫米找与之匹配的纸型（宽高顺序都算匹配）
        static PaperSize FindPaper(string printer, double wmm, double hmm)
        {
            // Returns the first driver size within 0.8 mm in both dimensions, in either
            // orientation, so a 20×50 entry matches a 50×20 request. Returns null when nothing
            // matches or the driver query throws.
            try
            {
                PrinterSettings ps = new PrinterSettings();
                ps.PrinterName = printer;
                PaperSize best = null;
                foreach (PaperSize sz in ps.PaperSizes)
                {
                    double w = sz.Width / 100.0 * MM_PER_INCH;
                    double h = sz.Height / 100.0 * MM_PER_INCH;
                    bool same = Math.Abs(w - wmm) < 0.8 && Math.Abs(h - hmm) < 0.8;
                    bool rev = Math.Abs(w - hmm) < 0.8 && Math.Abs(h - wmm) < 0.8;
                    if (same || rev) { best = sz; break; }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Always checks the fixed 50×20 size on the automatically chosen printer, whatever size a
        /// job asks for.
        /// </summary>
        static string PaperReport()
        {
            PrinterPick p = PickPrinter(null);
            if (p == null) return "（没有打印机）";
            PaperSize s = FindPaper(p.Name, 50, 20);
            if (s == null) return "驱动里没看到 50×20 —— 要去「首选项」里新建一张（宽 50mm 高 20mm）";
            return "有（" + s.PaperName + "）";
        }

        // body: { printer, w, h, file?, labels:[ { els:[...] } ] }
        static string DoPrint(string body)
        {
            // JSON that does not parse to an object, and any exception thrown by PrintJob, are
            // both turned into an ok:false reply carrying the message.
            try
            {
                Dictionary<string, object> job = Json.Parse(body) as Dictionary<string, object>;
                if (job == null) return "{\"ok\":false,\"error\":\"内容看不懂\"}";
                return PrintJob(job);
            }
            catch (Exception e)
            {
                return "{\"ok\":false,\"error\":" + JsonStr(e.Message) + "}";
            }
        }

        static string PrintJob(Dictionary<string, object> job)
        {
            // Width and height fall back to 50×20 mm when the job omits them.
            string want = JsonAccessor.GetString(job, "printer");
            double wmm = JsonAccessor.GetFloat(job, "w", 50);
            double hmm = JsonAccessor.GetFloat(job, "h", 20);
            string file = JsonAccessor.GetString(job, "file");
            // 网页给的文件只取文件名，放进临时目录，不让网页写到本机别的路径
            if (file != null && file.Length > 0) file = Path.Combine(Path.GetTempPath(), Path.GetFileName(file));
            // With no file from the page, the LBL_TEST_FILE environment variable, when set,
            // redirects output to that file.
            if (file == null || file.Length == 0) file = Environment.GetEnvironmentVariable("LBL_TEST_FILE");

            List<object> labels = JsonAccessor.GetList(job, "labels");
            // An empty or missing label list is rejected before any printer lookup.
            if (labels == null || labels.Count == 0) return "{\"ok\":false,\"error\":\"没有要打的内容\"}";

            PrinterPick pick = PickPrinter(want);
            if (pick == null) return "{\"ok\":false,\"error\":\"本机没找到打印机\"}";

            // The lock spans setup and Print, so a second /print request waits until the first has
            // been handed off.
            lock (PrintLock)
            {
                // idx is captured by the PrintPage handler and moves forward one label per page.
                int idx = 0;
                PrintDocument pd = new PrintDocument();
                pd.DocumentName = "标签";
                pd.PrintController = new StandardPrintController();
                pd.PrinterSettings.PrinterName = pick.Name;
                pd.PrinterSettings.Copies = 1;
                // When a file name is present, print output goes to that file instead of the
                // device.
                if (file != null && file.Length > 0)
                {
                    pd.PrinterSettings.PrintToFile = true;
                    pd.PrinterSettings.PrintFileName = file;
                }
                string warn = "";
                try
                {
                    // A matching driver size is used as is. Otherwise a custom size is built in
                    // hundredths of an inch: 50 mm → 196.85 → 197 and 20 mm → 78.74 → 79, and warn
                    // carries a note back to the page.
                    PaperSize s = FindPaper(pick.Name, wmm, hmm);
                    if (s != null) pd.DefaultPageSettings.PaperSize = s;
                    else
                    {
                        // 没有这张纸型就造一张临时的（RawKind 留 0，驱动不当作标准纸）
                        PaperSize ps = new PaperSize("标签" + wmm + "x" + hmm,
                            (int)Math.Round(wmm / MM_PER_INCH * 100.0),
                            (int)Math.Round(hmm / MM_PER_INCH * 100.0));
                        ps.RawKind = 0;
                        pd.DefaultPageSettings.PaperSize = ps;
                        warn = "驱动里没有 " + wmm + "×" + hmm + " 这张纸型，去「打印首选项」里新建一张（宽 " + wmm + "mm 高 " + hmm + "mm）";
                    }
                }
                catch { }
                try
                {
                    // Zero margins, with OriginAtMargins false, put the drawing origin at the
                    // top-left of the printable area, so label coordinates are not shifted by
                    // margins.
                    pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    pd.OriginAtMargins = false;
                }
                catch { }

                // Runs once per page. With 3 labels it draws idx 0, 1 and 2; after the third, idx
                // is 3, HasMorePages becomes false, and the job ends.
                pd.PrintPage += delegate (object s, PrintPageEventArgs e)
                {
                    Graphics g = e.Graphics;
                    // Millimetre page units let JSON coordinates be used directly; the single-bit
                    // text hint and SmoothingMode.None draw without antialiasing, so edges come
                    // out as solid pixels.
                    g.PageUnit = GraphicsUnit.Millimeter;
                    g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                    g.SmoothingMode = SmoothingMode.None;
                    // An entry that is not an object becomes null, and DrawOne leaves that page
                    // blank.
                    Dictionary<string, object> label = labels[idx] as Dictionary<string, object>;
                    DrawOne(g, label, (float)wmm, (float)hmm);
                    idx++;
                    e.HasMorePages = idx < labels.Count;
                };
                pd.Print();
                Console.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss") + "] 已发送 " + labels.Count + " 张 → " + pick.Name);
                // "pages" reports the number of labels sent; "warn" is empty unless a custom paper
                // size was built.
                return "{\"ok\":true,\"pages\":" + labels.Count + ",\"printer\":" + JsonStr(pick.Name) + ",\"warn\":" + JsonStr(warn) + "}";
            }
        }

        // ============================================================
        //  画图
        //  坐标全部用毫米（Graphics.PageUnit = Millimeter）。
        // ============================================================

        // 一张标签：line 画一条 0.35mm 粗的横线；文字在 h 高的框里上下居中，框高缺省为 s*1.15。
        // ls 不为 0 时是「字距」：按每个字单独落位。
        static void DrawOne(Graphics g, Dictionary<string, object> label, float wmm, float hmm)
        {
            // A null label or a missing "els" list draws nothing and leaves the page blank.
            if (label == null) return;
            List<object> els = JsonAccessor.GetList(label, "els");
            if (els == null) return;

            foreach (object o in els)
            {
                Dictionary<string, object> e = o as Dictionary<string, object>;
                if (e == null) continue;
                string t = JsonAccessor.GetString(e, "t");

                if (t == "line")
                {
                    // A line is a filled rectangle 0.35 mm tall; its length defaults to the full
                    // label width.
                    float x = JsonAccessor.GetFloat(e, "x", 0), y = JsonAccessor.GetFloat(e, "y", 0), len = JsonAccessor.GetFloat(e, "len", wmm);
                    using (Brush br = new SolidBrush(Color.Black))
                        g.FillRectangle(br, x, y, len, 0.35f);
                    continue;
                }

                string txt = JsonAccessor.GetString(e, "txt");
                // Text elements with empty text are skipped.
                if (txt.Length == 0) continue;

                float px = JsonAccessor.GetFloat(e, "x", 0);
                float py = JsonAccessor.GetFloat(e, "y", 0);
                float ew = JsonAccessor.GetFloat(e, "w", wmm);
                float s = JsonAccessor.GetFloat(e, "s", 4);
                float boxH = JsonAccessor.GetFloat(e, "h", 0);
                float ls = JsonAccessor.GetFloat(e, "ls", 0);
                string align = JsonAccessor.GetString(e, "a");
                if (align.Length == 0) align = "left";
                // A missing or non-positive box height defaults to 1.15 times the font size; s = 4
                // gives 4.6 mm.
                if (boxH <= 0) boxH = s * 1.15f;
                bool bold = JsonAccessor.GetBool(e, "b");

                using (Font f = GetFont(JsonAccessor.GetString(e, "f"), s, bold))
                using (Brush br = new SolidBrush(Color.Black))
                {
                    // A spacing under 0.01 mm counts as none and takes the plain GDI+ path.
                    if (Math.Abs(ls) < 0.01f)
                    {
                        // 普通路：交给 GDI+ 按包围盒排版
                        StringFormat sf = new StringFormat();
                        // 不换行、不把字框外的部分裁掉 —— 若有一点点越界也别丢字。
                        sf.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                        // 顶端对齐，外面自己算好居中高度。
                        sf.LineAlignment = StringAlignment.Near;
                        sf.Alignment = align == "center" ? StringAlignment.Center
                                     : align == "right"  ? StringAlignment.Far
                                     : StringAlignment.Near;
                        float asc, desc;
                        FontMetrics(f, out asc, out desc);
                        // The baseline is placed so the glyph cell (ascent + descent) is centred
                        // in the box. With py = 2, boxH = 4.6, asc = 3.6 and desc = 0.8, baseline
                        // = 2 + 2.3 + 1.4 = 5.7 and the top is 2.1, so the cell spans 2.1–6.5,
                        // centred at 4.3 = py + boxH/2.
                        float baseline = py + boxH / 2f + (asc - desc) / 2f;
                        // The rectangle is ew wide so Center and Far alignment work within the
                        // element width; its height has 1 mm extra beyond the cell.
                        g.DrawString(txt, f, br, new RectangleF(px, baseline - asc, ew, asc + desc + 1), sf);
                    }
                    else
                    {
                        float asc, desc;
                        FontMetrics(f, out asc, out desc);
                        float baseline = py + boxH / 2f + (asc - desc) / 2f;
                        DrawSpaced(g, txt, f, br, px, baseline - asc, ew, asc + desc + 1, ls, align);
                    }
                }
            }
        }

        // 逐字落位：每个字按自己理想宽度叠加字距。
        static void DrawSpaced(Graphics g, string txt, Font f, Brush br, float x, float top, float ew, float boxH, float ls, string align)
        {
            // Each glyph start is the measured advance of the prefix before it plus ls per
            // preceding glyph; measuring the whole prefix keeps the font's own spacing between
            // glyphs.
            int n = txt.Length;
            StringFormat typo = StringFormat.GenericTypographic;
            // MeasureTrailingSpaces makes a prefix that ends in a space include that space's
            // width, so the glyph after a space lands in the right place.
            typo.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

            float[] starts = new float[n];
            float total = MeasureAdv(g, txt, f, typo);
            int k = 0;
            for (; k < n; k++)
                starts[k] = k == 0 ? 0 : MeasureAdv(g, txt.Substring(0, k), f, typo) + ls * k;
            // The width used for alignment adds ls after every glyph, the last included. For "123"
            // with ls = 0.5 and prefix widths 0, 2, 4 and total 6, the starts are 0, 2.5 and 5,
            // and boxW is 7.5.
            float boxW = total + ls * n;

            float sx = x;
            // Centring in ew = 20 from the example gives sx = x + (20 − 7.5)/2 = x + 6.25; right
            // alignment gives x + 12.5.
            if (align == "center") sx = x + (ew - boxW) / 2f;
            else if (align == "right") sx = x + ew - boxW;

            // 诊断：LBL_DEBUG=1 时打出每行的落点/幅宽
            if ("1".Equals(Environment.GetEnvironmentVariable("LBL_DEBUG")))
                Console.WriteLine("  [debug] \"" + txt + "\" total=" + total.ToString("0.00") + " boxW=" + boxW.ToString("0.00")
                    + " sx=" + sx.ToString("0.00") + " n=" + n + " size=" + f.Size.ToString("0.00")
                    + " adv0=" + MeasureAdv(g, "8", f, typo).ToString("0.00") + " advAll=" + MeasureAdv(g, txt, f, typo).ToString("0.00"));

            // A typographic format adds no extra padding, so each glyph is drawn exactly at its
            // measured start.
            StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone();
            sf.FormatFlags |= StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            sf.LineAlignment = StringAlignment.Near;
            sf.Alignment = StringAlignment.Near;

            for (k = 0; k < n; k++)
            {
                string c = txt.Substring(k, 1);
                // Spaces are not drawn; their width is already in the start of the next glyph.
                if (c == " ") continue;
                g.DrawString(c, f, br, new RectangleF(sx + starts[k], top, ew + 4f, boxH), sf);
            }
        }

        /// <summary>
        /// Returns the advance width in the current page units (millimetres here); an empty string
        /// returns 0 without calling MeasureString.
        /// </summary>
        static float MeasureAdv(Graphics g, string s, Font f, StringFormat typo)
        {
            if (s == null || s.Length == 0) return 0;
            return g.MeasureString(s, f, new PointF(0, 0), typo).Width;
        }

        // 字体自己的上升/下降高度（mm）；取不到时按经验比例估。
        static void FontMetrics(Font f, out float asc, out float desc)
        {
            try
            {
                // Cell ascent and descent are in font design units; dividing by the em height and
                // multiplying by the size (in mm, because fonts are made in millimetres) gives
                // millimetres. If the metrics throw, fixed fractions of the size are used.
                FontFamily ff = f.FontFamily;
                float em = ff.GetEmHeight(f.Style);
                asc = f.Size * ff.GetCellAscent(f.Style) / em;
                desc = f.Size * ff.GetCellDescent(f.Style) / em;
            }
            catch { asc = f.Size * 1.06f; desc = f.Size * 0.29f; }
        }

        // ---------------- 字体 ----------------
        // key 换成本机字体名；Font 按 GraphicsUnit.Millimeter 建，与画布坐标一致。
        static InstalledFontCollection Installed = new InstalledFontCollection();

        static string FontName(string key)
        {
            // Maps a short key to a family name; an unknown, empty or null key gets the default
            // family.
            switch (key)
            {
                case "song":    return "SimSun";
                case "kai":     return "KaiTi";
                case "yuan":    return "YouYuan";
                case "arial":   return "Arial";
                case "mono":    return "Consolas";
                case "gong":    return "Bahnschrift";
                case "segoe":   return "Segoe UI";
                case "verdana": return "Verdana";
                case "calibri": return "Calibri";
                case "tahoma":  return "Tahoma";
                default:        return "Microsoft YaHei";
            }
        }

        /// <summary>
        /// Scans the installed families on each call and compares names case-insensitively.
        /// </summary>
        static bool HasFont(string name)
        {
            FontFamily[] all = Installed.Families;
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tries the mapped family if installed, then Arial Narrow only for the "gong" key, and
        /// finally the default family without checking; the size is an em height in millimetres, so
        /// s = 4 means a 4 mm em.
        /// </summary>
        static Font GetFont(string key, float mm, bool bold)
        {
            string name = FontName(key);
            FontStyle st = bold ? FontStyle.Bold : FontStyle.Regular;
            if (HasFont(name))
            {
                try { return new Font(name, mm, st, GraphicsUnit.Millimeter); } catch { }
            }
            // 备用：Bahnschrift 用不上时先顶一个窄家族
            if (key == "gong" && HasFont("Arial Narrow"))
            {
                try { return new Font("Arial Narrow", mm, st, GraphicsUnit.Millimeter); } catch { }
            }
            return new Font("Microsoft YaHei", mm, st, GraphicsUnit.Millimeter);
        }

        // ============================================================
        //  出图（不打印）—— 真机上用它抓 PNG 回来检查
        //   DraleNix.exe --render out.png --json job.json [--printer 名称]
        // ============================================================
        static void RenderToFile(string png, string jsonFile, string printerArg)
        {
            // Without --json, or when the file does not exist, a job with one empty label is used,
            // which yields a blank white PNG of the default size.
            try
            {
                string json = (jsonFile != null && File.Exists(jsonFile))
                    ? File.ReadAllText(jsonFile, Encoding.UTF8)
                    : "{\"w\":50,\"h\":20,\"labels\":[{\"els\":[]}]}";
                Dictionary<string, object> job = Json.Parse(json) as Dictionary<string, object>;
                double wmm = JsonAccessor.GetFloat(job, "w", 50), hmm = JsonAccessor.GetFloat(job, "h", 20);
                int dpi = 300;
                // At 300 dpi a 50×20 mm label gives 50/25.4*300 = 590.55 → 591 by 20/25.4*300 =
                // 236.22 → 236 pixels.
                int pw = (int)Math.Round(wmm / MM_PER_INCH * dpi);
                int ph = (int)Math.Round(hmm / MM_PER_INCH * dpi);
                List<object> labels = JsonAccessor.GetList(job, "labels");
                // Only the first label is rendered; the others in the job are ignored.
                Dictionary<string, object> label = labels != null && labels.Count > 0 ? labels[0] as Dictionary<string, object> : null;
                using (Bitmap bmp = new Bitmap(pw, ph))
                {
                    // Setting the bitmap resolution makes millimetre page units map to pixels at
                    // 300 dpi, the same scale used to size the bitmap.
                    bmp.SetResolution(dpi, dpi);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        g.PageUnit = GraphicsUnit.Millimeter;
                        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                        DrawOne(g, label, (float)wmm, (float)hmm);
                    }
                    bmp.Save(png);
                }
                Console.WriteLine("出图好了：" + png + "  (" + pw + "×" + ph + " 像素 / " + dpi + "dpi)");
            }
            catch (Exception e)
            {
                Console.WriteLine("出图失败：" + e.Message);
            }
        }

        // ============================================================
        //  浏览器打开 http://127.0.0.1:17777/ 时看到的这页
        // ============================================================
        static string InfoPage()
        {
            // Every dynamic value is escaped: Html for page text and JsonStr for values placed in
            // the script.
            List<PrinterPick> all = ListPrinters();
            PrinterPick use = PickPrinter(null);
            StringBuilder s = new StringBuilder();
            bool ok = use != null;
            string pName = ok ? use.Name : "";
            string paper = PaperReport();

            s.Append("<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><title>标签直连打印</title>");
            s.Append("<style>");
            s.Append("html,body{margin:0;height:100%}");
            s.Append("body{font:13px/1.6 'Microsoft YaHei','PingFang SC',sans-serif;color:#1b2230;background:#fff;padding:18px 20px;box-sizing:border-box}");
            s.Append(".h{font-size:12px;letter-spacing:.18em;color:#8b95a6;margin:0 0 12px}");
            s.Append(".row{display:flex;align-items:center;gap:9px;margin:0 0 10px}");
            s.Append(".dot{width:9px;height:9px;border-radius:50%;background:#c7ceda;flex:0 0 auto}");
            s.Append(".dot.on{background:#16a05a;box-shadow:0 0 0 3px rgba(22,160,90,.14)}");
            s.Append(".dot.err{background:#d8452f;box-shadow:0 0 0 3px rgba(216,69,47,.14)}");
            s.Append(".big{font-size:15px;font-weight:700}");
            s.Append(".kv{color:#5c6678;font-size:12.5px;margin:2px 0}");
            s.Append(".kv b{color:#1b2230;font-weight:600}");
            s.Append("hr{border:0;border-top:1px solid #e8ebf1;margin:13px 0}");
            s.Append(".last{font-size:12.5px;color:#5c6678;min-height:20px}");
            s.Append(".tip{font-size:12px;color:#98a1b0;margin-top:12px}");
            s.Append("</style><body>");
            s.Append("<div class=\"h\">teltetec · 标签直连打印</div>");
            s.Append("<div class=\"row\"><i class=\"dot ").Append(ok ? "on" : "err").Append("\" id=\"dot\"></i>");
            s.Append("<span class=\"big\" id=\"st\">").Append(ok ? "已连上，回网页点「直连打印」" : "没找到打印机").Append("</span></div>");
            s.Append("<div class=\"kv\">打印到：<b id=\"prn\">").Append(ok ? Html(pName) : "（这台电脑还没有打印机）").Append("</b></div>");
            s.Append("<div class=\"kv\">50×20 纸型：").Append(Html(paper)).Append("</div>");
            s.Append("<hr><div class=\"last\" id=\"last\">还没打过。</div>");
            s.Append("<div class=\"tip\">这个窗口可以最小化，别关 —— 关了网页就连不上打印机。</div>");
            s.Append("<script>");
            s.Append("var APP='dralenix-print';");
            // The page talks to the window that opened it through postMessage, tagging each
            // message with APP; it announces itself with "hello" as soon as it loads.
            s.Append("function say(m){try{if(window.opener)window.opener.postMessage(Object.assign({app:APP},m),'*');}catch(e){}}");
            s.Append("say({t:'hello',hasPrinter:").Append(ok ? "true" : "false").Append(",printer:").Append(JsonStr(pName)).Append(",paper:").Append(JsonStr(paper)).Append("});");
            s.Append("function last(t){var e=document.getElementById('last');if(e)e.textContent=t;}");
            // Messages without the matching app tag are ignored; "hi" triggers a new "hello", and
            // "print" forwards d.job to /print, then reports a "done" message with the result or
            // the error.
            s.Append("window.addEventListener('message',function(ev){");
            s.Append(" var d=ev.data||{}; if(d.app!==APP)return;");
            s.Append(" if(d.t==='hi'){say({t:'hello',hasPrinter:true,printer:document.getElementById('prn').textContent,paper:").Append(JsonStr(paper)).Append("});}");
            s.Append(" if(d.t!=='print')return;");
            s.Append(" var n=(d.job&&d.job.labels)?d.job.labels.length:0;");
            s.Append(" last('正在打印 '+n+' 张…');");
            s.Append(" document.getElementById('st').textContent='正在打印 '+n+' 张…';");
            // The fetch goes to the page's own origin, so only this service receives the job the
            // opener sends.
            s.Append(" fetch('/print',{method:'POST',body:JSON.stringify(d.job)}).then(function(r){return r.json();}).then(function(j){");
            s.Append("  if(j&&j.ok){last('已发送 '+j.pages+' 张（'+new Date().toTimeString().slice(0,5)+'）');");
            s.Append("   document.getElementById('st').textContent='已连上，回网页点「直连打印」';");
            s.Append("   say({t:'done',ok:true,pages:j.pages,printer:j.printer,warn:j.warn||''});}");
            s.Append("  else{var m=(j&&j.error)||'打印没成功';last('没打成：'+m);");
            s.Append("   document.getElementById('st').textContent='打印出错';");
            s.Append("   say({t:'done',ok:false,error:m});}");
            s.Append(" }).catch(function(e){last('连不上本机服务：'+e);say({t:'done',ok:false,error:String(e)});});");
            s.Append("});");
            s.Append("</script></body></html>");
            return s.ToString();
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added for the other characters are not escaped
        /// a second time.
        /// </summary>
        static string Html(string s)
        {
            if (s == null) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // ============================================================
        //  JSON
        // ============================================================
        static string JsonStr(string s)
        {
            // A null string becomes the bare literal null, not a quoted empty string.
            if (s == null) return "null";
            StringBuilder b = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            b.Append("\"");
            return b.ToString();
        }
    }
}
