/*
 * Builds the ordered list of image paths for the slideshow. Build keeps only the paths that
 * IsSupported accepts and sorts them with NaturalCompare. When asked, it then shuffles the sorted
 * list in place. Because the sort runs first, a shuffle driven by a seeded Random gives the same
 * order for the same input, whatever order the paths arrived in.
 */
namespace SipClient.CustomerDisplay;

/// <summary>
/// 轮播列表：按扩展名过滤出支持的图片，按自然顺序排序（"2" 排在 "10" 前面），可选打乱。
/// </summary>
public static class SlideshowPlaylist
{
    private static readonly string[] SupportedExtensions = { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif" };

    /// <summary>路径（忽略 <c>?</c> 之后的查询串）是否以支持的图片扩展名结尾。</summary>
    public static bool IsSupported(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var trimmed = path;
        // Only the part before the first '?' is checked, so photo.png?v=2 counts as a png.
        var query = trimmed.IndexOf('?', StringComparison.Ordinal);
        if (query >= 0)
        {
            trimmed = trimmed.Substring(0, query);
        }
        foreach (var extension in SupportedExtensions)
        {
            // The suffix match ignores case, so IMG.JPG passes as well.
            if (trimmed.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static IReadOnlyList<string> Build(IEnumerable<string>? paths, bool shuffle, Random? random = null)
    {
        if (paths == null)
        {
            return Array.Empty<string>();
        }
        var list = new List<string>();
        foreach (var path in paths)
        {
            if (IsSupported(path))
            {
                list.Add(path);
            }
        }
        list.Sort(NaturalCompare);
        if (shuffle && list.Count > 1)
        {
            var rng = random ?? Random.Shared;
            // This is a Fisher–Yates shuffle: each step swaps slot i with a random slot in 0..i,
            // so every ordering is equally likely.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int k = rng.Next(i + 1);
                (list[i], list[k]) = (list[k], list[i]);
            }
        }
        return list;
    }

    /// <summary>自然排序：连续数字按数值比较（忽略前导 0），其余字符不区分大小写。</summary>
    public static int NaturalCompare(string? a, string? b)
    {
        a ??= string.Empty;
        b ??= string.Empty;
        int i = 0;
        int j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int startA = i;
                int startB = j;
                while (i < a.Length && char.IsDigit(a[i]))
                {
                    i++;
                }
                while (j < b.Length && char.IsDigit(b[j]))
                {
                    j++;
                }
                // Leading zeros are trimmed, so 007 and 7 compare equal. A longer remaining run is
                // the larger number, and runs of equal length fall back to a digit-by-digit
                // comparison. For 2 against 10 the lengths are 1 and 2, so 2 sorts first.
                var numberA = a.AsSpan(startA, i - startA).TrimStart('0');
                var numberB = b.AsSpan(startB, j - startB).TrimStart('0');
                if (numberA.Length != numberB.Length)
                {
                    return numberA.Length - numberB.Length;
                }
                int digits = numberA.SequenceCompareTo(numberB);
                if (digits != 0)
                {
                    return digits;
                }
            }
            else
            {
                int chars = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (chars != 0)
                {
                    return chars;
                }
                i++;
                j++;
            }
        }
        // When one string runs out, the one with more characters left sorts later, and equal
        // remainders give 0. So img007 and img7 end with nothing left on either side and compare
        // equal.
        return (a.Length - i) - (b.Length - j);
    }
}
