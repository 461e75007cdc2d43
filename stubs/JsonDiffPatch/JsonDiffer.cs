// Stand-in for JsonDiffPatch (not served by any registry): the patch that turns one JToken into
// another. JsonDiffPatch.Net computes the delta and writes it as JSON Patch operations.
using System;
using JsonDiffPatchDotNet;
using JsonDiffPatchDotNet.Formatters.JsonPatch;
using Newtonsoft.Json.Linq;

namespace JsonDiffPatch;

public class JsonDiffer
{
    /// <param name="diffArrayItems">true: arrays are diffed item by item (adds, removes, moves);
    /// false: a changed array is replaced whole.</param>
    public PatchDocument Diff(JToken from, JToken to, bool diffArrayItems)
    {
        var options = new Options
        {
            ArrayDiff = diffArrayItems ? ArrayDiffMode.Efficient : ArrayDiffMode.Simple,
            // Changed strings are replaced whole: JSON Patch has no text-diff operation.
            TextDiff = TextDiffMode.Simple
        };
        var delta = new JsonDiffPatchDotNet.JsonDiffPatch(options).Diff(from, to);
        var document = new PatchDocument();
        if (delta == null)
        {
            return document;
        }

        // A delta that is itself an array is a change of the whole document, whose pointer is "".
        var wholeDocument = delta.Type == JTokenType.Array;
        foreach (var op in new JsonDeltaFormatter().Format(delta))
        {
            var path = wholeDocument ? string.Empty : op.Path;
            document.Operations.Add(op.Op switch
            {
                "add" => new AddOperation { Path = path, Value = ToToken(op.Value) },
                "replace" => new ReplaceOperation { Path = path, Value = ToToken(op.Value) },
                "remove" => new RemoveOperation { Path = path },
                "move" => new MoveOperation { Path = path, FromPath = op.From },
                _ => throw new NotSupportedException($"Unknown JSON Patch operation {op.Op}")
            });
        }

        return document;
    }

    private static JToken ToToken(object value)
    {
        return value switch
        {
            null => JValue.CreateNull(),
            JToken token => token.DeepClone(),
            _ => JToken.FromObject(value)
        };
    }
}
