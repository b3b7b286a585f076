/*
 * Maps a platform-neutral SendOrderRequest onto a BrokerSendOrderRequest and hands each send to
 * BrokerOrderAttempts.Run, passing the caller's attempt count and delay. An attempt fills a zero
 * price from the current quote, submits, lets queueAccepted see the reply and converts it. Nothing
 * is sent while disconnected.
 */
namespace RecoveredHed.Core;

public static class SendAdapterFlow
{
    public static TOrder? Send<TReply, TOrder>(
        OrderPlatform platform,
        SendOrderRequest request,
        int attempts,
        Func<bool> isConnected,
        Func<string, QuoteFields?> getQuote,
        Func<BrokerSendOrderRequest, TReply?> submit,
        Func<TReply, TOrder?> convert,
        Action<TReply>? queueAccepted,
        Action<int> delay)
        where TReply : class
        where TOrder : class
    {
        if (!isConnected()) return null;

        var price = request.Price;
        var isMt4 = platform is OrderPlatform.Mt4;
        var kind = isMt4
            ? OrderAdapterSemantics.ToMt4OrderKind(request.Kind)
            : OrderAdapterSemantics.ToMt5OrderKind(request.Kind);
        var brokerRequest = new BrokerSendOrderRequest(
            request.Symbol,
            kind,
            request.Volume,
            price)
        {
            StopLoss = isMt4 ? request.FirstProtectionPrice : 0,
            TakeProfit = isMt4 ? request.SecondProtectionPrice : request.FirstProtectionPrice,
            Comment = request.Comment,
            Magic = request.Magic,
            Expiration = isMt4 ? request.Expiration : default,
            Deviation = 0,
            FillPolicy = isMt4 ? null : 3,
            TradeType = isMt4 ? null : 9
        };

        return BrokerOrderAttempts.Run(attempts, () =>
        {
            // The lambda captures price, so once a quote sets it, later attempts reuse that price
            // rather than query again.
            if (price == 0)
            {
                var quote = getQuote(request.Symbol);
                if (quote is { } values)
                    price = OrderAdapterSemantics.SelectRequestPrice(
                        price,
                        request.Kind,
                        values);
                else if (isMt4 && request.Kind is 0 or 1)
                    throw new NullReferenceException();
            }

            var reply = submit(brokerRequest with { Price = price });
            if (reply is null) return null;
            // A failure in queueAccepted is swallowed, so the reply is still converted and
            // returned.
            try { queueAccepted?.Invoke(reply); } catch (Exception) { }
            return convert(reply);
        }, delay);
    }
}
