namespace RALVALIA.App.Slides.Inspector;

/// <summary>The part of the inspector a pane shows beside the element's own.</summary>
public enum InspectorPart { All, Text, Arrange }
