using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>尾盘低吸历史的一条记录（N字股监控页）。</summary>
    public class HistRec
    {
        public string Date = "", Verdict = "", Score = "", Code = "", Name = "";
        public string BaseText = "", StopText = "", TargetText = "", Reason = "", RejudgeWhy = "";
        public double Base, Stop, Target1, PullPct, Wave1;
        /// <summary>改判指标：振幅%、当日涨跌%、量比（缩量）、收盘位置%、偏离 20 日线%。</summary>
        public double Amp, Today, Shrink, ClosePos, Ma20Dev;
        public int PullDays, Boards;
        /// <summary>创 5 日新低：-1 未知，0 否，1 是。</summary>
        public int NewLow = -1;
        public bool RejudgeDone, RejudgePass;
    }

    /// <summary>
    /// 复盘云端历史：服务器机器人每个交易日 9:25 出结果，按日期存一份 JSON。
    /// 地址挂在授权服务器下（NetAuth.ApiBase），拉到的每天都缓存到本地 hist_cache，连不上时读缓存。
    /// </summary>
    public static class HistClient
    {
        const int TimeoutMs = 5000;
        static readonly object Sync = new object();
        static bool _busy;
        static DateTime _lastTry = DateTime.MinValue;

        public static string CacheDir()
        {
            return Path.Combine(AppConfig.BaseDir(), "hist_cache");
        }

        static string CacheFile(string date) { return Path.Combine(CacheDir(), date + ".json"); }

        static string Url(string path)
        {
            return NetAuth.ApiBase() + path + (path.IndexOf('?') >= 0 ? "&" : "?")
                + "k=" + Uri.EscapeDataString(NetAuth.CurrentAppKey()) + "&mode=" + Updater.Mode;
        }

        /// <summary>云端有记录的日期（yyyy-MM-dd）；服务器连不上返回 null。</summary>
        public static List<string> FetchDates()
        {
            try
            {
                Js root = Js.Parse(Get(Url("/api/hist/dates")));
                if (root["ok"].AsInt() != 1) return null;
                var list = new List<string>();
                Js arr = root["dates"];
                for (int i = 0; i < arr.Count; i++)
                {
                    string d = arr[i].AsString();
                    if (d.Length > 0) list.Add(d);
                }
                return list;
            }
            catch { return null; }
        }

        /// <summary>
        /// 某天的结果 JSON（weakStrong / lian12 / lian23 / featured / 尾盘 / judgedAt）。
        /// 先问服务器，有这天就写缓存；否则读本地缓存（fromCloud=false）；都没有返回 null。
        /// </summary>
        public static string GetDay(string date, out bool fromCloud)
        {
            fromCloud = false;
            if (string.IsNullOrEmpty(date)) return null;
            try
            {
                string raw = Get(Url("/api/hist/day?date=" + Uri.EscapeDataString(date)));
                Js root = Js.Parse(raw);
                if (root["ok"].AsInt() == 1 && root["has"].AsInt() == 1)
                {
                    fromCloud = true;
                    try
                    {
                        Directory.CreateDirectory(CacheDir());
                        File.WriteAllText(CacheFile(date), raw, Encoding.UTF8);
                    }
                    catch { }
                    return raw;
                }
            }
            catch { }
            try
            {
                string f = CacheFile(date);
                return File.Exists(f) ? File.ReadAllText(f, Encoding.UTF8) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 交易日 9:25 后在后台把今天的结果拉进本地缓存；盘中结果每 5 分钟再拉一次，
        /// 判定时间到 15:00（收盘定型）后不再拉。
        /// </summary>
        public static void EnsureTodayAsync()
        {
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
            if (now.TimeOfDay < new TimeSpan(9, 25, 0)) return;
            string date = now.ToString("yyyy-MM-dd");
            lock (Sync)
            {
                if (_busy || (now - _lastTry).TotalMinutes < 5) return;
                if (Settled(date)) return;
                _busy = true; _lastTry = now;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { bool fromCloud; GetDay(date, out fromCloud); }
                catch { }
                finally { lock (Sync) _busy = false; }
            });
        }

        static bool Settled(string date)
        {
            try
            {
                string f = CacheFile(date);
                if (!File.Exists(f)) return false;
                string at = Js.Parse(File.ReadAllText(f, Encoding.UTF8))["judgedAt"].AsString();
                return at.Length >= 16 && string.CompareOrdinal(at.Substring(11, 5), "15:00") >= 0;
            }
            catch { return false; }
        }

        static string Get(string url) { return Notice.Get(url, TimeoutMs); }
    }
}
