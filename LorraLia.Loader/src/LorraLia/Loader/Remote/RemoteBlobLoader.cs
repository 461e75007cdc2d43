/*
 * Keeps a cache of loaded remote scripts keyed by their code and exposes those scripts as a bound
 * read-only collection. Under a named lock, it loads cached blobs from each new loader response
 * and then hands that response to every script. Script source is parsed with Roslyn, passed
 * through a symbol renamer and then a cleanup rewriter, and then changed by two regex
 * replacements. Finally, a line built from each script namespace is put in front of the code.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicData;
using LorraLia.CsScriptAuras.Services;
using LorraLia.Loader.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PoeShared.Logging;
using PoeShared.Scaffolding;
using PoeShared.Services;
using Unity;
using LoaderResponse = LorraLia.Loader.Api.whmaedsnit;

namespace LorraLia.Loader.Remote;

internal sealed partial class RemoteBlobLoader : DisposableReactiveObject
{
    private readonly IUnityContainer container;
    /// <summary>
    /// Entries are keyed by Code, so adding an entry with the same code replaces the earlier one
    /// instead of creating a duplicate.
    /// </summary>
    private readonly ISourceCache<ScriptCacheKey, string> loadedScripts = new SourceCache<ScriptCacheKey, string>(x => x.Code);
    private readonly NamedLock namedLock = new(ResourceStrings.Lookup(14897));
    private readonly IReadOnlyObservableCollection<IRemoteScript> scriptsCache;
    private readonly IFluentLog log;
    private readonly IReadOnlyObservableCollection<IRemoteScript> loadedBlobs;

    public RemoteBlobLoader(IFluentLog log, IUnityContainer container)
    {
        this.log = log;
        this.container = container;
        
        // Drops the keys and projects each entry to its RemoteScript, keeping scriptsCache in step
        // with the cache. The subscription is added to Anchors, so it ends when this object is
        // disposed.
        loadedScripts.Connect().RemoveKey().Transform(x => x.RemoteScript, false)
            .BindToCollection(out scriptsCache)
            .Subscribe()
            .AddTo(Anchors);
        loadedBlobs = scriptsCache;
    }

    public IFluentLog Log => log;
    public IReadOnlyObservableCollection<IRemoteScript> LoadedBlobs => loadedBlobs;

    public void SetLatestResponse(LoaderResponse document)
    {
        // The lock is held for the whole call, so loading blobs and assigning the response cannot
        // interleave with another call.
        using var _ = namedLock.Enter();

        Log.InfoIfDebug(() => ResourceStrings.Lookup(1347));
        // Blobs are loaded before the loop, so scripts added from this response also receive it.
        LoadCachedBlobs(document);
        foreach (var scriptCache in scriptsCache)
        {
            scriptCache.LatestResponse = document;
        }

        Log.InfoIfDebug(() => ResourceStrings.Lookup(1186));
    }

    private string ProcessScript(string code, string filename)
    {
        var tree = CSharpSyntaxTree.ParseText(code);

        var enumerable = new CSharpSyntaxRewriter[] { new SymbolRenamer(tree.GetRoot(), filename), SyntaxCleanupRewriter.Instance };
        SyntaxNode node = tree.GetRoot();
        // The rewriters are applied in array order, each one to the previous result, so the
        // renamer sees the parsed tree before cleanup runs.
        SyntaxNode syntax = enumerable.Aggregate<CSharpSyntaxRewriter, SyntaxNode>(node, ApplyRewriter);
        return syntax.ToFullString();
    }

    private string PrepareScript(string code, string filename)
    {
        var actualCode = ProcessScript(code, filename);
        code = actualCode;
        var removeRegionsCode = Regex.Replace(code, ResourceStrings.Lookup(14936), string.Empty);
        code = removeRegionsCode;
        code = Regex.Replace(code, ResourceStrings.Lookup(14935), ResourceStrings.Lookup(1456));

        var scriptNamespaces = ScriptNamespacesHelper.GetNamespaces()
            .Concat(new string[] { typeof(RemoteScriptBase).Namespace })
            .Select(x => ResourceStrings.Lookup(1158) + x + ResourceStrings.Lookup(1277));

        // The namespace lines, including the one for RemoteScriptBase's namespace, are inserted at
        // index 0, so they come before all of the code.
        return code.Insert(0, StringExtensions.JoinStrings(scriptNamespaces, Environment.NewLine));
    }

    /// <summary>
    /// Only Code is used as the cache key; CompressedCode, RemoteScript and IsDefault are carried
    /// along with each entry.
    /// </summary>
    private sealed record ScriptCacheKey(string CompressedCode, string Code, IRemoteScript RemoteScript, bool IsDefault);
}
