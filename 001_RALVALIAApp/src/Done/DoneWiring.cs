/*
 * Installs the review. It builds a facts source and a DoneHost from the container's services, then
 * follows MainViewModel's talk events. Each real talk gets its session watched and, if the engine
 * is already running, its engine events routed to the review. A new talk or a closed talk first
 * undoes the previous hooks. The captured watch, engine and stageTitle locals are shared by these
 * handlers.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using RALVALIA.Core.Done;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Engine;
using RALVALIA.Presentation;
using Windows.Graphics;

namespace RALVALIA.App.Done;

/// <summary>The host wiring that feeds the review the reading's facts and hands it back to the pages.</summary>
internal static partial class DoneWiring
{
    public static DoneHost Install(IServiceProvider services, WindowHub hub, MainWindow home, Action<Action> post)
    {
        var viewModel = services.GetRequiredService<MainViewModel>();
        var engines = services.GetRequiredService<IReadingEngine>();
        var scripts = services.GetRequiredService<IScriptLibrary>();
        var text = services.GetRequiredService<ITextServices>();
        var license = services.GetRequiredService<LicenseService>();
        var log = services.GetRequiredService<ILogger<DoneHost>>();
        var pace = services.GetRequiredService<PaceController>();

        // stageTitle is replaced at each talk start and read by the facts source through its
        // lambda.
        string? stageTitle = null;
        var source = new DoneFactsSource(
            () => stageTitle,
            () => hub.FollowedSkips,
            services.GetRequiredService<TalkClock>(),
            () => license.Status.Claims,
            targetSeconds: () => pace.DoneTargetSeconds);

        // Record logs each row with its fields joined as key=value pairs, so {a:1, b:2} becomes
        // "a=1,b=2".
        var done = new DoneHost(services.GetRequiredService<SettingsStore>(), new WindowHomeAnchor(home),
            new DoneWindowContext
            {
                Facts = source.Read,
                OnDone = hub.Close,
                Record = (name, fields) => LogRow(log, name, string.Join(',', fields.Select(pair => pair.Key + "=" + pair.Value))),
            },
            post,
            () => services.GetRequiredService<Repair.RepairKitHost>().Open(),
            services.GetRequiredService<TimeProvider>(),
            DoneWindowController.ReviewWait);

        IDisposable? watch = null;
        IEngine? engine = null;

        // StopWatching clears both hooks and nulls them, so a second call does nothing.
        void StopWatching()
        {
            watch?.Dispose();
            watch = null;
            if (engine is not null) engine.EventRaised -= done.OnEngineEvent;
            engine = null;
        }

        viewModel.TalkStarted += (session, scriptId, _) =>
        {
            // A new turn ends the watching of the previous one.
            StopWatching();
            // A practice turn still ends the previous watch but starts none of its own.
            if (session.IsPractice) return;
            stageTitle = RowTitleOf(scripts, text, scriptId);
            watch = done.Watch(session);
            // The engine's events reach the review only when the engine is already running.
            var engineTask = engines.Engine;
            // If the engine is not running yet, this talk's review gets no engine events; it is
            // not attached later.
            if (engineTask is { IsCompletedSuccessfully: true })
            {
                engine = engineTask.Result;
                engine.EventRaised += done.OnEngineEvent;
            }
        };
        viewModel.TalkClosed += StopWatching;
        return done;
    }

    /// <summary>The talked script's row title, or its stored title when the text services fail.</summary>
    private static string? RowTitleOf(IScriptLibrary scripts, ITextServices text, Guid scriptId)
    {
        // A script that is no longer in the library gives no title.
        var talked = scripts.Scripts.FirstOrDefault(candidate => candidate.Id == scriptId);
        if (talked is null) return null;
        try
        {
            return text.RowTitle(talked.Title, talked.Content);
        }
        catch (Exception exception) when (exception is RALVALIA.Engine.TextServiceException or RALVALIA.Engine.EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // When the text services throw one of these errors, the stored title is used, and an
            // empty title becomes "New Script".
            return talked.Title.Length == 0 ? "New Script" : talked.Title;
        }
    }

    /// <summary>The review row name and its key=value fields.</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "{Row} {Fields}")]
    private static partial void LogRow(ILogger log, string row, string fields);
}
