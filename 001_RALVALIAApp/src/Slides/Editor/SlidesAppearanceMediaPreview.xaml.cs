/*
 * Loads the selected deck media as base64 through the editor view model, decodes it into an
 * in-memory stream and plays it in a MediaPlayer whose events are marshalled to the UI thread,
 * which keeps playback inside the trim range and loops it when asked. Setting trim start, trim end
 * or a poster frame each reads a fresh snapshot, checks that it still refers to the same element
 * and asset, writes through the editor and then re-reads the snapshot. The _operation task and the
 * _writing flag keep these actions from overlapping, and PrepareToCloseAsync waits on that task.
 * OnUnloaded sets _closed, cancels the lifetime token and releases the player, source, stream and
 * temporary file, and the async steps recheck _closed after they resume.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RALVALIA.App.Slides.Editor;

/// <summary>Previews local editable media without changing or exposing its source.</summary>
public sealed partial class SlidesAppearanceMediaPreview : UserControl
{
    private readonly SlidesEditorViewModel _editor;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _elementId;
    private readonly string _assetId;
    /// <summary>
    /// Replaced after each successful write; playback range, loop and volume are read from here, so
    /// a stale snapshot would play the old trim.
    /// </summary>
    private SlidesAppearanceSnapshot _snapshot;
    private MediaPlayer? _player;
    private MediaSource? _source;
    private InMemoryRandomAccessStream? _stream;
    /// <summary>
    /// Kept after loading so a poster capture can write the same bytes to a temporary file without
    /// reading the deck again.
    /// </summary>
    private byte[]? _bytes;
    /// <summary>
    /// Created on the first capture and reused by later captures, which overwrite it; it is cleared
    /// only after a successful delete.
    /// </summary>
    private string? _temporaryFile;
    private string _mime = "";
    private double _duration;
    /// <summary>
    /// _opened stops a second Loaded event from loading again, _closed is set once on unload,
    /// _writing blocks overlapping edits, and _loopSeeking stops FinishRange from re-entering while
    /// it seeks back to the trim start.
    /// </summary>
    private bool _opened, _closed, _writing, _loopSeeking;
    /// <summary>
    /// True only after the media opened with a positive, finite duration; it is cleared on failure
    /// and on unload.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Starts as a completed task so the first trim or capture action may run.
    /// </summary>
    private Task<bool> _operation = Task.FromResult(true);

    /// <summary>Initializes preview playback for the specific media selected in the deck.</summary>
    public SlidesAppearanceMediaPreview(SlidesEditorViewModel editor, SlidesAppearanceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(editor);
        ArgumentNullException.ThrowIfNull(snapshot);
        _editor = editor;
        _snapshot = snapshot;
        _elementId = snapshot.ElementId;
        _assetId = snapshot.AssetId;
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_opened || _closed) return;
        _opened = true;
        try
        {
            var asset = await _editor.ReadAppearanceMediaPreviewAsync(_snapshot, _lifetime.Token);
            // The view may have unloaded during the read, so nothing is built after that.
            if (_closed || _lifetime.IsCancellationRequested) return;
            if (asset is null)
            {
                Status.Text = _editor.RecoveryError ?? "This object has no playable local media. Replace it with a video or audio file.";
                return;
            }
            var bytes = Convert.FromBase64String(asset.Bytes);
            // Empty media is rejected, and so is anything over 512 × 1024 × 1024 = 536,870,912
            // bytes; the IOException is caught below and reported as an unsupported format.
            if (bytes.Length is 0 or > 512 * 1024 * 1024) throw new IOException("The media is too large to preview.");
            _bytes = bytes;
            _mime = asset.MimeType;
            var stream = new InMemoryRandomAccessStream();
            _stream = stream;
            // The writer's using block disposes it before the stream is rewound and handed to
            // MediaSource, so playback reads from the first byte.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                await writer.FlushAsync();
            }
            if (_closed || _lifetime.IsCancellationRequested) return;
            stream.Seek(0);
            _source = MediaSource.CreateFromStream(stream, asset.MimeType);
            // AutoPlay is off, so nothing plays until Play range is pressed; a stored volume of
            // 1.5 is clamped to 1.
            MediaPlayer player = new() { AutoPlay = false, Volume = Math.Clamp(_snapshot.Media.Volume, 0, 1) };
            _player = player;
            // Handlers are attached before Source is assigned, so the open or failure events
            // raised for this source reach them.
            player.MediaOpened += OnMediaOpened;
            player.MediaFailed += OnMediaFailed;
            player.MediaEnded += OnMediaEnded;
            player.PlaybackSession.PositionChanged += OnPositionChanged;
            PlayerElement.SetMediaPlayer(player);
            player.Source = _source;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or FormatException or ArgumentException or OperationCanceledException || _closed && ex is ObjectDisposedException)
        {
            // After close the controls are no longer shown, so the message is set only while the
            // view is open.
            if (!_closed) Status.Text = "This media format cannot be previewed on this PC. Replace it with a supported video or audio file.";
        }
    }

    /// <summary>
    /// Player events arrive off the UI thread; Queue runs the handler on the dispatcher, where the
    /// XAML controls may be touched.
    /// </summary>
    private void OnMediaOpened(MediaPlayer sender, object e) => Queue(() =>
    {
        // Ignores events from a player that has already been replaced or released.
        if (!ReferenceEquals(_player, sender)) return;
        _duration = sender.PlaybackSession.NaturalDuration.TotalSeconds;
        if (!double.IsFinite(_duration) || _duration <= 0)
        {
            Status.Text = "This media has no playable duration. Replace it with another file.";
            return;
        }
        // The playhead starts at the trim start, clamped to the clip: with a 30-second clip and
        // TrimStart 45, it starts at 30.
        sender.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Min(_duration, _snapshot.Media.TrimStart));
        _ready = true;
        Actions.IsEnabled = true;
        // Poster capture is offered only for video MIME types; audio keeps it disabled.
        CapturePoster.IsEnabled = _mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
        Status.Text = "";
        UpdateTrimStatus();
    });

    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args) => Queue(() =>
    {
        if (!ReferenceEquals(_player, sender)) return;
        _ready = false;
        Actions.IsEnabled = false;
        Status.Text = "This media format cannot be previewed on this PC. Replace it with a supported video or audio file.";
    });

    private void OnMediaEnded(MediaPlayer sender, object e) => Queue(FinishRange);

    private void OnPositionChanged(MediaPlaybackSession sender, object e) => Queue(() =>
    {
        if (_player?.PlaybackSession != sender || sender.PlaybackState != MediaPlaybackState.Playing) return;
        // Stops at the earlier of the clip end and TrimEnd: with a 30-second clip and TrimEnd 12,
        // playback is handled at 12 seconds.
        if (sender.Position.TotalSeconds >= Math.Min(_duration, _snapshot.Media.TrimEnd ?? _duration)) FinishRange();
    });

    private void Queue(Action action)
    {
        // The queued action is dropped if the view has closed, the token is cancelled or the
        // control is no longer loaded; the result of TryEnqueue is not checked.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_closed && !_lifetime.IsCancellationRequested && IsLoaded) action();
        });
    }

    /// <summary>
    /// Reached from MediaEnded and from position updates, so it repeats the end check itself before
    /// acting.
    /// </summary>
    private void FinishRange()
    {
        var player = _player;
        if (player is null || _loopSeeking) return;
        var media = _snapshot.Media;
        var end = Math.Min(_duration, media.TrimEnd ?? _duration);
        // Allows 0.02 seconds of slack: with end 12, a position of 11.99 counts as finished but
        // 11.97 returns early.
        if (player.PlaybackSession.Position.TotalSeconds < end - 0.02) return;
        // Loops only when the range is non-empty; otherwise, or without Loop, playback pauses at
        // the end.
        if (media.Loop && media.TrimStart < end)
        {
            // Position updates raised by this seek could call FinishRange again; the flag makes
            // those calls return at once.
            _loopSeeking = true;
            try
            {
                player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Min(_duration, media.TrimStart));
                player.Play();
            }
            finally { _loopSeeking = false; }
        }
        else player.Pause();
    }

    private void OnPlayRange(object _, RoutedEventArgs __)
    {
        var player = _player;
        if (player is null || _writing || !_ready) return;
        var media = _snapshot.Media;
        var end = Math.Min(_duration, media.TrimEnd ?? _duration);
        // A start at or past the end, such as TrimStart 20 with an end of 12, plays nothing and
        // asks for new points.
        if (media.TrimStart >= end)
        {
            player.Pause();
            Status.Text = "The trim is outside this clip. Choose new start and end points using the playhead.";
            return;
        }
        // Volume is reapplied from the current snapshot before each play.
        player.Volume = Math.Clamp(media.Volume, 0, 1);
        player.PlaybackSession.Position = TimeSpan.FromSeconds(media.TrimStart);
        player.Play();
    }

    private async void OnSetStart(object _, RoutedEventArgs __) => await ApplyTrimAsync(SlidesAppearanceProperty.MediaTrimStart);
    private async void OnSetEnd(object _, RoutedEventArgs __) => await ApplyTrimAsync(SlidesAppearanceProperty.MediaTrimEnd);

    private Task<bool> ApplyTrimAsync(SlidesAppearanceProperty property)
    {
        var active = _operation;
        // While an action is in flight, a second click returns that same task instead of starting
        // another write.
        return active.IsCompleted ? _operation = ApplyTrimCoreAsync(property) : active;
    }

    private async Task<bool> ApplyTrimCoreAsync(SlidesAppearanceProperty property)
    {
        // Rejects the call when closed, busy, not ready or without a player, and leaves the
        // buttons untouched in that case.
        if (_closed || _writing || !_ready || _player is not { } player) return false;
        _writing = true;
        Actions.IsEnabled = false;
        try
        {
            // The playhead is read before any await, so the value saved is the frame shown when
            // the button was pressed.
            var position = Math.Clamp(player.PlaybackSession.Position.TotalSeconds, 0, _duration);
            var current = await CurrentSnapshotAsync();
            if (current is null) return false;
            // A start is kept just inside the clip: at 30 of 30 seconds it becomes 29.99. An end
            // is kept after the fresh snapshot's start: with TrimStart 5 and the playhead at 3, it
            // becomes 5.01.
            var value = property == SlidesAppearanceProperty.MediaTrimStart ? Math.Min(position, Math.Max(0, _duration - .01)) : Math.Max(current.Media.TrimStart + .01, position);
            // The "R" format with invariant culture writes a round-trip number with a dot decimal
            // separator whatever the user's locale.
            if (!await _editor.ApplyAppearanceAsync(current, property, value.ToString("R", CultureInfo.InvariantCulture), _lifetime.Token))
            {
                Status.Text = _editor.RecoveryError ?? "The trim could not be saved. Try again.";
                return false;
            }
            // Re-reading picks up the value the editor actually stored, which the status line then
            // shows.
            var updated = await CurrentSnapshotAsync();
            if (updated is null) return false;
            _snapshot = updated;
            UpdateTrimStatus();
            Status.Text = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException or OperationCanceledException || _closed && ex is ObjectDisposedException)
        {
            if (!_closed) Status.Text = _editor.RecoveryError ?? "The trim could not be saved. Try again.";
            return false;
        }
        finally
        {
            _writing = false;
            // Buttons come back only if the media is still playable.
            if (!_closed) Actions.IsEnabled = _ready;
        }
    }

    private async Task<SlidesAppearanceSnapshot?> CurrentSnapshotAsync()
    {
        // With pending edits elsewhere in the editor, or after close, no snapshot is read and the
        // action gives up with a message.
        if (_closed || _editor.HasPendingEditorEdits)
        {
            if (!_closed) Status.Text = "Finish your other changes, then try this action again.";
            return null;
        }
        var current = await _editor.ReadAppearanceSnapshotAsync(_lifetime.Token);
        if (_closed) return null;
        // The action is refused if the selection now points at another element or asset, or is no
        // longer media.
        if (current is null || current.ElementId != _elementId || current.AssetId != _assetId || !current.IsMedia)
        {
            Status.Text = "The selected media changed. Close this preview and open it again.";
            return null;
        }
        return current;
    }

    private async void OnCapturePoster(object _, RoutedEventArgs __)
    {
        var active = _operation;
        // Clicks while another action runs are ignored rather than queued.
        if (!active.IsCompleted) return;
        _operation = CapturePosterAsync();
        await _operation;
    }

    private async Task<bool> CapturePosterAsync()
    {
        if (_closed || _writing || !_ready || _player is not { } player || _bytes is null || !_mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return false;
        _writing = true;
        Actions.IsEnabled = false;
        try
        {
            var time = Math.Clamp(player.PlaybackSession.Position.TotalSeconds, 0, _duration);
            var current = await CurrentSnapshotAsync();
            if (current is null) return false;
            // The temporary file's extension follows the MIME type: QuickTime gives .mov, WMV
            // gives .wmv, and every other type gives .mp4.
            var extension = _mime.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase) ? ".mov" : _mime.Equals("video/x-ms-wmv", StringComparison.OrdinalIgnoreCase) ? ".wmv" : ".mp4";
            _temporaryFile ??= Path.Combine(Path.GetTempPath(), "ralvalia-media-preview-" + Guid.NewGuid().ToString("N") + extension);
            await File.WriteAllBytesAsync(_temporaryFile, _bytes, _lifetime.Token);
            var storage = await StorageFile.GetFileFromPathAsync(_temporaryFile);
            var clip = await MediaClip.CreateFromFileAsync(storage);
            MediaComposition composition = new();
            composition.Clips.Add(clip);
            var width = player.PlaybackSession.NaturalVideoWidth;
            var height = player.PlaybackSession.NaturalVideoHeight;
            if (width <= 0 || height <= 0) throw new IOException("This media has no video frame.");
            // Frames are scaled down to fit 1920×1080 but never up: 3840×2160 gives scale 0.5 and
            // 1920×1080, while 1280×720 stays as it is.
            var scale = Math.Min(1.0, Math.Min(1920d / width, 1080d / height));
            // Math.Max keeps each side at least one pixel after rounding.
            var captureWidth = Math.Max(1, (int)Math.Round(width * scale));
            var captureHeight = Math.Max(1, (int)Math.Round(height * scale));
            // The frame is taken at the playhead time read before the awaits.
            using var image = await composition.GetThumbnailAsync(TimeSpan.FromSeconds(time), captureWidth, captureHeight, VideoFramePrecision.NearestFrame);
            var decoder = await BitmapDecoder.CreateAsync(image);
            using var bitmap = await decoder.GetSoftwareBitmapAsync();
            using InMemoryRandomAccessStream png = new();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
            // A PNG larger than 40 MiB, or a capture finished after close or cancellation, is
            // dropped without saving.
            if (_closed || _lifetime.IsCancellationRequested || png.Size > 40UL * 1024 * 1024) return false;
            png.Seek(0);
            using DataReader reader = new(png.GetInputStreamAt(0));
            // The 40 MiB cap above keeps this size within int and uint range.
            var bytes = new byte[(int)png.Size];
            await reader.LoadAsync((uint)bytes.Length);
            reader.ReadBytes(bytes);
            var request = new AssetAddRequest { Name = "Media poster.png", MimeType = "image/png", Bytes = Convert.ToBase64String(bytes) };
            if (!await _editor.AttachAppearancePosterAsync(current, request, _lifetime.Token))
            {
                if (!_closed) Status.Text = _editor.RecoveryError ?? "The poster could not be saved. Capture the frame again.";
                return false;
            }
            // The re-read snapshot carries the newly attached poster.
            var updated = await CurrentSnapshotAsync();
            if (updated is null) return false;
            _snapshot = updated;
            Status.Text = "Poster frame saved.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException or OperationCanceledException || _closed && ex is ObjectDisposedException)
        {
            if (!_closed) Status.Text = "This video frame could not be captured on this PC. Choose a poster image instead.";
            return false;
        }
        finally
        {
            // If the view closed while the capture ran, the temporary file may have been written
            // after OnUnloaded deleted it, so it is deleted again here.
            _writing = false;
            if (!_closed) Actions.IsEnabled = _ready;
            else DeleteTemporaryFile();
        }
    }

    private void UpdateTrimStatus()
    {
        // Without a TrimEnd the clip duration is shown, rounded to one decimal: TrimStart 2 and no
        // end on a 30-second clip shows 2.0 → 30.0.
        TrimStatus.Text = $"Trim: {_snapshot.Media.TrimStart:0.0} → {_snapshot.Media.TrimEnd ?? _duration:0.0} seconds. The original media stays in the deck.";
    }

    /// <summary>Waits for an in-flight action and reports deck recovery status before close.</summary>
    public async Task<bool> PrepareToCloseAsync()
    {
        // A failed in-flight action blocks closing; an action that has already finished does not,
        // even if it failed.
        if (!_operation.IsCompleted && !await _operation) return false;
        return !_closed && await _editor.PrepareToCloseAsync();
    }

    private void OnUnloaded(object _, RoutedEventArgs __)
    {
        if (_closed) return;
        _closed = true;
        _ready = false;
        // Cancelling first makes pending awaits on the lifetime token stop before the objects they
        // use are released.
        _lifetime.Cancel();
        if (_player is { } player)
        {
            // Handlers are detached before the player is released, so later events are not queued
            // for this view.
            player.MediaOpened -= OnMediaOpened;
            player.MediaFailed -= OnMediaFailed;
            player.MediaEnded -= OnMediaEnded;
            player.PlaybackSession.PositionChanged -= OnPositionChanged;
            player.Pause();
            player.Source = null;
            PlayerElement.SetMediaPlayer(null);
            player.Dispose();
            _player = null;
        }
        _source?.Dispose();
        _source = null;
        _stream?.Dispose();
        _stream = null;
        _bytes = null;
        _lifetime.Dispose();
        DeleteTemporaryFile();
    }

    private void DeleteTemporaryFile()
    {
        // The path is cleared only after a successful delete; IO and access errors are ignored,
        // and the path stays set for a later attempt.
        if (_temporaryFile is null) return;
        try { File.Delete(_temporaryFile); _temporaryFile = null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
