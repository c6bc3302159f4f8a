/*
 * Holds two home-screen controls. WatchHero is a rotating banner: SetItems builds one dot button
 * per item and shows the first. Select moves the old artwork into _previous for a slide-out,
 * updates the text, dots and shade, and raises ArtworkChanged. A timer moves on only while the
 * banner is at the top, visible, not under the mouse and motion is enabled. WatchLandscape is an
 * Image that takes an item's artwork from an inherited cache, showing a quick image and then a
 * full one. A generation counter drops the results of loads that have been replaced.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Automation;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.Controls;

public sealed class WatchHero : Grid
{
    private readonly Image _previous,_image;
    private readonly Grid _art;
    private readonly Border _shade;
    private readonly StackPanel _dots;
    private readonly TextBlock _title,_summary;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Pairs of an item and its prepared artwork. The empty array stands for "nothing to show", so
    /// the Count checks never meet null.
    /// </summary>
    private IReadOnlyList<(EmbyItem Item,BitmapSource Art)> _items=Array.Empty<(EmbyItem,BitmapSource)>();
    private int _index;
    public event Action<EmbyItem> Open;
    public event Action<BitmapSource> ArtworkChanged;
    private Button _openButton;
    private TextBlock _openLabel;
    /// <summary>
    /// Set by Blend and checked by OnTick before the banner moves on by itself.
    /// </summary>
    public bool AtTop { get; set; }

    /// <summary>
    /// Builds the banner: two artwork layers (the old one for the slide-out), the shade, the title
    /// block with its open button, and the dots. The timer moves on every 8 s until a dot is used.
    /// </summary>
    public WatchHero()
    {
        _previous=new Image{Stretch=Stretch.UniformToFill};_image=new Image{Stretch=Stretch.UniformToFill};
        _art=new Grid{ClipToBounds=true,Children={_previous,_image}};
        _shade=new Border();
        _title=new TextBlock{FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis};
        _summary=new TextBlock{FontSize=14,MaxHeight=60,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(0,8,0,16)};
        _openLabel=new TextBlock{Text="查看详情",FontWeight=FontWeights.SemiBold};
        _openButton=new Button{Content=_openLabel,HorizontalAlignment=HorizontalAlignment.Left};
        _openButton.SetResourceReference(StyleProperty,"PrimaryButtonStyle");
        _openButton.Click+=OnOpenClick;
        _dots=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(0,0,28,20)};
        ClipToBounds=true;
        Children.Add(_art);Children.Add(_shade);
        Children.Add(new StackPanel{MaxWidth=640,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Bottom,Margin=new Thickness(36,0,36,28),Children={_title,_summary,_openButton}});
        Children.Add(_dots);
        _timer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(8)};_timer.Tick+=OnTick;
        Loaded+=OnLoaded;Unloaded+=OnUnloaded;SizeChanged+=OnSizeChanged;
    }

    public void SetItems(IReadOnlyList<(EmbyItem Item,BitmapSource Art)> items)
    {
        // An empty list clears both images and the dots and collapses the banner. _index keeps its
        // old value, but the Count checks stop it from being used.
        if(items.Count==0){_items=Array.Empty<(EmbyItem,BitmapSource)>();_image.Source=null;_previous.Source=null;_dots.Children.Clear();Visibility=Visibility.Collapsed;return;}
        _items=items; _index=0; _dots.Children.Clear();
        for(int i=0;i<items.Count;i++)
        {
            // Copies the loop variable so each click handler selects its own index.
            int index=i;
            var dot=new Button{Content=new Border{Width=6,Height=6,CornerRadius=new CornerRadius(3),Background=Brushes.White},Width=26,Height=30,MinWidth=0,MinHeight=0,Padding=new Thickness(0),Background=Brushes.Transparent,BorderThickness=new Thickness(0),ToolTip=$"第 {i+1} 张海报"};
            AutomationProperties.SetName(dot,$"切换到第 {i+1} 张海报");
            // After a manual pick, the timer restarts with a 12 s interval so the banner does not
            // move on at once. The interval then stays at 12 s.
            dot.Click+=(_,_)=>{Select(index,true);_timer.Stop();_timer.Interval=TimeSpan.FromSeconds(12);_timer.Start();};
            _dots.Children.Add(dot);
        }
        // The first item is shown without animation.
        Visibility=Visibility.Visible;Select(0,false);
    }

    private void Select(int index,bool animate)
    {
        _index=index;var selected=_items[index];
        // The old picture stays in _previous for the slide-out. Without animation it is cleared
        // below.
        _previous.Source=_image.Source;
        _image.Source=selected.Art;
        _title.Text=selected.Item.DisplayTitle;_summary.Text=selected.Item.Overview;
        var shadeColor=Color.FromRgb(7,17,27);
        _title.Foreground=Brushes.White;_summary.Foreground=GameUi.Color("#E4EDF2");
        if(_openLabel!=null) _openLabel.Foreground=AppAppearance.Light?Brushes.White:GameUi.Color("#08131E");
        // The shade runs from transparent at the top to a dark tone at alpha 235 at the bottom,
        // behind the title and summary.
        _shade.Background=new LinearGradientBrush(new GradientStopCollection{new GradientStop(Colors.Transparent,0),new GradientStop(Color.FromArgb(45,0,0,0),.35),new GradientStop(Color.FromArgb(155,shadeColor.R,shadeColor.G,shadeColor.B),.65),new GradientStop(Color.FromArgb(235,shadeColor.R,shadeColor.G,shadeColor.B),1)},new Point(0,0),new Point(0,1));
        ArtworkChanged?.Invoke(selected.Art);
        foreach(var child in _dots.Children.OfType<Button>())
        {
            bool current=_dots.Children.IndexOf(child)==index;
            child.Opacity=current?1:.45;
            // The current dot widens into a 20 px pill at full opacity. The others are 6 px wide
            // at 0.45 opacity.
            if(child.Content is Border b){b.Width=current?20:6;b.Background=Brushes.White;}
        }
        // A new transform each time replaces any slide still running on the image.
        var transform=new TranslateTransform();_image.RenderTransform=transform;
        if(animate && Motion.Enabled)
        {
            // Over 650 ms the new image slides in from the right edge while the old one slides out
            // to the left.
            transform.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(ActualWidth,0,TimeSpan.FromMilliseconds(650)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
            var oldTransform=new TranslateTransform();_previous.RenderTransform=oldTransform;
            oldTransform.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(0,-ActualWidth,TimeSpan.FromMilliseconds(650)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
        }
        else _previous.Source=null;
    }

    /// <summary>
    /// Runs Select again without animation to reapply colours when the appearance changes.
    /// </summary>
    private void UpdateAppearance()
    {
        if(_items.Count>0) Select(_index,false);
    }

    /// <summary>
    /// Fades the lower part of the artwork as the page scrolls, fully by 220 px. At offset 110 the
    /// amount is 0.5, so the stops at 0.68, 0.85 and 1 get alpha 229, 172 and 127. The top half
    /// stays fully opaque.
    /// </summary>
    public void Blend(double offset)
    {
        double amount=Math.Clamp(offset/220,0,1);
        _art.OpacityMask=new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Colors.White,0),
            new GradientStop(Colors.White,.52),
            new GradientStop(Color.FromArgb((byte)(255*(1-.20*amount)),255,255,255),.68),
            new GradientStop(Color.FromArgb((byte)(255*(1-.65*amount)),255,255,255),.85),
            new GradientStop(Color.FromArgb((byte)(255*(1-amount)),255,255,255),1)
        },new Point(0,0),new Point(0,1));
        // Counts as at the top only below 1 px of offset.
        AtTop=offset<1;
    }

    private void OnOpenClick(object sender,RoutedEventArgs e)
    {
        if(_items.Count>0) Open?.Invoke(_items[_index].Item);
    }

    private void OnSizeChanged(object sender,SizeChangedEventArgs e)
    {
        // At a width of 1000 the height is 420 and the title font is 34, since 35.7 is capped. The
        // title is limited to two lines.
        Height=Math.Clamp(ActualWidth*.42,340,500);
        _title.FontSize=Math.Clamp(ActualWidth/28,24,34);
        _title.LineHeight=_title.FontSize*1.25;
        _title.MaxHeight=_title.LineHeight*2;
    }

    private void OnTick(object sender,EventArgs e)
    {
        // The modulo wraps from the last item back to the first. A single item never rotates.
        if(AtTop && IsVisible && !IsMouseOver && Motion.Enabled && _items.Count>1) Select((_index+1)%_items.Count,true);
    }

    private void OnLoaded(object sender,RoutedEventArgs e)
    {
        _timer.Start();
        AppAppearance.Changed+=UpdateAppearance;
    }

    /// <summary>
    /// Stops the timer and unsubscribes from AppAppearance.Changed, so the removed banner no longer
    /// runs or reacts.
    /// </summary>
    private void OnUnloaded(object sender,RoutedEventArgs e)
    {
        _timer.Stop();
        AppAppearance.Changed-=UpdateAppearance;
    }
}

public sealed class WatchLandscape : Image
{
    /// <summary>
    /// The cache property is inherited, so setting it on an ancestor reaches every thumbnail below
    /// it. A change reloads the image if it is loaded.
    /// </summary>
    public static readonly DependencyProperty CacheProperty = DependencyProperty.RegisterAttached("Cache", typeof(WatchArtworkCache), typeof(WatchLandscape), new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.Inherits,Changed));

    public static void SetCache(DependencyObject owner, WatchArtworkCache cache) => owner.SetValue(CacheProperty, cache);
    public static WatchArtworkCache GetCache(DependencyObject owner) => (WatchArtworkCache)owner.GetValue(CacheProperty);
    public static readonly DependencyProperty ItemProperty=DependencyProperty.Register(nameof(Item),typeof(EmbyItem),typeof(WatchLandscape),new(null,Changed));
    public WatchLandscape()
    {
        Stretch=Stretch.Uniform;
        Loaded += (_,_) => Refresh();
        // Unloading bumps the generation and cancels, so a pending load cannot set Source
        // afterwards.
        Unloaded += (_,_) => { _generation++;_load?.Cancel(); };
    }
    public EmbyItem Item { get=>(EmbyItem)GetValue(ItemProperty); set=>SetValue(ItemProperty,value); }
    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs e) { if (owner is WatchLandscape image && image.IsLoaded) image.Refresh(); }

    /// <summary>
    /// Each Refresh and each unload increments this. A load applies its result only if the count
    /// still matches.
    /// </summary>
    private int _generation;
    private CancellationTokenSource _load;
    /// <summary>
    /// Source is cleared only when the item changes. A refresh for the same item keeps the current
    /// picture until the new one arrives.
    /// </summary>
    private string _itemId="";
    private async void Refresh()
    {
        // Cancels and disposes the previous load's token source before starting a new one.
        int generation=++_generation;_load?.Cancel();_load?.Dispose();_load=new();
        var token=_load.Token;var item=Item;var cache=GetCache(this);
        if(item==null || cache==null){Source=null;return;}
        if(_itemId!=item.Id){_itemId=item.Id;Source=null;}
        try
        {
            // The quick version is requested first. Cancellation or a newer refresh is checked
            // after each await.
            var quick=await cache.LandscapeAsync(item,true,token,true); if(generation!=_generation || token.IsCancellationRequested)return;
            // Wide images fill and crop, narrower ones fit. 640×360 fills because 640 > 450, while
            // 400×400 fits.
            if(quick!=null){Source=quick;Stretch=quick.PixelWidth>quick.PixelHeight*1.25?Stretch.UniformToFill:Stretch.Uniform;}
            var full=await cache.LandscapeAsync(item,true,token,false);
            // The full image is applied only after the scheduler reports idle. A null full result
            // sets Source to null.
            await cache.Scheduler.IdleAsync(token);
            if(generation==_generation && !token.IsCancellationRequested){Source=full;Stretch=full!=null && full.PixelWidth>full.PixelHeight*1.25?Stretch.UniformToFill:Stretch.Uniform;}
        }
        catch(OperationCanceledException){}
    }
}
