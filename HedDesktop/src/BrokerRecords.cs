/*
 * Converts MT5 and MT4 order objects into one shared row record, tagging MT5 rows with platform 1
 * and MT4 rows with platform 0. Each conversion rejects rows holding non-finite numbers. The
 * history filter turns an inclusive date range into a half-open range and keeps only rows whose
 * record time falls inside it, newest first.
 */
namespace HedDesktop;
internal sealed record BrokerOrderRow(int Platform,decimal UserId,long Ticket,string Symbol,int Kind,double Lots,DateTime? OpenTime,double OpenPrice,DateTime? CloseTime,double ClosePrice,double Profit,double Swap,double Commission,double Fee,string Currency,string State){
public long Magic{get;init;}
public string Comment{get;init;}=""; public double ComponentTotal=>Profit+Swap+Commission+Fee;
/// <summary>
/// Open rows have a null close time, so they are dated by their open time.
/// </summary>
public DateTime? RecordTime=>CloseTime??OpenTime;
public string TypeText=>Kind switch{0=>"买",1=>"卖",2=>"买入限价",3=>"卖出限价",4=>"买入止损",5=>"卖出止损",6=>"买入止损限价",7=>"卖出止损限价",8=>"对向平仓",100=>"余额变动",101=>"信用变动",_=>$"类型 {Kind}"};
public static BrokerOrderRow From(mtapi.mt5.Order order,decimal user,string currency,bool opened){
// Closed MT5 orders with positive CloseLots report the closed volume; other orders report Lots.
double lots=!opened&&order.CloseLots>0?order.CloseLots:order.Lots;
return Validate(new BrokerOrderRow(1,user,order.Ticket,order.Symbol??"",(int)order.OrderType,lots,Time(order.OpenTime),order.OpenPrice,opened?null:Time(order.CloseTime),order.ClosePrice,order.Profit,order.Swap,order.Commission,order.Fee,currency,order.State.ToString()){Magic=order.ExpertId,Comment=order.Comment??""});}
public static BrokerOrderRow From(TradingAPI.MT4Server.Order order,decimal user,string currency,bool opened){
// MT4 types 6 and 7 become 100 and 101, so TypeText labels them as balance and credit changes.
int kind=(int)order.Type switch{6=>100,7=>101,var value=>value};
return Validate(new BrokerOrderRow(0,user,order.Ticket,order.Symbol??"",kind,order.Lots,Time(order.OpenTime),order.OpenPrice,opened?null:Time(order.CloseTime),order.ClosePrice,order.Profit,order.Swap,order.Commission,0,currency,order.State.ToString()){Magic=order.MagicNumber,Comment=order.Comment??""});}
/// <summary>
/// A default DateTime with zero ticks is treated as having no time.
/// </summary>
static DateTime? Time(DateTime value)=>value.Ticks==0?null:value;
static BrokerOrderRow Validate(BrokerOrderRow value){
// ComponentTotal is included because finite parts can still sum to infinity.
double[] numbers=[value.Lots,value.OpenPrice,value.ClosePrice,value.Profit,value.Swap,value.Commission,value.Fee,value.ComponentTotal];
if(numbers.Any(number=>!double.IsFinite(number)))throw new InvalidDataException("订单含有无效数值");
return value;}
}
internal sealed record BrokerOrdersSnapshot(bool Available,IReadOnlyList<BrokerOrderRow> Orders,DateTime? UpdatedAt,string? Error);
internal sealed record BrokerHistoryResult(IReadOnlyList<BrokerOrderRow> Orders,bool Partial,int MissingTimeCount);
internal static class BrokerHistoryFilter{
public static (DateTime from,DateTime until) Range(DateTime from,DateTime to){
if(from.Date>to.Date)throw new InvalidDataException("开始日期不能晚于结束日期");
// AddDays(1) below would overflow on the last representable date.
if(to.Date==DateTime.MaxValue.Date)throw new InvalidDataException("结束日期超出可查询范围");
// For example, 3 May 10:00 to 5 May gives the range from 3 May 00:00 up to, but not including, 6
// May 00:00.
return(DateTime.SpecifyKind(from.Date,DateTimeKind.Unspecified),DateTime.SpecifyKind(to.Date.AddDays(1),DateTimeKind.Unspecified));}
public static BrokerHistoryResult Select(IEnumerable<BrokerOrderRow> rows,DateTime from,DateTime until,bool partial){
var values=rows.ToArray();
// Rows without a record time are left out of the result and counted in MissingTimeCount.
return new(values.Where(row=>row.RecordTime is{}time&&time>=from&&time<until).OrderByDescending(row=>row.RecordTime).ToArray(),partial,values.Count(row=>row.RecordTime is null));}
}
