/*
 * Sends one non-streaming chat request to a /chat/completions endpoint and returns the reply text.
 * Chat checks its settings, builds the URL, has BuildBody assemble the JSON by hand with Esc, and
 * sends it through Post. It then reads choices[0].message.content from the response. Every failure
 * comes back as a null result with the reason in the out err string, not as a thrown exception.
 * Cut keeps raw-response excerpts in those messages to one line. Presets supplies base URL and
 * model pairs for a selection list.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ChanAlert.Data {
    /// <summary>
    /// 聊天接口的调用。
    ///
    /// 国内所有大厂的聊天接口在新平台上都是"这一种"格式(接口自称兼容它家):
    ///     POST {base}/chat/completions
    ///     Header: Authorization: Bearer &lt;API Key&gt;
    ///     Body  : {"model":"模型名","messages":[{"role":"system","content":"..."},
    ///                                            {"role":"user","content":"..."}],
    ///                                "temperature":0.3,"stream":false}
    /// 请求用 WebRequest 发送。
    /// </summary>
    public static class AiClient {
        /// <summary>
        /// One selectable endpoint: a display name, a base URL without the /chat/completions
        /// suffix, and a default model name.
        /// </summary>
        public class Preset {
            public string Name, BaseUrl, Model;
            public Preset(string n, string u, string m) { Name = n; BaseUrl = u; Model = m; }
        }

        /// <summary>
        /// 下拉菜单里的预置选项(都是"填好就能用"的那种)。模型名会过期,注册后到控制台复制一个最新的。
        /// </summary>
        public static readonly Preset[] Presets = new Preset[] {
            new Preset("豆包（火山方舟）", "https://ark.cn-beijing.volces.com/api/v3", "doubao-seed-1-6-250615"),
            new Preset("智谱 GLM（有免费模型）", "https://open.bigmodel.cn/api/paas/v4", "glm-4-flash"),
            new Preset("DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
            new Preset("通义千问（阿里云）", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-turbo")
        };

        /// <summary>
        /// 调一次聊天接口。失败/返回里没正文时 err 会写上原因, 返回 null。
        /// HTTP 错误时会把接口返回的错误正文带进 err。
        /// </summary>
        public static string Chat(string baseUrl, string apiKey, string model,
                                  string systemPrompt, string userPrompt, int timeoutSec, out string err) {
            err = "";
            // Each missing setting is reported on its own and stops before any network call; err
            // is cleared first, so a successful call leaves it empty.
            if (string.IsNullOrEmpty(baseUrl)) { err = "还没填接口地址"; return null; }
            if (string.IsNullOrEmpty(apiKey)) { err = "还没填 API Key"; return null; }
            if (string.IsNullOrEmpty(model)) { err = "还没填模型名"; return null; }

            // Trailing slashes are stripped before the suffix is added, so a base ending in /v3/
            // gives /v3/chat/completions; a URL already containing /chat/completions anywhere is
            // used as it is.
            string url = baseUrl.Trim();
            while (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
            if (url.IndexOf("/chat/completions") < 0) url += "/chat/completions";

            string body = BuildBody(model, systemPrompt, userPrompt);

            string raw;
            try {
                raw = Post(url, apiKey, body, timeoutSec);
            } catch (Exception e) {
                // An HTTP error with a body reaches here as Post's rewritten exception, so err
                // reads 请求失败: HTTP followed by the status code and up to 300 characters of the
                // server's text.
                err = "请求失败: " + e.Message;
                ChanAlert.Core.ErrLog.Note("AiClient.Chat", e);
                return null;
            }

            try {
                // 有些平台报错时仍然是 HTTP 200, 正文里带 "error" 字段
                if (raw.IndexOf("\"choices\"") < 0 && raw.IndexOf("\"error\"") >= 0) {
                    err = "接口报错: " + Cut(raw, 300); return null;
                }
                Js root = Js.Parse(raw);
                Js choices = root["choices"];
                if (!choices.IsArr || choices.Count == 0) {
                    err = "返回里没有 choices: " + Cut(raw, 300); return null;
                }
                // Only the first choice is read; when its content is empty, the reasoning_content
                // field of the same message is tried before giving up.
                string content = choices[0]["message"]["content"].AsString();
                if (string.IsNullOrEmpty(content)) {
                    // 有些推理模型把回答放在 reasoning_content
                    content = choices[0]["message"]["reasoning_content"].AsString();
                }
                if (string.IsNullOrEmpty(content)) {
                    err = "返回内容为空: " + Cut(raw, 300); return null;
                }
                return content.Trim();
            } catch (Exception e) {
                // Any exception while reading the parsed response ends here, and the message
                // carries the first 300 characters of the raw text.
                err = "解析返回失败: " + e.Message + "  原文: " + Cut(raw, 300);
                ChanAlert.Core.ErrLog.Note("AiClient.Parse", e);
                return null;
            }
        }

        private static string Post(string url, string apiKey, string body, int timeoutSec) {
            // Any exception from setting the process-wide protocol is swallowed so the request
            // still goes ahead.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Headers.Add("Authorization", "Bearer " + apiKey);
            req.UserAgent = "FenlaTix";
            // The timeout has a floor of 5 seconds and is used both for the whole request and for
            // stream reads: timeoutSec 2 gives 5000 ms, 30 gives 30000 ms.
            int ms = Math.Max(5, timeoutSec) * 1000;
            req.Timeout = ms;
            req.ReadWriteTimeout = ms;
            // A null Proxy makes the request skip any system proxy.
            try { req.Proxy = null; } catch { }

            // ContentLength is taken from the UTF-8 bytes, not from the string length, which
            // differ for Chinese text.
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }

            try {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) {
                    return sr.ReadToEnd();
                }
            } catch (WebException we) {
                // 把接口返回的错误正文带出来(比如 key 无效/模型名写错/额度用完会说清楚)
                if (we.Response != null) {
                    // Reading the error body is best effort; if it fails, detail stays empty and
                    // only the status code is reported.
                    string detail = "";
                    try {
                        using (Stream s = we.Response.GetResponseStream())
                        using (StreamReader sr = new StreamReader(s, Encoding.UTF8)) {
                            detail = sr.ReadToEnd();
                        }
                    } catch { }
                    string code = we.Response is HttpWebResponse ? ((int)((HttpWebResponse)we.Response).StatusCode).ToString() : "?";
                    throw new Exception("HTTP " + code + "  " + Cut(detail, 300));
                }
                // A WebException without a response, such as a timeout, goes up to Chat unchanged.
                throw;
            }
        }

        /// <summary>
        /// Example: model m, no system prompt and user hi give
        /// {"model":"m","messages":[{"role":"user","content":"hi"}],"temperature":0.3,"stream":false};
        /// a system message is added only when sys is non-empty.
        /// </summary>
        private static string BuildBody(string model, string sys, string user) {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"model\":\"").Append(Esc(model)).Append("\",");
            sb.Append("\"messages\":[");
            if (!string.IsNullOrEmpty(sys)) {
                sb.Append("{\"role\":\"system\",\"content\":\"").Append(Esc(sys)).Append("\"},");
            }
            sb.Append("{\"role\":\"user\",\"content\":\"").Append(Esc(user)).Append("\"}],");
            sb.Append("\"temperature\":0.3,\"stream\":false}");
            return sb.ToString();
        }

        /// <summary>把字符串转成 JSON 里可用的形式(转义引号/反斜杠/换行)</summary>
        public static string Esc(string s) {
            // Null and empty both give an empty string, so a null prompt is sent as empty content.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 32);
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string Cut(string s, int n) {
            if (s == null) return "";
            // Line breaks become spaces; past n characters the text is cut and ... is appended.
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }
    }
}
