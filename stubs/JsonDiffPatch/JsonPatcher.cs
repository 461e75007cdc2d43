// Stand-in for JsonDiffPatch (not served by any registry): applies a JSON Patch document (RFC
// 6902) to a JToken, in order. The token is passed by ref because an operation on the whole
// document (path "") replaces it.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JsonDiffPatch;

public class JsonPatcher
{
    public void Patch(ref JToken document, PatchDocument patch)
    {
        foreach (var operation in patch.Operations)
        {
            document = operation switch
            {
                AddOperation add => Add(document, add.Path, add.Value.DeepClone()),
                RemoveOperation remove => Remove(document, remove.Path, out _),
                ReplaceOperation replace => Replace(document, replace.Path, replace.Value.DeepClone()),
                MoveOperation move => MoveTo(document, move),
                CopyOperation copy => Add(document, copy.Path, Find(document, copy.FromPath).DeepClone()),
                TestOperation test => JToken.DeepEquals(Find(document, test.Path), test.Value)
                    ? document
                    : throw new InvalidOperationException($"Test failed at {test.Path}: expected {test.Value}"),
                _ => throw new NotSupportedException($"Unknown operation {operation.GetType().Name}")
            };
        }
    }

    private static JToken MoveTo(JToken document, MoveOperation move)
    {
        document = Remove(document, move.FromPath, out var value);
        return Add(document, move.Path, value);
    }

    private static JToken Add(JToken document, string path, JToken value)
    {
        if (path.Length == 0)
        {
            return value;
        }

        var (parent, key) = FindParent(document, path);
        switch (parent)
        {
            case JObject obj:
                obj[key] = value;
                break;
            case JArray array:
                array.Insert(key == "-" ? array.Count : ParseIndex(key, array.Count + 1, path), value);
                break;
            default:
                throw new InvalidOperationException($"Cannot add at {path}: the parent is not an object or an array");
        }

        return document;
    }

    private static JToken Replace(JToken document, string path, JToken value)
    {
        Find(document, path);
        if (path.Length == 0)
        {
            return value;
        }

        var (parent, key) = FindParent(document, path);
        if (parent is JArray array)
        {
            array[ParseIndex(key, array.Count, path)] = value;
        }
        else
        {
            parent[key] = value;
        }

        return document;
    }

    private static JToken Remove(JToken document, string path, out JToken removed)
    {
        if (path.Length == 0)
        {
            removed = document;
            return null;
        }

        var (parent, key) = FindParent(document, path);
        switch (parent)
        {
            case JObject obj when obj.TryGetValue(key, out removed):
                obj.Remove(key);
                break;
            case JArray array:
                var index = ParseIndex(key, array.Count, path);
                removed = array[index];
                array.RemoveAt(index);
                break;
            default:
                throw new InvalidOperationException($"Nothing to remove at {path}");
        }

        return document;
    }

    private static JToken Find(JToken document, string path)
    {
        if (path.Length == 0)
        {
            return document;
        }

        var (parent, key) = FindParent(document, path);
        var result = parent switch
        {
            JObject obj => obj[key],
            JArray array => array[ParseIndex(key, array.Count, path)],
            _ => null
        };
        return result ?? throw new InvalidOperationException($"Nothing at {path}");
    }

    private static (JToken Parent, string Key) FindParent(JToken document, string path)
    {
        if (path[0] != '/')
        {
            throw new FormatException($"JSON Pointer {path} must start with /");
        }

        var keys = path.Substring(1).Split('/').Select(x => x.Replace("~1", "/").Replace("~0", "~")).ToArray();
        var parent = document;
        foreach (var key in keys.Take(keys.Length - 1))
        {
            parent = parent switch
            {
                JObject obj => obj[key],
                JArray array => array[ParseIndex(key, array.Count, path)],
                _ => null
            } ?? throw new InvalidOperationException($"Nothing at {key} of {path}");
        }

        return (parent, keys[^1]);
    }

    private static int ParseIndex(string key, int count, string path)
    {
        if (!int.TryParse(key, out var index) || index < 0 || index >= count || (key.Length > 1 && key[0] == '0'))
        {
            throw new InvalidOperationException($"Bad array index {key} in {path}");
        }

        return index;
    }
}
