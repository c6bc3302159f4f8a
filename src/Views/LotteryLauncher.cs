/*
 * Two raffle windows built on LotteryWindowBase. The centre window switches between a reusable
 * publish form and paged record lists, and it tags each load with a generation number so that
 * results from an older tab are dropped. Records are merged by Id and paged with a server cursor.
 * The code window sends a claim request for one lottery, winner and key. It shows the code and the
 * copy button only after the reply matches the winner and holds a code, and it clears the code
 * when the window closes.
 */
using System.Text.Json;
using System.Windows.Controls;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.ViewModels;
using MS=System.Windows.Media;

namespace PelleNor.Views;

internal sealed class LotteryCenterWindow:LotteryWindowBase
{
    /// <summary>
    /// Starts as "create" to match the form that the constructor shows first.
    /// </summary>
    private string _kind="create";
    private readonly LotteryCreateForm _form;
    private readonly Grid _page=new();
    private readonly StackPanel _records=new();
    private readonly List<LotteryItem> _items=[];
    /// <summary>
    /// Next page position from the server. Zero asks for the first page and hides the load-more
    /// button.
    /// </summary>
    private long _cursor;
    /// <summary>
    /// Bumped on every tab switch. A load that finishes after a switch sees a different value and
    /// discards its results.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Guards only load-more requests. A refresh runs even while another load is in progress.
    /// </summary>
    private bool _loading;
    public LotteryCenterWindow(MainViewModel model):base(model,"抽奖中心",740)
    {
        Grid root=new();
        root.RowDefinitions.Add(new RowDefinition{Height=System.Windows.GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition());
        Body.Children.Add(root);
        WrapPanel buttons=new();
        foreach(var (key,title) in new[]{("create","发布抽奖"),("created","发布记录"),("participated","参与记录"),("won","中奖记录")})
        {
            buttons.Children.Add(GameUi.Button(title,()=>SelectAsync(key)));
        }
        root.Children.Add(buttons);Grid.SetRow(_page,1);root.Children.Add(_page);
        _form=new(model);
        _page.Children.Add(_form);
    }
    private async Task SelectAsync(string kind)
    {
        // State is reset before any await, so no earlier tab's items or cursor carry over.
        _kind=kind;_generation++;_items.Clear();_cursor=0;
        if(_records.Parent is ScrollViewer old)old.Content=null;
        _page.Children.Clear();StatusText.Text="";
        // The same form instance is re-added, so its inputs survive tab switches.
        if(kind=="create"){_page.Children.Add(_form);return;}
        _page.Children.Add(new ScrollViewer{Content=_records,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled});
        await LoadRecordsAsync(false);
    }
    private async Task LoadRecordsAsync(bool more)
    {
        if(more&&_loading)return;
        // Kind and generation are captured before the request, so a later switch cannot redirect
        // this load.
        int generation=_generation;string kind=_kind;_loading=true;StatusText.Text="正在加载记录…";
        await Attempt(async()=>{
            Models.LotteryPage page=await Model.Portal.LotteryListAsync(kind,more?_cursor:0,"",Lifetime.Token);
            if(!Valid||generation!=_generation)return;
            if(!more)_items.Clear();
            // Skips items whose Id is already listed. For example, a page that repeats item 7 adds
            // only its new entries.
            _items.AddRange(page.Items.Where(x=>_items.All(old=>old.Id!=x.Id)));
            _cursor=page.NextCursor;RenderRecords();StatusText.Text="";});
        // After a switch, the newer load owns the flag, so this one leaves it alone.
        if(generation==_generation)_loading=false;
    }
    private void RenderRecords()
    {
        _records.Children.Clear();
        foreach(var item in _items)
        {
            Button row=GameUi.Button("",()=>{new LotteryDetailWindow(Model,item.Id){Owner=this}.Show();return Task.CompletedTask;});
            // A NaN height lets the row grow to fit its two text lines.
            row.Height=double.NaN;row.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;
            row.Content=GameUi.Stack(GameUi.Text($"#{item.Id} · {item.Title}",16,bold:true),GameUi.Text(item.Summary,12,GameUi.Muted));
            _records.Children.Add(row);
        }
        if(_items.Count==0)_records.Children.Add(GameUi.Text("暂无记录",13,GameUi.Muted));
        // A positive cursor means the server reported more pages.
        if(_cursor>0)_records.Children.Add(GameUi.Button("加载更多",()=>LoadRecordsAsync(true)));
        _records.Children.Add(GameUi.Button("刷新记录",()=>LoadRecordsAsync(false)));
    }
}

internal sealed class LotteryCodeWindow:LotteryWindowBase
{
    private readonly TextBox _code;
    private bool _busy;
    public LotteryCodeWindow(MainViewModel model,long lotteryId,long winnerId,string key,string prizeName):base(model,"个人券码领取",540)
    {
        // Hidden until a claim succeeds.
        _code=new(){IsReadOnly=true,TextWrapping=System.Windows.TextWrapping.Wrap,MinHeight=70,Visibility=System.Windows.Visibility.Collapsed};
        TextBlock name=GameUi.Text(prizeName,19,bold:true);
        TextBlock instructions=GameUi.Text("",13,GameUi.Muted);
        Button copy=GameUi.Button("复制券码",()=>Attempt(()=>{if(_code.Text.Length>0){System.Windows.Clipboard.SetText(_code.Text);StatusText.Text="券码已复制，请妥善保管。";}return Task.CompletedTask;}));
        copy.Visibility=System.Windows.Visibility.Collapsed;
        // Declared first so that the click handler can refer to its own button.
        Button? claim=null;
        claim=GameUi.Button("查看或领取券码",async()=>{
            // The busy flag and the disabled button stop duplicate claim requests.
            if(_busy||!Valid)return;_busy=true;claim!.IsEnabled=false;StatusText.Text="正在领取…";
            await Attempt(async()=>{
                JsonElement result=await Model.Portal.LotteryClaimCodeAsync(lotteryId,winnerId,key,Lifetime.Token);
                if(!Valid)return;
                // A reply with a different winnerId or an empty code counts as a failure, so
                // nothing is revealed.
                if(JsonData.Number(result,"winnerId",winnerId)!=winnerId||JsonData.Text(result,"code").Length==0)throw new InvalidOperationException("领取未确认，请重试。");
                _code.Text=JsonData.Text(result,"code");_code.Visibility=System.Windows.Visibility.Visible;copy.Visibility=System.Windows.Visibility.Visible;
                name.Text=JsonData.Text(result,"prizeName",prizeName);instructions.Text=JsonData.Text(result,"instructions");
                StatusText.Text="领取成功，券码仅在此个人窗口显示。";
            });
            // Runs whether the claim succeeded or threw. The button is re-enabled only while the
            // window is still valid.
            _busy=false;if(Valid)claim.IsEnabled=true;
        },true);
        Body.Children.Add(new ScrollViewer{Content=GameUi.Stack(name,GameUi.Text("请勿将个人券码转发至聊天室。",12,GameUi.Muted),claim!,_code,copy,instructions),VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto});
        // Clears the code and instructions from the controls when the window closes.
        Closed+=(_,_)=>{_code.Clear();instructions.Text="";};
    }
}
