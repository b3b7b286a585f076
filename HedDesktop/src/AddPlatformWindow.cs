/*
 * Looks up servers for a broker through BrokerDirectory.SearchAsync, lets the user pick one or
 * type endpoints, and saves the result to the directory. Picking a server fills the company and
 * endpoint fields, which the user may still edit. Saving builds a BrokerServer from those fields
 * and exposes it as Selected.
 */
using System.Drawing;
using System.Windows.Forms;
namespace HedDesktop;
sealed class AddPlatformWindow:HedDialog
{
 readonly CancellationTokenSource lifetime=new();
 public BrokerServer? Selected{get;private set;}
 public AddPlatformWindow(int platform,BrokerDirectory directory,string company):base("添加平台",390,330,false,false)
 {
  var rows=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};
  rows.RowStyles.Add(new RowStyle(SizeType.Absolute,60));rows.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  rows.RowStyles.Add(new RowStyle(SizeType.Absolute,52));rows.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
  // A company named 本地模拟 starts blank instead of being offered for search.
  var top=Rows(66,2,29);var companyInput=new TextBox{Dock=DockStyle.Fill,Text=company=="本地模拟"?"":company};
  var query=new TextBox{Dock=DockStyle.Fill,PlaceholderText="券商或服务器关键词"};
  var search=new Button{Text="搜索",Dock=DockStyle.Right,Width=54};
  var searchRow=new Panel{Dock=DockStyle.Fill};searchRow.Controls.Add(query);searchRow.Controls.Add(search);query.BringToFront();
  Field(top,0,"平台名称",companyInput);Field(top,1,"服务器",searchRow);
  var servers=new ListBox{Dock=DockStyle.Fill,DisplayMember="Name",IntegralHeight=false};
  var manual=new TextBox{Dock=DockStyle.Top,PlaceholderText="手动地址 host:port（搜索失败时可填写）"};
  var note=new Label{Dock=DockStyle.Fill,ForeColor=Color.DimGray,Text="选中服务器后保存；地址会随平台一起保存。"};
  var bottom=new Panel{Dock=DockStyle.Fill};bottom.Controls.Add(note);bottom.Controls.Add(manual);
  var save=Primary("保存");
  search.Click+=async(_,_)=>{
   // With a blank company name, the query text serves as the broker name.
   var broker=string.IsNullOrWhiteSpace(companyInput.Text)?query.Text:companyInput.Text;search.Enabled=false;note.Text="正在查询券商服务器…";
   try{var found=await BrokerDirectory.SearchAsync(platform,broker,lifetime.Token);if(IsDisposed)return;
    // Keeps names containing the query, ignoring case: "live" against Demo01 and Live02 keeps only
    // Live02.
    var filter=query.Text.Trim();var matches=found.Where(v=>filter.Length==0||v.Name.Contains(filter,StringComparison.OrdinalIgnoreCase)).ToList();
    // If nothing matches, all results are shown rather than an empty list.
    servers.DataSource=matches.Count>0?matches:found;note.Text=$"找到 {servers.Items.Count} 个服务器";}
   catch(OperationCanceledException){} catch(Exception error){if(!IsDisposed)note.Text="搜索失败: "+error.GetBaseException().Message;}
   finally{if(!IsDisposed)search.Enabled=true;}
  };
  servers.SelectedIndexChanged+=(_,_)=>{if(servers.SelectedItem is BrokerServer selected){companyInput.Text=selected.Company;manual.Text=string.Join(",",selected.Endpoints);}};
  // Without a selection, the query text becomes the server name. Endpoints split on ',', ';' or
  // '，' and drop blanks, so "a:443, ;b:443" gives [a:443, b:443]. A failed save keeps the dialog
  // open.
  save.Click+=(_,_)=>{try{var selected=servers.SelectedItem as BrokerServer;Selected=new BrokerServer(platform,companyInput.Text.Trim(),selected?.Name??query.Text.Trim(),manual.Text.Split(',',';','，').Select(v=>v.Trim()).Where(v=>v.Length>0).ToList());directory.Save(Selected);DialogResult=DialogResult.OK;}catch(Exception error){MessageBox.Show(this,error.Message,"平台保存失败");}};
  rows.Controls.Add(top,0,0);rows.Controls.Add(servers,0,1);rows.Controls.Add(bottom,0,2);rows.Controls.Add(save,0,3);Content.Controls.Add(rows);
  // Closing cancels a search still in flight.
  FormClosed+=(_,_)=>lifetime.Cancel();
 }
}
