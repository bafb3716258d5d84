using System;
using RALVALIA.Presentation;

namespace RALVALIA.App.Settings;

/// <summary>
/// The settings pages, as the content items of the navigation view.
/// </summary>
internal static class SettingsPages
{
    /// <summary>
    /// Each value must match the tag the navigation view uses for that page.
    /// </summary>
    public const string General = "General";
    public const string Prompter = "Prompter";
    public const string Voice = "Voice";
    public const string Keys = "Keys";
    public const string Privacy = "Privacy";
    public const string License = "License";
    public const string Accessibility = "Accessibility";

    /// <summary>
    /// Contains checks against this list, so a new page constant must also be added here or links
    /// to it fall back to General.
    /// </summary>
    private static readonly string[] Tags =
    [
        General, Prompter, Voice, Keys, Privacy, License, Accessibility,
    ];

    /// <summary>Whether <paramref name="tag"/> names a page.</summary>
    public static bool Contains(string tag) => tag is not null && Array.IndexOf(Tags, tag) >= 0;

    /// <summary>
    /// The page to show first. A section given by a deep link wins over the page
    /// remembered from the last visit; an unknown section opens the general page
    /// rather than a blank one.
    /// </summary>
    public static string Opening(string? deepLink, string? remembered) =>
        deepLink is not null && Contains(deepLink) ? deepLink!
        : remembered is not null && Contains(remembered) ? remembered!
        : General;

    /// <summary>The tag of a section, as the navigation view spells it.</summary>
    public static string TagOf(SettingsSection section) => section.ToString();
}
