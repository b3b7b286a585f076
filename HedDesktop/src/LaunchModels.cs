/*
 * Drives license activation and holds the license state used at run time. The activation dialog
 * loads saved credentials when it is shown and checks them without binding; pressing the button
 * validates and binds. An active result closes the dialog with OK. LicenseResponseChecks feeds the
 * response decoder a fixed server time and device address, then asserts the status for a valid
 * body, for each single altered field, and for failed or undated responses. LicenseAccessState
 * stores the last validation and turns an active status into a deadline status once a lifetime,
 * measured on a caller-supplied elapsed-seconds clock, has run out.
 */
namespace HedDesktop;

using Microsoft.Win32;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using RecoveredHed.Core;

internal sealed record TradeCapability(bool Allowed, string Reason);

internal sealed class LicenseActivationWindow : HedDialog
{
    private readonly TextBox email=new(){Dock=DockStyle.Top,PlaceholderText="授权邮箱",MaxLength=40};
    private readonly TextBox code=new(){Dock=DockStyle.Top,PlaceholderText="授权码",MaxLength=60,UseSystemPasswordChar=true};
    private readonly Label status=new(){Dock=DockStyle.Bottom,Height=52,Text="使用顺水鱼授权中心签发的邮箱和授权码。"};
    private readonly Button activate=new(){Dock=DockStyle.Top,Height=40,Text="验证并绑定本机",BackColor=Color.FromArgb(18,104,122),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
    /// <summary>
    /// Guards against overlapping validations. It is reset only on failure, because success closes
    /// the dialog.
    /// </summary>
    private bool busy;

    public LicenseActivationWindow():base("zalmenia · 软件授权",465,315,false,false)
    {
        Content.Padding=new(22,12,22,8);Content.Controls.AddRange([status,activate,Spacer(),code,Spacer(),email,
            new Label{Dock=DockStyle.Top,Height=48,Text="zalmenia",Font=new(Font.FontFamily,18,FontStyle.Bold)},
            new Label{Dock=DockStyle.Bottom,Height=24,Text="license.example    软件序列号 1123"}]);
        AcceptButton=activate;activate.Click+=async(_,_)=>await ValidateAsync(true);
        // The saved-credential check passes bind as false, so it is made with reportSuccess false.
        Shown+=async(_,_)=>{var saved=HedLauncher.LicenseService.Load();if(saved!=null){email.Text=saved.Email;code.Text=saved.Code;await ValidateAsync(false);}};
    }
    private static Panel Spacer()=>new(){Dock=DockStyle.Top,Height=9};
    private async Task ValidateAsync(bool bind)
    {
        // While a validation is pending, further clicks or the Shown check return at once.
        if(busy)return;busy=true;activate.Enabled=false;status.ForeColor=Color.FromArgb(3,105,161);status.Text="正在验证授权...";
        var result=await HedLauncher.LicenseService.ValidateAndBindAsync(new(email.Text,code.Text),reportSuccess:bind);
        if(result.Status=="active"){if(bind)new LicenseAccessState(()=>Environment.TickCount64/1000d).Apply(result);DialogResult=DialogResult.OK;return;}
        status.ForeColor=Color.FromArgb(220,38,38);status.Text=result.Message;activate.Enabled=true;busy=false;
    }
}

internal static class LicenseResponseChecks
{
    public static async Task RunAsync()
    {
        var serverTime=new DateTimeOffset(2026,12,1,10,0,0,TimeSpan.Zero);
        var credentials=new HedLauncher.LicenseCredentials("check@example.invalid","local-test-code");
        string[] addresses=["00:11:22:33:44:55"];
        // Wraps a body in a response with the given HTTP status and, unless addDate is false, a
        // Date header equal to serverTime. The last argument, 0.5, comes back in the expected
        // result as RequestSeconds.
        async Task<HedLauncher.LicenseValidation> Decode(string body,System.Net.HttpStatusCode httpStatus=System.Net.HttpStatusCode.OK,bool addDate=true)
        {
            using var response=new HttpResponseMessage(httpStatus){Content=new StringContent(body)};
            if(addDate){response.Headers.Date=serverTime;}
            return await HedLauncher.LicenseService.DecodeResponseAsync(response,credentials,addresses,0.5);
        }
        const string validBody="zalmenia,Test,local-test-code,check@example.invalid,2026-12-01,2026-12-01,0,1123,1123,00-11-22-33-44-55,local-test-code,<br>";
        // The expected expiry is the start of the day after the body's end date in UTC+8, so the
        // license holds through its whole last day in that zone.
        var expectedExpiry=new DateTimeOffset(2026,12,2,0,0,0,TimeSpan.FromHours(8)).ToUnixTimeSeconds();
        if(await Decode(validBody)!=new HedLauncher.LicenseValidation("active",expectedExpiry,serverTime.ToUnixTimeSeconds(),0.5))
        {
            throw new InvalidOperationException("顺水鱼授权转换或北京时间到期边界错误。");
        }
        // Each entry changes one field of the valid body and names the status the decoder must
        // return; an empty body must give invalid_license.
        var rejected=new[]
        {
            ("",                                                                 "invalid_license"),
            (validBody.Replace(",1123,1123,",",777,777,"),                      "wrong_product"),
            (validBody.Replace(",1123,1123,",",1123,0,"),                       "suspended"),
            (validBody.Replace("check@example.invalid","other@example.invalid"), "invalid_license"),
            (validBody.Replace("local-test-code","other-code"),                 "invalid_license"),
            (validBody.Replace("00-11-22-33-44-55","asdf"),                     "not_activated"),
            (validBody.Replace("00-11-22-33-44-55","00-11-22-33-44-66"),        "device_limit"),
            (validBody.Replace("2026-12-01","2026-11-30"),                      "expired"),
            (validBody.Replace("2026-12-01","2026-12-02"),                      "not_started")
        };
        foreach(var (body,expected) in rejected)
        {
            if((await Decode(body)).Status!=expected){throw new InvalidOperationException("顺水鱼授权响应判断错误："+expected);}
        }
        // unavailable ends true if either a 503 response or a response without a Date header
        // decodes to anything other than service_error. The second case is checked only when the
        // first one passed.
        var unavailable=(await Decode(validBody,System.Net.HttpStatusCode.ServiceUnavailable)).Status!="service_error";
        if(!unavailable)
        {
            unavailable=(await Decode(validBody,addDate:false)).Status!="service_error";
        }
        if(unavailable)
        {
            throw new InvalidOperationException("服务异常时仍允许授权。");
        }
    }
}

/// <summary>
/// All fields are read and written under sync. The elapsedSeconds clock timestamps each Apply and
/// later measures how much of the lifetime has passed.
/// </summary>
internal sealed class LicenseAccessState(Func<double> elapsedSeconds)
{
    private readonly object sync=new();
    private double checkedAt;
    private double lifetime;
    /// <summary>
    /// Before any Apply, Status reads not_activated and Allowed is false.
    /// </summary>
    private string deadlineStatus="service_error";
    private string status="not_activated";
    private string expiryLabel="到期时间: 待验证";
    public string ExpiryLabel {get {lock(sync)return expiryLabel;}}
    /// <summary>
    /// Example: with checkedAt 100 and lifetime 89.5, an active status reads as deadlineStatus from
    /// elapsed 189.5 onward.
    /// </summary>
    public string Status {get{lock(sync)return status=="active"&&elapsedSeconds()-checkedAt>=lifetime?deadlineStatus:status;}}
    public bool Allowed=>Status=="active";
    public void Apply(HedLauncher.LicenseValidation result)
    {
        lock(sync)
        {
            status=result.Status;
            // An active result whose expiry is negative or past the upper bound is downgraded to
            // service_error.
            if(status=="active"&&result.ExpiresAt is {} invalidExpiry&&(invalidExpiry<0||invalidExpiry>253402271999))
            {
                status="service_error";
            }
            expiryLabel=status=="active"
                ?result.ExpiresAt is {} expiry
                    ?$"到期时间: {DateTimeOffset.FromUnixTimeSeconds(expiry).ToOffset(TimeSpan.FromHours(8)):yyyy-MM-dd HH:mm}"
                    :"到期时间: 永久"
                :"到期时间: 待验证";
            // The deadline is the lesser of 90 seconds and the server-time seconds left until
            // expiry, and the request time is then subtracted. With expiry 60 s after server time
            // and a 0.5 s request, lifetime is 59.5; with no expiry it is 89.5.
            var deadline=result.ExpiresAt is {}deadlineExpiry ?Math.Min(90d,deadlineExpiry-(double)result.ServerTime):90d;
            lifetime=deadline-result.RequestSeconds;
            // If expiry falls within 90 s of server time, running out means expired; otherwise it
            // means revalidation is needed and reads as service_error.
            deadlineStatus=result.ExpiresAt is {}expiryForDeadline&&expiryForDeadline-result.ServerTime<=90?"expired":"service_error";
            if(status=="active"&&(result.ServerTime<=0||!double.IsFinite(result.RequestSeconds)||result.RequestSeconds<0))
            {
                status="service_error";
            }
            // A lifetime that is already used up applies the deadline status at once instead of
            // waiting for the first read.
            if(status=="active"&&lifetime<=0)
            {
                status=deadlineStatus;
            }
            // The timestamp is taken last, inside the lock, so the lifetime counts from the end of
            // Apply.
            checkedAt=elapsedSeconds();
        }
    }
}
