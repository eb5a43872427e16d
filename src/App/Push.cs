using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 推手机：渠道列表 + 同步发送一条。合并（PushMergeSec）由主窗口的推送队列做，这里一条一发。
    /// </summary>
    public static class Push
    {
        public class ChannelInfo
        {
            public string Key = "", Name = "", Help = "", TokenLabel = "";
            public bool NeedToken, NeedWebhook;
            public string BindUrl = "", QrImageUrl = "", QrHint = "";
        }

        /// <summary>WxPusher 极简推送（SPT）接口。</summary>
        public const string WxPusherUrl = "https://wxpusher.zjiecode.com/api/send/message/simple-push";

        /// <summary>第一项是"不推送"，PushForm 把它当默认。</summary>
        public static List<ChannelInfo> Channels()
        {
            return new List<ChannelInfo>
            {
                new ChannelInfo
                {
                    Key = "off", Name = "不推送",
                    Help = "不往手机推。信号照样在软件里显示、响铃、弹气泡、记进 signals.csv。"
                },
                new ChannelInfo
                {
                    Key = "wxpusher", Name = "WxPusher（微信收，永久免费，推荐）",
                    Help = "微信扫码关注 WxPusher，按页面提示拿到以 SPT_ 开头的令牌（极简推送 SPT），粘到下面。\r\n" +
                           "扫码后记得在【我的 - 我的订阅】里确认，否则收不到。",
                    TokenLabel = "SPT 令牌", NeedToken = true,
                    BindUrl = "https://wxpusher.zjiecode.com/docs/spt.html",
                    QrHint = "用微信扫码打开 WxPusher 极简推送页面，按提示获取 SPT 令牌"
                },
                new ChannelInfo
                {
                    Key = "webhook", Name = "群机器人 Webhook（企业微信 / 钉钉）",
                    Help = "在企业微信群或钉钉群里添加【自定义机器人】，把它给的 Webhook 地址粘到下面。\r\n" +
                           "钉钉机器人如果设了关键词，关键词写\"天枢量化\"。",
                    TokenLabel = "令牌（不用填）", NeedWebhook = true
                }
            };
        }

        /// <summary>
        /// 按 cfg.PushChannel 发一条；成功返回 true，失败 err 写原因。网络异常会抛出（调用方接）。
        /// </summary>
        public static bool Send(AppConfig cfg, string title, string body, out string err)
        {
            err = "";
            string ch = (cfg.PushChannel ?? "off").Trim().ToLower();
            string token = (cfg.PushToken ?? "").Trim();
            string hook = (cfg.PushWebhook ?? "").Trim();
            string resp;
            if (ch == "wxpusher")
            {
                if (token.Length == 0) { err = "还没填 SPT 令牌"; return false; }
                resp = PostJson(WxPusherUrl,
                    "{\"content\":" + J(title + "\n" + body) + ",\"summary\":" + J(Cut(title, 90)) +
                    ",\"contentType\":1,\"spt\":" + J(token) + "}");
                // 业务码 1000 表示成功
                if (Js.Parse(resp)["code"].AsInt() == 1000) return true;
                err = "WxPusher 拒绝：" + Cut(resp, 200);
                return false;
            }
            if (ch == "webhook")
            {
                if (hook.Length == 0) { err = "还没填 Webhook 地址"; return false; }
                resp = PostJson(hook, "{\"msgtype\":\"text\",\"text\":{\"content\":" + J(title + "\n" + body) + "}}");
                // 企业微信 / 钉钉机器人成功都回 errcode 0
                Js r = Js.Parse(resp);
                if (r["errcode"].Exists && r["errcode"].AsInt() == 0) return true;
                err = "Webhook 返回：" + Cut(resp, 200);
                return false;
            }
            err = "没有选推送渠道";
            return false;
        }

        static string PostJson(string url, string json)
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            req.Proxy = null;
            byte[] buf = Encoding.UTF8.GetBytes(json);
            req.ContentLength = buf.Length;
            using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
            using (WebResponse resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        static string J(string s) { return "\"" + AiClient.Esc(s) + "\""; }

        static string Cut(string s, int n)
        {
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }
}
