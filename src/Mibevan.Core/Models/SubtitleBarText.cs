/*
 * Collapses whitespace runs to single spaces, then shortens the line to the longest prefix of
 * whole text elements that still fits the measured width with an ellipsis added.
 */
namespace Mibevan.Core.Models;

public static class SubtitleBarText
{
    public static string Fit(string text, double width, Func<string, double> measure)
    {
        string line = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (width <= 0)
            return "";
        if (measure(line) <= width)
            return line;
        if (measure("...") > width)
            return "";
        int[] offsets = System.Globalization.StringInfo.ParseCombiningCharacters(line);
        int low = 0, high = offsets.Length;
        while (low < high)
        {
            // Rounding mid up keeps the search moving when low is high minus one. The search
            // assumes a longer prefix never measures narrower.
            int mid = (low + high + 1) / 2;
            string prefix = Prefix(mid);
            if (measure(prefix + "...") <= width) low = mid; else high = mid - 1;
        }
        return Prefix(low) + "...";

        string Prefix(int count) => line[..(count < offsets.Length ? offsets[count] : line.Length)];
    }
}
