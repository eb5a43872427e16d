/*
 * Turns one BandAlert row into intraday T-trade advice: a state label, a note and high/low
 * reference prices. Evaluate checks its rules in a fixed order and returns at the first match:
 * missing quote, weakness, peak sell, resistance sell, a confirmed rebound from an earlier dip
 * observation, then the dip-watch zone. Because of this order, earlier rules hide later ones. If
 * nothing matches, only AdviceLevel 2 changes the default advice. The optional observation entry
 * supplies the price that the rebound check measures from.
 */
using System;
namespace ChanAlert.Scan{
public sealed class TTradeAdvice{public string State="底仓持有";public string Note="等待新的日内做T条件";public double HighPrice, LowPrice;}
public static class TTradeAdvisor{
 public static TTradeAdvice Evaluate(BandAlert.Row r){return Evaluate(r,null);}
 public static TTradeAdvice Evaluate(BandAlert.Row r,TTradeLogEntry observation){
  var a=new TTradeAdvice();if(r==null||!r.HasQuote||r.Price<=0){a.State="等待行情";a.Note="现价还没有更新，暂不判断做T";return a;}
  // The guard price is used as the low only when it is positive and below the current price.
  // Otherwise the band support is used.
  double low=r.DecisionGuardPrice>0&&r.DecisionGuardPrice<r.Price?r.DecisionGuardPrice:r.AdviceSupport;
  double resist=r.AdviceResist;
  // For example, a pre-close of 10.00 and a high of 10.15 give 1.5%, which clears the 1.2%
  // strongRise bar.
  double risePct=r.IntradayPreClose>0&&r.IntradayHigh>0?(r.IntradayHigh/r.IntradayPreClose-1)*100:0;
  bool strongRise=r.IntradayHigh>0&&risePct>=1.2;
  // After a strong rise the reference high is the intraday high rather than the band resistance.
  a.HighPrice=strongRise?r.IntradayHigh:resist;a.LowPrice=low;
  // The price counts as weak more than 0.5% under the low. With a low of 10.00, that means any
  // price below 9.95.
  bool weak=r.AdviceLevel==3||(low>0&&r.Price<low*.995);
  if(weak){a.State="风险处理";a.Note="结构或近端防守线已转弱，暂停低吸，不把下跌当作回补";return a;}
  // Null texts become empty so the ordinal substring checks below never throw.
  string fund=r.DecisionFund??"",vol=r.DecisionVolume??"",sup=r.DecisionSupport??"",stage=r.AdviceStage??"";
  bool fundOut=fund.IndexOf("净流出",StringComparison.Ordinal)>=0;
  bool fundIn=fund.IndexOf("净流入",StringComparison.Ordinal)>=0;
  bool pressure=vol.IndexOf("放量下跌",StringComparison.Ordinal)>=0||vol.IndexOf("均价线下",StringComparison.Ordinal)>=0||
   stage.IndexOf("回落",StringComparison.Ordinal)>=0||stage.IndexOf("做顶",StringComparison.Ordinal)>=0;
  bool support=vol.IndexOf("缩量",StringComparison.Ordinal)>=0||sup.IndexOf("真承接",StringComparison.Ordinal)>=0||sup.IndexOf("偏强",StringComparison.Ordinal)>=0;
  bool aboveAvg=vol.IndexOf("均价线上",StringComparison.Ordinal)>=0||vol.IndexOf("站上均价",StringComparison.Ordinal)>=0;
  bool nearResist=resist>0&&r.Price>=resist*.985;
  // The price must be within 0.8% of the high. With a high of 10.15, the price must reach about
  // 10.069.
  bool peakConfirmed=strongRise&&r.Price>=r.IntradayHigh*.992;
  double avgDiff=r.IntradayVwap>0?(r.Price/r.IntradayVwap-1)*100:0;
  bool momentumWeak=r.IntradayRiseSpeed<=-.05;
  bool peakRule=peakConfirmed&&(avgDiff>=.8||risePct>=2.5);
  bool highFlowRule=peakConfirmed&&(fundOut||pressure||r.IntradaySellPressure||momentumWeak);
  if(peakRule||highFlowRule){
   string cause=highFlowRule?"资金或分时动能开始转弱":"涨幅较大且明显高于分时均价";
   a.State="高抛观察";a.Note="接近日内高点 "+r.IntradayHigh.ToString("F3")+"，当前 "+r.Price.ToString("F3")+"；"+cause+"。T仓可分批高抛，底仓不动";return a;
  }
  if(nearResist&&(fundOut||pressure)){
   a.State="高抛观察";a.Note="接近波段压力 "+resist.ToString("F3")+"，资金或量价开始转弱。T仓可分批高抛，底仓不动";return a;
  }
  // The rebound path needs an earlier observation priced below the current price.
  if(observation!=null&&observation.Price>0&&r.Price>observation.Price){
   double tick=TickSize(r.Code,observation.Price);
   // The required rise is the larger of 0.6% and two ticks. From an observation at 10.00, that is
   // max(0.06, 0.02) = 0.06.
   double minMove=Math.Max(observation.Price*.006,tick*2),move=r.Price-observation.Price;
   // belowLow is true when there is no low, or when the price is no more than 0.2% under it.
   bool belowLow=low<=0||r.Price>=low*.998;
   bool reboundConfirmed=fundIn||support||aboveAvg;
   if(move>=minMove&&belowLow&&reboundConfirmed){
    double pct=move/observation.Price*100;
    a.State="回补确认（分时）";
    a.Note="低吸条件已满足：参考回补价 "+FormatPrice(low)+" 附近，当前 "+r.Price.ToString("F3")+"；分时止跌反弹 +"+pct.ToString("F2")+"%，可分批买回T仓；稳健者等15分钟确认";
    return a;
   }
  }
  // The watch zone runs from 0.5% under the low to 1.5% over it, and it also needs inflow or
  // support wording.
  if(low>0&&r.Price>=low*.995&&r.Price<=low*1.015&&(fundIn||support)){
   a.State="回补观察";a.Note="进入低吸观察区 "+low.ToString("F3")+" 附近，已有初步承接；先观察，等止跌反弹后再考虑买回"; return a;
  }
  // Level 2 only relabels the default advice. It does not return early, so it sits after all the
  // trade rules.
  if(r.AdviceLevel==2){a.State="风险观察";a.Note="当前是底仓风险提示，不当作日内高抛信号";}
  return a;
 }
 static double TickSize(string code,double price){
  // The code is lower-cased first. Codes starting sh5, sz15 or sz16, and any price under 1, use a
  // 0.001 tick; everything else uses 0.01.
  string c=(code??"").ToLowerInvariant();return c.StartsWith("sh5",StringComparison.Ordinal)||c.StartsWith("sz15",StringComparison.Ordinal)||c.StartsWith("sz16",StringComparison.Ordinal)||price<1?.001:.01;
 }
 /// <summary>
 /// Non-positive prices are shown as a dash instead of 0.000.
 /// </summary>
 public static string FormatPrice(double v){return v>0?v.ToString("F3"):"—";}
}
}
