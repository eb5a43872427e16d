/*
 * Plain data holders: BlockInfo describes a block file with its display name, member count and
 * full path, and ImportResult carries the codes, names, raw count and unresolved entries of an
 * import, along with its source and message.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ChanAlert.Data
{
    public class BlockInfo
    {
        public string File = "";
        public string Name = "";
        public int Count;
        public string FullPath = "";
        /// <summary>
        /// Falls back to the file name when Name is empty, so a block always has a label, and the
        /// file is repeated in brackets.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}只)  [{2}]",
                string.IsNullOrEmpty(Name) ? File : Name, Count, File);
        }
    }
    public class ImportResult
    {
        public List<string> Codes = new List<string>();
        public List<string> Names = new List<string>();
        public int RawCount;
        public List<string> Unresolved = new List<string>();
        public string Source = "";
        public string Message = "";
    }
}
