using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    internal static class ListSort
    {
        private sealed class St
        {
            public ColumnHeader Hdr;                 // 当前排序列（用对象而非下标做键，插入新列不会跟着错位）
            public bool Asc = true;
            public Dictionary<ColumnHeader, int> Sub = new Dictionary<ColumnHeader, int>(); // 列头 → 子项下标
            public Dictionary<ColumnHeader, int> Mode = new Dictionary<ColumnHeader, int>(); // 列头 → 0文本 1数值 2日期
        }
        private static readonly Dictionary<ListView, St> _map = new Dictionary<ListView, St>();
        private static readonly List<ListView> _hooked = new List<ListView>();
        private static readonly Dictionary<ListView, List<string>> _order = new Dictionary<ListView, List<string>>();

        private static St Get(ListView lv)
        {
            St st;
            if (!_map.TryGetValue(lv, out st)) { st = new St(); _map[lv] = st; }
            return st;
        }

        public static void Attach(ListView lv)
        {
            Attach(lv, -1, true);
        }   // 开启排序但保持当前顺序，后续点击表头才排序（含可拖动列序）

        public static bool AutoFollow = false;

        public static void Attach(ListView lv, int col, bool asc)
        {
            if (lv == null) return;
            try
            {
                St s = Get(lv);
                RememberColumns(lv, s);
                lv.AllowColumnReorder = true;          // 表头可拖动调顺序
                // The click handler is subscribed only once per list, even if Attach runs
                // repeatedly.
                if (!_hooked.Contains(lv)) { lv.ColumnClick += OnClick; _hooked.Add(lv); }
                // 有排序场景都开双缓冲——列排序/插入会重排项，未双缓冲时闪烁
                try { Ui.DoubleBuffer(lv); } catch {}
                // An out-of-range column only enables sorting and leaves the current order as it
                // is.
                if (col >= 0 && col < lv.Columns.Count) { s.Hdr = lv.Columns[col]; s.Asc = asc; Apply(lv, s); }
            }
            catch (Exception ex) { ErrLog.Note("ListSort.Attach", ex); }
        }

        // 列集合中的下标 → 子项下标（同时记在列头 Tag 上）
        private static void RememberColumns(ListView lv, St s)
        {
            s.Sub.Clear();
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                ColumnHeader ch = lv.Columns[i];
                s.Sub[ch] = i;
                ch.Tag = i;
            }
        }

        private static void OnClick(object sender, ColumnClickEventArgs e)
        {
            ListView lv = sender as ListView; if (lv == null) return;
            try
            {
                St s = Get(lv);
                ColumnHeader h = e.Column >= 0 && e.Column < lv.Columns.Count ? lv.Columns[e.Column] : null;
                if (h == null) return;
                // The column map is rebuilt when columns were added or removed, or a header has no
                // index tag yet.
                if (s.Sub.Count != lv.Columns.Count || !(h.Tag is int)) RememberColumns(lv, s);
                // 再点同一列 = 倒序；否则该列升序
                if (ReferenceEquals(s.Hdr, h)) s.Asc = !s.Asc; else { s.Hdr = h; s.Asc = true; }
                Apply(lv, s);
            }
            catch (Exception ex) { ErrLog.Note("ListSort.OnClick", ex); }
        }

        public static bool HasSort(ListView lv)
        {
            St s;
            return lv != null && _map.TryGetValue(lv, out s) && s.Hdr != null;
        }

        public static void Reapply(ListView lv)
        {
            if (lv == null) return;
            try
            {
                St s;
                if (!_map.TryGetValue(lv, out s) || s.Hdr == null) return;
                // With AutoFollow on, every refresh sorts again. Otherwise the previous order is
                // kept and new rows are appended.
                if (AutoFollow) Apply(lv, s);
                else RestoreOrder(lv, s);            // 无排序跟随：刷新后保持上次顺序
            }
            catch (Exception ex) { ErrLog.Note("ListSort.Reapply", ex); }
        }
        public static void LiveTouch(ListView lv)
        {
            if (lv == null) return;
            // With AutoFollow off, live updates leave the row order alone.
            if (!AutoFollow) return;
            Reapply(lv);
        }

        // 代码方式指定排序列升/降排：等价于表头点击（无接管则先接管）
        public static void SortBy(ListView lv, int col, bool asc)
        {
            if (lv == null || col < 0 || col >= lv.Columns.Count) return;
            try
            {
                St s = Get(lv);
                if (s.Sub.Count != lv.Columns.Count || !(lv.Columns[col].Tag is int)) RememberColumns(lv, s);
                s.Hdr = lv.Columns[col]; s.Asc = asc; Apply(lv, s);
            }
            catch (Exception ex) { ErrLog.Note("ListSort.SortBy", ex); }
        }

        // 关掉排序（保留列序设置仍可拖列）
        public static void Reset(ListView lv)
        {
            if (lv == null) return;
            St s;
            // The cached modes and column map are cleared, so the next sort detects each column's
            // type again.
            if (_map.TryGetValue(lv, out s)) { s.Hdr = null; s.Mode.Clear(); s.Sub.Clear(); }
            try { Mark(lv, null); } catch {}
        }

        // 有排序状态就按表头顺序插入到正确位置；否则头插（默认最近的在最上面）
        public static void Insert(ListView lv, ListViewItem it)
        {
            if (lv == null || it == null) return;
            St s;
            if (!_map.TryGetValue(lv, out s) || s.Hdr == null)
            {
                // Without an active sort, new items go on top, newest first.
                lv.Items.Insert(0, it);                // 无表头排序：头插
                return;
            }
            try
            {
                // 先 Items.Add(末尾)，再 Apply 按当前排序列重排，自然落到正确位置。
                lv.Items.Add(it);
                Apply(lv, s);
            }
            catch (Exception ex) { ErrLog.Note("ListSort.Insert", ex); }
        }

        // 当下顺序快照：行键 = Tag(Row).Code，退化为 Tag.ToString() → 位置
        private static void SaveOrder(ListView lv)
        {
            try
            {
                List<string> l = new List<string>(lv.Items.Count);
                for (int i = 0; i < lv.Items.Count; i++) { l.Add(RowKey(lv.Items[i], i)); }
                _order[lv] = l;   // 按 ListView 保存，避免多列表共用静态字典覆盖
            }
            catch { }
        }

        // 无排序跟随：刷新后按上次顺序重排（新增项追加末尾，保持稳定）
        private static void RestoreOrder(ListView lv, St s)
        {
            List<string> last;
            // Without a snapshot there is no previous order to keep, so a plain column sort is
            // used.
            if (!_order.TryGetValue(lv, out last) || last.Count == 0) { Apply(lv, s); return; }
            Dictionary<string, int> rank = new Dictionary<string, int>();
            // The first occurrence of a duplicate row key wins its rank. Later rows with the same
            // key take the same rank and are ordered by current position.
            for (int i = 0; i < last.Count; i++) if (!rank.ContainsKey(last[i])) rank[last[i]] = i;
            int matched = 0;
            for (int i = 0; i < lv.Items.Count; i++)
            {
                if (rank.ContainsKey(RowKey(lv.Items[i], i))) matched++;
            }
            // If fewer than half of the current rows match the snapshot, for example 3 of 10, the
            // list is treated as new content and sorted by column instead of by the old order.
            if (lv.Items.Count == 0 || matched * 2 < lv.Items.Count) { Apply(lv, s); return; }   // 界面新换面/换源：别套旧顺序，直接排元数据
            // Sorting first means rows without a rank end up, among themselves, in the current
            // column order.
            Apply(lv, s);                                        // 先按当前排序列排一遍
            // 再把各项按上次顺序刷回去（新增项会排到末尾）——滚动位置用“首个可见项”而非像素偏移：
            // 内容长度变化后像素 TopIndex 会漂移
            int n = lv.Items.Count;
            ListViewItem[] arr = new ListViewItem[n];
            int[] rk = new int[n];
            // This rank comes from the key at the post-Apply index. A "#index" fallback key
            // therefore follows position, not the row.
            for (int i = 0; i < n; i++) { arr[i] = lv.Items[i]; rk[i] = rank.TryGetValue(RowKey(arr[i], i), out int r) ? r : int.MaxValue; }
            int[] idx = new int[n];
            for (int i = 0; i < n; i++) idx[i] = i;
            // Rows missing from the snapshot get int.MaxValue and sink to the end. Equal ranks
            // keep their current relative order, so the result is stable.
            Array.Sort(idx, delegate (int a, int b) { return rk[a] == rk[b] ? a.CompareTo(b) : rk[a].CompareTo(rk[b]); });
            ListViewItem topIt = null; int topIdx = -1;
            try { topIt = lv.TopItem; topIdx = topIt == null ? -1 : topIt.Index; } catch { }
            bool same = true;
            for (int i = 0; i < n; i++) if (idx[i] != i) { same = false; break; }
            if (!same)
            {
                lv.BeginUpdate();
                try
                {
                    ListViewItem[] r2 = new ListViewItem[n];
                    for (int i = 0; i < n; i++) r2[i] = arr[idx[i]];
                    lv.Items.Clear();
                    lv.Items.AddRange(r2);
                }
                finally { lv.EndUpdate(); }
                RestoreTop(lv, topIt, topIdx);
            }
            // The rebuilt order becomes the snapshot for the next refresh.
            SaveOrder(lv);                                       // 刷新后即此刻顺序
            // The arrow is written again here, so a periodic refresh does not remove it.
            Mark(lv, s.Hdr, s.Asc);                              // 表头箭头保持：避免周期刷新把 ↑↓ 冲掉
        }

        // 滚动位置钉住同一行：优先按引用（行对象常驻），退化到原下标
        private static void RestoreTop(ListView lv, ListViewItem topIt, int topIdx)
        {
            if (lv == null) return;
            if (topIt != null)
            {
                try
                {
                    // The cached top item is reused only if it still belongs to this list.
                    // Otherwise the old index is used.
                    if (ReferenceEquals(topIt.ListView, lv)) { lv.TopItem = topIt; return; }
                }
                catch { }
            }
            if (topIdx >= 0 && topIdx < lv.Items.Count)
            {
                try { lv.TopItem = lv.Items[topIdx]; } catch { }
            }
        }

        private static int SubIndexOf(ListView lv, St s, ColumnHeader hdr, int fallback)
        {
            // The index in the header's Tag has priority over the Sub map. The column's display
            // index is the last fallback.
            if (hdr != null && hdr.Tag is int) return (int)hdr.Tag;
            int i;
            if (hdr != null && s.Sub.TryGetValue(hdr, out i)) return i;
            return fallback;
        }

        private sealed class SortKeys
        {
            // 升序开关、计量、文本副本
            public string[] txt; public string[] key;
            public bool asc;
            public double[] num; public bool[] okNum;
            public DateTime[] dt; public bool[] okDt;
            public int CompareNumbers(int a, int b)
            {
                                                                 // 数值列：非数值/空始终落底部，
                                                                 // 不因升序/降序而跑到顶
                if (okNum[a] != okNum[b]) return okNum[a] ? -1 : 1;   // 只有一边是数字 → 数字排前
                if (!okNum[a]) return Tie(a, b, key);            // 两边都是非数值 → 稳定回落
                int c = num[a].CompareTo(num[b]);
                // Only the value comparison is flipped for descending. The row-key tie-break stays
                // ascending, so equal values keep a fixed order across refreshes.
                return c == 0 ? Tie(a, b, key) : (asc ? c : -c);
            }
            public int CompareDates(int a, int b)
            {
                if (okDt[a] != okDt[b]) return okDt[a] ? -1 : 1;
                if (!okDt[a]) return Tie(a, b, key);
                int c = dt[a].CompareTo(dt[b]);
                return c == 0 ? Tie(a, b, key) : (asc ? c : -c);
            }
        }
        private sealed class TextOrder
        {
            public SortKeys Keys;
            public CompareInfo ci;
            public int Compare(int a, int b)
            {
                int c = ci.Compare(Keys.txt[a], Keys.txt[b], CompareOptions.None);
                return c == 0 ? Tie(a, b, Keys.key) : (Keys.asc ? c : -c);
            }
        }

        // 跟排序次序无关的稳定键（Tag=Row 时用 Code），用于对齐刷新前后的同行项
        private static string RowKey(ListViewItem item, int index)
        {
            BandAlert.Row r = item.Tag as BandAlert.Row; if (r != null) return r.Code;
            // Rows without a Tag get a key based on their position, which does not follow the row
            // through a reorder.
            return item.Tag != null ? item.Tag.ToString() : ("#" + index);
        }

        // 相同排序键：用行键做 tie-breaker，避免刷新后等值行换位置
        private static int Tie(int a, int b, string[] key)
        {
            int c = string.CompareOrdinal(key[a], key[b]);
            // Ordinal comparison of row keys makes the result independent of culture. The index is
            // the last resort when keys are equal too.
            return c != 0 ? c : a.CompareTo(b);
        }

        // 资金流专用列表只有金额列，即使筛选后无正数也不能降级成文本排序。
        private static int CalcMode(ColumnHeader hdr, string[] txt, int n)
        {
            // Columns whose Name starts with this prefix are always numeric, whatever the cell
            // contents, so filtering cannot switch them to text.
            if (hdr != null && hdr.Name.StartsWith("FundWatchAmount", StringComparison.Ordinal)) return 1;
            if (n <= 0) return 0;
            string h = hdr != null ? hdr.Text ?? "" : "";
            bool isDate = IsDateHeader(h);
            int nonBlank = 0, numc = 0, datec = 0;
            for (int i = 0; i < n; i++)
            {
                if (IsBlank(txt[i])) continue;
                nonBlank++;
                double dv; if (TryNum(txt[i], out dv)) numc++;
                if (isDate) { DateTime dd; if (TryDate(txt[i], out dd)) datec++; }
            }
            if (nonBlank == 0) return 0;
            // Integer cross-multiplication checks "at least two thirds" without division. For
            // example, 4 dates out of 6 non-blank gives 12 >= 12, so the column sorts as dates.
            if (isDate && datec * 3 >= nonBlank * 2) return 2;        // 日期列：日期值 ≥ 2/3 非空才按日期排
            // The date rule is tested first, so a date-header column that qualifies as both is
            // sorted by date.
            if (numc * 3 >= nonBlank * 2 && numc > 0) return 1;      // 数值列：数字值 ≥ 2/3 非空才按数值排
            return 0;
        }
        private static bool IsBlank(string t)
        {
            if (t == null) return true;
            string u = t.Trim();
            return u.Length == 0 || u == "-" || u == "—" || u == "–" || u == "…" || u == "..." || u == "?" || u == "待取" || u == "—";   // 待取占位文本亦视为空
        }
        private static void Apply(ListView lv, St s)
        {
            if (s == null || s.Hdr == null) return;
            // Sub-item 0 is the item text itself, so the first column sorts by the item's Text.
            int sub = SubIndexOf(lv, s, s.Hdr, s.Hdr.Index);   // 0=项本身，1..=子项下标
            if (sub < 0) return;
            if (lv.Items.Count > 1) SortItems(lv, s, s.Hdr, sub, s.Asc);
            Mark(lv, s.Hdr, s.Asc);
            SaveOrder(lv);   // 排序等于重排列表：把新顺序记为快照，保证“排序＋无跟随刷新”稳定
        }

        // 排序：对下标数组排序后整体重填列表，而非 ListView.Sort()
        private static void SortItems(ListView lv, St s, ColumnHeader hdr, int sub, bool asc)
        {
            int n = lv.Items.Count;
            if (n < 2) return;
            ListViewItem[] arr = new ListViewItem[n];
            SortKeys q = new SortKeys();
            q.txt = new string[n]; q.key = new string[n];
            for (int i = 0; i < n; i++)
            {
                arr[i] = lv.Items[i];
                q.txt[i] = sub < arr[i].SubItems.Count ? arr[i].SubItems[sub].Text : "";
                q.key[i] = RowKey(arr[i], i);
            }
            int mode;
            // The mode is computed once per header and cached in Mode. Later sorts reuse it even
            // if the cell contents change, until Reset clears it.
            if (s == null || hdr == null || !s.Mode.TryGetValue(hdr, out mode))
            {
                mode = CalcMode(hdr, q.txt, n);
                if (s != null && hdr != null) s.Mode[hdr] = mode;
            }
            q.num = new double[n]; q.okNum = new bool[n];
            if (mode == 1) for (int i = 0; i < n; i++) q.okNum[i] = TryNum(q.txt[i], out q.num[i]);
            q.dt = new DateTime[n]; q.okDt = new bool[n];
            if (mode == 2) for (int i = 0; i < n; i++) q.okDt[i] = TryDate(q.txt[i], out q.dt[i]);
            int[] ord = new int[n];
            for (int i = 0; i < n; i++) ord[i] = i;
            q.asc = asc;
            if (mode == 1)
            {
                Array.Sort(ord, q.CompareNumbers);
            }
            else if (mode == 2)
            {
                Array.Sort(ord, q.CompareDates);
            }
            else
            {
                TextOrder textOrder = new TextOrder(); textOrder.Keys = q; textOrder.ci = CultureInfo.GetCultureInfo("zh-CN").CompareInfo;
                Array.Sort(ord, textOrder.Compare);
            }
            bool same = true;
            for (int i = 0; i < n; i++) if (ord[i] != i) { same = false; break; }
            // When the order is already correct, the list is not rebuilt, which avoids flicker and
            // keeps the selection untouched.
            if (same) return;

            // 记住选中项 / 焦点 / 可视区起点，重排后按引用恢复
            List<ListViewItem> sel = new List<ListViewItem>();
            // Selection and focus are captured before Items.Clear, which drops them, and are
            // reapplied to the same item objects afterwards.
            for (int i = 0; i < lv.SelectedItems.Count; i++) sel.Add(lv.SelectedItems[i]);
            ListViewItem focus = lv.FocusedItem;
            ListViewItem topIt = null; int topIdx = -1;
            try { topIt = lv.TopItem; topIdx = topIt == null ? -1 : topIt.Index; } catch { }

            lv.BeginUpdate();
            try
            {
                ListViewItem[] newArr = new ListViewItem[n];
                for (int i = 0; i < n; i++) newArr[i] = arr[ord[i]];
                lv.Items.Clear();
                lv.Items.AddRange(newArr);
            }
            finally { lv.EndUpdate(); }

            // Each restore step is guarded on its own, so one failure does not stop the rest.
            for (int i = 0; i < sel.Count; i++) { try { sel[i].Selected = true; } catch { } }
            if (focus != null) { try { focus.Focused = true; } catch { } }
            RestoreTop(lv, topIt, topIdx);
        }

        private static bool IsDateHeader(string h)
        {
            if (string.IsNullOrEmpty(h)) return false;
            return h.IndexOf("日") >= 0 || h.IndexOf("日期") >= 0 || h.IndexOf("时间") >= 0;
        }
        // 解析数值文本。无法解析则 ok=false，排序侧把它们一律沉底：
        // 不能当 0——"+0.09" 是一天里已走过的点，按 0 会跑到"—"（未来占位）之前、降序时挡在尾巴后面
        private static bool TryNum(string t, out double v)
        {
            v = 0;
            if (t == null) return false;
            string s = t.Trim();
            // 占位态：去掉后缀按底层比较，否则不会按涨跌/确认排序
            if (s.EndsWith(" · 待定", StringComparison.Ordinal)) s = s.Substring(0, s.Length - " · 待定".Length);
            if (s.Length == 0) return false;
            if (s == "-" || s == "—" || s == "–" || s == "…" || s == "...") return false;
            // Unit suffixes and separators are stripped before parsing. For example, "1,234.5手"
            // becomes 1234.5.
            s = s.Replace("%", "").Replace(",", "").Replace(" ", "").Replace("根", "").Replace("倍", "").Replace("手", "");   // '倍'=量倍比后缀，'手'=均价筹码 单位，须剔除否则 "1.23倍"/"12.00手" 解析失败
            if (s.Length == 0) return false;
            // Only a leading '+' is accepted. After that, any remaining '+' marks the cell as
            // non-numeric.
            if (s[0] == '+') s = s.Substring(1);
            if (s.IndexOf('+') >= 0) return false;          // 中间出现 '+'（"a+b"）视为复合/非法，沉底
            double mul = 1;
            // The length check keeps a lone "亿" or "万" from being reduced to an empty string.
            if (s.Length > 1)
            {
                char last = s[s.Length - 1];
                // Scale suffixes multiply the value, e.g. "3.5亿" gives 350000000 and "12万" gives
                // 120000.
                if (last == '亿') { mul = 1e8; s = s.Substring(0, s.Length - 1); }
                else if (last == '万') { mul = 1e4; s = s.Substring(0, s.Length - 1); }
                else if (last == '元') { s = s.Substring(0, s.Length - 1); }   // 金额后缀"元"（亿/万/元都剥掉数字才能解析，否则该列一律沉底排不动）
            }
            if (s.Length == 0) return false;
            double x;
            // Invariant culture means '.' is always the decimal separator, whatever the machine
            // locale.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
            v = x * mul;
            return true;
        }
        // 解析绝对日期（yyyy-MM-dd HH:mm:ss / yyyy-MM-dd）
        private static bool TryDate(string t, out DateTime v)
        {
            v = DateTime.MinValue;
            if (t == null) return false;
            string s = t.Trim();
            if (s.Length == 0 || s == "-" || s == "—" || s == "…") return false;
            // Parsing uses invariant culture, so the result does not depend on the user's regional
            // date settings.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out v);
        }
        // 箭头：写在表头文本末尾（Unicode ↑↓），刷新前先清掉旧箭头
        private static void Mark(ListView lv, ColumnHeader sortHdr)
        {
            Mark(lv, sortHdr, true);
        }
        private static void Mark(ListView lv, ColumnHeader sortHdr, bool asc)
        {
            if (lv == null) return;
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                string t = lv.Columns[i].Text ?? "";
                // 清尾：以 ↑ / ↓ 结尾时先剥一层，否则刷新后箭头会叠加
                if (t.EndsWith(" ↑") || t.EndsWith(" ↓")) t = t.Substring(0, t.Length - 2);
                if (sortHdr != null && ReferenceEquals(lv.Columns[i], sortHdr))
                    t = t + (asc ? " ↑" : " ↓");
                // The header text is assigned only when it changes, which avoids needless header
                // redraws.
                if (lv.Columns[i].Text != t) lv.Columns[i].Text = t;
            }
        }
        public static string CellByHeader(ListView lv, ListViewItem it, string keyword)
        {
            if (lv == null || it == null || string.IsNullOrEmpty(keyword)) return "";
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                string t = lv.Columns[i].Text;
                // Matching is by prefix, so a header with an arrow suffix still matches. The first
                // matching column wins.
                if (t == null || !t.StartsWith(keyword)) continue;
                int idx = i;
                object tg = lv.Columns[i].Tag;
                // The sub-item index stored in Tag is used instead of the display position, in
                // case columns have been reordered.
                if (tg is int) idx = (int)tg;
                if (idx >= 0 && idx < it.SubItems.Count) return it.SubItems[idx].Text;
            }
            return "";
        }
    }
    internal sealed class ListViewport : IDisposable
    {
        // 排序可能把行重排到别的下标：按键找回原先的首个可见项；
        // 找不到时才退回旧下标。
        // 每行取键用的行键（例：以行的内容标识定位）———— 行重排后仍能找回这行

        private readonly System.Collections.Generic.HashSet<string> selected = new System.Collections.Generic.HashSet<string>();
        private readonly string topKey, focusKey;
        private readonly int topIndex;
        private readonly int topY, horizontal;
        private readonly ListView list;
        private readonly System.Func<ListViewItem, string> key;
        private readonly bool valid;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetScrollPos(IntPtr window, int bar);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int msg, IntPtr w, IntPtr l);

        /// <summary>抓取当前视口：TopItem 像素纵偏、横向滚动、当前选中与焦点；
        /// 之后重排列表即可回放。句柄未建立 / 空表 / 取不到 TopItem 时整体放弃（valid=false），由调用方退化为原行为。</summary>
        internal ListViewport(ListView list, System.Func<ListViewItem, string> key)
        {
            this.list = list; this.key = key;
            // The capture is skipped on a disposed list, one without a handle, or an empty list.
            // In that case valid stays false and Dispose does nothing.
            if (list == null || list.IsDisposed || !list.IsHandleCreated || list.Items.Count == 0) return;
            ListViewItem top = list.TopItem; if (top == null) return;
            this.topKey = key(top); this.topIndex = top.Index;
            this.topY = top.Bounds.Top;
            this.horizontal = GetScrollPos(list.Handle, 0);
            foreach (ListViewItem it in list.SelectedItems) this.selected.Add(key(it));
            if (list.FocusedItem != null) this.focusKey = key(list.FocusedItem);
            valid = true;
        }

        /// <summary>按键回放：用同一取键函数重算每行的键，恢复选中态、焦点、TopItem 与滚动位置。</summary>
        public void Dispose()
        {
            // If the list became empty or lost its handle in the meantime, nothing is replayed.
            if (!valid || list.IsDisposed || !list.IsHandleCreated || list.Items.Count == 0) return;
            ListViewItem topEntry = null, focusEntry = null;
            foreach (ListViewItem it in list.Items)
            {
                string k = key(it);
                if (k == topKey) topEntry = it;
                if (k == focusKey) focusEntry = it;
                bool shouldSelect = selected.Contains(k);
                // Rows not in the saved set are deselected, so the selection matches exactly what
                // was captured.
                if (it.Selected != shouldSelect) it.Selected = shouldSelect;          // 只修变化项，避免无谓重绘
            }
            if (focusEntry != null && !focusEntry.Focused) focusEntry.Focused = true;
            // 滚动位置回放：主参照是"首个可见项"（按键找回来的行）——
            // 排序后项位置变了但内容相同，像素偏移会偷偷指向别的行（次参照是原下标，
            // 那一行被筛掉时仍大致顶在原位置）
            if (topEntry == null) topEntry = list.Items[System.Math.Min(topIndex, list.Items.Count - 1)];
            if (!ReferenceEquals(list.TopItem, topEntry)) list.TopItem = topEntry;
            // Setting TopItem only brings the row into view. The pixel difference from the
            // captured Bounds.Top is what puts the row back at the same height, e.g. captured 40
            // and now 18 gives deltaY -22.
            int deltaY = topEntry.Bounds.Top - topY;
            // Horizontal delta is the old position minus the current one, e.g. saved 120 and now 0
            // gives deltaX 120, so scrolling moves right by the lost amount.
            int deltaX = horizontal - GetScrollPos(list.Handle, 0);
            // The message is sent only when a horizontal or vertical offset is left over, so an
            // unchanged viewport costs no extra scroll.
            if (deltaX != 0 || deltaY != 0) SendMessage(list.Handle, 0x1014, (IntPtr)deltaX, (IntPtr)deltaY);
        }

        /// <summary>默认按Row.Code键行</summary>
        internal static string Key(ListViewItem item)
        {
            BandAlert.Row r = item.Tag as BandAlert.Row;
            if (r != null) return r.Code;
            // The key falls back from Row.Code to Name, then Tag text, then the item text. Rows
            // with the same fallback value cannot be told apart.
            if (!string.IsNullOrEmpty(item.Name)) return item.Name;
            if (item.Tag != null) return item.Tag.ToString();
            return item.Text;
        }
    }
}
