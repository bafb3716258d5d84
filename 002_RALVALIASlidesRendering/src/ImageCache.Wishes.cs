namespace RALVALIA.Slides.Rendering;

public sealed partial class ImageCache
{
    /// <summary>
    /// Builds the wished size once wishing has settled, repaints the drawing that wished it, and
    /// goes round again while a newer size was wished meanwhile.
    /// </summary>
    private async Task FulfilLoopAsync((string Asset, Action Repaint) key)
    {
        while (true)
        {
            int width, height;
            ISlideAssetSource source;
            long generation, wait;
            lock (_gate)
            {
                if (!_wishes.TryGetValue(key, out var wish) || wish.Generation != _generation)
                    return;
                width = wish.Width;
                height = wish.Height;
                source = wish.Source;
                generation = wish.Generation;
                wait = wish.Stamp + PaintSettleMilliseconds - Environment.TickCount64;
            }
            if (wait > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(wait)).ConfigureAwait(false);
                continue;
            }

            using var built = BuildExact(key.Asset, source, width, height, generation);
            lock (_gate)
            {
                // A size wished while this one was built sends the loop round again.
                if (_wishes.TryGetValue(key, out var wish) && (wish.Width != width || wish.Height != height))
                    continue;
            }
            if (built is not null)
                PaintScope.Invoke([key.Repaint]);
            return;
        }
    }
}
