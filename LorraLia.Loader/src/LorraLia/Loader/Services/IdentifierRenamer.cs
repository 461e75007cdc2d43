using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace LorraLia.Loader.Services
{
    /// <summary>
    /// Renames only exact text matches from the table. A match is per identifier, with no check of
    /// what symbol it binds to.
    /// </summary>
    internal sealed class IdentifierRenamer : CSharpSyntaxRewriter 
    {
        private readonly Dictionary<string, string>  renameTable;

        public override SyntaxNode VisitClassDeclaration(ClassDeclarationSyntax node) 
        {
            if (renameTable.TryGetValue(node.Identifier.Text, out var newName))
            {
                // The original leading and trailing trivia are reused so whitespace and comments
                // around the name stay unchanged.
                node = node.WithIdentifier(
                    SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, newName, node.Identifier.TrailingTrivia));
            }
            // Rename first, then call base so members and nested types inside the class are still
            // visited.
            return base.VisitClassDeclaration(node);
        }

        /// <summary>
        /// GenericNameSyntax is not an IdentifierNameSyntax, so a name written with type arguments
        /// is left unrenamed.
        /// </summary>
        public override SyntaxNode VisitGenericName(GenericNameSyntax node)
        {
            return base.VisitGenericName(node);
        }

        /// <summary>
        /// Constructors carry the class name, so they must follow the class rename or the output
        /// would not compile.
        /// </summary>
        public override SyntaxNode VisitConstructorDeclaration(ConstructorDeclarationSyntax node)
        {
            if (renameTable.TryGetValue(node.Identifier.Text, out var newName))
            {
                node = node.WithIdentifier(
                    SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, newName, node.Identifier.TrailingTrivia));
            }
            return base.VisitConstructorDeclaration(node);
        }

        public override SyntaxNode VisitIdentifierName(IdentifierNameSyntax node)
        {
            if (renameTable.TryGetValue(node.Identifier.Text, out var newName))
            {
                node = node.WithIdentifier(
                    SyntaxFactory.Identifier(node.Identifier.LeadingTrivia, newName, node.Identifier.TrailingTrivia));
            }
            return base.VisitIdentifierName(node);
        }
    }
}
