/*
 * Rewriter that adds a using directive for each namespace from
 * ScriptNamespacesHelper.GetNamespaces that the compilation unit does not already import.
 */
using System.Collections.Generic;
using System.Linq;
using BidirectionalMap;
using LorraLia.CsScriptAuras.Services;
using LorraLia.Loader.Remote;
using LorraLia.Shared.Services;
using Google.Protobuf;
using Grpc.Net.Client;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Newtonsoft.Json;
using PoeShared;
using PropertyBinder;
using RestEase;
using Unity;

namespace LorraLia.Loader.Security;

internal sealed class ScriptUsingsRewriter : CSharpSyntaxRewriter
{
    public override SyntaxNode VisitCompilationUnit(CompilationUnitSyntax compilationUnit)
    {
        // Existing usings are compared by the text of their name, so only exact matches are
        // skipped. Base is not called, so nested nodes are left unchanged.
        var existingUsings = new HashSet<string>(compilationUnit.Usings.Select(x => x.Name.ToString()));
        var newUsings = LorraLia.CsScriptAuras.Services.ScriptNamespacesHelper.GetNamespaces()
            .Where(x => !existingUsings.Contains(x))
            .Select(x => Microsoft.CodeAnalysis.CSharp.SyntaxFactory.UsingDirective(Microsoft.CodeAnalysis.CSharp.SyntaxFactory.ParseName(x)))
            .ToArray();

        return compilationUnit.AddUsings(newUsings);
    }
}
