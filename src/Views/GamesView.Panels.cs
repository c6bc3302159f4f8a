/*
 * Nested helpers behind the games view handle dice bets, game chat and horse races. Dice
 * submission checks the ticked options and saves every field's choices. It then either starts
 * automation with the ticked kinds, pausing on the outcomes whose pause box is ticked, or sends
 * each option as its own bet, and finally reloads the view. The dice panel keeps the running
 * total current and sends its button actions through view.RunAsync. Game chat polls and sends
 * messages, merging snapshots by id, and the horse panel turns the picked feed or the official
 * flag into horse actions.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelleNor.Models;

namespace PelleNor.Views; public partial class GamesView: UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
sealed partial class DiceSubmission
{
public GamesView view=null!;
public FormDialog dialog=null!;
public List<(string Kind,CheckBox Check,TextBox Amount,CheckBox? Pause)> fields=null!;
public bool automation;
public TextBox rounds=null!;
public CancellationTokenSource cancellation=null!;
public Dictionary<string,string> requests=null!;
public HashSet<string> submitted=null!;
/// <summary>
/// Every checked amount is validated before any preference is saved or any request is sent, so one
/// bad amount throws and nothing is stored or submitted.
/// </summary>
internal async Task SubmitQueueAsync(){
var options=new List<(string Kind,long Amount)>();
foreach(var f in fields.Where(f=>f.Check.IsChecked==true)){long amount=GameDice.Amount(f.Amount.Text);options.Add((GameDice.Code(f.Kind),amount));}
if(options.Count==0) throw new InvalidOperationException("请至少选择一种下注类型。");
// Unchecked fields are saved too, so their amounts and pause flags survive even when they are not
// bet.
foreach(var f in fields){Services.LocalPreferences.Save("dice.selected."+f.Kind,f.Check.IsChecked==true);Services.LocalPreferences.Save("dice.amount."+f.Kind,f.Amount.Text);if(automation)Services.LocalPreferences.Save("dice.pause."+f.Kind,f.Pause?.IsChecked==true);}
if(automation){
// Zero rounds passes this check; negative, non-numeric or more than 1000 rounds throw.
int roundCount=GameDice.Rounds(rounds.Text);
Services.LocalPreferences.Save("dice.rounds",rounds.Text);
await view.Portal.DiceAutomationAsync("start",options,roundCount,fields.Where(f=>f.Pause?.IsChecked==true).Select(f=>GameDice.Code(f.Kind)).ToArray(),cancellation.Token);
}
else{
int sent=0;
foreach(var item in options){
string key=item.Kind+":"+item.Amount;
// The submitted set skips options already sent when the same submission is run again, for example
// after the 30-second wait was cancelled.
if(submitted.Contains(key))continue;
// The wait comes only between sends, never before the first. Cancelling the token ends the wait by
// throwing OperationCanceledException.
if(sent>0){dialog.Notice("上一项已提交，等待 30 秒后提交下一项；关闭窗口停止后续提交。");await Task.Delay(30000,cancellation.Token);}
// A request id is created once per kind and amount and kept, so a retry after a failed call reuses
// the same id.
if(!requests.TryGetValue(key,out string? request))requests[key]=request="windows_"+Guid.NewGuid().ToString("N");
var result=await view.Portal.DiceBetAsync(item.Kind,item.Amount,request,cancellation.Token);
// An option is marked sent only after DiceBetAsync returns, so a failed call leaves it to be tried
// again.
submitted.Add(key);sent++;
dialog.Notice(JsonData.Text(result,"message",item.Kind+" 已提交，正在处理下一项。"));
}
}
await view.LoadAsync();await view.Main.RefreshAfterGameAsync();
}
}
sealed class DicePanel
{
 public TextBlock total=null!;
 public List<(string Kind,CheckBox Check,TextBox Amount)> fields=null!;
 public GamesView view=null!;
 public string state=null!;
 internal void UpdateTotal(){
 // Unparseable amounts and amounts outside 1 to 999,999,999 add nothing. For example, checked
 // amounts "100" and "abc" total 100.
 total.Text=$"合计 {fields.Where(f=>f.Check.IsChecked==true).Sum(f=>long.TryParse(f.Amount.Text,out long v)&&v>0&&v<1000000000L?v:0):N0} 魔力";
 }
 internal void AmountChanged(object sender,TextChangedEventArgs e){UpdateTotal();}
 internal void SelectionChecked(object sender,RoutedEventArgs e){UpdateTotal();}
 internal void SelectionUnchecked(object sender,RoutedEventArgs e){UpdateTotal();}
 internal Task Continue(){return view.RunAsync(()=>view.SubmitDicePageAsync(false),true);}
 /// <summary>
 /// A state of "RUNNING" sends pause; any other state sends resume.
 /// </summary>
 internal Task ToggleAutomation(){return view.RunAsync(()=>view.DiceControlAsync(state=="RUNNING"?"pause":"resume"),true);}
 internal Task Stop(){return view.RunAsync(()=>view.DiceControlAsync("stop"),true);}
 internal Task SubmitBatch(){return view.RunAsync(()=>view.SubmitDicePageAsync(true),true);}
}
sealed class GameChat
{
 /// <summary>
 /// Set by either checkbox event, so ticking and then unticking still counts as a change.
 /// </summary>
 public bool subscriptionChanged;
 public ObservableCollection<CommunityChatMessage> messages=null!;
 public bool busy,sending;
 public CancellationTokenSource cancel=null!;
 public FormDialog dialog=null!;
 public GamesView view=null!;
 public string kind=null!;
 public long round;
 public Button send=null!;
 public TextBox draft=null!;
 public ListBox timeline=null!;
 public string lastText=null!;public long lastReply;public string requestKey=null!;
 public CheckBox subscribed=null!;
 public DispatcherTimer timer=null!;
 internal void SubscriptionChecked(object sender,RoutedEventArgs e){subscriptionChanged=true;}
 internal void SubscriptionUnchecked(object sender,RoutedEventArgs e){subscriptionChanged=true;}
 /// <summary>
 /// Only unseen ids are added, in ascending id order, after the existing messages. The oldest
 /// entries are then dropped so that at most 80 remain.
 /// </summary>
 internal void ApplySnapshot(CommunityChatSnapshot snapshot){
  var known=messages.Select(m=>m.Id).ToHashSet();
  foreach(var message in snapshot.Messages.OrderBy(m=>m.Id)) if(known.Add(message.Id)) messages.Add(message);
  while(messages.Count>80)messages.RemoveAt(0);
 }
 internal async Task SyncAsync(){
  // These guards stop polls from overlapping each other or a send, and skip polling while the
  // window is minimized or closed.
  if(busy||sending||cancel.IsCancellationRequested||dialog.WindowState==WindowState.Minimized)return;
  busy=true;
  try{
   // The last message id is passed as the cursor, or 0 when the list is empty.
   var result=await view.Portal.GetGameChatAsync(kind,round,messages.LastOrDefault()?.Id??0,cancel.Token,messages.Count>0);
   ApplySnapshot(result);
  }catch(OperationCanceledException){}catch(Exception x){dialog.Notice(x.Message);}finally{busy=false;}
 }
 internal async void SendMessage(object sender,RoutedEventArgs e){
  if(sending)return;sending=true;send.IsEnabled=false;
  var text=draft.Text.Trim();
  // The selected message becomes the reply target; 0 means the message is not a reply.
  var reply=(timeline.SelectedItem as CommunityChatMessage)?.Id??0;
  // The key is kept when the text and reply target match the last failed attempt, so a resend
  // reuses it. After a success the key is cleared.
  if(lastText!=text||lastReply!=reply||requestKey.Length==0){
   lastText=text;lastReply=reply;requestKey="windows_"+Guid.NewGuid().ToString("N");
  }
  try{
   var result=await view.Portal.SendGameChatAsync(kind,round,text,reply,requestKey,cancel.Token);
   ApplySnapshot(result);
   draft.Clear();
   timeline.UnselectAll();
   requestKey="";
   dialog.Notice("消息已发送。");
  }catch(OperationCanceledException){}catch(Exception x){dialog.Notice(x.Message);}finally{sending=false;send.IsEnabled=true;}
 }
 internal Task SaveSubscriptionAsync(){
  if(!subscriptionChanged)return Task.CompletedTask;
  return view.Portal.SetGameChatSubscriptionAsync(kind,round,subscribed.IsChecked==true,cancel.Token);
 }
 internal async void OnOpened(object sender,EventArgs e){await SyncAsync();}
 internal async void StartupSync(object sender,RoutedEventArgs e){await SyncAsync();timer.Start();}
 /// <summary>
 /// Cancelling the shared token ends any poll or send still in flight.
 /// </summary>
 internal void OnClosed(object sender,EventArgs e){timer.Stop();cancel.Cancel();}
}
sealed partial class HorsePanel
{
public ComboBox picker=null!;
public JsonElement[] feeds=null!;
public GamesView view=null!;
public TextBox race=null!;
public JsonElement match;
public JsonElement official;
internal void FeedChanged(object sender,SelectionChangedEventArgs e){Services.LocalPreferences.Save("games.horseFeed",picker.SelectedIndex);}
internal async Task ChooseHorseAsync(){
// Nothing happens when no feed is selected.
if(picker.SelectedIndex<0)return;
var feed=feeds[picker.SelectedIndex];
// The horse game is opened before the bet choice is sent.
await view.OpenGameAsync("horse",0,false,false);
await view.RunAsync(()=>view.HorseActionAsync("bet_choose",PelleNor.Models.JsonData.Text(feed,"race_key"),false,PelleNor.Models.JsonData.Number(feed,"option_id")),true);
}
internal Task StartWalkAsync()=>view.HorseActionAsync("walk","",false,0);
/// <summary>
/// A missing joined flag counts as false, so the action sent is join.
/// </summary>
internal Task ToggleOfficial()=>view.HorseActionAsync(PelleNor.Models.JsonData.Flag(official,"joined",false)?"official_leave":"official_join","",true,0);
}
}
