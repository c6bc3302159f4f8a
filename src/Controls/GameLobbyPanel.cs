/*
 * Places game cards in round-robin columns: card i goes to column i mod the column count, each
 * column stacks its cards with 18-unit gaps, and the panel is as tall as the tallest column.
 * Measure picks the column count and keeps it for Arrange.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelleNor.Controls;

public sealed class GameLobbyPanel : Panel
{
    private int _columns;
    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to 400, and the previous column count is passed in along
        // with the width.
        double width=double.IsFinite(available.Width)?Math.Max(1,available.Width):Models.GameLobbyLayout.MinimumCardWidth;_columns=Models.GameLobbyLayout.Columns(width,_columns,InternalChildren.Count);
        double card=Models.GameLobbyLayout.CardWidth(width,_columns);
        double[] heights=new double[_columns];
        for(int i=0;i<InternalChildren.Count;i++)
        {
            UIElement child=InternalChildren[i];child.Measure(new Size(card,double.PositiveInfinity));
            int column=i%_columns;
            // The gap is added only between cards; for example, cards of height 100 and 120 in one
            // column total 238.
            if(heights[column]>0)heights[column]+=Models.GameLobbyLayout.Gap;
            heights[column]+=child.DesiredSize.Height;
        }
        return new Size(width,heights.Max());
    }
    protected override Size ArrangeOverride(Size final)
    {
        int columns=Math.Max(1,_columns);
        double width=Models.GameLobbyLayout.CardWidth(final.Width,columns);
        double[] tops=new double[columns];
        for(int i=0;i<InternalChildren.Count;i++)
        {
            int column=i%columns;UIElement child=InternalChildren[i];
            double height=child.DesiredSize.Height;
            child.Arrange(new Rect(column*(width+Models.GameLobbyLayout.Gap),tops[column],width,height));
            tops[column]+=height+Models.GameLobbyLayout.Gap;
        }
        return final;
    }
}
