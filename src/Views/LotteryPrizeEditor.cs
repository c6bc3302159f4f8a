/*
 * One prize tier of the draw create form: its type (silver, physical or code), name and count,
 * then the amount of each share for silver or the claim instructions otherwise, and for a code tier
 * the codes, one a line. Spec gives the tier as LotteryFormValidation reads it, numbers as trimmed
 * text; ClearCodes wipes the codes once they are sent or the account changes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelleNor.Controls;

namespace PelleNor.Views;

internal sealed class LotteryPrizeEditor : StackPanel
{
    static readonly string[] Types = ["silver", "physical", "code"];
    readonly ComboBox _type = new() { ItemsSource = new[] { "银元", "实物", "兑换码" }, SelectedIndex = 0, Margin = new(0, 0, 0, 12) };
    readonly StackPanel _silver = new(), _notes = new(), _list = new();
    readonly TextBox _name, _count, _amount, _instructions, _codes;

    public LotteryPrizeEditor(Action remove)
    {
        var header = new DockPanel();
        var delete = GameUi.Button("删除奖项", () => { remove(); return Task.CompletedTask; }, compact: true, subtle: true, fill: false);
        DockPanel.SetDock(delete, Dock.Right);
        header.Children.Add(delete);
        header.Children.Add(GameUi.Text("奖项", 15, bold: true));
        Children.Add(header);
        Children.Add(_type);
        _name = Field(this, "奖品名称（最多80字）");
        _count = Field(this, "数量（1–50）", "1");
        _amount = Field(_silver, "每份银元（1–100,000,000）");
        _instructions = Field(_notes, "领取说明（最多300字）", multiline: true);
        _codes = Field(_list, "兑换码（每行一份，行数与数量一致）", multiline: true);
        Children.Add(_silver);
        Children.Add(_notes);
        Children.Add(_list);
        _type.SelectionChanged += (_, _) => ShowType();
        ShowType();
    }

    string Type => Types[Math.Max(0, _type.SelectedIndex)];

    static TextBox Field(Panel panel, string label, string value = "", bool multiline = false)
    {
        panel.Children.Add(GameUi.Text(label));
        var box = new TextBox { Text = value, AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 80 : 38, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0, 0, 0, 12) };
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Silver shows the amount, the other types the instructions, and only a code tier its codes.
    /// </summary>
    void ShowType()
    {
        _silver.Visibility = Type == "silver" ? Visibility.Visible : Visibility.Collapsed;
        _notes.Visibility = Type == "silver" ? Visibility.Collapsed : Visibility.Visible;
        _list.Visibility = Type == "code" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fields hidden for the chosen type go out empty, so codes typed before a type change are
    /// never sent with another type.
    /// </summary>
    public JsonElement Spec() => JsonSerializer.SerializeToElement(new
    {
        type = Type,
        name = _name.Text.Trim(),
        count = _count.Text.Trim(),
        amount = Type == "silver" ? _amount.Text.Trim() : "",
        instructions = Type == "silver" ? "" : _instructions.Text.Trim(),
        codes = Type == "code" ? _codes.Text : ""
    });

    public void ClearCodes() => _codes.Clear();
}
