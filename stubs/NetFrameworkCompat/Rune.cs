// Stand-in for a newer .NET API on net48/Mono: System.Text.Rune and string.EnumerateRunes(),
// the members called: one Unicode scalar value, a surrogate pair counting as one.
namespace System.Text;

internal readonly struct Rune(int value)
{
    public int Value { get; } = value;

    public override string ToString() => char.ConvertFromUtf32(Value);
}

internal static class RuneEnumeration
{
    public static IEnumerable<Rune> EnumerateRunes(this string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsSurrogatePair(text, i))
            {
                yield return new Rune(char.ConvertToUtf32(text, i));
                i++;
            }
            else
            {
                // A lone surrogate is not a scalar value; it reads as the replacement character.
                yield return new Rune(char.IsSurrogate(text[i]) ? 0xFFFD : text[i]);
            }
        }
    }
}
