/*
 * Supplies the virtual camera publisher with frames and picture-in-picture settings. GoLive builds
 * a fresh audience source and record frame source and hands them to the publisher, while GoStandby
 * and Dispose take them back and dispose them. BindShare attaches a share page and recorder. Their
 * layout, presenter switch and latest camera grab are copied into fields behind the inset
 * properties, and the bubble is read from the recorder. Volatile access lets another thread see
 * the latest writes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Infrastructure.Slides.VirtualCamera;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Presentation.Slides.Share;
using RALVALIA.Presentation.Slides.Share.Camera;

namespace RALVALIA.App.Slides.Share
{
    /// <summary>
    /// Feeds the virtual camera. This feed owns an audience frame source of its own rather than
    /// borrowing one, and takes the camera picture, bubble and layout from the bound share page and recorder.
    /// </summary>
    internal sealed partial class RalvaliaCameraFeed : IRalvaliaCameraFeed, IVirtualCameraInset, IDisposable
    {
        /// <summary>
        /// Shared empty bubble returned while no recorder is bound, so Bubble is never null.
        /// </summary>
        private static readonly CameraBubbleValue NoBubble = new();

        private readonly IPresenter _presenter;
        private readonly ISlideDisplaySource _displays;
        private readonly ISlideRasterizer _rasterizer;
        private readonly VirtualCameraPublisher _publisher;

        /// <summary>
        /// Created by each GoLive and disposed by ReleaseFrames, and _frames is built on it.
        /// </summary>
        private PresenterFrameSource? _audience;
        private RecordFrameSource? _frames;
        private ShareRecordViewModel? _share;
        private IRecorder? _recorder;

        /// <summary>The last camera grab.</summary>
        private CameraFrame? _camera;

        /// <summary>
        /// Kept as int because Volatile has no overload for enum types, and Layout casts it back.
        /// </summary>
        private int _layout;
        private bool _presenterOn;
        private bool _disposed;

        public RalvaliaCameraFeed(IPresenter presenter, ISlideDisplaySource displays, ISlideRasterizer rasterizer)
        {
            _presenter = presenter;
            _displays = displays;
            _rasterizer = rasterizer;
            _publisher = new VirtualCameraPublisher(this);
        }

        public VirtualCameraStats Stats => _publisher.Stats;

        public void GoLive()
        {
            if (_disposed) return;
            // Releasing first means a repeated GoLive disposes the earlier sources instead of
            // leaking them.
            ReleaseFrames();
            _audience = new PresenterFrameSource(_presenter, _displays, _rasterizer, null);
            _frames = new RecordFrameSource(_audience, _presenter);
            _publisher.SetFrames(_frames);
        }

        public void GoStandby()
        {
            if (_disposed) return;
            ReleaseFrames();
        }

        public void BindShare(ShareRecordViewModel? share, IRecorder? recorder)
        {
            if (_share is not null) _share.PropertyChanged -= OnShareChanged;
            if (_recorder is not null) _recorder.CameraFrameArrived -= OnCamera;

            _share = share;
            _recorder = recorder;
            // Drops the last grab so a frame from the previously bound recorder is not served.
            Volatile.Write(ref _camera, null);

            if (share is not null) share.PropertyChanged += OnShareChanged;
            if (recorder is not null) recorder.CameraFrameArrived += OnCamera;

            // An empty name rereads both settings, giving the new page's values, or Slides and off
            // when share is null.
            OnShareChanged(null, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>Rereads the share page's layout and presenter switch; "" means everything.</summary>
        private void OnShareChanged(object? sender, PropertyChangedEventArgs args)
        {
            var share = _share;
            var name = args.PropertyName ?? string.Empty;
            if (name.Length == 0 || name == nameof(ShareRecordViewModel.Layout))
                Volatile.Write(ref _layout, (int)(share?.Layout ?? RecordCameraLayout.Slides));
            if (name.Length == 0 || name == nameof(ShareRecordViewModel.CameraOn))
                Volatile.Write(ref _presenterOn, share?.CameraOn ?? false);
        }

        public RecordCameraLayout Layout => (RecordCameraLayout)Volatile.Read(ref _layout);

        public bool PresenterLive
        {
            get
            {
                if (!Volatile.Read(ref _presenterOn)) return false;
                IRecorder? recorder = Volatile.Read(ref _recorder);
                // The presenter shows only when the page switch is on and a bound recorder reports
                // its camera live.
                return recorder is not null && recorder.CameraIsLive;
            }
        }

        public CameraFrame? LatestCamera => Volatile.Read(ref _camera);

        public CameraBubbleValue Bubble => Volatile.Read(ref _recorder)?.Bubble ?? NoBubble;

        private void OnCamera(CameraFrame frame) => Volatile.Write(ref _camera, frame);

        private void ReleaseFrames()
        {
            // Detaches the publisher before disposing, and frames goes before audience because it
            // was built on it.
            _publisher.SetFrames(null);
            _frames?.Dispose();
            _audience?.Dispose();
            _frames = null;
            _audience = null;
        }

        public void Dispose()
        {
            if (_disposed) return;
            ReleaseFrames();
            // Removes this feed's handlers from the share page and recorder.
            BindShare(null, null);
            _disposed = true;
            _publisher.Dispose();
        }
    }
}
