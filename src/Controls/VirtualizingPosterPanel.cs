/*
 * Lays out items as a grid of fixed-size tiles, fits as many columns as the width allows, and
 * creates containers only for rows in and around the viewport. It also does its own scrolling.
 * MeasureOverride works out extent, viewport and a clamped offset, creates the containers it needs
 * and drops the rest. ArrangeOverride places each child by its item index, shifted up by the
 * offset. Every scroll call goes through SetVerticalOffset, which clamps the value and starts a
 * new measure. Any change to the items throws away all containers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PelleNor.Controls;

public sealed class VirtualizingPosterPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// AffectsMeasure makes a size change rerun measure, so the column count and the set of created
    /// tiles are worked out again.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty=DependencyProperty.Register(nameof(ItemWidth),typeof(double),typeof(VirtualizingPosterPanel),new FrameworkPropertyMetadata(168d,FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty ItemHeightProperty=DependencyProperty.Register(nameof(ItemHeight),typeof(double),typeof(VirtualizingPosterPanel),new FrameworkPropertyMetadata(290d,FrameworkPropertyMetadataOptions.AffectsMeasure));
    public double ItemWidth { get=>(double)GetValue(ItemWidthProperty); set=>SetValue(ItemWidthProperty,value); }
    public double ItemHeight { get=>(double)GetValue(ItemHeightProperty); set=>SetValue(ItemHeightProperty,value); }

    private Size _extent;
    private Size _viewport;
    private double _offset;
    /// <summary>
    /// Set in measure and reused by arrange and BringIndexIntoView. It starts at 1, so those
    /// divisions work before the first measure.
    /// </summary>
    private int _columns=1;

    protected override Size MeasureOverride(Size available)
    {
        var owner=ItemsControl.GetItemsOwner(this);
        if(owner==null) return default;
        // An infinite width falls back to the larger of ItemWidth and ActualWidth. An infinite
        // height falls back to 600.
        double width=double.IsInfinity(available.Width)?Math.Max(ItemWidth,ActualWidth):Math.Max(1,available.Width);
        double height=double.IsInfinity(available.Height)?600:Math.Max(1,available.Height);
        // A width of 700 with 168-wide items gives 4 columns, since 700/168 is about 4.17. A width
        // narrower than one item still gives 1 column.
        _columns=Math.Max(1,(int)(width/Math.Max(1,ItemWidth)));
        _viewport=new Size(width,height);
        // 10 items in 4 columns make ceil(2.5) = 3 rows, and 3 × 290 gives a height of 870.
        _extent=new Size(width,Math.Ceiling(owner.Items.Count/(double)_columns)*ItemHeight);
        // Clamping here keeps the offset in range after the panel shrinks or items are removed.
        _offset=Math.Clamp(_offset,0,Math.Max(0,_extent.Height-height));
        ScrollOwner?.InvalidateScrollInfo();

        // Starts one row above the first visible row. An offset of 600 with 290-high rows gives
        // row 2, minus 1 is row 1, so with 4 columns the first item is 4.
        int first=Math.Max(0,((int)(_offset/ItemHeight)-1)*_columns);
        // Ends one row below the viewport. With offset 600 and height 600, (1200/290)+1 is about
        // 5.14, ceil gives 6, so the last item is 6×4−1 = 23, capped at Count−1. An empty list
        // gives −1, so the loop never runs.
        int last=Math.Min(owner.Items.Count-1,(int)Math.Ceiling((_offset+height)/ItemHeight+1)*_columns-1);
        var children=InternalChildren;
        var generator=ItemContainerGenerator;
        if(generator==null) return new Size(width,height);
        var position=generator.GeneratorPositionFromIndex(first);
        // An Offset of 0 means the item already has a container at Index. Otherwise the new
        // container goes right after child Index.
        int childIndex=position.Offset==0?position.Index:position.Index+1;
        // With allowStartAtRealizedItem set to true, generation walks through containers that
        // already exist. For those, created is false, so they are only measured again.
        using(generator.StartAt(position,GeneratorDirection.Forward,true))
        {
            for(int item=first;item<=last;item++,childIndex++)
            {
                var child=(UIElement)generator.GenerateNext(out bool created);
                if(created)
                {
                    // Inserting at childIndex keeps InternalChildren in item order, which arrange
                    // and the cleanup loop rely on.
                    if(childIndex>=InternalChildren.Count) AddInternalChild(child);
                    else InsertInternalChild(childIndex,child);
                    generator.PrepareItemContainer(child);
                }
                child.Measure(new Size(ItemWidth,ItemHeight));
            }
        }
        // Walks backwards so that removing a child does not shift the indices still to be checked.
        for(int i=InternalChildren.Count-1;i>=0;i--)
        {
            var itemPosition=new GeneratorPosition(i,0);
            int item=generator.IndexFromGeneratorPosition(itemPosition);
            if(item<first || item>last)
            {
                // The generator entry and the child are removed together, which keeps generator
                // positions lined up with child indices.
                generator.Remove(itemPosition,1);
                RemoveInternalChildRange(i,1);
            }
        }
        // The panel never asks for more height than its content fills.
        return new Size(width,Math.Min(height,_extent.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for(int i=0;i<InternalChildren.Count;i++)
        {
            int item=ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i,0));
            // With 4 columns, item 9 sits in column 1 and row 2, so it goes at x = 168 and y = 580
            // − offset.
            InternalChildren[i].Arrange(new Rect(item%_columns*ItemWidth,(item/_columns)*ItemHeight-_offset,ItemWidth,ItemHeight));
        }
        return finalSize;
    }

    protected override void OnItemsChanged(object sender,System.Windows.Controls.Primitives.ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender,args);
        // Every kind of item change drops all containers, and the next measure creates the visible
        // ones again.
        ItemContainerGenerator?.RemoveAll();
        if(InternalChildren.Count>0) RemoveInternalChildRange(0,InternalChildren.Count);
        InvalidateMeasure();
    }

    /// <summary>
    /// Scrolls as little as needed. A row above the view is lined up with the top edge, a row below
    /// it with the bottom edge.
    /// </summary>
    protected override void BringIndexIntoView(int index)
    {
        double top=(index/_columns)*ItemHeight;
        if(top<_offset) SetVerticalOffset(top);
        else if(top+ItemHeight>_offset+ViewportHeight) SetVerticalOffset(top+ItemHeight-ViewportHeight);
    }

    public ScrollViewer ScrollOwner { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    /// <summary>
    /// Horizontal scrolling always stays at 0, and all the horizontal methods do nothing.
    /// </summary>
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offset;
    /// <summary>
    /// A line step moves 40 px, a wheel notch 120 px and a page one viewport height. All of them
    /// are clamped in SetVerticalOffset.
    /// </summary>
    public void LineUp() => SetVerticalOffset(_offset-40);
    public void LineDown() => SetVerticalOffset(_offset+40);
    public void MouseWheelUp() => SetVerticalOffset(_offset-120);
    public void MouseWheelDown() => SetVerticalOffset(_offset+120);
    public void PageUp() => SetVerticalOffset(_offset-ViewportHeight);
    public void PageDown() => SetVerticalOffset(_offset+ViewportHeight);
    public void SetHorizontalOffset(double offset) {}
    public void SetVerticalOffset(double offset)
    {
        // NaN counts as 0. The upper bound uses the extent and viewport from the last measure.
        double clamped=Math.Clamp(double.IsNaN(offset)?0:offset,0,Math.Max(0,ExtentHeight-ViewportHeight));
        // Changes under 0.01 px are ignored, so tiny moves start no measure pass.
        if(Math.Abs(clamped-_offset)<.01) return;
        _offset=clamped;
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }
    public void LineLeft() {}
    public void LineRight() {}
    public void MouseWheelLeft() {}
    public void MouseWheelRight() {}
    public void PageLeft() {}
    public void PageRight() {}
    /// <summary>
    /// Hands back the rectangle unchanged and never scrolls.
    /// </summary>
    public Rect MakeVisible(System.Windows.Media.Visual visual,Rect rectangle) => rectangle;
}
