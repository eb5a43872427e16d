/*
 * Recolors the descendants of a WinForms control, and the rows of a ListView, for the current
 * Theme.Dark. It remembers each object's pre-dark colors so that a later switch to light can put
 * them back. In dark mode, Apply first records every descendant's colors in weak tables and only
 * then styles each one by type. In light mode, StyleOne and RefreshListRows restore recorded
 * colors where they exist and otherwise fall back to type defaults. EndApply discards the records,
 * but only while in light mode.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    public static class ThemeApplier
    {
        // Weak keys: a control, item or sub-item that is gone (a closed form, a refreshed row) is
        // not kept alive by its memo.
        private static ConditionalWeakTable<object, object> _memoBack = new ConditionalWeakTable<object, object>();
        private static ConditionalWeakTable<object, object> _memoFore = new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Records only in dark mode and only the first time for each key. Repeated dark passes
        /// therefore cannot overwrite the original light colors with already-darkened ones.
        /// </summary>
        private static void MemoSave(object key, Color back, Color fore)
        {
            if (key == null) return;
            if (!Theme.Dark) return;
            if (!_memoBack.TryGetValue(key, out _)) _memoBack.Add(key, back);
            if (!_memoFore.TryGetValue(key, out _)) _memoFore.Add(key, fore);
        }
        /// <summary>
        /// Acts only in light mode. It returns true whenever any record exists, even if the setter
        /// throws. A missing half arrives as Color.Empty, whose zero alpha makes every setter here
        /// skip it.
        /// </summary>
        private static bool MemoRestore(object key, Action<Color, Color> setter)
        {
            if (key == null) return false;
            if (Theme.Dark) return false;
            bool has1 = _memoBack.TryGetValue(key, out var b);
            bool has2 = _memoFore.TryGetValue(key, out var f);
            if (!has1 && !has2) return false;
            try
            {
                setter(has1 ? (Color)b : Color.Empty, has2 ? (Color)f : Color.Empty);
            }
            catch { }
            return true;
        }
        /// <summary>
        /// Replaces both tables instead of removing entries. While dark, it does nothing, so the
        /// records survive until the next light pass.
        /// </summary>
        public static void EndApply()
        {
            if (Theme.Dark) return;
            _memoBack = new ConditionalWeakTable<object, object>(); _memoFore = new ConditionalWeakTable<object, object>();
        }

        /// <summary>
        /// A surface counts as light only if it is opaque with every channel at 235 or above. For
        /// example, (240,240,244) qualifies, while (230,240,244) does not.
        /// </summary>
        private static bool IsLightSurface(Color c)
        {
            return c.A == 255 && c.R >= 235 && c.G >= 235 && c.B >= 235;
        }

        /// <summary>
        /// Only the root's descendants are recorded and styled, never the root itself.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null) return;
            try
            {
                if (Theme.Dark)
                    MemoWalk(root);
                PaintWalk(root);
            }
            catch (Exception ex) { ErrLog.Note("ThemeApplier.Apply", ex); }
        }

        /// <summary>
        /// This walk finishes before PaintWalk starts, so it captures colors from before any dark
        /// styling.
        /// </summary>
        private static void MemoWalk(Control root)
        {
            foreach (Control c in root.Controls)
            {
                MemoSave(c, c.BackColor, c.ForeColor);
                MemoWalk(c);
            }
        }

        private static void PaintWalk(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // An error on one control is logged, and the walk still goes on into that
                // control's children.
                try { StyleOne(c); }
                catch (Exception ex) { ErrLog.Note("ThemeApplier.StyleOne", ex); }
                PaintWalk(c);
            }
        }

        private static void StyleOne(Control c)
        {
            if (c == null) return;
            // In dark mode this always returns false, so the type defaults below apply. In light
            // mode, a restored control skips the defaults.
            bool wasMemo = MemoRestore(c, (b, f) =>
            {
                if (b.A != 0) c.BackColor = b;
                if (f.A != 0) c.ForeColor = f;
            });
            if (c is ListView lvTop)
            {
                if (!wasMemo)
                {
                    lvTop.BackColor = Theme.ListBg;
                    lvTop.ForeColor = Theme.ListFg;
                }
                return;
            }
            if (c is TabControl tcTop)
            {
                if (!wasMemo)
                {
                    tcTop.BackColor = Theme.FormBg;
                    tcTop.ForeColor = Theme.ListFg;
                }
                return;
            }
            // StatusStrip is tested before ToolStrip because it is also a ToolStrip and would
            // otherwise take the ToolStrip branch.
            if (c is StatusStrip ssTop)
            {
                if (!wasMemo)
                {
                    ssTop.BackColor = Theme.Dark ? Theme.DarkPanel : Color.FromArgb(240, 240, 244);
                    ssTop.ForeColor = Theme.ListFg;
                }
                // Strip items are restyled even after a restore, and they are never recorded.
                foreach (ToolStripItem it in ssTop.Items) StyleStripItem(it);
                return;
            }
            if (c is ToolStrip tsTop)
            {
                if (!wasMemo)
                {
                    tsTop.BackColor = Theme.Dark ? Theme.DarkPanel : Color.FromArgb(248, 248, 250);
                    tsTop.ForeColor = Theme.ListFg;
                }
                foreach (ToolStripItem it in tsTop.Items) StyleStripItem(it);
                return;
            }
            if (c is TextBox || c is ComboBox || c is ListBox || c is RichTextBox)
            {
                if (!wasMemo)
                {
                    c.BackColor = Theme.ListBg;
                    c.ForeColor = Theme.ListFg;
                }
                return;
            }
            // In dark mode, only light backgrounds become DarkBg. In light mode without a record,
            // only the foreground is adjusted and the background is left as it is.
            if (!wasMemo)
            {
                if (Theme.Dark)
                {
                    if (IsLightSurface(c.BackColor))
                        c.BackColor = Theme.DarkBg;
                    else if (c.BackColor == Color.White)
                        c.BackColor = Theme.DarkBg;
                }
                c.ForeColor = Theme.FixFg(c.ForeColor);
            }
        }

        /// <summary>
        /// Used for list rows that Apply never saw. In dark mode the restore does nothing and
        /// MemoSave records the current colors. In light mode MemoSave does nothing, so the
        /// restore-then-save order is safe either way.
        /// </summary>
        public static void RefreshListRows(ListView lv)
        {
            if (lv == null) return;
            try
            {
                bool lvMemo = MemoRestore(lv, (b, f) => { if (b.A != 0) lv.BackColor = b; if (f.A != 0) lv.ForeColor = f; });
                MemoSave(lv, lv.BackColor, lv.ForeColor);
                if (!lvMemo)
                {
                    lv.BackColor = Theme.ListBg;
                    lv.ForeColor = Theme.ListFg;
                }
                foreach (ListViewItem it in lv.Items)
                {
                    bool itMemo = MemoRestore(it, (b, f) =>
                    {
                        if (b.A != 0) it.BackColor = b;
                        if (f.A != 0) it.ForeColor = f;
                    });
                    MemoSave(it, it.BackColor, it.ForeColor);
                    // Only empty or named-White row backgrounds take the list color. Other row
                    // colors are kept.
                    if (it.BackColor == Color.Empty || it.BackColor == Color.White)
                        it.BackColor = Theme.ListBg;
                    it.ForeColor = Theme.FixFg(it.ForeColor);
                    foreach (ListViewItem.ListViewSubItem si in it.SubItems)
                    {
                        bool siMemo = MemoRestore(si, (b, f) =>
                        {
                            if (b.A != 0) si.BackColor = b;
                            if (f.A != 0) si.ForeColor = f;
                        });
                        MemoSave(si, si.BackColor, si.ForeColor);
                        // Light sub-item backgrounds go through FixBack. For example,
                        // (255,235,235) becomes DarkBuyBack in dark mode, while light shades it
                        // does not know stay as they are. In light mode, a leftover DarkBg turns
                        // back into White.
                        if (si.BackColor == Color.White || IsLightSurface(si.BackColor))
                            si.BackColor = Theme.FixBack(si.BackColor);
                        else if (!Theme.Dark && si.BackColor == Theme.DarkBg)
                            si.BackColor = Color.White;
                        si.ForeColor = Theme.FixFg(si.ForeColor);
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ThemeApplier.RefreshListRows", ex); }
        }

        /// <summary>
        /// Failures are ignored. In light mode buttons become transparent, and other item types
        /// keep their background.
        /// </summary>
        private static void StyleStripItem(ToolStripItem it)
        {
            try
            {
                if (it == null) return;
                it.ForeColor = Theme.ListFg;
                if (it is ToolStripButton tb)
                    tb.BackColor = Theme.Dark ? Theme.DarkPanel : Color.Transparent;
            }
            catch { }
        }
    }
}
