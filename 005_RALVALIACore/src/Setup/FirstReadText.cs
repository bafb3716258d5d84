namespace RALVALIA.Core.Setup;

/// <summary>The shipped sample the welcome step reads.</summary>
public static class FirstReadText
{
    /// <summary>The invented title the sample take carries.</summary>
    public const string SampleTitle = "First Read";

    /// <summary>Six short welcome lines, the settled shipped text, spoken plainly.</summary>
    public static IReadOnlyList<string> Lines { get; } =
        [
            "Welcome, and thank you for giving this a try.",
            "Speak the way you would to a few friends across a table.",
            "Each word turns gold as you say it, and the next line rises on its own.",
            "When you stop to gather a thought, the words wait right where you are.",
            "Your hands stay free: there is nothing you need to press or scroll.",
            "When this short read is done, bring your own script and make it yours.",
        ];

    /// <summary>The sample as one script, each line on its own line.</summary>
    public static string Script { get; } = string.Join('\n', Lines);

    /// <summary>Every word of <see cref="Script"/> in order, line by line.</summary>
    public static IReadOnlyList<string> Words { get; } =
        [.. Lines.SelectMany(WordsOf)];

    /// <summary>One line's words, split on single spaces with empty entries dropped.</summary>
    public static IReadOnlyList<string> WordsOf(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
