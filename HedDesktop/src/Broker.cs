/*
 * Stores broker servers in a JSON file, checks host:port endpoints, searches broker directories
 * for each platform, and turns account reads into BrokerSnapshot values with quote-status text.
 * BrokerDirectory loads the file once in its constructor. Save rewrites the whole list through a
 * temporary file and only then updates the in-memory list. SearchAsync filters its results through
 * the same endpoint parser that Save uses. BrokerHealth keeps no state: Refresh and Unavailable
 * return modified copies of the snapshot they are given.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using RecoveredHed.Core;

namespace HedDesktop;

internal sealed record BrokerServer(int Platform, string Company, string Name, List<string> Endpoints)
{
    public override string ToString() => Name;
}

internal sealed class BrokerDirectory
{
    private string path;
    private readonly List<BrokerServer> servers;
    public BrokerDirectory(string path)
    {
        this.path=path;
        // A missing file or a JSON null gives an empty list, while malformed JSON makes the
        // constructor throw.
        servers=File.Exists(path)?JsonSerializer.Deserialize<List<BrokerServer>>(File.ReadAllText(path))??[]:[];
    }

    public IReadOnlyList<BrokerServer> Servers => servers;

    public void Save(BrokerServer server)
    {
        if(server.Platform is not (0 or 1) || string.IsNullOrWhiteSpace(server.Company) ||
            string.IsNullOrWhiteSpace(server.Name) || server.Endpoints.Count==0)
            throw new InvalidDataException("请填写平台、服务器名称和服务器地址");
        foreach(var endpoint in server.Endpoints) ParseEndpoint(endpoint);
        // A server is identified by Platform plus Company and Name, compared case-insensitively;
        // any match is dropped and the new entry appended, so re-saving a server moves it to the
        // end.
        var updated=servers.Where(value=>value.Platform!=server.Platform || !string.Equals(value.Company,server.Company,
            StringComparison.OrdinalIgnoreCase) || !string.Equals(value.Name,server.Name,StringComparison.OrdinalIgnoreCase))
            .Append(server).ToList();
        // The Guid suffix gives each save its own temporary file.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.WriteAllText(temporary,JsonSerializer.Serialize(updated,new JsonSerializerOptions{WriteIndented=true}));
            // The in-memory list changes only after the move succeeds, so a failed write leaves
            // both the file and the list as they were.
            File.Move(temporary,path,overwrite:true);
            servers.Clear(); servers.AddRange(updated);
        }finally{
            // After a successful move the temporary file is gone, so this only removes leftovers
            // from a failed write or move.
            if(File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static (string Host,int Port) ParseEndpoint(string endpoint)
    {
        if(!Uri.TryCreate("tcp://"+endpoint.Trim(),UriKind.Absolute,out var uri) || string.IsNullOrWhiteSpace(uri.Host) ||
            uri.Port<1||uri.Port>65535 || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath!="/" ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new InvalidDataException("服务器地址请填写 host:port，例如 server.example.com:443");
        // For "server.example.com:443" this returns ("server.example.com", 443); DnsSafeHost drops
        // IPv6 brackets.
        return (uri.DnsSafeHost,uri.Port);
    }

    public static async Task<List<BrokerServer>> SearchAsync(int platform,string query,CancellationToken token)
    {
        if(query.Trim().Length<2) throw new InvalidDataException("请至少输入两个字符的券商或服务器名称");
        if(platform==1)
            return (await mtapi.mt5.Broker.SearchAsync(query.Trim()).WaitAsync(TimeSpan.FromSeconds(20),token))
                .SelectMany(company=>company.results.Select(server=>new BrokerServer(1,company.company,server.name,
                    server.access.Where(IsEndpoint).Distinct().ToList())))
                .Where(server=>server.Endpoints.Count>0)
                .ToList();
        return (await TradingAPI.MT4Server.Broker.SearchAsync(query.Trim()).WaitAsync(TimeSpan.FromSeconds(20),token))
            .SelectMany(company=>company.results.Select(server=>new BrokerServer(0,company.company,server.name,
                server.access.Where(IsEndpoint).Distinct().ToList())))
            .Where(server=>server.Endpoints.Count>0)
            .ToList();
    }

    private static bool IsEndpoint(string value)
    {
        try{ ParseEndpoint(value); return true; }catch(InvalidDataException){ return false; }
    }
}

internal readonly record struct BrokerAccountValues(double Balance,double Credit,double Profit,double FreeMargin,double Equity = 0d);

internal static class BrokerHealth
{
    /// <summary>
    /// Exactly 10 seconds old already counts as stale, as does a default or future timestamp.
    /// </summary>
    public static bool FreshQuote(DateTime received,DateTime now) =>
        received!=default && now>=received && now-received<TimeSpan.FromSeconds(10);

    public static BrokerSnapshot Unavailable(BrokerSnapshot current,string reason) =>
        current with{Connected=false,Quote=default,QuoteReceivedAt=default,Error=reason};

    public static BrokerSnapshot Refresh(
        BrokerSnapshot current,
        bool connected,
        Func<BrokerAccountValues> readAccount,
        string? subscriptionWarning = null)
    {
        if(!connected)
            return Unavailable(current,"服务器连接已断开，请重新登录");
        try
        {
            var account=readAccount();
            // A NaN or infinite amount is routed to the catch below and reported as a read
            // failure.
            if(!double.IsFinite(account.Balance) || !double.IsFinite(account.Credit) ||
                !double.IsFinite(account.Profit) || !double.IsFinite(account.FreeMargin) ||
                !double.IsFinite(account.Equity))
                throw new InvalidDataException("账户金额不是有效数值");
            // Quote fields are kept; Error is cleared unless a subscription warning is passed.
            return current with{Connected=true,Balance=account.Balance,Credit=account.Credit,
                Profit=account.Profit,FreeMargin=account.FreeMargin,Equity=account.Equity,Error=subscriptionWarning??""};
        }
        catch(Exception exception)
        {
            // HResult prints as eight hex digits, e.g. -2146233088 becomes 0x80131500.
            return Unavailable(current,$"读取账户状态失败 · {exception.GetType().Name} (0x{exception.HResult:X8})");
        }
    }

    public static string QuoteStatus(BrokerSnapshot value,DateTime now)
    {
        if(!value.Connected) return "报价: 连接不可用";
        if(!value.Quote.HasValue || value.QuoteReceivedAt is not { } received) return "报价: 等待服务器推送";
        if(received>now) return "报价: 时间异常，等待新的服务器推送";
        var age=(now-received).TotalSeconds;
        // Ages use the same 10-second limit as FreshQuote; F0 rounds, so 42.6 seconds shows as 43.
        return age<10 ? $"报价更新: {received:HH:mm:ss}" : $"报价: 已 {age:F0} 秒未更新";
    }
}
