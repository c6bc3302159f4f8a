/*
 * Builds a scrollable form for creating a prize draw, and ties it to the account that was signed
 * in when the form was made. When loaded, it fetches the group context to fill in funding options
 * and balance, and shows the editor only after that succeeds. Poster upload, review and submit
 * each check `Valid` again after every await, so a result that arrives after the account changes
 * is dropped. `ReviewAsync` saves the form with `Spec`, checks it locally, shows a summary dialog,
 * and only then sends it to the server.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Controls;
using PelleNor.Models;
using PelleNor.ViewModels;
using Microsoft.Win32;

namespace PelleNor.Views;
internal sealed class LotteryCreateForm : UserControl{
 /// <summary>
 /// `_uid` and `_cookie` are set once in the constructor and compared by `Valid`, so the form
 /// belongs to the account that was signed in when it was created.
 /// </summary>
 readonly MainViewModel _model;readonly long? _uid;readonly string _cookie;readonly StackPanel _editor=new(),_prizes=new();
 readonly TextBlock _status=GameUi.Text("抽奖页面加载中…");readonly ProgressBar _progress=new(){IsIndeterminate=true,Height=3,Margin=new(0,0,0,8)};
 readonly List<LotteryPrizeEditor> _prizeEditors=[];readonly Image _poster=new(){Height=200,Stretch=Stretch.Uniform,Visibility=Visibility.Collapsed};
 readonly TextBox _title,_keyword,_description,_target,_minimum,_deadline,_publishAt,_claimDays,_activeDays,_messages,_memberDays,_allow;
 readonly ComboBox _mode,_shortage,_funding;readonly CheckBox _byCount,_byTime,_schedule;readonly Button _submit,_reload;
 /// <summary>
 /// `_context` starts as a default `JsonElement`, whose `ValueKind` is not `Object`, so the
 /// `Loaded` handler knows the context has not been fetched yet.
 /// </summary>
 JsonElement _context;bool _loading,_posting,_posterBusy;string _posterId="";
 bool Valid=>_model.IsAuthenticated&&_model.Profile?.Uid==_uid&&_model.Portal.SessionIdentity==_cookie;
 public LotteryCreateForm(MainViewModel model){_model=model;_uid=model.Profile?.Uid;_cookie=model.Portal.SessionIdentity;
  var g=new Grid();g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition());
  var top=GameUi.Stack(_progress,_status);_reload=GameUi.Button("重新加载",LoadContextAsync,subtle:true);top.Children.Add(_reload);g.Children.Add(top);
  var scroll=new ScrollViewer{Content=_editor,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetRow(scroll,1);g.Children.Add(scroll);Content=g;
  _editor.Visibility=Visibility.Collapsed;
  _editor.Children.Add(GameUi.Row(GameUi.Button("选择海报图片",ChoosePosterAsync,subtle:true),GameUi.Button("移除海报",()=>{_posterId="";_poster.Source=null;_poster.Visibility=Visibility.Collapsed;return Task.CompletedTask;},subtle:true)));
  _editor.Children.Add(_poster);
  _title=Field("抽奖标题（最多60字）");_editor.Children.Add(_prizes);_editor.Children.Add(GameUi.Button("添加奖项",()=>{AddPrize();return Task.CompletedTask;},subtle:true));AddPrize();_keyword=Field("参与关键词（可选，不能以 / 开头）");
  _editor.Children.Add(GameUi.Text("基础资格：绑定 ObviRel UID，或关联 TG 且属于目标群。发布者不能参与自己的抽奖。"));
  _mode=Choice("开奖方式",["条件开奖","手动开奖"]);_byCount=Check("达到人数开奖",true);_target=Field("达标人数（2–10,000）","10");
  _byTime=Check("到达截止时间开奖",true);_deadline=Field("截止时间（北京时间 YYYY-MM-DDTHH:mm）",DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).AddHours(1).ToString("yyyy-MM-dd'T'HH:mm"));
  _minimum=Field("最低有效人数（1–10,000）","1");_shortage=Choice("人数不足策略",["取消退款","照开，未分配银元退款"]);
  _schedule=Check("定时发布");
  _publishAt=Field("发布时间（北京时间 YYYY-MM-DDTHH:mm）",DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).AddMinutes(10).ToString("yyyy-MM-dd'T'HH:mm"));
  _description=Field("简介（可选，最多800字）",multiline:true);_claimDays=Field("非银元领取期限（1–90天）","7");
  _funding=Choice("资金来源",["个人余额"]);_activeDays=Field("TG 活跃天数（0表示不限制）","0");_messages=Field("该时段 TG 有效发言条数（1–365）","1");_memberDays=Field("可核验入群天数（0表示不限制）","0");
  _allow=Field("指定名单（可选）：telegram:编号 或 obvirel:编号，最多200个",multiline:true);
  _editor.Children.Add(GameUi.Text("每账户最多同时3场，群内最多30场；1–10档、合计最多50份。银元在创建时托管，开奖自动入账；取消按原资金来源退款。规则最终由服务端裁决。"));
  _submit=GameUi.Button("预览 / 确认发布",ReviewAsync,true,true);_editor.Children.Add(_submit);
  _mode.SelectionChanged+=(_,_)=>UpdateConditions();_byCount.Click+=(_,_)=>UpdateConditions();_byTime.Click+=(_,_)=>UpdateConditions();_schedule.Click+=(_,_)=>UpdateConditions();UpdateConditions();
  // The handler is removed and then added again, so loading the control several times never
  // subscribes it twice. The context is fetched only on the first successful load.
  Loaded+=async(_,_)=>{_model.PropertyChanged-=AccountChanged;_model.PropertyChanged+=AccountChanged;AccountChanged(this,new(null));if(_context.ValueKind!=JsonValueKind.Object)await LoadContextAsync();};
  Unloaded+=(_,_)=>_model.PropertyChanged-=AccountChanged;
 }
 /// <summary>
 /// Any property change that leaves `Valid` false clears the prize codes and the poster and hides
 /// the editor. The old account's data stays off screen until a reload succeeds for a valid
 /// account.
 /// </summary>
 void AccountChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(!Valid){foreach(var editor in _prizeEditors)editor.ClearCodes();_poster.Source=null;_posterId="";_editor.Visibility=Visibility.Collapsed;}}
 /// <summary>
 /// In manual mode (index 1), both the count trigger and the target are turned off. The deadline
 /// and publish time depend only on their own checkboxes, not on the mode.
 /// </summary>
 void UpdateConditions(){_byCount.IsEnabled=_mode.SelectedIndex==0;_target.IsEnabled=_mode.SelectedIndex==0&&_byCount.IsChecked==true;_deadline.IsEnabled=_byTime.IsChecked==true;_publishAt.IsEnabled=_schedule.IsChecked==true;}
 TextBox Field(string label,string value="",bool multiline=false){_editor.Children.Add(GameUi.Text(label));var t=new TextBox{Text=value,AcceptsReturn=multiline,TextWrapping=TextWrapping.Wrap,MinHeight=multiline?80:38,MaxHeight=160,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,0,0,12)};_editor.Children.Add(t);return t;}
 ComboBox Choice(string label,string[] values){_editor.Children.Add(GameUi.Text(label));var c=new ComboBox{ItemsSource=values,SelectedIndex=0,Margin=new(0,0,0,12)};_editor.Children.Add(c);return c;}
 CheckBox Check(string label,bool value=false){var c=new CheckBox{Content=label,IsChecked=value,Margin=new(0,0,0,10)};_editor.Children.Add(c);return c;}
 /// <summary>
 /// `editor` and `card` are assigned after the remove callback is made, so the callback reads them
 /// through the closure and checks for null. Removing an editor takes out both its list entry and
 /// its card, which keeps the two collections matched.
 /// </summary>
 void AddPrize(){if(_prizeEditors.Count>=10){_status.Text="每场最多10档奖项。";return;}LotteryPrizeEditor? editor=null;Border? card=null;editor=new LotteryPrizeEditor(()=>{if(editor is not null)_prizeEditors.Remove(editor);if(card is not null)_prizes.Children.Remove(card);});card=GameUi.Card(editor);_prizeEditors.Add(editor);_prizes.Children.Add(card);}
 /// <summary>
 /// `_loading` stops two fetches from overlapping. The reload button stays disabled until the
 /// `finally` block turns it back on.
 /// </summary>
 async Task LoadContextAsync(){if(_loading||!Valid)return;_loading=true;_progress.Visibility=Visibility.Visible;_status.Text="抽奖页面加载中…";_reload.IsEnabled=false;
  // A second funding option, the treasury with its balance, is added only when the context sets
  // the `admin` flag. Index 0 is selected again, so an earlier treasury choice never carries over.
  try{var ctx=await _model.Portal.LotteryContextAsync();if(!Valid)return;_context=ctx;var items=JsonData.Flag(ctx,"admin")?new object[]{"个人余额",$"国库（{JsonData.Number(ctx,"treasuryBalance"):N0} 银元）"}:new object[]{"个人余额"};_funding.ItemsSource=items;_funding.SelectedIndex=0;_status.Text=$"{JsonData.Text(ctx,"groupTitle")} · 可用余额 {JsonData.Number(ctx,"balance"):N0} 银元";_editor.Visibility=Visibility.Visible;}
  catch(Exception ex){if(Valid)_status.Text="加载失败："+ex.Message;}finally{_loading=false;_progress.Visibility=Visibility.Collapsed;_reload.IsEnabled=true;}}
 /// <summary>
 /// Saves the form as JSON. Numeric fields are sent as trimmed text, not parsed. The combo box
 /// indexes become words: mode 1 is `manual`, shortage 1 is `draw`, funding 1 is `treasury`, and
 /// index 0 gives the other word in each case.
 /// </summary>
 JsonElement Spec()=>JsonSerializer.SerializeToElement(new{posterId=_posterId,title=_title.Text.Trim(),description=_description.Text.Trim(),keyword=_keyword.Text.Trim(),mode=_mode.SelectedIndex==1?"manual":"conditions",prizes=_prizeEditors.Select(x=>x.Spec()).ToArray(),byCount=_byCount.IsChecked==true,target=_target.Text.Trim(),byTime=_byTime.IsChecked==true,deadline=_deadline.Text.Trim(),schedule=_schedule.IsChecked==true,publishAt=_publishAt.Text.Trim(),minimum=_minimum.Text.Trim(),shortage=_shortage.SelectedIndex==1?"draw":"cancel",claimDays=_claimDays.Text.Trim(),funding=_funding.SelectedIndex==1?"treasury":"personal",conditions=new{activeDays=_activeDays.Text.Trim(),messages=_messages.Text.Trim(),memberDays=_memberDays.Text.Trim(),allow=_allow.Text.Trim()}});
 Task ReviewAsync(){if(_posting||_posterBusy||!Valid)return Task.CompletedTask;
  // `Validate` gets the admin flag and the current Unix time in milliseconds. If it throws, the
  // `catch` below shows the message in the status line and no dialog opens.
  try{var spec=Spec();LotteryFormValidation.Validate(spec,JsonData.Flag(_context,"admin"),DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());var lines=new List<string>{JsonData.Text(spec,"title")};long held=0;
   // Only silver prizes add to `held`, as count times amount. For example, 3 prizes of 100 and 2
   // of 50 give 400.
   foreach(var item in JsonData.Array(spec,"prizes")){lines.Add($"{JsonData.Text(item,"name")} ×{JsonData.Number(item,"count")}"+(JsonData.Text(item,"type")=="silver"?$" · 每份 {JsonData.Number(item,"amount"):N0} 银元":" · "+JsonData.Text(item,"instructions")));if(JsonData.Text(item,"type")=="silver")held+=JsonData.Number(item,"count")*JsonData.Number(item,"amount");}
   // Lines that do not apply are left empty here, such as the target when there is no count
   // trigger, or an empty description. The join below drops them.
   lines.AddRange(["开奖方式："+_mode.SelectedItem,_mode.SelectedIndex==0&&_byCount.IsChecked==true?"达标人数："+_target.Text:"",_byTime.IsChecked==true?"截止（北京时间）："+_deadline.Text:"截止：发布后7天",$"最低有效人数 {_minimum.Text} · {_shortage.SelectedItem}",_schedule.IsChecked==true?"定时发布（北京时间）："+_publishAt.Text:"立即发布","参与关键词："+_keyword.Text,"领取期限："+_claimDays.Text+"天",$"TG 活跃 {_activeDays.Text}天 / 发言 {_messages.Text}条；入群 {_memberDays.Text}天","资金来源："+_funding.SelectedItem,JsonData.Text(spec,"description"),$"预计托管 {held:N0} 银元（以服务端确认为准）。确认后锁定规则。"]);
   var dialog=new FormDialog(this,"确认发布抽奖",600);if(_poster.Source is{} preview){dialog.AddElement(new Image{Source=preview,Height=180,Stretch=Stretch.Uniform,Margin=new(0,0,0,12)});}
     // While a submission is in progress for the same account, the dialog cannot be closed.
     dialog.Text(string.Join("\n\n",lines.Where(x=>x.Length>0)));dialog.Submit.Content=held>0?"确认托管并发布":"确认发布";dialog.Closing+=(_,e)=>{if(_posting&&Valid)e.Cancel=true;};
   // The `spec` sent here is the one saved before the dialog opened. An id of 0 or less is treated
   // as an unconfirmed result and thrown as an error. After a confirmed id, prize codes are
   // cleared and the lottery and account data are refreshed.
   dialog.OnSubmit(async()=>{_posting=true;_editor.IsEnabled=false;try{var result=await _model.Lottery.SubmitAsync(0,"create",spec);if(!Valid)return;if(JsonData.Number(result,"id")<=0)throw new InvalidOperationException("发布结果待确认，请保留原表单重试。");_status.Text=$"抽奖 #{JsonData.Number(result,"id")} 已创建，已托管 {JsonData.Number(result,"held"):N0} 银元。";foreach(var editor in _prizeEditors)editor.ClearCodes();await _model.Lottery.RefreshAsync();await _model.RefreshAfterGameAsync();}finally{_posting=false;_editor.IsEnabled=true;}});
   dialog.ShowDialog();}catch(Exception ex){_status.Text=ex.Message;}return Task.CompletedTask;}
 /// <summary>
 /// Submitting is disabled while a poster is being uploaded, so a review cannot use an old
 /// `_posterId`.
 /// </summary>
 async Task ChoosePosterAsync(){if(_posterBusy||_posting||!Valid)return;var file=new OpenFileDialog{Title="选择海报图片",Filter="海报图片|*.jpg;*.jpeg;*.png;*.webp"};if(file.ShowDialog(Window.GetWindow(this))!=true)return;_posterBusy=true;_submit.IsEnabled=false;_status.Text="正在压缩并上传海报…";
  // The 10 MB limit applies to the original file, before compression.
  try{if(new FileInfo(file.FileName).Length>10*1024*1024)throw new InvalidOperationException("原图最大 10 MB。");
   // Compression runs on a worker thread. The file path is copied into a local variable first so
   // the lambda does not reach into the dialog.
   var path=file.FileName;var compressed=await Task.Run(()=>CompressPoster(path));if(!Valid)return;var id=await _model.Portal.LotteryPosterAsync(compressed.bytes);if(!Valid)return;_posterId=id;_poster.Source=compressed.image;_poster.Visibility=Visibility.Visible;_status.Text="海报已上传，可重新选择或移除。";}
  catch(Exception ex){_status.Text="海报上传失败："+ex.Message;}finally{_posterBusy=false;_submit.IsEnabled=true;}}
 /// <summary>
 /// Reads only the frame header to get the size, and rejects 0 or more than 32768 on either side.
 /// The image is then decoded with its longer side capped at 1600, for example 4000×3000 decodes at
 /// 1600 wide. It is frozen so the UI thread can use it.
 /// </summary>
 static (byte[] bytes,BitmapSource image) CompressPoster(string path){int width,height;using(var input=File.OpenRead(path)){var decoder=BitmapDecoder.Create(input,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None);width=decoder.Frames[0].PixelWidth;height=decoder.Frames[0].PixelHeight;}if(width<1||height<1||width>32768||height>32768)throw new InvalidOperationException("海报尺寸无效。");var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;if(width>=height)image.DecodePixelWidth=Math.Min(width,1600);else image.DecodePixelHeight=Math.Min(height,1600);image.UriSource=new Uri(path);image.EndInit();image.Freeze();
  // Tries JPEG quality 88, 78, down to 28, seven tries in all, and returns the first result of 1
  // MB or less, together with a frozen preview decoded from those bytes. If no quality level fits,
  // it throws.
  for(var quality=88;quality>=28;quality-=10){var encoder=new JpegBitmapEncoder{QualityLevel=quality};encoder.Frames.Add(BitmapFrame.Create(image));using var output=new MemoryStream();encoder.Save(output);if(output.Length<=1024*1024){var frame=BitmapFrame.Create(new MemoryStream(output.ToArray()),BitmapCreateOptions.None,BitmapCacheOption.OnLoad);frame.Freeze();return(output.ToArray(),frame);}}throw new InvalidOperationException("压缩后仍超过 1 MB，请换较小图片。WebP 解码需要系统图片编解码器支持。");}
}
