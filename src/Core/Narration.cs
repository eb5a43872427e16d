/*
 * Holds an explanation made of a title, key/value rows and paragraphs, and FullText lays it out as
 * plain text. The layout is the title, an optional stamp and headline, a numbers section with one
 * indented row each, then an explanation section with a blank line after every paragraph.
 */
using System.Collections.Generic;
using System.Text;

namespace ChanAlert.Core
{
    /// <summary>
    /// One row of the numbers section; FullText appends Note after four spaces only when it is
    /// non-empty.
    /// </summary>
    public class NarRow
    {
        public string Key = "";
        public string Val = "";
        public string Note = "";

        public NarRow()
        {
        }

        public NarRow(string k, string v)
        {
            Key = k;
            Val = v;
        }

        public NarRow(string k, string v, string n)
        {
            Key = k;
            Val = v;
            Note = n;
        }
    }

    public class Narration
    {
        public string Title = "";
        public string Stamp = "";
        public string Headline = "";
        public List<NarRow> Rows = new List<NarRow>();
        public List<string> Paragraphs = new List<string>();
        public string AdviceTitle = "";
        public string AdviceOneLine = "";
        /// <summary>
        /// FullText does not print the advice fields; the level starts at -1.
        /// </summary>
        public int AdviceLevel = -1;

        public Narration()
        {
        }

        /// <summary>
        /// Empty Stamp and Headline are skipped, but both section headers are always written, even
        /// when Rows or Paragraphs are empty.
        /// </summary>
        public string FullText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Title);
            if (Stamp.Length > 0)
                sb.AppendLine(Stamp);
            sb.AppendLine();
            if (Headline.Length > 0)
            {
                sb.AppendLine(Headline);
                sb.AppendLine();
            }
            sb.AppendLine("── 数值 ──");
            for (int i = 0; i < Rows.Count; i++)
            {
                NarRow row = Rows[i];
                sb.Append("  ").Append(row.Key).Append(": ").Append(row.Val);
                if (row.Note.Length > 0)
                    sb.Append("    ").Append(row.Note);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("── 讲解 ──");
            for (int i = 0; i < Paragraphs.Count; i++)
            {
                sb.AppendLine(Paragraphs[i]);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
