using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App {
    public partial class ScanPanel : UserControl {
        /// <summary>当前激活标签页上的表。</summary>
        private ListView ActiveTable() {
            // The first active tab in this order wins; null is returned when none is active, and
            // callers treat that as an empty page.
            if (_chanSelect != null && IsTabActive(_chanSelect)) return _chanSelect.Table;
            if (_mainList != null && IsTabActive(_mainList)) return _mainList;
            if (_secondList != null && IsTabActive(_secondList)) return _secondList;
            if (_lvTail != null && IsTabActive(_lvTail)) return _lvTail;
            if (_lvLadder != null && IsTabActive(_lvLadder)) return _lvLadder;
            if (_lvPick != null && IsTabActive(_lvPick)) return _lvPick;
            if (_lvCp != null && IsTabActive(_lvCp)) return _lvCp;
            if (_lvSu != null && IsTabActive(_lvSu)) return _lvSu;
            if (_lvWs != null && IsTabActive(_lvWs)) return _lvWs;
            if (_lvMa108 != null && IsTabActive(_lvMa108)) return _lvMa108;
            if (_lvDip != null && IsTabActive(_lvDip)) return _lvDip;
            if (_lvPt != null && IsTabActive(_lvPt)) return _lvPt;
            return null;
        }

        private void AddAllToWatch() {
            AddAllToWatch(ActiveTable());
        }

        /// <summary>把这一页的票追加进通达信自选股 (zxg.blk)。</summary>
        private void AddAllToTdxZxg(ListView lv) {
            try {
                if (lv == null || lv.Items.Count == 0) {
                    _status.Text = "当前这页没有票 —— 先跑一次选股。";
                    MessageBox.Show(this, "这一页还没有票。\n\n先点【扫描买点】跑一轮，出了票再来点这个按钮。", "添加到通达信自选", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // With no config, dir is empty, which starts the search below.
                string dir = _cfg == null ? "" : (_cfg.TdxDir ?? "").Trim();
                if (dir.Length == 0 || !Directory.Exists(dir)) {
                    try {
                        List<string> dirs = TdxImport.FindTdxDirs(25);
                        if (dirs != null && dirs.Count > 0) {
                            // 多个安装目录时，取自选股文件最新、其次票数最多的那个
                            string best = null;
                            DateTime bestTime = DateTime.MinValue;
                            int bestCount = -1;
                            Encoding gbk = Encoding.GetEncoding("GBK");
                            for (int i = 0; i < dirs.Count; i++) {
                                string zxg = TdxBlockWriter.ZxgPath(dirs[i]);
                                if (!File.Exists(zxg)) continue;
                                DateTime time = DateTime.MinValue;
                                int count = 0;
                                try {
                                    time = File.GetLastWriteTime(zxg);
                                    foreach (string line in File.ReadAllLines(zxg, gbk)) {
                                        if (line.Trim().Length > 0) count++;
                                    }
                                } catch {
                                    continue;
                                }
                                // Picks the newest file; when the write times are equal, it picks
                                // the file with more non-blank lines. Unreadable files are skipped
                                // entirely.
                                if (best == null || time > bestTime || (time == bestTime && count > bestCount)) {
                                    best = dirs[i];
                                    bestTime = time;
                                    bestCount = count;
                                }
                            }
                            // If no directory has a favourites file, the first one found is used.
                            if (best == null) best = dirs[0];
                            dir = best;
                            if (_cfg != null) {
                                // The chosen directory is saved, so later clicks skip the search.
                                _cfg.TdxDir = best;
                                _cfg.Save();
                            }
                        }
                    } catch (Exception ex) {
                        ErrLog.Note("ScanPanel.AddAllToTdxZxg.FindDir", ex);
                    }
                }
                // The search can find nothing or fail, so the directory is checked again.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                    MessageBox.Show(this, "还没告诉我去哪儿写通达信自选股。\n\n请先到【设置 → 通达信联动】里选一次【通达信安装目录】\n（就是里面能看到 T0002 文件夹的那一层），再回来点这个按钮。", "找不到通达信目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string blockDir = TdxBlockWriter.BlockNewDir(dir);
                if (!Directory.Exists(blockDir)) {
                    MessageBox.Show(this, "这个目录里没有 T0002\\blocknew：\n" + dir + "\n\n可能选错了那一层。要选【里面能看到 T0002 文件夹】的目录。", "目录不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                List<string> codes = new List<string>();
                foreach (ListViewItem it in lv.Items) {
                    string code = it.Tag as string;
                    // Codes keep table order and duplicates are dropped; rows without a string Tag
                    // are ignored.
                    if (!string.IsNullOrEmpty(code) && !codes.Contains(code)) codes.Add(code);
                }
                if (codes.Count == 0) {
                    _status.Text = "这页的票没有可识别的代码。";
                    MessageBox.Show(this, "这一页的票没能取出代码，写不了。\n换一页表，或者重新扫一轮。", "添加到通达信自选", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string zxgPath = TdxBlockWriter.ZxgPath(dir);
                // This count is shown only in the prompt; if the read fails it stays 0.
                int existing = 0;
                try {
                    if (File.Exists(zxgPath)) {
                        foreach (string line in File.ReadAllLines(zxgPath, Encoding.GetEncoding("GBK"))) {
                            if (line.Trim().Length > 0) existing++;
                        }
                    }
                } catch {
                }
                string ask = "要把这一页的 " + codes.Count + " 只票写进【通达信自选股】吗？\n\n写到: " + zxgPath
                    + "\n你现在通达信自选股里有 " + existing + " 只（一只都不会动）。\n\n★ 只追加、不覆盖；已经有的自动跳过。\n★ 原文件会先备份成 zxg.blk.FenlaTix.bak。\n\n★ 如果通达信现在开着，请【先关掉它】再点「是」——\n  不然通达信退出时会用自己的内存数据覆盖回去，这次就白写了。";
                if (MessageBox.Show(this, ask, "添加到通达信自选", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                    _status.Text = "已取消（没有写通达信）。";
                    return;
                }
                int added, skipped, total;
                string file;
                TdxBlockWriter.AppendToZxg(dir, codes, out added, out skipped, out total, out file);
                string done = "已写入通达信自选股。\n\n新增 " + added + " 只\n已存在跳过 " + skipped + " 只\n现在自选股一共 " + total
                    + " 只\n\n通达信目录:\n" + dir + "\n文件:\n" + file
                    + "\n\n★ 切到通达信，打开【自选股】就能看到这批票。\n  如果通达信一直开着没重启，先切到自选股页面刷一下。";
                MessageBox.Show(this, done, "添加完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _status.Text = "已写入通达信自选股(" + dir + "): 新增 " + added + " 只，跳过 " + skipped + " 只，共 " + total + " 只。";
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel.AddAllToTdxZxg", ex);
                MessageBox.Show(this, "写入通达信自选失败：\n\n" + ex.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>把这一页的票全部加入缠论监控 (已在监控里的跳过)。</summary>
        private void AddAllToWatch(ListView lv) {
            try {
                if (lv == null || lv.Items.Count == 0) {
                    _status.Text = "当前这页没有票 —— 先跑一次选股。";
                    return;
                }
                int count = lv.Items.Count;
                // The count includes rows without a code, so the warning can trigger for fewer
                // than 50 usable codes.
                if (count > 50) {
                    string ask = "要把这页的 " + count + " 只全部加入【缠论监控】吗？\n\n★ 提醒: 缠论监控是每隔几秒给每一只拉一次行情的，\n  一次性加太多会把行情源刷到限流，监控本身会变慢。\n  建议一次别超过 50 只（可以用【只看前N】把名单缩短）。";
                    if (MessageBox.Show(ask, "加入缠论监控", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                        _status.Text = "已取消（没有加入）。";
                        return;
                    }
                }
                int added = 0;
                int skipped = 0;
                foreach (ListViewItem it in lv.Items) {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    bool exists = false;
                    // Duplicate rows on the same page end up counted as skipped, because the first
                    // copy is already in Items when the second is checked.
                    foreach (WatchItem w in _cfg.Items) {
                        if (w.Code == code) {
                            exists = true;
                            break;
                        }
                    }
                    if (exists) {
                        skipped++;
                        continue;
                    }
                    string name = "";
                    Quote q = null;
                    try {
                        // One quote request is made for each new code; a failure only loses the
                        // name.
                        q = MarketData.GetQuote(code);
                    } catch {
                    }
                    if (q != null && q.Valid) name = q.Name;
                    if (string.IsNullOrEmpty(name)) name = ListSort.CellByHeader(lv, it, "名称");
                    // The name comes from the quote first, then from the "名称" column, and finally
                    // from the code itself.
                    if (string.IsNullOrEmpty(name)) name = code;
                    WatchItem item = new WatchItem();
                    item.Code = code;
                    item.Name = name;
                    _cfg.Items.Add(item);
                    added++;
                }
                // Save, Rebuild and RefreshNow run only when something was added.
                if (added > 0) {
                    _cfg.Save();
                    _mon.Rebuild();
                    _mon.RefreshNow();
                    string msg = string.Format("已把本页 {0} 只加入缠论监控（本来就是自选的 {1} 只跳过）。切到【缠论监控】标签就能看到。", added, skipped);
                    _status.Text = msg;
                    try {
                        // A failing Post must not stop the result dialog from showing.
                        Post(msg);
                    } catch {
                    }
                    MessageBox.Show(this, msg + "\n\n已在监控里的那只票不会重复添加。", "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else if (skipped > 0) {
                    string msg = "这 " + skipped + " 只【都已经在缠论监控里】了，没有新增。";
                    _status.Text = msg;
                    try {
                        Post(msg);
                    } catch {
                    }
                    MessageBox.Show(this, msg + "\n\n★ 已经在名单里的票不会重复加 —— 想看它们请直接切到【缠论监控】标签。\n（要移出的话，去【缠论监控】里删）", "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    string msg = "没有可加入的票（这一页的行里没有有效代码）。";
                    _status.Text = msg;
                    MessageBox.Show(this, msg, "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel.AddAllToWatch", ex);
            }
        }

        private void OpenChart(ListView lv) {
            if (lv == null || lv.SelectedItems.Count == 0) return;
            // Only the first selected row is opened; the list is passed on so the chart can step
            // through its rows.
            ListViewItem it = lv.SelectedItems[0];
            string code = it.Tag as string;
            if (string.IsNullOrEmpty(code)) return;
            string name = NameCellOf(lv, it);
            if (string.IsNullOrEmpty(name)) name = code;
            ChartForm chart = new ChartForm(code, name, _cfg, (Period?)null);
            chart.SetNavigation(lv);
            chart.Show(FindForm());
        }

        private static string NameCellOf(ListView lv, ListViewItem it) {
            return ListSort.CellByHeader(lv, it, "名称");
        }

        /// <summary>双击开图、右键弹菜单、表头排序。</summary>
        private void HookChartClick(ListView lv) {
            // Each call adds new handlers, so calling this twice on one list opens two charts per
            // double-click.
            if (lv == null) return;
            lv.DoubleClick += (s, e) => OpenChart(lv);
            lv.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Right) ShowMenu(lv, e.Location);
            };
            ListSort.Attach(lv);
        }

        /// <summary>定时任务: 9:15 预热、9:20 弱转强预扫、9:25 竞价选股/弱转强/PT、14:50 尾盘判定。</summary>
        private void CheckSchedule() {
            try {
                DateTime now = DateTime.Now;
                if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
                string today = now.ToString("yyyyMMdd");
                int sec = now.Hour * 3600 + now.Minute * 60 + now.Second;

                // The day counts as done if either the in-memory stamp or the stamp saved in the
                // config matches, so a restart the same day does not run the daily chan pick
                // again.
                bool cpDoneToday = _lastCpDailyDay == today || (_cfg != null && _cfg.ChanPickDailyLastDay == today);
                // The daily chan pick is checked before the unlock and busy tests below, so it can
                // run while the panel is locked; returning here starts at most one job per tick.
                if (_cfg != null && ShouldAutoChanPick(sec, _cfg.ChanPickDailyTime, _cfg.ChanPickDailyAuto, cpDoneToday) && !_cpBusy) {
                    _lastCpDailyDay = today;
                    RunChanPickScan(true, true);
                    return;
                }
                // While the daily chan pick is busy, every other scheduled job waits for a later
                // tick.
                if (_cpDailyBusy) return;
                if (!Unlocked) return;

                // 9:15:05 is 33305 seconds; each window lasts 900 seconds, so a tick as late as
                // 9:30:05 still starts the warm-up.
                int warmAt = 9 * 3600 + 15 * 60 + 5;
                if (_cfg.AutoSelect925 && _lastWarmDay != today && sec >= warmAt && sec <= warmAt + 900 && !_busy) {
                    // The day stamp is set before the job starts, so a failed or thrown run is not
                    // retried the same day.
                    _lastWarmDay = today;
                    Post("9:15 自动预热：先把涨停池 / 日线 / N字观察池跑完（竞价还没定型，先不判竞价）...");
                    RunScan(false, false);
                    return;
                }
                // 310 seconds after the warm-up is 9:20:15; it also waits for the warm-up scan to
                // clear _busy.
                int wsPredAt = warmAt + 310;
                if (_cfg.AutoSelect925 && _lastWsPredDay != today && sec >= wsPredAt && sec <= wsPredAt + 900 && !_wsBusy && !_busy) {
                    _lastWsPredDay = today;
                    Post("9:20 自动：先扫一遍【昨天弱】的候选，9:25 一到直接判 ...");
                    RunWeakStrongScan();
                    return;
                }
                // 9:25:05 is 33905 seconds; the jobs below are offset from it so they start on
                // separate ticks in a fixed order.
                int selAt = 9 * 3600 + 25 * 60 + 5;
                if (_cfg.AutoSelect925 && _lastScanDay != today && sec >= selAt && sec <= selAt + 900 && !_busy) {
                    _lastScanDay = today;
                    Post("9:25 自动：用最终竞价数据重新定名单 ...");
                    RunScan(false, true);
                    return;
                }
                // Weak-to-strong judging runs from 9:25:35 to 9:50:05. After the first run it
                // repeats only while the last run had no hits, at most once every 3 minutes.
                if (_cfg.AutoSelect925 && sec >= selAt + 30 && sec <= selAt + 1500 && !_wsBusy) {
                    bool firstRun = _lastWsDay != today;
                    bool retry = !firstRun && !_lastWsHadHits && (DateTime.Now - _lastWsRunAt).TotalMinutes >= 3d;
                    if (firstRun || retry) {
                        _lastWsDay = today;
                        _lastWsRunAt = DateTime.Now;
                        PostWs(firstRun ? "9:25 自动：开始判定弱转强（昨天弱 + 今天高开，开盘价已定）..." : "9:25 自动补扫：上一遍弱转强 0 只（竞价数据可能还没进日线），再判一次 ...");
                        RunWeakStrongScan();
                        return;
                    }
                }
                // The auction pick may start from 9:25:25, but it needs _busy to be clear, so it
                // starts only after the 9:25 scan has finished.
                if (_cfg.AutoSelect925 && _lastSelectDay != today && sec >= selAt + 20 && sec <= selAt + 900 && !_busy) {
                    _lastSelectDay = today;
                    RunSelect();
                    return;
                }
                // The PT pick runs from 9:25:55 to 9:50:05 and has its own busy flag, so it can
                // overlap the scans that use _busy.
                if (_cfg.AutoSelect925 && _lastPtDay != today && sec >= selAt + 50 && sec <= selAt + 1500 && !_ptBusy) {
                    _lastPtDay = today;
                    Post("9:25 自动：跑 PT量化弱转强（弱转强N字板·选股层）...");
                    RunPtPickScan();
                    return;
                }
                // Unlike the morning jobs, the 14:50 judgement is not gated by AutoSelect925.
                if (ShouldAutoTail(sec, _cfg.AutoTail1450, _lastTailDay == today) && !_busy) {
                    _lastTailDay = today;
                    RunTailJudge();
                }
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel", ex);
            }
        }

        public void RunSelect() {
            RunSelect(false);
        }

        /// <summary>9:25 竞价选股: N 字龙头二波候选进观察池。</summary>
        public void RunSelect(bool force) {
            if (!Unlocked) return;
            if (_busy) return;
            _busy = true;
            SetButtons(false);
            new Thread(() => {
                try {
                    try {
                        PrepareHistory(m => Post(m));
                        Post("9:25 竞价选股：扫描 N 字龙头二波结构 ...");
                        List<ZtRecord> pool = Selector.BuildTailPool(15, 150, m => Post(m), force);
                        List<Pick> picks = Selector.PickNShape(pool, m => Post(m), 60);
                        Post(string.Format("命中 {0} 只，读取竞价数据 ...", picks.Count));
                        Selector.ApplyAuction(picks, null);
                        // The pick list is kept for the 14:50 judgement, which reuses it instead
                        // of scanning again.
                        _tailWatch = picks;
                        FetchTailFund(picks);
                        ShowTail(picks, "9:25 竞价选股完成");
                        Post(string.Format("9:25 观察池: {0} 只 N 字龙头二波候选。14:50 会自动判定买点。", picks.Count));
                    } catch (Exception ex) {
                        Post("竞价选股出错: " + ex.Message);
                    }
                } finally {
                    _busy = false;
                    SetButtons(true);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>把界面上的振幅上限同步给选股器并存入配置。</summary>
        private void PullAmpFromUI() {
            try {
                if (_nMaxAmp == null) return;
                Selector.MaxAmpHard = (double)_nMaxAmp.Value;
                // Saves only when the value changes by more than 0.001, so repeated runs do not
                // rewrite the config. A failed save still leaves the new limit in Selector.
                if (Math.Abs(_cfg.TailMaxAmp - Selector.MaxAmpHard) > 0.001) {
                    _cfg.TailMaxAmp = Selector.MaxAmpHard;
                    try {
                        _cfg.Save();
                    } catch {
                    }
                }
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel.PullAmpFromUI", ex);
            }
        }

        /// <summary>14:50 尾盘判定: 对观察池打分、精选，并发尾盘提醒。</summary>
        public void RunTailJudge() {
            if (!Unlocked) return;
            if (_busy) return;
            // Reads the NumericUpDown on the UI thread, before the worker thread starts.
            PullAmpFromUI();
            // _busy is set on the calling thread before the worker starts, so a second call right
            // after this one returns at the check above.
            _busy = true;
            SetButtons(false);
            new Thread(() => {
                try {
                    try {
                        List<Pick> watch = _tailWatch;
                        // If the 9:25 pick never ran, for example because the app started later,
                        // the pool is rebuilt here without progress messages and without force.
                        if (watch == null || watch.Count == 0) {
                            Post("观察池为空，先执行【9:25 竞价选股】...");
                            PrepareHistory(m => Post(m));
                            List<ZtRecord> pool = Selector.BuildTailPool(15, 150, (Action<string>)null);
                            watch = Selector.PickNShape(pool, (Action<string>)null, 60);
                            _tailWatch = watch;
                        }
                        Post(string.Format("{0} 尾盘判定: 分析 {1} 只 ...", NowHHmm(), watch.Count));
                        int analysed = Selector.PickTailBuy(watch, m => Post(m));
                        FetchTailFund(watch);
                        int withOrders = Selector.ApplyTailBigOrderData(watch, m => Post(m));
                        // Selection is marked last, after the big-order data is attached, because
                        // the "精选" rule uses tail big orders.
                        int selectedCount = Selector.MarkTailSelected(watch);

                        int high = 0, mid = 0, low = 0;
                        List<Pick> highs = new List<Pick>();
                        List<Pick> selected = new List<Pick>();
                        // Any verdict other than "高分" or "中等", including an empty one, is counted
                        // as low.
                        foreach (Pick p in watch) {
                            if (p.BuyVerdict == "高分") {
                                high++;
                                highs.Add(p);
                            } else if (p.BuyVerdict == "中等") {
                                mid++;
                            } else {
                                low++;
                            }
                            if (p.IsTailSelected) selected.Add(p);
                        }
                        _lastTailRun = DateTime.Now;
                        ShowTail(watch, string.Format("{0} 尾盘判定完成 · 高分 {1} · 中等 {2} · 低分 {3} · 精选 {4}（逐笔 {5}/{6}）",
                            NowHHmm(), high, mid, low, selectedCount, withOrders, watch.Count));

                        // An alert is raised only when there is a high-score pick or a selected
                        // pick; otherwise only a status line is posted.
                        if (high > 0) {
                            StringBuilder brief = new StringBuilder();
                            // The status line names at most 5 high-score picks and adds "…" when
                            // there are more; the alert below lists them all.
                            for (int i = 0; i < highs.Count && i < 5; i++) {
                                if (i > 0) brief.Append("、");
                                brief.Append(highs[i].Name).Append(" ").Append(highs[i].BuyScore).Append("分·止损").Append(highs[i].StopPrice.ToString("F2"));
                            }
                            if (highs.Count > 5) brief.Append("…");
                            Post(string.Format("尾盘判定完成：高分 {0} 只（{1}）· 中等 {2} · 低分 {3} —— 完整止损/目标见【尾盘低吸】表", high, brief.ToString(), mid, low));

                            StringBuilder alert = new StringBuilder();
                            alert.Append("14:50 尾盘低吸 · 高分 ").Append(high).Append(" 只（可低吸）").Append("，止损-").Append(Selector.StopLossPct.ToString("F0")).Append("% / 持有").Append(Selector.TailHoldDays).Append("日：").AppendLine();
                            for (int i = 0; i < highs.Count; i++) {
                                Pick p = highs[i];
                                alert.Append(p.Name).Append("（").Append(p.Code).Append("） ").Append(p.BuyScore).Append("分 · 现价").Append(p.Price.ToString("F2")).Append(" · 止损").Append(p.StopText).Append(" · 目标").Append(p.TargetText).AppendLine();
                            }
                            if (selected.Count > 0) {
                                alert.AppendLine();
                                alert.Append("★ 尾盘精选（振幅前50% + 尾盘大单前10%）：");
                                for (int i = 0; i < selected.Count; i++) {
                                    if (i > 0) alert.Append("、");
                                    alert.Append(selected[i].Name).Append("（").Append(selected[i].Code).Append("）");
                                }
                            }
                            alert.AppendLine();
                            alert.Append("—— 详细理由、精选排名与当日低点见【尾盘低吸】页。");
                            try {
                                // A failing alert handler is logged so that the summary still
                                // shows and _busy is still reset.
                                if (TailAlert != null) TailAlert(alert.ToString(), true);
                            } catch (Exception ex) {
                                ErrLog.Note("ScanPanel.TailAlert", ex);
                            }
                        } else if (selected.Count > 0) {
                            StringBuilder alert = new StringBuilder();
                            alert.Append("尾盘精选（振幅前50% + 尾盘大单前10%）· ").Append(selected.Count).Append(" 只：");
                            for (int i = 0; i < selected.Count; i++) {
                                if (i > 0) alert.Append("、");
                                alert.Append(selected[i].Name).Append("（").Append(selected[i].Code).Append("）");
                            }
                            alert.Append("。原形态结论仍以尾盘低吸表中的高分/中等/低分为准。\r\n").Append("详细理由见【尾盘低吸】页。");
                            try {
                                if (TailAlert != null) TailAlert(alert.ToString(), true);
                            } catch (Exception ex) {
                                ErrLog.Note("ScanPanel.TailAlert", ex);
                            }
                        } else {
                            Post(string.Format("尾盘判定完成：高分 {0} 只，中等 {1} 只，低分 {2} 只（分析 {3} 只）", high, mid, low, analysed));
                        }
                    } catch (Exception ex) {
                        Post("尾盘判定出错: " + ex.Message);
                    }
                } finally {
                    _busy = false;
                    SetButtons(true);
                }
            }) { IsBackground = true }.Start();
        }

        public void RunScan(bool fullMood) {
            RunScan(fullMood, false);
        }

        /// <summary>载入涨停历史库，缺的交易日先补齐，仍不够再用自选股 K 线补。</summary>
        private void PrepareHistory(Action<string> progress) {
            progress("正在准备涨停历史库 ...");
            ZtHistory.CachePath = Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
            ZtHistory.Load();
            List<DateTime> days = ZtHistory.RecentTradingDays(15);
            int covered = ZtHistory.CoveredDays(15);
            // Compared against the days actually returned, which can be fewer than 15.
            if (covered >= days.Count) return;

            progress(string.Format("涨停历史库只覆盖了最近 15 个交易日中的 {0} 天, 正在补齐 ...", covered));
            try {
                ZtHistory.Backfill(15, progress);
            } catch {
            }
            covered = ZtHistory.CoveredDays(15);
            if (covered >= days.Count) return;

            // The fallback covers every code already in the history plus the watch list, with
            // duplicates removed.
            List<string> codes = ZtHistory.AllCodes();
            try {
                // Runs on a worker thread, so Items is read under the same lock object that other
                // code can take on _cfg.
                lock (_cfg) {
                    for (int i = 0; i < _cfg.Items.Count; i++) {
                        string code = _cfg.Items[i].Code;
                        if (!string.IsNullOrEmpty(code) && !codes.Contains(code)) codes.Add(code);
                    }
                }
            } catch {
            }
            if (codes.Count > 0) ZtHistory.BackfillFromKline(codes, 30, progress);
        }
    }
}
