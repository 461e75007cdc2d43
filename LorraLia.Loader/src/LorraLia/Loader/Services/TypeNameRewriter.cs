/*
 * Holds a two-way map between lookup keys and the runtime names of loader, licensing and
 * window-handle types and of ILicenseSession methods. It does this inside a Roslyn syntax
 * rewriter. The map is filled once in the constructor and dumped to the debug log. A single shared
 * instance is created lazily on first access to Instance.
 */
using System;
using Microsoft.CodeAnalysis.CSharp;
using BidirectionalMap;
using PoeShared.Scaffolding;
using LorraLia.Loader.Api;
using System.IdentityModel.Tokens.Jwt;
using LorraLia.Loader.Remote;
using PoeShared.Native;
using Standard.Licensing;
using Unity;
using LorraLia.Shared.Services;

namespace LorraLia.Loader.Services;

internal sealed partial class TypeNameRewriter : CSharpSyntaxRewriter {
    /// <summary>
    /// The first access creates the instance through the parameterless constructor. Later accesses
    /// reuse it.
    /// </summary>
    public static TypeNameRewriter Instance
    {
        get
        {
            return LazyInstance.Value;
        }
    }

    /// <summary>
    /// Lookups work in both directions, so each key and each value must be unique on its own side.
    /// </summary>
    private readonly BiMap<string, string> typeNameMap;

    private static readonly PoeShared.Logging.IFluentLog Log = typeof(TypeNameRewriter).PrepareLogger();


    private string DumpMap() => StringResources.GetString(39456) + typeNameMap.DumpToTable(StringResources.GetString(39647));

    /// <summary>
    /// Lazy&lt;TypeNameRewriter&gt;() with no factory builds the instance through this
    /// parameterless constructor.
    /// </summary>
    public TypeNameRewriter() : this(false)
    {
    }

    /// <summary>
    /// visitIntoStructuredTrivia tells the base rewriter whether to descend into structured trivia
    /// such as directives and documentation comments.
    /// </summary>
    public TypeNameRewriter(bool visitIntoStructuredTrivia = false) : base(visitIntoStructuredTrivia)
    {
        // GetMethod returns null for a name that is not found, and Name then throws. Overloaded
        // names throw AmbiguousMatchException. Either case fails construction, and the lazy
        // Instance caches that failure.
        typeNameMap = new()
        {
            { StringResources.GetString(39094), typeof(IUnityContainer).Name },
            { StringResources.GetString(39078), typeof(IRemoteLoaderClient).Name },
            { StringResources.GetString(39242), typeof(ResponseScriptBase).Name },
            { StringResources.GetString(39281), typeof(ILicenseSession).Name },
            { StringResources.GetString(39192), typeof(ILicenseSession).GetMethod(StringResources.GetString(39192)).Name },
            { StringResources.GetString(39169), typeof(ILicenseSession).GetMethod(StringResources.GetString(39169)).Name },
            { StringResources.GetString(39220), typeof(ILicenseSession).GetMethod(StringResources.GetString(39220)).Name },
            { StringResources.GetString(39213), typeof(ILicenseSession).GetMethod(StringResources.GetString(39213)).Name },
            { StringResources.GetString(39388), typeof(ILicenseSession).GetMethod(StringResources.GetString(39388)).Name },
            { StringResources.GetString(39383), typeof(ILicenseSession).GetMethod(StringResources.GetString(39383)).Name },
            { StringResources.GetString(39416), typeof(ILicenseSession).GetMethod(StringResources.GetString(39416)).Name },
            { StringResources.GetString(39413), typeof(ILicenseSession).GetMethod(StringResources.GetString(39413)).Name },
            { StringResources.GetString(39392), typeof(LoaderResponse).Name },
            { StringResources.GetString(39312), typeof(DisposableReactiveObject).Name },
            { StringResources.GetString(39353), typeof(JwtSecurityToken).Name },
            { StringResources.GetString(39338), typeof(License).Name },
            { StringResources.GetString(39330), typeof(IWindowHandle).Name},
            { StringResources.GetString(39504), typeof(IWindowHandleMatcher).Name},
            { StringResources.GetString(39493), fceuwhenxj<IWindowHandleMatcher>()},
            { StringResources.GetString(39549), typeof(IComplexWindowHandleMatcher).Name}
,
            { StringResources.GetString(39449), fceuwhenxj<IComplexWindowHandleMatcher>()},
        };
        Log.InfoIfDebug(DumpMap);
    }
    /// <summary>
    /// The default Lazy constructor uses thread-safe ExecutionAndPublication mode, so at most one
    /// instance is created.
    /// </summary>
    private static readonly Lazy<TypeNameRewriter> LazyInstance = new();
}
