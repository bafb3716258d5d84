/*
 * Hosts the slide-making view. A Renderer dependency property passes each new renderer to
 * SlidesPreviewHost.UpdateRenderers. When the control loads, it starts the view model found in
 * DataContext if that is a MakingSlidesViewModel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Slides.Home;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Making;

/// <summary>Страница готовки слайдов.</summary>
public sealed partial class MakingSlidesPage : UserControl, ISlidesPreviewOwner
{
    public static readonly DependencyProperty RendererProperty = DependencyProperty.Register(
        nameof(Renderer), typeof(SlideRenderer), typeof(MakingSlidesPage),
        new PropertyMetadata(null, OnRendererChanged));

    public SlideRenderer? Renderer
    {
        get => (SlideRenderer?)GetValue(RendererProperty);
        set => SetValue(RendererProperty, value);
    }

    private static void OnRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => SlidesPreviewHost.UpdateRenderers(sender, args.NewValue as SlideRenderer);

    public MakingSlidesPage()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
    }

    /// <summary>
    /// Runs on each Loaded event, so StartAsync is awaited again whenever the control re-enters the
    /// tree. A DataContext of any other type is ignored.
    /// </summary>
    private async void OnViewLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is MakingSlidesViewModel viewModel)
        {
            await viewModel.StartAsync();
        }
    }
}
