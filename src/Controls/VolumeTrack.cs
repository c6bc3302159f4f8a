/*
 * Turns a Slider into a compact 70×28 volume control that moves in steps of 5, and replaces its
 * template with one parsed from XAML on each call. The Track is named PART_Track so that Slider
 * dragging works. The part left of the thumb is a 2 px white line over a grey full-width line, the
 * part to the right is transparent, and the thumb is an 8 px dot inside a hit area the full height
 * of the control.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace PelleNor.Controls;

public static class VolumeTrack
{
    public static void Apply(Slider slider)
    {
        // SmallChange and LargeChange are both 5, so keys and track clicks move by the same step.
        // Minimum and Maximum are left as they are.
        slider.Width=70; slider.Height=28; slider.SmallChange=5; slider.LargeChange=5;
        slider.Template=(ControlTemplate)XamlReader.Parse("""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Slider">
              <Grid Background="Transparent"><Border Height="2" Background="#607684" VerticalAlignment="Center"/>
                <Track x:Name="PART_Track" Minimum="{TemplateBinding Minimum}" Maximum="{TemplateBinding Maximum}" Value="{TemplateBinding Value}" IsDirectionReversed="False">
                  <Track.DecreaseRepeatButton><RepeatButton Command="Slider.DecreaseLarge"><RepeatButton.Template><ControlTemplate><Border Height="2" Background="White" VerticalAlignment="Center"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>
                  <Track.Thumb><Thumb Width="8" Height="28"><Thumb.Template><ControlTemplate><Grid Background="Transparent"><Ellipse Width="8" Height="8" Fill="White"/></Grid></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
                  <Track.IncreaseRepeatButton><RepeatButton Command="Slider.IncreaseLarge"><RepeatButton.Template><ControlTemplate><Border Background="Transparent"/></ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>
                </Track>
              </Grid>
            </ControlTemplate>
            """);
    }
}
