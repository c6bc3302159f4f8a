/*
 * Computes the scroll offset for a carousel button press, moving by one viewport of cards.
 */
namespace PelleNor.Models;

/// <summary>Platform-neutral coverflow navigation rule: one control press advances one visible viewport.</summary>
public static class CarouselPaging
{
    public static double Target(double offset, double viewport, double cardWidth, double spacing, int count, int direction)
    {
        if (count < 1 || viewport <= 0 || cardWidth <= 0) return 0;
        double stride = cardWidth + Math.Max(0, spacing);
        int current = (int)Math.Floor(Math.Max(0, offset) / stride);
        // Example: a viewport of 1000, card width 200 and spacing 20 give a stride of 220 and
        // (1020/220) = 4 visible cards, so from offset 0 the next page is 880.
        int visible = Math.Max(1, (int)((viewport + spacing) / stride));
        // The result is clamped to the first and last card positions.
        return Math.Clamp(current + direction * visible, 0, count - 1) * stride;
    }
}
