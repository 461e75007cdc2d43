/*
 * Holds a two-way map from resource-string names to the names of loader and shared types and
 * members. The right-hand names are read by reflection, so they follow the actual types. The map
 * is logged when the rewriter is constructed.
 */
using System.IdentityModel.Tokens.Jwt;
using BidirectionalMap;
using CSScriptLib;
using DynamicData.Kernel;
using LorraLia.Loader.Api;
using LorraLia.Loader.Remote;
using LorraLia.Loader.Services;
using LorraLia.Shared.Services;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using PoeShared.Logging;
using PoeShared.Native;
using PoeShared.Scaffolding;

namespace LorraLia.Loader.Security;

internal sealed class TypeNameMapRewriter : CSharpSyntaxRewriter
{
    private static readonly IFluentLog Log = typeof(TypeNameMapRewriter).PrepareLogger();

    /// <summary>
    /// Type entries pair a resource string with typeof(...).Name. Method entries look up the method
    /// by that same string, so when it is found the value equals the key. GetMethod returns null
    /// for a missing name, which makes .Name throw during field initialization. It also throws when
    /// the name is overloaded.
    /// </summary>
    private readonly BiMap<string, string> typeNameMap = new()
    {
        { ResourceStrings.GetString(28803), typeof(LorraLia.Shared.Services.IWindowListFilter).Name },
        { ResourceStrings.GetString(28853), typeof(LorraLia.Shared.Services.IWindowListFilter).GetMethod(ResourceStrings.GetString(28853)).Name },
        { ResourceStrings.GetString(28845), typeof(LorraLia.Shared.Services.IWindowListFilterProvider).Name },
        { ResourceStrings.GetString(29527), typeof(LorraLia.Shared.Services.IWindowListFilterProvider).GetMethod(ResourceStrings.GetString(29527)).Name },
        { ResourceStrings.GetString(29511), typeof(global::Unity.IUnityContainer).Name },
        { ResourceStrings.GetString(29559), typeof(iipseumurt).Name },
        { ResourceStrings.GetString(29467), typeof(RemoteScriptBase).Name },
        { ResourceStrings.GetString(29442), typeof(AuthTokenManager).Name },
        { ResourceStrings.GetString(29481), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29481)).Name },
        { ResourceStrings.GetString(29650), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29650)).Name },
        { ResourceStrings.GetString(29637), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29637)).Name },
        { ResourceStrings.GetString(29694), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29694)).Name },
        { ResourceStrings.GetString(29677), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29677)).Name },
        { ResourceStrings.GetString(29592), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29592)).Name },
        { ResourceStrings.GetString(29577), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29577)).Name },
        { ResourceStrings.GetString(29574), typeof(AuthTokenManager).GetMethod(ResourceStrings.GetString(29574)).Name },
        { ResourceStrings.GetString(29617), typeof(AccountInfo).Name },
        { ResourceStrings.GetString(29601), typeof(DisposableReactiveObject).Name },
        { ResourceStrings.GetString(29258), typeof(JwtSecurityToken).Name },
        { ResourceStrings.GetString(29307), typeof(Standard.Licensing.License).Name },
        { ResourceStrings.GetString(29299), typeof(IWindowHandle).Name },
    };

    /// <summary>
    /// visitIntoStructuredTrivia goes to the base rewriter, which by default does not descend into
    /// structured trivia such as documentation comments.
    /// </summary>
    public TypeNameMapRewriter(bool visitIntoStructuredTrivia = false) : base(visitIntoStructuredTrivia)
    {
        // Field initializers run before this body, so the full map is in place here. The lambda
        // defers building the table text until the log call evaluates it.
        Log.InfoIfDebug(() => ResourceStrings.GetString(29281) + typeNameMap.DumpToTable(ResourceStrings.GetString(29200)));
    }
}
