// Stand-in for Microsoft.Msagl.Drawing (not served by any registry): a graph of nodes named by id,
// with edges from a source id to a target id.
using System;
using System.Collections.Generic;

namespace Microsoft.Msagl.Drawing;

public class Node
{
    public Node(string id)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
    }

    public string Id { get; }
}

public class Edge
{
    public Edge(string source, string target)
    {
        Source = source;
        Target = target;
    }

    public string Source { get; }

    public string Target { get; }
}

public class Graph
{
    private readonly Dictionary<string, Node> nodes = new();
    private readonly List<Edge> edges = new();

    public IEnumerable<Edge> Edges => edges;

    public void AddNode(Node node)
    {
        nodes.Add(node.Id, node);
    }

    // Removing a node removes the edges that start or end at it.
    public void RemoveNode(Node node)
    {
        if (nodes.Remove(node.Id))
        {
            edges.RemoveAll(x => x.Source == node.Id || x.Target == node.Id);
        }
    }

    public Edge AddEdge(string source, string target)
    {
        var edge = new Edge(source, target);
        edges.Add(edge);
        return edge;
    }
}
