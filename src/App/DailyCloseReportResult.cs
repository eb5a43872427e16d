/*
 * Carries one daily close report's day, its signal, advice-change, key-hit and watch counts, its
 * text and its saved path.
 */
using System;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public sealed class DailyCloseReportResult
    {
        public DateTime Day;
        public int SignalCount;
        public int AdviceChangeCount;
        public int KeyHitCount;
        public int WatchCount;
        public string Text = "";
        public string SavedPath = "";
    }
}
