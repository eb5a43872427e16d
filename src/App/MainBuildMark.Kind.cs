namespace ChanAlert.App
{
    /// <summary>主力建仓图层标记的种类；数值只在同一根K线上排绘制先后。</summary>
    public enum MainBuildMarkKind
    {
        Bottom,
        BottomConfirm,
        BottomTurn,
        MainBuild,
        /// <summary>建仓标记（MainBuildSignals 取它做资金建仓信号），与 MainBuild 同一种。</summary>
        Build = MainBuild,
        MainConfirm,
        MainFund
    }
}
