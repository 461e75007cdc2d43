/*
 * Compares and merges configuration objects as JSON Patch documents while ignoring version fields.
 * TryGetDifferences serializes both objects with the injected config serializer, diffs original
 * against current and turns each remaining operation into a readable string. Merge diffs local and
 * remote trees against a common original and applies both patches to it. Each patch first passes
 * through CleanupPatch, which drops operations on ignored names and, through the recursive
 * RemoveIgnoredProperties, strips those names from added or replaced values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonDiffPatch;
using Newtonsoft.Json.Linq;
using PoeShared.Modularity;
using PoeShared.Scaffolding;
using PoeShared.Services;

namespace LorraLia.UI.Sync.Merge;

internal sealed partial class JsonMerger : DisposableReactiveObject, IJsonMerger
{
    private readonly PoeShared.Modularity.IConfigSerializer configSerializer;
    private readonly IComparisonService comparisonService;
    /// <summary>
    /// Names matched against the last segment of a patch path or a JSON path; any property with one
    /// of these names is left out of differences and merges.
    /// </summary>
    private readonly ISet<string> ignoredProperties = new HashSet<string> { "Major", "Minor", "Build", "Revision", "Version", "Version" };

    public JsonMerger(PoeShared.Modularity.IConfigSerializer configSerializer, IComparisonService comparisonService)
    {
        this.configSerializer = configSerializer;
        this.comparisonService = comparisonService;
    }

    public bool TryGetDifferences<T>(T current, T original, out IReadOnlyList<string> differences)
    {
        var differ = new JsonDiffer();
        var currentJson = configSerializer.Serialize(current);
        var originalJson = configSerializer.Serialize(original);
        // Original is the diff source and current the target, so each operation describes how to
        // turn original into current.
        var patch = differ.Diff(JToken.Parse(originalJson), JToken.Parse(currentJson), false);
        this.CleanupPatch(patch);
        if (patch.Operations.Any())
        {
            differences = patch.Operations.Select(FormatOperation).ToArray();
            return true;
        }
        else
        {
            // An empty read-only list, so callers get a non-null value even when nothing differs.
            differences = ArraySegment<string>.Empty;
        }

        return false;
    }

    /// <summary>
    /// Drops the operations on ignored properties, and the ignored properties inside the values
    /// that the remaining operations add or replace.
    /// </summary>
    private void CleanupPatch(PatchDocument patch)
    {
        // Only the final path segment is compared, so both /Settings/Version and /Version are
        // dropped wherever they sit.
        patch.Operations.RemoveAll(x => ignoredProperties.Contains(x.Path.Split('/').Last()));
        foreach (var operation in patch.Operations)
        {
            // Remove, move, copy and test operations yield null here, and RemoveIgnoredProperties
            // returns at once for null.
            this.RemoveIgnoredProperties((operation as AddOperation)?.Value ?? (operation as ReplaceOperation)?.Value);
        }
    }

    private JToken MergeJson(string remote, string local, string original)
    {
        return this.Merge(JToken.Parse(remote), JToken.Parse(local), JToken.Parse(original));
    }

    private JToken Merge(JToken remote, JToken local, JToken original)
    {
        var differ = new JsonDiffer();
        var patcher = new JsonPatcher();
        var localPatch = differ.Diff(original, local, false);
        this.CleanupPatch(localPatch);
        var remotePatch = differ.Diff(original, remote, false);
        this.CleanupPatch(remotePatch);
        remotePatch.Operations.SelectMany(x => localPatch.Operations, (remoteOperation, localOperation) => new { remote = remoteOperation, local = localOperation })
            .Where(x => x.remote.Path.ToString() == x.local.Path.ToString())
            .Select(x => new { x.local, x.remote })
            .ToArray();
        // Local changes are applied first and remote second, so where both touch the same path the
        // remote operation is applied last.
        patcher.Patch(ref original, localPatch);
        patcher.Patch(ref original, remotePatch);
        return original;
    }

    private void RemoveIgnoredProperties(JToken token)
    {
        if (token == null)
        {
            return;
        }

        // Matches are collected first and removed after the loop, since removing a child while
        // enumerating its parent's children would break the enumeration.
        var tokensToRemove = new List<JToken>();

        foreach (var child in token)
        {
            var path = child.Path;
            // The name is taken after the last dot of the JSON path, e.g. Settings.Window.Version
            // gives Version; a path with no dot, or one ending in a dot, is used whole.
            var lastDotIndex = path.LastIndexOf('.');
            string propertyName;
            if (lastDotIndex < 0 || lastDotIndex + 1 == path.Length)
            {
                propertyName = path;
            }
            else
            {
                var nameStart = lastDotIndex + 1;
                propertyName = path.Substring(nameStart, path.Length - nameStart);
            }

            if (ignoredProperties.Contains(propertyName))
            {
                child.AddTo(tokensToRemove);
            }
        }

        foreach (var tokenToRemove in tokensToRemove)
        {
            // Newtonsoft's Remove throws for a token without a parent, so only attached tokens are
            // detached.
            if (tokenToRemove.Parent != null)
            {
                tokenToRemove.Remove();
            }
        }

        // Recursion runs after the removals, so only the remaining children are walked.
        foreach (var child in token)
        {
            this.RemoveIgnoredProperties(child);
        }
    }

    private static string FormatOperation(Operation operation)
    {
        // Anonymous-type ToString gives text such as { Path = /Name, Value = x }; any other
        // operation type throws.
        return operation switch
        {
            AddOperation add => new { Path = add.Path, Value = add.Value }.ToString(),
            ReplaceOperation replace => new { Path = replace.Path, Value = replace.Value }.ToString(),
            TestOperation test => new { Path = test.Path, Value = test.Value }.ToString(),
            RemoveOperation remove => new { Path = remove.Path }.ToString(),
            MoveOperation move => new { FromPath = move.FromPath, Path = move.Path }.ToString(),
            CopyOperation copy => new { FromPath = copy.FromPath, Path = copy.Path }.ToString(),
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null),
        };
    }
}
