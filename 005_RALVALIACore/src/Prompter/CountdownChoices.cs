/*
 * Maps a stored seconds value back to a countdown choice, and gives each choice its seconds, its
 * shown label and its spoken label, plus a fixed ordered list of every choice.
 */
namespace RALVALIA.Core.Prompter;

/// <summary>
/// The countdown choices: mapping stored seconds back to a choice, and their labels.
/// </summary>
public static class CountdownChoices
{
    /// <summary>
    /// Any value other than 3, 5 or 10, including null, falls back to Off.
    /// </summary>
    public static CountdownChoice Stored(int? seconds)
        => seconds switch
        {
            3 => CountdownChoice.Three,
            5 => CountdownChoice.Five,
            10 => CountdownChoice.Ten,
            _ => CountdownChoice.Off,
        };

    /// <summary>
    /// The seconds are the enum's underlying integer value.
    /// </summary>
    public static int Seconds(this CountdownChoice choice) => (int)choice;

    public static string Label(this CountdownChoice choice)
        => choice == CountdownChoice.Off ? "Off" : CountdownCopy.Seconds(choice.Seconds());

    public static string Spoken(this CountdownChoice choice)
        => choice == CountdownChoice.Off ? "Off" : CountdownCopy.SecondsSpoken(choice.Seconds());

    public static IReadOnlyList<CountdownChoice> All { get; } =
    [
        CountdownChoice.Off,
        CountdownChoice.Three,
        CountdownChoice.Five,
        CountdownChoice.Ten,
    ];
}
