/*
 * Draws a card table on a Canvas from a JSON game snapshot: a felt oval, the pot and ante in the
 * centre, five shared-card slots for texas, and a seat per player with cards, avatar, name and
 * state. The constructor clones the snapshot. Draw then rebuilds every child on each size change
 * or SeatScale set, taking players from GameSeats and relative positions from GameSeatLayout.
 * PlaceSeat builds and positions each seat. The kind string decides the height, the labels and
 * which seat details appear.
 */
namespace PelleNor.Controls;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleNor.Models;

public sealed class GameFeltView : Canvas
{
    private readonly string _kind;
    private readonly System.Text.Json.JsonElement _game;
    private double _scale;
    /// <summary>
    /// Draw sets this when eight or more seats are shown, and PlaceSeat then uses smaller cards,
    /// avatars and fonts.
    /// </summary>
    private bool _denseSeats;
    private readonly ImageSource? _ownAvatar;
    private readonly Func<string,string>? _resolveAvatar;
    private readonly string _selfName;
    public double SeatScale { get => _scale; set { _scale = Math.Clamp(value, .7, 2); Draw(); } }
    /// <summary>
    /// Clone lets the snapshot outlive its JsonDocument. The first Draw happens on SizeChanged,
    /// once a width exists.
    /// </summary>
    public GameFeltView(string kind, System.Text.Json.JsonElement game, double scale, ImageSource? ownAvatar = null, Func<string,string>? resolveAvatar = null, string selfName = "") { _selfName=selfName; _ownAvatar=ownAvatar; _resolveAvatar=resolveAvatar; _kind=kind; _game=game.Clone(); _scale=Math.Clamp(scale,.7,2); Height=kind=="texas"?520:kind=="tenhalf"?410:340; Margin=new Thickness(0,6,0,24); SizeChanged += (_,_) => Draw(); }
    private void Draw()
    {
        // Returns until the control is laid out, because every position comes from ActualWidth.
        // Height grows by 120 per scale unit above 1; for example, texas at scale 1.5 is 520 + 60
        // = 580.
        if (ActualWidth < 1) return; Children.Clear(); Height=(_kind=="texas"?520:_kind=="tenhalf"?410:340)+Math.Max(0,_scale-1)*120;
        int height=_kind=="tenhalf"?270:230;
        var table=new Border{Width=ActualWidth-2,Height=height,CornerRadius=new CornerRadius(42),Background=new LinearGradientBrush((Color)ColorConverter.ConvertFromString(Services.AppAppearance.Light?"#BFE3DA":"#003E49"),(Color)ColorConverter.ConvertFromString(Services.AppAppearance.Light?"#D9EFE8":"#002D38"),45),BorderBrush=GameUi.Gold,BorderThickness=new Thickness(3),Padding=new Thickness(13),Child=new Border{Background=GameUi.Color(Services.AppAppearance.Light?"#70ECF8F2":"#5200505A"),CornerRadius=new CornerRadius(26)}};
        Children.Add(table); SetTop(table,(Height-height)/2); SetLeft(table,1);
        // For tenhalf the large number is the amount field, labelled as a per-player bet cap;
        // other kinds show the pot. The ante line reads amount and falls back to ante.
        long pot=_kind=="tenhalf"?JsonData.Number(_game,"amount",0):JsonData.Number(_game,"pot"); var center=GameUi.Stack(GameUi.Text(_kind=="tenhalf"?"单人下注上限":"当前奖池",11,GameUi.Muted),GameUi.Text(pot.ToString("N0"),34,GameUi.Gold,true),GameUi.Text("底注 "+JsonData.Number(_game,"amount",JsonData.Number(_game,"ante")).ToString("N0"),11,GameUi.Muted)); foreach(TextBlock t in center.Children)t.TextAlignment=TextAlignment.Center; center.Width=200;Children.Add(center);SetLeft(center,(ActualWidth-200)/2);SetTop(center,Height/2-32);
        // Folded entries are dropped except in tenhalf, and at most ten seats are drawn.
        var players=GameSeats.Players(_game,_kind=="tenhalf",_kind,_selfName).Where(p=>_kind=="tenhalf" || !p.Folded).Take(10).ToList();
        // Moving the own player to index 0 gives them the first layout position.
        if(_kind is "zhajinhua" or "showhand" or "texas") { int own=players.FindIndex(p=>p.Self); if(own>0){var item=players[own];players.RemoveAt(own);players.Insert(0,item);} }
        if(_kind=="texas")
        {
            var board=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center}; var cards=JsonData.Array(_game,"communityCards");
            // There are always five slots: a missing or face-down card gets a placeholder label,
            // and hearts or diamonds are drawn in crimson.
            for(int c=0;c<5;c++){var card=c<cards.Length?cards[c]:default;bool face=c<cards.Length&&JsonData.Flag(card,"faceUp",true);string label=face?JsonData.Text(card,"rank")+JsonData.Text(card,"symbol"):"H";board.Children.Add(new Border{Width=34,Height=49,CornerRadius=new CornerRadius(4),Background=face?Brushes.White:GameUi.Color("#173C53"),Margin=new Thickness(2),Child=new TextBlock{Text=label,Foreground=label.Contains('♥')||label.Contains('♦')?Brushes.Crimson:label=="H"?GameUi.Cyan:Brushes.Black,FontWeight=FontWeights.Bold,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}});}
            Children.Add(board);board.Measure(new Size(220,60));SetLeft(board,(ActualWidth-board.DesiredSize.Width)/2);SetTop(board,Height/2-86);
        }
        var layoutPositions=GameSeatLayout.Positions(_kind,players.Count);
        _denseSeats=players.Count>=8;
        double width=Math.Min(GameSeatLayout.Width(_kind,players.Count,ActualWidth)*_scale,ActualWidth-8);
        // For these kinds, seats are also sized so that half of them fit side by side; (n+1)/2
        // rounds up. For example, at a width of 900 with 6 players the limit is 900/4 − 8 = 217,
        // and it never drops below 24.
        if(_kind is "zhajinhua" or "showhand") width=Math.Min(width,Math.Max(24,ActualWidth/((players.Count+1)/2+1)-8));
        for(int i=0;i<players.Count;i++)PlaceSeat(players[i],width,layoutPositions[i].X,layoutPositions[i].Y);
        // Tenhalf adds a dealer seat near the top, moved left when 8 or 9 players take the seat
        // positions. While handHidden is true its cards and points stay hidden, and it is marked
        // current during the dealer_draw phase.
        if(_kind=="tenhalf"){var dealer=JsonData.Get(_game,"dealer");bool ownDealer=JsonData.Flag(dealer,"isSelf",false);bool hidden=JsonData.Flag(dealer,"handHidden",true);string dealerSeatName=ownDealer&&_selfName.Length>0?_selfName:GameIdentity.Name(dealer,"庄家");var dealerSeat=new GameSeat("庄 · "+dealerSeatName,hidden?"底牌保密":"庄家牌面",JsonData.Text(_game,"phase")=="dealer_draw",GameSeats.Cards(dealer,hidden)){Self=ownDealer,Points=hidden?"":TenhalfPoints.Read(dealer,true),Avatar=JsonData.Text(dealer,"avatarUrl",JsonData.Text(JsonData.Get(dealer,"avatar"),"src"))};PlaceSeat(dealerSeat,Math.Min(90*_scale,ActualWidth-8),players.Count is 8 or 9?.38:.5,.18);}    }
    private void PlaceSeat(GameSeat player,double width,double x,double y)
    {
        // The size factor is the seat width over 116, clamped to 0.6–2; for example, a width of 87
        // gives 0.75.
        double scale=Math.Clamp(width/116,.6,2);Brush edge=player.Current?GameUi.Gold:GameUi.Cyan;var column=GameUi.Stack();
        // Card width is the smaller of the base size and an even share of the seat. For example,
        // width 116, factor 1 and five cards give min(30, 108/5) = 21.6 wide and 31.3 high. Max(1,
        // …) avoids dividing by zero when the hand is empty.
        var cards=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};double size=Math.Min((_denseSeats?20:30)*scale,(width-8)/Math.Max(1,player.Cards.Count));
        foreach(GameCardFace face in player.Cards)cards.Children.Add(new Border{Width=size,Height=size*1.45,CornerRadius=new CornerRadius(4),Background=GameUi.Color(face.Background),BorderBrush=edge,BorderThickness=new Thickness(.6),Margin=new Thickness(1),Child=new TextBlock{Text=face.Label,FontSize=Math.Max(9,size*.48),Foreground=GameUi.Color(face.Foreground),FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center}});
        column.Children.Add(cards);
        var row=new Grid{Margin=new Thickness(0,3,0,0)};double avatarSize=(_denseSeats?18:24)*scale;row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(avatarSize+4)});row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new UserAvatar{Width=avatarSize,Height=avatarSize,DisplayName=player.Name,Source=player.Self?_ownAvatar:null,Url=_resolveAvatar?.Invoke(player.Avatar)??player.Avatar});var stack=GameUi.Stack();var name=GameUi.Text(player.Name+(player.Self?" · 我":""),(_denseSeats?8:10)*scale,edge,true);name.Margin=new Thickness(0);name.TextWrapping=TextWrapping.Wrap;
        // The Viewbox only shrinks the emoji and name to fit a height of 15 × scale, and never
        // enlarges them.
        var line=new StackPanel{Orientation=Orientation.Horizontal};if(_kind is "zhajinhua" or "showhand")line.Children.Add(new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Emoji/"+(player.Seen?"1f440":"1f648")+".png")),Width=17*scale,Height=17*scale,Margin=new Thickness(0,0,3,0)});line.Children.Add(name);stack.Children.Add(new Viewbox{Child=line,Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,HorizontalAlignment=HorizontalAlignment.Left,Height=15*scale});
        var state=GameUi.Text(player.State,(_denseSeats?7:8)*scale,GameUi.Muted,false);state.Margin=new Thickness(0);state.TextTrimming=TextTrimming.CharacterEllipsis;state.TextWrapping=TextWrapping.Wrap;stack.Children.Add(state);if(_kind is "zhajinhua" or "showhand"){var status=GameUi.Text(player.PeekLabel,8*scale,player.Seen?GameUi.Gold:GameUi.Muted,false);status.Margin=new Thickness(0);stack.Children.Add(status);}Grid.SetColumn(stack,1);row.Children.Add(stack);column.Children.Add(new Border{Child=row,Background=GameUi.Color(Services.AppAppearance.Light?player.Current||player.Self?"#F2E6C8":"#ECF8F2":player.Current?"#4B351A":"#004B58"),CornerRadius=new CornerRadius(12),Padding=new Thickness(4),BorderBrush=edge,BorderThickness=new Thickness(.7)});
        if(player.Points.Length>0){var points=GameUi.Text(player.Points,(_denseSeats?10:13)*scale,GameUi.Gold,true);points.Margin=new Thickness(0,2,0,2);points.TextAlignment=TextAlignment.Center;column.Children.Add(points);}
        var seat=new Border{Width=width,Child=column,Padding=new Thickness(3),Background=_kind is "zhajinhua" or "showhand" ? Brushes.Transparent : GameUi.Color(Services.AppAppearance.Light?player.Self?"#F2E6C8":"#ECF8F2":player.Self?"#B3103040":"#A8071B28"),CornerRadius=new CornerRadius(14),BorderBrush=edge,BorderThickness=new Thickness(_kind is "zhajinhua" or "showhand" ? 0 : player.Current?2:.5)};
        // Measuring with unbounded height gives the seat's real height, so the seat can be centred
        // on the y fraction; the top is clamped so the seat stays inside the canvas.
        seat.Measure(new Size(width, double.PositiveInfinity));Children.Add(seat);SetLeft(seat,GameSeatLayout.Center(ActualWidth,width,x)-width/2);SetTop(seat,Math.Clamp(Height*y-seat.DesiredSize.Height/2,0,Math.Max(0,Height-seat.DesiredSize.Height)));    }
}
