/*
 * Edits slot and symbol settings on a copy, so the caller's settings change only if it takes Draft
 * after an OK result. Each field binds a Draft or Draft.Slot property by name to an input in an
 * eleven-row form, and the save button sits below it.
 */
using RecoveredHed.Core;

namespace HedDesktop;

internal sealed class SlotWindow : HedDialog
{
    public DesktopSettings Draft {get;}
    public SlotWindow(DesktopSettings settings) : base("修改订单配置", 250, 400, false, false)
    {
        // Cancelling leaves the original untouched because every input writes into this copy.
        Draft = settings.Copy();
        var form = Rows(68, 12, 28);
        Field(form,0,"币名:",TextInput(Draft,"Symbol"));
        Field(form,1,"手数计算:",ToggleState(Draft.Slot,"AutomaticLots","自动","手动"));
        Field(form,2,"交易数:",Number(Draft.Slot,"Volume",2,0,100));
        Field(form,3,"是否进单:",Choice(Draft.Slot,"EntrySide",new[]{"关闭","全开","左进","右进"}));
        Field(form,4,"买入点位:",Number(Draft.Slot,"EntryThreshold",0,-1000000,1000000));
        Field(form,5,"盈利出单:",ToggleState(Draft.Slot,"ProfitExit","开启","关闭"));
        Field(form,6,"盈利点位:",Number(Draft.Slot,"ProfitThreshold",2,-1000000,1000000));
        Field(form,7,"止损出单:",ToggleState(Draft.Slot,"LossExit","开启","关闭"));
        var lossThreshold=Number(Draft.Slot,"LossThreshold",2,-1000000,1000000);
        Field(form,8,"止损点位:",lossThreshold);
        var tips=new ToolTip();
        // The tooltip explains that the loss threshold compares strictly in profit mode and
        // inclusively in manual point mode.
        tips.SetToolTip(lossThreshold,"盈利模式比较模拟盈亏，例如 -10，严格低于触发止损。手动点位模式比较计算点差且包含等号；盈利点位会叠加每手费用，每手U数不参与该阈值。");
        // The ToolTip is not in the form's component container, so it is released here explicitly.
        FormClosed+=(_,_)=>tips.Dispose();
        Field(form,9,"出点计算:",ToggleState(Draft.Slot,"AutoExitCalculation","自动","手动"));
        Field(form,10,"语音提示:",ToggleState(Draft.Slot,"Voice","开启","关闭"));
        var ok=Primary("保存");
        // A blank or whitespace symbol keeps the dialog open; setting DialogResult to OK closes
        // the modal dialog.
        ok.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(Draft.Symbol))MessageBox.Show(this,"请填写币名");else DialogResult=DialogResult.OK;};
        form.Controls.Add(ok,0,11);form.SetColumnSpan(ok,2);Content.Controls.Add(form);
    }
}
