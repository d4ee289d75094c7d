using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OctoPackLantern.Tests;

/// <summary>Reads the host's `scene` lines.</summary>
static class Scene
{
    /// <summary>The line of the <paramref name="n"/>-th `scene` command (from 1) whose path ends with <paramref name="path"/>.</summary>
    internal static string Line(string output, int n, string path)
    {
        // Multiline lets "^" match each "> scene" prompt. Block 0 lies before the first, so n
        // counts from 1.
        var block = Regex.Split(output, @"^> scene\n", RegexOptions.Multiline)[n];
        // Lines stop at the next prompt. The path is the text before " active" or " inactive". No
        // match gives "".
        return block.Split('\n').TakeWhile(l => !l.StartsWith("> ")).FirstOrDefault(l => Regex.Match(l, "^scene (.+?) (in)?active ").Groups[1].Value.EndsWith(path)) ?? "";
    }

    /// <summary>The y of the object's up vector: 1 when it hangs straight.</summary>
    internal static float Upright(string line) => Up(line)[1];

    /// <summary>The object's up vector.</summary>
    internal static float[] Up(string line)
        => Regex.Match(line, @"up=\(([^)]+)\)").Groups[1].Value.Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
}
