// Stand-in for JsonDiffPatch (not served by any registry): a JSON Patch (RFC 6902) document and
// its operations; paths are JSON Pointers (RFC 6901).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace JsonDiffPatch;

public class PatchDocument
{
    public List<Operation> Operations { get; } = new();
}

public abstract class Operation
{
    public string Path { get; set; }
}

public class AddOperation : Operation
{
    public JToken Value { get; set; }
}

public class ReplaceOperation : Operation
{
    public JToken Value { get; set; }
}

public class TestOperation : Operation
{
    public JToken Value { get; set; }
}

public class RemoveOperation : Operation
{
}

public class MoveOperation : Operation
{
    public string FromPath { get; set; }
}

public class CopyOperation : Operation
{
    public string FromPath { get; set; }
}
