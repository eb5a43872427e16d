/*
 * Records unhandled exceptions and a once-a-minute heartbeat to crash.log. Install hooks the
 * WinForms UI-thread exception event and the AppDomain unhandled-exception event, starts a
 * background heartbeat thread and writes a startup line. A second call does nothing. Report and
 * Heartbeat format their text and hand it to Append, the single writer, which takes a lock.
 * SetActivity updates a shared last-activity string that each heartbeat and report prints. Only
 * non-fatal UI-thread reports also pop up a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>
    /// 防闪退 —— 一个程序要说什么都说不出来地消失，两个可能：
    ///   1) 真崩了但是是「后台线程 / 界面线程的未处理异常」—— 把完整堆栈写进 crash.log，闪退那一刻就有据可查;
    ///   2) CLR 不让拦的内部错误（栈溢出 / 访问冲突 / OOM），这种没法记，但会留下「最后动作」和心跳，
    ///      知道它是卡死后崩的、还是在干某件具体的事时崩的。
    /// 只记录、不吞异常：记完照常让进程按原样退出，绝不掩盖问题。
    /// </summary>
    internal static class CrashGuard
    {
        /// <summary>
        /// Set on the first Install so later calls return early.
        /// </summary>
        private static volatile Boolean _installed;
        private static DateTime _startedAt = DateTime.MinValue;
        /// <summary>
        /// Volatile because the main thread writes it and the heartbeat thread reads it.
        /// </summary>
        private static volatile String _lastActivity = "启动中";
        private static Int32 _heartbeatCount;
        private static readonly Object _fileLock = new Object();

        /// <summary>随手标一下主线程在干啥（拿 K 线、读 xlsx、流计算、弹窗…），写进「最后动作」。</summary>
        public static void SetActivity(String what)
        {
            // Null or empty input keeps the previous activity.
            if (!String.IsNullOrEmpty(what)) _lastActivity = what;
        }

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            // Uptime in heartbeats and reports is measured from here.
            _startedAt = DateTime.Now;

            // ① 界面线程上的未处理异常（WinForms 事件里没拦住的都落到这）
            try
            {
                Application.ThreadException += delegate(Object s, ThreadExceptionEventArgs e)
                {
                    Report("界面线程未处理异常", e.Exception, false);
                };
                // CatchException sends UI-thread exceptions to the handler above instead of the
                // default dialog. WinForms throws if this is called after a window exists, hence
                // the surrounding try.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }
            catch { }

            // ② 任意线程上的未处理异常（后台线程爆了，进程已经在终止，尽力记下来）
            try
            {
                AppDomain.CurrentDomain.UnhandledException += delegate(Object s, UnhandledExceptionEventArgs e)
                {
                    // ExceptionObject need not be an Exception. Then ex is null and Report writes
                    // a placeholder line instead of a stack.
                    Exception ex = e.ExceptionObject as Exception;
                    Report("后台线程未处理异常（进程将终止）", ex, true);
                };
            }
            catch { }

            // ③ 心跳 —— 每 60 秒落一行，下次哪怕真被系统杀死，crash.log 里也能看出它活了多久、内存多大、最后在干啥
            try
            {
                Thread t = new Thread(delegate()
                {
                    while (true)
                    {
                        // Sleeps first, so the first heartbeat lands about 60 seconds after
                        // Install. The inner catch keeps the loop alive after a failed write.
                        Thread.Sleep(60000);
                        try { Heartbeat(); } catch { }
                    }
                });
                // A background thread does not keep the process alive at exit.
                t.IsBackground = true;
                t.Name = "CrashGuardHeartbeat";
                t.Start();
            }
            catch { }

            try { Append("==== 启动 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  版本 2.5.100 · 2026-11-02" + " ===="); } catch { }
        }

        private static void Heartbeat()
        {
            _heartbeatCount++;
            Int64 mem = 0;
            // Passing false reads the managed heap size without forcing a collection.
            try { mem = GC.GetTotalMemory(false); } catch { }
            Int32 threads = 0;
            try { threads = Process.GetCurrentProcess().Threads.Count; } catch { }
            Append("心跳 #" + _heartbeatCount
                   + "  " + DateTime.Now.ToString("HH:mm:ss")
                   + "  已运行 " + ((DateTime.Now - _startedAt).ToString("hh\\:mm\\:ss"))
                   + "  内存 " + (mem / 1048576.0).ToString("F0") + "MB"
                   + "  线程 " + threads
                   + "  最后动作: " + _lastActivity);
        }

        private static void Report(String what, Exception ex, Boolean fatal)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("================================================================");
            sb.AppendLine("★★★ " + (fatal ? "致命崩溃" : "未处理异常") + " —— " + what);
            sb.AppendLine("  时间    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.AppendLine("  版本    2.5.100 · 2026-11-02");
            sb.AppendLine("  已运行  " + (DateTime.Now - _startedAt).ToString("hh\\:mm\\:ss"));
            sb.AppendLine("  最后动作 " + _lastActivity);
            try
            {
                Process p = Process.GetCurrentProcess();
                // Uses the process working set, a different measure from the managed-heap figure
                // in the heartbeat.
                sb.AppendLine("  内存    " + (p.WorkingSet64 / 1048576.0).ToString("F0") + "MB   线程 " + p.Threads.Count + "   句柄 " + p.HandleCount);
            }
            catch { }
            if (ex != null)
            {
                sb.AppendLine("  异常类型 " + ex.GetType().FullName);
                sb.AppendLine("  消息    " + ex.Message);
                sb.AppendLine("  ---- 堆栈 ----");
                sb.AppendLine(ex.ToString());
            }
            else
            {
                sb.AppendLine("  （拿不到 Exception 对象 —— 这类通常是 CLR 内部错误 / 栈溢出）");
            }
            sb.AppendLine("================================================================");
            String body = sb.ToString();
            Append(body);
            // Fatal reports skip the dialog because the process is already terminating.
            if (!fatal)
            {
                try
                {
                    MessageBox.Show("程序遇到一个错误，已记进 crash.log。\n\n"
                                    + "把下面这段发给作者，能直接定位问题：\n\n"
                                    + Trim(body, 2200),
                                    "lanlero 出错了", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                catch { }
            }
        }

        private static String Trim(String s, Int32 max)
        {
            if (s == null) return "";
            if (s.Length <= max) return s;
            // A 3000-character body keeps its first 2200 characters plus a note pointing to the
            // file.
            return s.Substring(0, max) + "\r\n…（完整内容见 crash.log）";
        }

        private static void Append(String line)
        {
            try
            {
                String p = PathOf();
                // An empty path means no location was resolved, so the line is dropped.
                if (String.IsNullOrEmpty(p)) return;
                lock (_fileLock)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(p);
                        // A file over 2 MB is emptied first, so the log restarts instead of
                        // growing without limit.
                        if (fi.Exists && fi.Length > 2 * 1024 * 1024) File.WriteAllText(p, "", Encoding.UTF8);  // 单文件别无限长
                    }
                    catch { }
                    // Any failure here is caught by the outer try, so logging never throws into a
                    // handler.
                    File.AppendAllText(p, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        private static String PathOf()
        {
            try
            {
                // An existing CHANALERT_HOME directory wins. Otherwise the log sits next to the
                // executable.
                String home = Environment.GetEnvironmentVariable("CHANALERT_HOME");
                if (!String.IsNullOrEmpty(home) && Directory.Exists(home))
                    return Path.Combine(home, "crash.log");
            }
            catch { }
            try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash.log"); }
            catch { }
            return "";
        }
    }
}
