namespace RALVALIA.App.Slides.Controls;

/// <summary>The mark a result toast shows over its picture.</summary>
public enum ResultToastBadge { None, Done, Working }
