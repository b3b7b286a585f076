namespace mtapi.mt5 { public class MT5API {} public class Order {} } namespace TradingAPI.MT4Server { public class Order {} }
