/*
 * Coordinates one slide's annotation overlay: pointer input, wet ink, laser trails and playful
 * effects are kept under one lock, and every model call is queued to a single background thread
 * that runs the calls in order. Each enter, leave, clear or disposal starts a new epoch. Input or
 * queued work tagged with an older epoch is then dropped instead of applied. Pen and highlight
 * strokes show at once because they are merged over the last accepted model ink, and each one is
 * removed when its queued commit finishes. The UI reads frames with TryReadFrame or CaptureFrame,
 * calls TickModelAsync at display cadence to request model snapshots, and calls DrainActions to
 * raise queued slide advances outside the lock.
 */
using System.Diagnostics;
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;
public sealed class AnnotationSession : IAnnotationFrameSource, IDisposable
{ private const int MaximumEffects = 136;
    /// <summary>
    /// Guards every mutable field below; model operations themselves run outside it on the worker
    /// thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly IAnnotationModel _model;
    /// <summary>
    /// Returns seconds, on the same scale as point times and effect start times and durations.
    /// </summary>
    private readonly System.Func<double> _clock;
    /// <summary>
    /// Holds at most 32 items, a limit kept by QueueLocked; only the worker thread dequeues.
    /// </summary>
    private readonly Queue<AnnotationWork> _queue = new(32);
    private readonly System.Threading.Thread _worker;
    /// <summary>
    /// Set on every enqueue and again by Dispose so a waiting worker wakes and can exit.
    /// </summary>
    private readonly System.Threading.AutoResetEvent _workAvailable = new(false);
    /// <summary>
    /// Laser trail points, at most 128, each dropped once it is 0.3 seconds old.
    /// </summary>
    private readonly List<AnnotationPoint> _trail = new(128);
    private readonly List<AnnotationPlayfulEffect> _effects = new(MaximumEffects);
    /// <summary>
    /// Wet pen and highlight marks keyed by a generated id; each is drawn over the shared ink until
    /// its commit work finishes, at most 32 at a time.
    /// </summary>
    private readonly Dictionary<string, AnnotationMark> _pendingInk = new(32);
    /// <summary>
    /// Slide advances waiting for DrainActions, at most 8.
    /// </summary>
    private readonly Queue<(AnnotationPlayfulKind Kind, AnnotationSlideEpoch Epoch)> _advances = new(8);
    /// <summary>
    /// Ids of effects that already queued an advance, trimmed in the FIFO order of _completionOrder
    /// to the 8 newest so no effect advances twice.
    /// </summary>
    private readonly HashSet<string> _completedEffects = new(StringComparer.Ordinal);
    private readonly Queue<string> _completionOrder = new(8);
    /// <summary>
    /// Created once and updated in place; it holds references to Input.Points, _trail and _effects,
    /// so changes to those lists show in it directly.
    /// </summary>
    private readonly AnnotationOverlayFrame _live;
    /// <summary>
    /// _ink is what frames draw: either _sharedInk alone or _sharedInk with the pending wet marks
    /// added.
    /// </summary>
    private AnnotationRenderFrame _ink;
    /// <summary>
    /// Last ink accepted from a model snapshot for the current epoch.
    /// </summary>
    private AnnotationRenderFrame _sharedInk = new("", 1280, 720, Array.Empty<AnnotationMark>());
    private AnnotationSlideEpoch _epoch = new("", 0);
    private AnnotationPointerEffect _pointerEffect;
    private AnnotationPoint? _pointer;
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// _needsTick and _nextModelTick come from the last accepted snapshot, _tickPending stops tick
    /// snapshots from overlapping, and _snapshotMotion records the ReduceMotion value that snapshot
    /// was built with.
    /// </summary>
    private bool _needsTick;
    private bool _tickPending;
    private bool _snapshotMotion;
    private double _nextModelTick;
    /// <summary>
    /// Completion of the most recently queued work, awaited by SynchronizeAsync and checked by
    /// HasAnnotations.
    /// </summary>
    private Task _tail = Task.CompletedTask;
    private Exception? _lastFailure;
    /// <summary>
    /// While this equals the current epoch, TickModelAsync requests no snapshots.
    /// </summary>
    private AnnotationSlideEpoch? _failedEpoch;
    private long _modelFailureCount;
    /// <summary>
    /// Static, so generations rise across every session in the process.
    /// </summary>
    private static long s_lastGeneration;
    public const double EraserRadius = 12;
    /// <summary>
    /// The gesture-driven playful effect of the active stroke; it stays in _effects while the
    /// stroke is drawn.
    /// </summary>
    private AnnotationPlayfulEffect? _gestureEffect;
    public AnnotationInputState Input { get; } = new();
    public AnnotationColor Color { get; set; } = AnnotationPalette.Colours[0].Color;
    public double Width { get; set; } = 3;
    public double RefreshHz { get; set; } = 60;
    public IReadOnlyList<AnnotationPoint> LastCompletedStroke { get; private set; } = [];
    public AnnotationSession(IAnnotationModel model, Func<double>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(model); _model = model;
        _clock = clock ?? MonotonicSeconds;
        _ink = new AnnotationRenderFrame("", 1280, 720, []);
        // The live frame shares the input point list, trail and effect list by reference.
        _live = AnnotationOverlayFrame.CreateLive(_ink, Input.Points, _trail, _effects);
        // Model calls run on this one ordered background lane so edits cannot complete out of order.
        _worker = new System.Threading.Thread(RunModelLane) { IsBackground = true, Name = "RALVALIA annotation", Priority = System.Threading.ThreadPriority.BelowNormal };
        _worker.Start();
    }
    public bool ReduceMotion { get; set; }
    public bool HighContrast { get; set; }
    public bool PlayfulEnabled { get; set; }
    public IReadOnlyList<AnnotationColor>? BackgroundSamples { get; set; }
    public Func<AnnotationSlideEpoch, AnnotationRenderFrame, IReadOnlyList<AnnotationPlayfulEffect>, Task>? PrepareFrameAsync { get; set; }
    public event System.Action<AnnotationSlideEpoch>? Invalidated;
    public event System.Action<AnnotationSlideEpoch>? Cleared;
    public event System.Action? Changed;
    public event System.Action<double>? InputAccepted;
    public event System.Action<Exception>? ModelFailed;
    public event System.Action<AnnotationPlayfulKind, AnnotationSlideEpoch>? AdvanceRequested;
    public AnnotationSlideEpoch Epoch { get { lock (_gate) return _epoch; } }
    public bool IsActive { get { lock (_gate) return _active; } }
    /// <summary>
    /// Also true while queued model work has not finished, even with no marks visible.
    /// </summary>
    public bool HasAnnotations { get { lock (_gate) return Input.IsDrawing || _ink.Marks.Count > 0 || _effects.Count > 0 || _pointer is not null || _advances.Count > 0 || !_tail.IsCompleted; } }
    public Exception? LastFailure { get { lock (_gate) return _lastFailure; } }
    public long ModelFailureCount { get { lock (_gate) return _modelFailureCount; } }
    public double DeckWidth { get { lock (_gate) return _ink.Width; } }
    public double DeckHeight { get { lock (_gate) return _ink.Height; } }
    public AnnotationSlideEpoch EnterSlide(string slideId, double width, double height, AnnotationChangeReason reason)
    { ArgumentException.ThrowIfNullOrWhiteSpace(slideId);
        // Zero, negative, NaN or infinite sizes are rejected before any state changes.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        AnnotationSlideEpoch epoch;
        lock(_gate){ObjectDisposedException.ThrowIf(_disposed,this);
            // Starting a new epoch first makes all earlier queued work stale, so the worker skips
            // it.
            InvalidateLocked(slideId,width,height,true);
            epoch=_epoch;
            QueueLocked(epoch, ct=>_model.EnterAsync(epoch,width,height,ct));
        }
        Invalidated?.Invoke(epoch);return epoch;
    }
    public void Leave(AnnotationChangeReason reason)
    { AnnotationSlideEpoch epoch;
        // Leaving starts an inactive epoch with an empty slide id; its queued ClearAsync still
        // runs because its epoch is current, but its snapshot is never applied because Current
        // needs an active session.
        lock(_gate){if(_disposed)return;InvalidateLocked("",_ink.Width,_ink.Height,false);epoch=_epoch;QueueLocked(epoch,ct=>_model.ClearAsync(epoch,ct));}
        Invalidated?.Invoke(epoch);
    }
    public void Clear()
    { AnnotationSlideEpoch epoch; bool keepVisitResources, retryFailedModel; AnnotationSlideEpoch previousEpoch; double clearAt;
        lock(_gate){if(_disposed)return;
            // A failed enter may have left a stale visit behind. Re-enter it as the
            // replacement epoch rather than clearing a visit whose enter never committed.
            retryFailedModel=_lastFailure is not null;
            previousEpoch = _epoch;
            clearAt = _clock();
            // Resources are kept only for an active session with no recorded failure; in that case
            // the Cleared event is raised instead of Invalidated.
            keepVisitResources = _active && !retryFailedModel;
            InvalidateLocked(_epoch.SlideId,_ink.Width,_ink.Height,_active);
            _lastFailure=null;_failedEpoch=null;
            epoch=_epoch;
            QueueLocked(epoch, async ct =>
            {
                // _active is read when the worker runs this, not when it was queued.
                if (_active && retryFailedModel) return await _model.EnterAsync(epoch, _ink.Width, _ink.Height, ct).ConfigureAwait(false);
                return await ClearModelAsync(previousEpoch, epoch, clearAt, keepVisitResources, ct).ConfigureAwait(false);
            });
        }
        if(keepVisitResources){Cleared?.Invoke(epoch);return;}
        Invalidated?.Invoke(epoch);
    }
    private async Task<AnnotationModelSnapshot> ClearModelAsync(AnnotationSlideEpoch previousEpoch, AnnotationSlideEpoch epoch,
        double now, bool keepVisitResources, CancellationToken cancellationToken)
    {
        // Only NativeAnnotationModel is given a snapshot of the previous epoch before the clear.
        if (keepVisitResources && _model is NativeAnnotationModel) await _model.SnapshotAsync(previousEpoch, now, cancellationToken).ConfigureAwait(false);
        return await _model.ClearAsync(epoch, cancellationToken).ConfigureAwait(false);
    }
    private static long NextGeneration(long previous)
    {
        long last, next;
        do
        {
            last=Volatile.Read(ref s_lastGeneration);
            // For example, with the global value at 5 and previous 3, next is 6; with the global
            // at 2 and previous 7, next is 8. The checked add throws on overflow, and the loop
            // retries if another thread changed the value first.
            next=checked(Math.Max(last,previous)+1);
        } while(Interlocked.CompareExchange(ref s_lastGeneration,next,last)!=last);
        return next;
    }
    private void InvalidateLocked(string slideId,double width,double height,bool active)
    { _epoch = new(slideId, NextGeneration(_epoch.Generation)); _active=active;
        Input.Cancel();_trail.Clear();_effects.Clear();_pendingInk.Clear();_advances.Clear();_completedEffects.Clear();
        _completionOrder.Clear();_gestureEffect=null;LastCompletedStroke=[];BackgroundSamples=null;
        _pointer=null;_pointerEffect=default;_needsTick=false;_tickPending=false;_snapshotMotion=false;
        _sharedInk=_ink=new(slideId,width,height,[]);UpdateLiveLocked(_clock());Changed?.Invoke();
    }
    public bool TryBeginStroke(AnnotationSlideEpoch epoch, uint pointerId, AnnotationPointerKind kind, AnnotationPoint point,
        AnnotationGestureReveal? reveal = null)
    { lock(_gate){if(!Current(epoch)||Input.Tool==AnnotationTool.Eraser||!Input.TryBegin(pointerId,kind,point))return false;
            InputAccepted?.Invoke(point.Time);
            // A reveal to the next slide pairs with Tear or PeelCorner; a reveal on this slide
            // needs an underlay and pairs with ScratchOff or Check.
            if(PlayfulEnabled && reveal is {} current && current.Epoch==epoch
                && ((current.IsNextSlide && Input.StrokeTool is AnnotationTool.Tear or AnnotationTool.PeelCorner)
                    || (!current.IsNextSlide && current.UnderlayId is not null && Input.StrokeTool is AnnotationTool.ScratchOff or AnnotationTool.Check))) {
                var playfulKind=Input.StrokeTool switch { AnnotationTool.Tear=>AnnotationPlayfulKind.Tear, AnnotationTool.ScratchOff=>AnnotationPlayfulKind.ScratchOff,
                    _=>AnnotationPlayfulKind.PeelCorner };
                // The effect takes Input.Points as its path, so it can follow the stroke as it
                // grows; with ReduceMotion its duration is 0.
                _gestureEffect=new("gesture", playfulKind, current.Region, Input.Points, null, current.UnderlayId, point.Time,
                    ReduceMotion ? 0 : .45);
                // When _effects is full the effect is stored but not shown.
                if(_effects.Count<MaximumEffects) _effects.Add(_gestureEffect);
            }
            Changed?.Invoke(); return true;}
    }
    /// <summary>
    /// A non-null strokeSequence must match the current stroke, so late events from an earlier
    /// stroke are ignored.
    /// </summary>
    public bool AppendStroke(AnnotationSlideEpoch epoch, uint pointerId, AnnotationPoint point, long? strokeSequence=null) { lock(_gate){ if(!Current(epoch)||(strokeSequence is {} sequence&&sequence!=Input.StrokeSequence)||!Input.Append(pointerId,point))return false;InputAccepted?.Invoke(point.Time); Changed?.Invoke(); return true; } }
    public Task EndStrokeAsync(AnnotationSlideEpoch epoch, uint pointerId, bool pin = false, bool keepRaw = false,
        CancellationToken cancellationToken = default, long? strokeSequence = null)
    {
        AnnotationStrokeSubmission? submission;
        lock (_gate)
        {
            if (!Current(epoch) || strokeSequence is {} sequence && sequence != Input.StrokeSequence) return Task.CompletedTask;
            // The tool is read before End is called.
            var strokeTool = Input.StrokeTool;
            var points = Input.End(pointerId);
            if (points is null) return Task.CompletedTask;
            RemoveGestureLocked();
            LastCompletedStroke = points;
            if (strokeTool is AnnotationTool.Pen or AnnotationTool.Highlight)
            {
                // A 33rd pending stroke fails at once with a faulted task, and the failure is
                // counted and raised.
                if (_pendingInk.Count >= 32)
                {
                    _lastFailure = new InvalidOperationException("Please wait for the previous annotations to finish.");
                    _failedEpoch = _epoch; _modelFailureCount++;
                    ModelFailed?.Invoke(_lastFailure);
                    return Task.FromException(_lastFailure);
                }
                double end = _clock();
                // The end time is the later of the clock and the newest point time.
                foreach (var point in points) if (point.Time > end) end = point.Time;
                // Width is clamped to 0.5 through 64; only the first 25 background samples are
                // sent.
                submission = new AnnotationStrokeSubmission(epoch, points, Color, Math.Clamp(Width, .5, 64), pin, keepRaw, end,
                    strokeTool is AnnotationTool.Highlight ? AnnotationMarkKind.Highlight : AnnotationMarkKind.Raw,
                    BackgroundSamples?.Take(25).ToArray());
                string pendingId=Guid.NewGuid().ToString("N");
                // Bounds come from the point extremes, e.g. x from 10 to 50 and y from 20 to 30
                // give (10, 20, 40, 10).
                double left=points.Min(p=>p.X), top=points.Min(p=>p.Y);
                // A highlight is drawn four times as wide at 0.35 opacity with no contrasting
                // edge; a pen stroke gets a 1.5 wide edge from OpposingEdge.
                _pendingInk[pendingId] = new(pendingId, submission.Kind,
                    [new AnnotationPath(points)], new AnnotationBounds(left, top, points.Max(p=>p.X)-left, points.Max(p=>p.Y)-top),
                    Color, strokeTool == AnnotationTool.Highlight ? submission.Width*4 : submission.Width,
                    strokeTool == AnnotationTool.Highlight ? .35 : 1, null, pin, null, null, submission.EndTime,
                    3, .4, strokeTool == AnnotationTool.Highlight ? null : AnnotationContrast.OpposingEdge(Color),
                    strokeTool == AnnotationTool.Highlight ? 0 : 1.5);
                PublishInkLocked();
                // The pendingId lets the worker remove this wet mark once the commit finishes,
                // fails or is cancelled.
                return QueueLocked(epoch, ct => _model.CommitAsync(submission, ct), cancellationToken, pendingId);
            }
            // Strokes made with other tools are not committed; only observers are told.
            Changed?.Invoke();
            return Task.CompletedTask;
        }
    }
    /// <summary>Commits an already validated model-space mark without publishing a wet stroke.</summary>
    public Task CommitAsync(AnnotationStrokeSubmission submission, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(submission);
        lock (_gate)
        {
            // Late UI continuations cannot be allowed to mutate the next slide.
            return Current(submission.Epoch)
                ? QueueLocked(submission.Epoch, ct => _model.CommitAsync(submission, ct), cancellationToken)
                : Task.CompletedTask;
        }
    }
    /// <summary>
    /// Cancels whatever stroke is active, whatever its pointer or epoch.
    /// </summary>
    public void CancelStroke() { lock(_gate){Input.Cancel();RemoveGestureLocked();Changed?.Invoke();} }
    public bool CancelStroke(AnnotationSlideEpoch epoch, uint pointerId, long? strokeSequence = null)
    { lock(_gate){if(!Current(epoch)||Input.ActivePointerId!=pointerId||(strokeSequence is {} sequence&&sequence!=Input.StrokeSequence))return false;
            Input.Cancel();RemoveGestureLocked();Changed?.Invoke();return true;} }
    public void SetPointer(AnnotationSlideEpoch epoch, AnnotationPointerEffect effect, AnnotationPoint? point)
    { lock(_gate){ if(!Current(epoch)||(point is {} candidate&&(!double.IsFinite(candidate.X)||!double.IsFinite(candidate.Y))))return;
            _pointerEffect=effect;_pointer=point;
            if(point is {} value)InputAccepted?.Invoke(value.Time);
            // Laser points keep the trail at 128 by dropping the oldest; any other effect, or a
            // null point, clears the trail.
            if(effect==AnnotationPointerEffect.Laser && point is {} wet){ if(_trail.Count==128)_trail.RemoveAt(0); _trail.Add(wet); } else _trail.Clear(); Changed?.Invoke(); } }
    public Task PlayAsync(AnnotationPlayfulKind kind, AnnotationBounds bounds, string? text = null, string? underlayKey = null,
        double duration = .45, CancellationToken cancellationToken = default,
        IReadOnlyList<AnnotationPoint>? path = null, bool pin = false)
    {
        lock (_gate)
        {
            if (!_active || _disposed || !PlayfulEnabled) return Task.CompletedTask;
            // Any bad duration or bounds value throws, with the duration name in the exception.
            if (!double.IsFinite(duration) || duration < 0 || !double.IsFinite(bounds.X)
                || !double.IsFinite(bounds.Y) || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
                || bounds.Width < 0 || bounds.Height < 0) throw new ArgumentOutOfRangeException(nameof(duration));
            var epoch = _epoch; double now = _clock();
            var effect = new AnnotationPlayfulEffect(Guid.NewGuid().ToString("N"), kind, bounds,
                path ?? [new(bounds.X, bounds.Y), new(bounds.X + bounds.Width, bounds.Y + bounds.Height)],
                text?[..Math.Min(text.Length, 2048)], underlayKey, now, ReduceMotion ? 0 : Math.Min(duration, .6), ReduceMotion ? 1 : 0);
            if (_effects.Count == MaximumEffects)
            {
                // When full, the oldest effect that is not a ScratchOff or an underlay-backed Tear
                // is removed; if none qualify, the new effect is sent to the model but not shown
                // locally.
                int reclaimable=_effects.FindIndex(candidate=>candidate.Kind is not AnnotationPlayfulKind.ScratchOff && (candidate.Kind is not AnnotationPlayfulKind.Tear || candidate.UnderlayKey is null));
                if(reclaimable>=0)_effects.RemoveAt(reclaimable);
            }
            // NextSlide and Stamp effects are never shown locally; only the model result shows
            // them.
            bool queueLocally=kind is not AnnotationPlayfulKind.NextSlide and not AnnotationPlayfulKind.Stamp && _effects.Count<MaximumEffects;
            if(queueLocally)_effects.Add(effect);
            // A Stamp without text is sent as "check".
            var request = new AnnotationPlayfulRequest(epoch, kind, new(bounds.X,bounds.Y), effect.Path, effect.Text, underlayKey,
                kind==AnnotationPlayfulKind.Stamp?text??"check":null,now,ReduceMotion,1,pin,Color,Width,
                BackgroundSamples?.Take(25).ToArray());
            Changed?.Invoke(); return QueueLocked(epoch, ct=>_model.ApplyPlayfulAsync(request,ct),cancellationToken,
                pendingEffectId:queueLocally?effect.Id:null);
        }
    }
    public Task EraseAsync(AnnotationSlideEpoch epoch, AnnotationPoint point, CancellationToken cancellationToken = default)
    { lock(_gate){ if(!_active||_disposed||!Current(epoch)||_model is not IAnnotationEraseModel eraser||!double.IsFinite(point.X)||!double.IsFinite(point.Y))return Task.CompletedTask;
            return QueueLocked(epoch, ct=>eraser.EraseAsync(epoch,point.X,point.Y,EraserRadius,ct),cancellationToken); } }
    public Task UndoAsync(CancellationToken cancellationToken = default)
    { AnnotationSlideEpoch epoch; double now; lock(_gate){ if(!_active||_disposed)return Task.CompletedTask;epoch=_epoch;now=_clock();
            // NativeAnnotationModel is given a snapshot before the undo.
            return QueueLocked(epoch, async ct =>
            { if(_model is NativeAnnotationModel) await SnapshotModelAsync(epoch, now, ct).ConfigureAwait(false); return await _model.UndoAsync(epoch, ct).ConfigureAwait(false); }, cancellationToken); } }
    public Task UpdateAnchorsAsync(CancellationToken cancellationToken = default)
    { AnnotationSlideEpoch epoch; double now; lock(_gate){ if(!_active||_disposed)return Task.CompletedTask;epoch=_epoch;now=_clock();
            return QueueLocked(epoch, ct => _model.UpdateAnchorsAsync(epoch, now, ct), cancellationToken);}}
    /// <summary>Queues epoch-scoped scene metrics for models that accept them.</summary>
    public Task UpdateSceneAsync(AnnotationSlideEpoch epoch, AnnotationSceneGeometry geometry,
        CancellationToken cancellationToken = default)
    { ArgumentNullException.ThrowIfNull(geometry);
        lock(_gate){ if(!Current(epoch) || _model is not IAnnotationSceneModel scene)return Task.CompletedTask;
            double now=_clock(); return QueueLocked(epoch, ct=>scene.UpdateSceneAsync(epoch, geometry, now, ct), cancellationToken);} }
    public async Task<AnnotationSaveResult?> SaveToSlideAsync(CancellationToken cancellationToken = default)
    { AnnotationSlideEpoch epoch; AnnotationSaveResult? result=null;
        Task work;
        // The result is set on the worker thread and read here only after the queued work has
        // finished.
        lock(_gate){ if(!_active||_disposed)return null; epoch=_epoch;
            work=QueueLocked(epoch, async ct =>{
                var snapshot = await SnapshotModelAsync(epoch, _clock(), ct).ConfigureAwait(false);
                // Nothing is saved if the first snapshot was refused or belongs to another epoch.
                if(!snapshot.Accepted || snapshot.Epoch!=epoch)return snapshot;
                result = await _model.SaveToSlideAsync(epoch,null,ct).ConfigureAwait(false);
                // A final snapshot makes sure the shown ink matches the state after the save.
                return await SnapshotModelAsync(epoch,_clock(),ct).ConfigureAwait(false); }, cancellationToken);
        }
        await work.ConfigureAwait(false);
        // A result is returned only if the slide is unchanged and the save reports the same epoch.
        lock(_gate) return Current(epoch) && result is {Epoch:var saveEpoch} && saveEpoch==epoch ? result : null; }
    /// <summary>
    /// The reader runs while the lock is held and gets the shared live frame, so it must not keep
    /// it or call back into the session.
    /// </summary>
    public bool TryReadFrame(Action<AnnotationOverlayFrame> reader) { ArgumentNullException.ThrowIfNull(reader); lock(_gate){ if(_disposed)return false; UpdateLiveLocked(_clock()); reader(_live); return true; } }
    /// <summary>
    /// Unlike TryReadFrame, this builds a new frame object from the current state and works even
    /// after disposal.
    /// </summary>
    public AnnotationOverlayFrame CaptureFrame(double nowSeconds) { lock(_gate){ UpdateLiveLocked(nowSeconds); return new(_ink, Input.Points, _live.WetColor, _live.WetWidth, _pointerEffect, _pointer, _trail, nowSeconds, ReduceMotion, HighContrast, _active, _epoch.Generation, _live.PredictedTip, _effects, _live.WetInkVisible, _live.WetKind); } }
    private void UpdateLiveLocked(double now)
    {
        // With ReduceMotion the whole trail is removed; otherwise a point sampled at 2.0 leaves at
        // 2.3.
        for (int i = _trail.Count - 1; i >= 0; i--) if (ReduceMotion || now - _trail[i].Time >= .3) _trail.RemoveAt(i);
        for (int i = _effects.Count - 1; i >= 0; i--)
        {
            var item=_effects[i];
            // The gesture effect stays while its stroke is being drawn.
            if (ReferenceEquals(item,_gestureEffect) && Input.IsDrawing) continue;
            // ScratchOff, NextSlide, Stamp and underlay-backed Tear effects persist and are
            // removed only by model snapshots or a new epoch.
            if (item.Kind is AnnotationPlayfulKind.ScratchOff or AnnotationPlayfulKind.NextSlide or AnnotationPlayfulKind.Stamp
                || (item.Kind==AnnotationPlayfulKind.Tear && item.UnderlayKey is not null)) continue;
            // Expiry counts from FinishedAt when set, otherwise from StartedAt: started at 10.0
            // with duration 0.45, it is removed at the first update at or after 10.45.
            if(ReduceMotion || now - (item.FinishedAt ?? item.StartedAt) >= item.Duration)
            {
                _effects.RemoveAt(i);
                // Only completed effects that request navigation may advance the deck, each once.
                if (item.RequestsAdvance && !_completedEffects.Contains(item.Id) && _advances.Count<8)
                {
                    // Only eight completed ids are remembered; the oldest is forgotten first.
                    if(_completionOrder.Count==8)_completedEffects.Remove(_completionOrder.Dequeue());
                    _completedEffects.Add(item.Id);_completionOrder.Enqueue(item.Id);
                    _advances.Enqueue((item.Kind, _epoch));
                }
            }
        }
        // Wet ink shows only for a pen or highlight stroke in progress; highlight alpha is scaled
        // by 0.35, so 255 becomes 89.
        bool wet=Input.IsDrawing && Input.StrokeTool is AnnotationTool.Pen or AnnotationTool.Highlight; bool highlight=Input.StrokeTool==AnnotationTool.Highlight; var wetColor=highlight?Color with{A=(byte)(Color.A*.35)}:Color;
        // A tip prediction is made only when wet ink shows and motion is allowed.
        _live.SetLiveState(_ink, wetColor, highlight ? Width*4 : Width,
            _pointerEffect, _pointer, now, ReduceMotion, HighContrast, _active,
            _epoch.Generation, !ReduceMotion && wet ? AnnotationTipPrediction.Predict(Input.Points,now,RefreshHz) : null);
        _live.SetWetInkVisible(wet,highlight?AnnotationMarkKind.Highlight:AnnotationMarkKind.Raw);
    }
    public Task TickModelAsync()
    { AnnotationSlideEpoch epoch; double now;
        lock(_gate){now=_clock();
            // A failed epoch does not busy-spin at display cadence; the next intent or a
            // new slide epoch supplies the next model snapshot.
            if(!_active||_disposed||_tickPending||_failedEpoch==_epoch)return Task.CompletedTask;
            UpdateLiveLocked(now);
            // Returns early unless a model tick is due or ReduceMotion has changed since the last
            // accepted snapshot.
            if(!_needsTick || now<_nextModelTick)
                if(ReduceMotion==_snapshotMotion)return Task.CompletedTask;
            // This 0.05 second spacing lasts only until an accepted snapshot sets _nextModelTick
            // from NextChangeTime, or to infinity when there is none.
            _nextModelTick=now+.05;_tickPending=true;
            epoch=_epoch;var work=QueueLocked(epoch,ct=>SnapshotModelAsync(epoch,now,ct));
            return CompleteTickAsync(work,epoch);}
    }
    private async Task CompleteTickAsync(Task work, AnnotationSlideEpoch epoch)
    {
        // A new epoch has already reset the flag, so only a tick of the same epoch clears it.
        try{await work.ConfigureAwait(false);}
        finally{lock(_gate)if(epoch==_epoch)_tickPending=false;}
    }
    private async Task<AnnotationModelSnapshot> SnapshotModelAsync(AnnotationSlideEpoch epoch, double now, CancellationToken cancellationToken)
    {
        // ReduceMotion is read once so the value sent to the model is the same one recorded
        // afterwards.
        bool reduceMotion=ReduceMotion;
        // Models that implement IAnnotationSnapshotOptionsModel also receive the motion
        // preference.
        var snapshot = _model is IAnnotationSnapshotOptionsModel sized
            ? await sized.SnapshotAsync(epoch, now, reduceMotion, cancellationToken).ConfigureAwait(false)
            : await _model.SnapshotAsync(epoch, now, cancellationToken).ConfigureAwait(false);
        // Do not bind the motion preference until the exact snapshot has been accepted.
        lock(_gate)if(epoch==_epoch&&snapshot.Accepted&&snapshot.Epoch==epoch)_snapshotMotion=reduceMotion;
        return snapshot;
    }
    public void DrainActions()
    {
        for(;;)
        {
            (AnnotationPlayfulKind kind,AnnotationSlideEpoch requestEpoch) request;
            lock(_gate)
            {
                // Each request is taken off under the lock and raised outside it; requests whose
                // epoch is stale are dropped.
                if(_advances.Count==0)return;
                request=_advances.Dequeue();
                if(!Current(request.requestEpoch))continue;
            }
            AdvanceRequested?.Invoke(request.kind,request.requestEpoch);
        }
    }
    /// <summary>
    /// A faulted tail throws its own exception first; otherwise any recorded failure, even from
    /// earlier work, is wrapped and thrown.
    /// </summary>
    public async Task SynchronizeAsync() { Task tail; lock(_gate) tail=_tail; await tail.ConfigureAwait(false); lock(_gate)if(_lastFailure is {} failure)throw new InvalidOperationException("Annotation model work failed.",failure); }
    /// <summary>Returns the most recently queued model work.</summary>
    public Task WaitForPendingModelAsync() { lock(_gate) return _tail; }
    private Task QueueLocked(AnnotationSlideEpoch epoch, Func<CancellationToken,Task<AnnotationModelSnapshot>> operation, CancellationToken cancellationToken=default, string? pendingId=null, bool releaseOnDispose=false, string? pendingEffectId=null)
    { var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var work=new AnnotationWork(epoch,operation,cancellationToken,completion,pendingId,releaseOnDispose,pendingEffectId);
        // Work from an older epoch is completed without running to make room.
        while(_queue.Count>=32&&_queue.Peek().Epoch!=_epoch)_queue.Dequeue().Completion.TrySetResult();
        // If all 32 queued items belong to the current epoch, the new work fails at once: its wet
        // mark is removed and the failure is counted and raised.
        if(_queue.Count>=32) {_lastFailure=new InvalidOperationException("Annotation queue is full; no work was applied.");
            _failedEpoch=_epoch;_modelFailureCount++;RemovePendingLocked(work);completion.SetException(_lastFailure);ModelFailed?.Invoke(_lastFailure);}
        else {_queue.Enqueue(work);_workAvailable.Set();}
        // _tail also points to a task that has already failed.
        _tail=completion.Task;return completion.Task; }
    private void RunModelLane()
    {
        while(true)
        {
            AnnotationWork? work;
            // The worker exits only when disposed and the queue is empty, so work queued by
            // Dispose still runs.
            lock(_gate){work=_queue.Count>0?_queue.Dequeue():null;if(work is null&&_disposed)break;}
            if(work is null){_workAvailable.WaitOne();continue;}
            // Cancellation removes the pending mark and cancels the task; any other exception
            // becomes the last failure and raises ModelFailed, but only if its epoch is still
            // current.
            try
            {
                lock(_gate)
                {
                    // Work cancelled before it starts also has its pending mark or effect removed.
                    if(work.CancellationToken.IsCancellationRequested){RemovePendingLocked(work);work.Completion.TrySetCanceled(work.CancellationToken);continue;}
                    // Stale or post-dispose work finishes without running, unless it was queued by
                    // Dispose.
                    if(!work.ReleaseOnDispose && (_disposed||work.Epoch!=_epoch)){work.Completion.TrySetResult();continue;}
                }
                // The worker blocks on each operation, so model calls never overlap and run in
                // queue order.
                var snapshot=work.Operation(work.CancellationToken).GetAwaiter().GetResult();
                if(snapshot.Effects is {Count:>MaximumEffects})
                    throw new InvalidDataException("The shared annotation effect capacity was exceeded.");
                bool matches; lock(_gate)matches=Current(work.Epoch)&&snapshot.Accepted&&snapshot.Epoch==_epoch;
                // PrepareFrameAsync runs outside the lock, and only for an accepted snapshot of
                // the current epoch.
                if(matches&&PrepareFrameAsync is not null)PrepareFrameAsync(work.Epoch,snapshot.Ink,snapshot.Effects).GetAwaiter().GetResult();
                lock(_gate)
                {
                    RemovePendingLocked(work);
                    // The epoch is checked again because it may have changed while the model ran;
                    // slide ids are compared without regard to case.
                    if(Current(work.Epoch)&&snapshot.Epoch==_epoch&&string.Equals(snapshot.Ink.SlideId,_epoch.SlideId,StringComparison.OrdinalIgnoreCase))
                    {
                        // Ink is replaced only when accepted, but it is published in any case so
                        // the wet mark removed above disappears.
                        if(snapshot.Accepted)_sharedInk=snapshot.Ink;PublishInkLocked();
                        if(snapshot.Accepted){_needsTick=snapshot.NeedsTick;_nextModelTick=snapshot.NextChangeTime??double.PositiveInfinity;_failedEpoch=null;}
                        // An accepted effect list replaces the local one fully; the in-progress
                        // gesture effect is put back if there is room.
                        if(snapshot.Accepted&&snapshot.Effects is {} authoritativeEffects)
                        {_effects.Clear();for(int i=0;i<authoritativeEffects.Count;i++)_effects.Add(authoritativeEffects[i]);
                            if(_gestureEffect is {}current&&Input.IsDrawing&&_effects.Count<MaximumEffects)_effects.Add(current);}
                        Changed?.Invoke();
                    }
                }
                work.Completion.TrySetResult();
            }
            catch(OperationCanceledException){lock(_gate)RemovePendingLocked(work);work.Completion.TrySetCanceled(work.CancellationToken);}
            catch(Exception exception){bool current;lock(_gate){ current=Current(work.Epoch); if(current){_lastFailure=exception;_failedEpoch=_epoch;_modelFailureCount++;}RemovePendingLocked(work);}work.Completion.TrySetException(exception); if(current) ModelFailed?.Invoke(exception);}
        }
        // Disposed only after the loop exits, so no later Set runs on a disposed handle.
        _workAvailable.Dispose();
    }
    /// <summary>
    /// False for a disposed or inactive session even when the epochs match.
    /// </summary>
    private bool Current(AnnotationSlideEpoch epoch) => !_disposed && _active && epoch==_epoch;
    /// <summary>
    /// Marks from older epochs were already cleared by InvalidateLocked, so only current-epoch work
    /// is removed.
    /// </summary>
    private void RemovePendingLocked(AnnotationWork work)
    { if(!Current(work.Epoch))return;
        if(work.PendingId is {} id&&_pendingInk.Remove(id)){PublishInkLocked();}
        if(work.PendingEffectId is {} effectId)
            for(int i=_effects.Count-1;i>=0;i--)if(_effects[i].Id==effectId)_effects.RemoveAt(i); }
    private void RemoveGestureLocked(){ if(_gestureEffect is not {} effect)return; _effects.Remove(effect); _gestureEffect=null; }
    /// <summary>
    /// Keeps at most 256 marks: with 300 shared and 4 pending, the last 252 shared marks are
    /// followed by the 4 pending ones.
    /// </summary>
    private void PublishInkLocked()
    { _ink=_pendingInk.Count==0?_sharedInk:new(_sharedInk.SlideId,_sharedInk.Width,_sharedInk.Height,
            _sharedInk.Marks.TakeLast(Math.Max(0,256-_pendingInk.Count)).Concat(_pendingInk.Values).ToArray()); }
    /// <summary>
    /// Stopwatch ticks divided by their frequency give seconds that only move forward.
    /// </summary>
    private static double MonotonicSeconds() => (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
    /// <summary>
    /// One queued model call with its epoch, token, completion and any wet mark or effect id to
    /// remove when it finishes.
    /// </summary>
    private sealed record AnnotationWork(AnnotationSlideEpoch Epoch, Func<CancellationToken,Task<AnnotationModelSnapshot>> Operation, CancellationToken CancellationToken, TaskCompletionSource Completion, string? PendingId=null, bool ReleaseOnDispose=false, string? PendingEffectId=null);
    public void Dispose() { AnnotationSlideEpoch epoch;
        lock(_gate){if(_disposed)return;
            InvalidateLocked("",_ink.Width,_ink.Height,false);
            // The clear work is marked releaseOnDispose so the worker runs it even though the
            // session is already disposed; the extra Set wakes an idle worker.
            _disposed=true;epoch=_epoch;QueueLocked(epoch, ct=>_model.ClearAsync(epoch,ct), releaseOnDispose:true);_workAvailable.Set();
        }
        Invalidated?.Invoke(epoch);
    }
}
