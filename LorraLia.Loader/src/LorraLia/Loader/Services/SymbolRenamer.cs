/*
 * Rewrites a C# syntax tree, renaming class declarations, constructor declarations and identifier
 * name references whose text is a key in the replacements map. Each renamed token keeps its
 * leading and trailing trivia, so whitespace and comments stay where they were.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

// ReSharper disable once CheckNamespace
namespace LorraLia.Loader.Services;

internal sealed class SymbolRenamer : CSharpSyntaxRewriter
{
    /// <summary>
    /// Maps the identifier text to find onto the text that replaces it.
    /// </summary>
    private readonly Dictionary<string, string> replacements;

    public override SyntaxNode VisitClassDeclaration(ClassDeclarationSyntax node)
    {
        string text;
        if (replacements.TryGetValue(node.Identifier.Text, out text))
        {
            // Rebuilds the token around the new text, so "class Foo {" becomes "class Bar {" with
            // spacing kept.
            node = node.WithIdentifier(SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, text, node.Identifier.TrailingTrivia));
        }

        // Visiting the children after renaming means nested constructors and references are
        // renamed too.
        return base.VisitClassDeclaration(node);
    }

    public override SyntaxNode VisitGenericName(GenericNameSyntax node)
    {
        // The generic name's own identifier is a token, not an IdentifierNameSyntax, so in
        // List<Foo> only Foo can be renamed.
        return base.VisitGenericName(node);
    }

    public override SyntaxNode VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
    {
        string text;
        if (replacements.TryGetValue(node.Identifier.Text, out text))
        {
            node = node.WithIdentifier(SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, text, node.Identifier.TrailingTrivia));
        }

        return base.VisitConstructorDeclaration(node);
    }

    public override SyntaxNode VisitIdentifierName(IdentifierNameSyntax node)
    {
        string text;
        if (replacements.TryGetValue(node.Identifier.Text, out text))
        {
            node = node.WithIdentifier(SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, text, node.Identifier.TrailingTrivia));
        }

        return base.VisitIdentifierName(node);
    }
}
