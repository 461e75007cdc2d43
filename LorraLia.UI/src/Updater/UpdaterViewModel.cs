/*
 * Exposes the application updater and builds a Markdown changelog covering versions from the
 * running package up to a given version, using the update notification client. BuildChangelog
 * wraps the async build with Observable.FromAsync, so the request runs again on each subscription.
 * The text starts with a version header, adds the age of the newest release when its date is
 * known, and then lists each change on its own line. SetChangelog stores a result in Changelog,
 * which raises a change notification.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using LorraLia.Loader.Shared.Services;
using LorraLia.Shared;
using LorraLia.Shared.Services;
using Humanizer;
using log4net;
using Markdig;
using PoeShared;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using PoeShared.Squirrel.Updater;
using PropertyBinder;
using ReactiveUI;

namespace LorraLia.UI.Updater;

internal sealed class UpdaterViewModel : DisposableReactiveObject, IApplicationUpdater
{
    private static readonly Binder<UpdaterViewModel> Binder = new();
    private static readonly IFluentLog Log = typeof(UpdaterViewModel).PrepareLogger();
    /// <summary>
    /// One Markdig pipeline, built once with the advanced extensions turned on.
    /// </summary>
    public static readonly MarkdownPipeline DefaultPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private readonly IClock clock;
    private readonly IUpdateNotificationClient updateNotificationClient;
    private readonly IApplicationUpdaterViewModel updater;

    private bool isOpen;
    private string changelog;
    private bool isChangelogOpen;

    public UpdaterViewModel(IClock clock, IUpdateNotificationClient updateNotificationClient, IApplicationUpdaterViewModel updater)
    {
        this.clock = clock;
        this.updateNotificationClient = updateNotificationClient;
        this.updater = updater;
        Binder.Attach(this).AddTo(Anchors);
    }

    public IApplicationUpdaterViewModel Updater => updater;

    public bool IsOpen => isOpen;
    
    public string Changelog
    {
        get => changelog;
        private set => RaiseAndSetIfChanged(ref changelog, value);
    }

    public bool IsChangelogOpen => isChangelogOpen;

    private IObservable<string> BuildChangelog(Version latestVersion)
    {
        return Observable.FromAsync(() => BuildChangelogInternal(latestVersion));
    }

    private async Task<string> BuildChangelogInternal(Version latestVersion)
    {
        var changelogRequest = new ChangesByCommitRequest
        {
            FromVersion = AurasPackageVersion.Current,
            ToVersion = latestVersion.ToString()
        };
        var response = await updateNotificationClient.GetChangesByCommit(changelogRequest);
        // An empty change list returns null, not an empty string.
        if (response.Changes.Count <= 0)
        {
            return null;
        }

        // The first change entry is treated as the newest package, and a malformed version string
        // makes Version.Parse throw, which fails the observable.
        var latestPackage = response.Changes.First();
        var maxPackageVersion = Version.Parse(latestPackage.Version);
        
        // The header uses the higher of the two versions. For example, a request for 1.2.0 whose
        // first entry is 1.3.5 gives "# 1.3.5".
        latestVersion = latestVersion > maxPackageVersion ? latestVersion : maxPackageVersion;
        var aggregatedChangelog = new StringBuilder();
        aggregatedChangelog.Append($"# {latestVersion.Major}.{latestVersion.Minor}.{latestVersion.Build}");
        if (latestPackage.ReleaseDate != default)
        {
            var lastRelease = latestPackage.ReleaseDate.ToDateTime();
            var releaseAge = clock.Now - lastRelease;
            // Humanize(1) keeps only the largest unit, giving a header such as "# 1.3.5 3 days
            // ago".
            aggregatedChangelog.Append($" {releaseAge.Humanize(1)} ago");
        }

        aggregatedChangelog.AppendLine();

        // Each change is trimmed of surrounding CR, LF and spaces, so entries are separated by
        // exactly one line break.
        response.Changes.ForEach(change => aggregatedChangelog.AppendLine(change.Content.Trim('\r', '\n', ' ')));

        // The final trim removes the line break left after the last entry.
        var result = aggregatedChangelog.ToString().Trim('\r', '\n', ' ');
        return result;
    }

    private void SetChangelog(string newChangelog)
    {
        Changelog = newChangelog;
    }
}
