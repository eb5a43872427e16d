using System;
using System.IO;
using System.Text;

namespace ChanAlert.Core
{
    public static class ErrLog
    {
        static readonly object _lk=new object();
        static string _path;        // [EN]: Resolved log path, computed once and cached. 解析后的日志路径, 只计算一次并缓存。

        public static void Note(string where, System.Exception e)
        {
            // [EN]: A null exception is still logged with a placeholder text.
            if(e == null)
            {
                // A null exception is still logged, with a placeholder note.
                Note(where + "  （无异常对象）");
                return;
            }
            Note(where + "  [" + e.GetType().Name + "] " + e.Message);
        }

        public static void Note(string text)
        {
            try
            {
                lock(_lk)
                {
                    string line=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                                + text + "\r\n";
                    // [EN]: Caching the resolved path turns every log write
                    // from a folder lookup into a string comparison.
                    if(_path != null && Append(_path, line))return;
                    // The cached path failed, so the path is resolved again. If both paths fail,
                    // this line is dropped silently.
                    _path=null;
                    string preferred=PreferPath();
                    if(Append(preferred, line)) {_path=preferred;return;}
                    string fallback=Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,"error.log");
                    if(fallback!=preferred && Append(fallback,line))
                    {_path=fallback;return;}
                }
            }
            catch{}
        }
        static string PreferPath()
        {
            try
            {
                string d=Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),"FenlaTix");
                if(d != null && d.Length > 0)
                {
                    if(!Directory.Exists(d))Directory.CreateDirectory(d);
                    return Path.Combine(d,"error.log");
                }
            }
            catch{}
            // If the per-user folder cannot be used, the application directory is used instead.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                "error.log");
        }
        static bool Append(string path, string line)
        {
            try
            {
                try
                {
                    var fi=new FileInfo(path);
                    // A log over 2 MB is deleted before the write, so the file restarts instead of
                    // growing without limit.
                    if(fi.Exists && fi.Length > 2 * 1024 * 1024)File.Delete(path);
                }
                catch{}
                // UTF8Encoding(false) writes no byte-order mark, so appended lines never gain a
                // stray BOM.
                File.AppendAllText(path,line,new UTF8Encoding(false)); return true;
            }
            catch{return false;}
        }
    }
}
