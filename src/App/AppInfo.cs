// ============================================================================
// AppInfo.cs  ·  AppInfo 版本信息
// ----------------------------------------------------------------------------
//   AppInfo.ShortText/FullText/WindowTitle → 带版本的窗口标题
// ============================================================================

namespace ChanAlert.App
{
    public static partial class AppInfo
    {
        /// <summary>
        /// Builds the version strings as expression-bodied properties, so each read rebuilds them;
        /// WindowTitle embeds ShortText, so editing ShortText also changes the window title.
        /// </summary>
        public static string ShortText => "v2.5.100  ·  2026-11-02" +
            (string.IsNullOrEmpty("") ? "" : "  ·  ");
        public static string FullText => "天枢量化  v2.5.100  (2026-11-02)" +
            (string.IsNullOrEmpty("") ? "" : "  ·  ");
        /// <summary>
        /// The trailing spaces in the title literal are the only gap between the title text and
        /// ShortText.
        /// </summary>
        public static string WindowTitle => "天枢量化 · 缠论监控终端   " + ShortText;
    }
}
