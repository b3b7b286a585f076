/*
 * Collects login details into Draft, a copy of the given settings, so the caller's settings stay
 * unchanged unless it reads Draft after OK. The broker and server lists are filtered from the
 * directory by platform and broker. Login connects asynchronously and exposes the result through
 * Connection only on success. Closing the window cancels a pending connect and disposes a
 * connection the caller never received.
 */
using System.Drawing;
using System.Windows.Forms;
namespace HedDesktop;
sealed class AccountLoginWindow:HedDialog{
 readonly CancellationTokenSource lifetime=new();
 BrokerConnection? pendingConnection;
 bool accepted;
 public AccountSettings Draft{get;}
 public BrokerConnection? Connection{get;private set;}
 public AccountLoginWindow(AccountSettings settings,BrokerDirectory directory,string symbol):base("登录修改",280,345,false,false){
  // The endpoint list is copied too, so edits to Draft never reach the caller's list.
  Draft=new AccountSettings{Platform=settings.Platform,UnitMode=settings.UnitMode,UserId=settings.UserId,Broker=settings.Broker,Server=settings.Server,LotLimit=settings.LotLimit,Endpoints=settings.Endpoints.ToList(),SimulationOnly=settings.SimulationOnly};
  var rows=Rows(64,9,29);var broker=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};var server=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};
  var platform=new Button{Text="+",Dock=DockStyle.Right,Width=28};var password=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true};
  var message=new Label{Dock=DockStyle.Fill,ForeColor=Color.DimGray,Text="密码仅用于本次连接，不写入配置。",AutoEllipsis=true};
  var login=Primary("登录");
  // Servers are filtered by Draft.Platform and the broker combo's current text, then Draft.Server
  // is reselected when it is still listed.
  void Refresh(){server.DataSource=directory.Servers.Where(v=>v.Platform==Draft.Platform&&v.Company==broker.Text).ToList();var match=server.Items.Cast<BrokerServer>().FirstOrDefault(v=>v.Name==Draft.Server);if(match!=null)server.SelectedItem=match;}
  // Refresh runs after rebinding brokers because its server filter reads broker.Text.
  void RefreshBrokers(){broker.DataSource=directory.Servers.Where(v=>v.Platform==Draft.Platform).Select(v=>v.Company).Distinct().ToList();if(broker.Items.Contains(Draft.Broker))broker.SelectedItem=Draft.Broker;Refresh();}
  Field(rows,0,"类型:",Segments(Draft.Platform,v=>{Draft.Platform=v;RefreshBrokers();},"MT4","MT5"));Field(rows,1,"盘口类型:",Segments(Draft.UnitMode,v=>Draft.UnitMode=v,"美元","美分"));Field(rows,2,"账户:",Number(Draft,nameof(Draft.UserId),0,0,9007199254740991m));Field(rows,3,"密码:",password);
  // BringToFront makes the fill-docked combo lay out last, leaving room for the right-docked
  // button.
  var platformRow=new Panel{Dock=DockStyle.Fill};platformRow.Controls.Add(broker);platformRow.Controls.Add(platform);broker.BringToFront();Field(rows,4,"平台:",platformRow);
  Field(rows,5,"服务器:",server);Field(rows,6,"手数上限:",Number(Draft,nameof(Draft.LotLimit),2,0,100));
  rows.Controls.Add(login,0,7);rows.SetColumnSpan(login,2);rows.Controls.Add(message,0,8);rows.SetColumnSpan(message,2);
  broker.SelectedIndexChanged+=(_,_)=>Refresh();
  // The saved server's names go into Draft first, so RefreshBrokers reselects them in both combos.
  platform.Click+=(_,_)=>{using var add=new AddPlatformWindow(Draft.Platform,directory,broker.Text);if(add.ShowDialog(this)==DialogResult.OK&&add.Selected is BrokerServer saved){Draft.Broker=saved.Company;Draft.Server=saved.Name;RefreshBrokers();}};
  login.Click+=async(_,_)=>{
   if(server.SelectedItem is not BrokerServer selected){message.Text="请点击 + 添加平台并选择服务器";return;}
   Draft.Broker=selected.Company;Draft.Server=selected.Name;Draft.Endpoints=selected.Endpoints.ToList();
   // Disabling every row, the login button included, blocks a second submit while connecting.
   foreach(Control item in rows.Controls)item.Enabled=false;message.Enabled=true;message.Text="正在连接账户…";
   // A window disposed during the await has no owner for the new connection, so it is disposed
   // here.
   try{pendingConnection=await BrokerConnection.ConnectAsync(Draft,password.Text,symbol,lifetime.Token);if(IsDisposed){pendingConnection.Dispose();return;}
    // accepted tells the close handler that the caller now owns the connection.
    Connection=pendingConnection;Draft.SimulationOnly=false;accepted=true;password.Clear();DialogResult=DialogResult.OK;}
   catch(OperationCanceledException){}catch(Exception error){if(!IsDisposed){message.Text="登录失败";MessageBox.Show(this,error.Message,"账户连接失败");}}
   finally{if(!IsDisposed)foreach(Control item in rows.Controls)item.Enabled=true;}
  };
  Content.Controls.Add(rows);
  RefreshBrokers();
  // Closing cancels an outstanding login attempt and scrubs the plaintext password.
  FormClosed+=(_,_)=>{lifetime.Cancel();password.Clear();if(!accepted)pendingConnection?.Dispose();};
 }
}
