/*
 * Fixed wording for the dialog asking whether to quit while a talk runs.
 */
namespace RALVALIA.Presentation;

public static class QuitGuardCopy
    {
        public const string Title = "Quit RALVALIA during your talk?";
        public const string Body = "The talk ends now, and its summary isn’t kept.";
        public const string Cancel = "Cancel";
        public const string Quit = "Quit RALVALIA";
    }
