/*
 * Rewriter that deletes namespace declarations. Returning null from the visit drops the node from
 * its parent's member list, along with every type declared inside it, since its children are never
 * visited.
 */
using System.Reactive.Linq;
using DynamicData.Binding;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;
using Standard.Licensing;
using Unity;

namespace LorraLia.Loader.Security;

internal sealed class NamespaceStripper : CSharpSyntaxRewriter
{
    public override SyntaxNode VisitNamespaceDeclaration(NamespaceDeclarationSyntax namespaceDeclaration)
    {
        namespaceDeclaration.Parent.RemoveNode(namespaceDeclaration, SyntaxRemoveOptions.KeepNoTrivia);

        return null;
    }
}
