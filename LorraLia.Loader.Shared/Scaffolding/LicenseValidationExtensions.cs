// The loader's own shared contract (no file of the first commit holds it), written from its callers in LorraLia.Loader.
using System;
using Standard.Licensing;
using Standard.Licensing.Validation;

namespace LorraLia.Loader.Shared.Scaffolding;

public static class LicenseValidationExtensions
{
    /// <summary>
    /// Fails when a user name is given and the licence is held by another customer; with no user
    /// name there is nothing to compare.
    /// </summary>
    public static IValidationChain LicenseUsername(this IStartValidationChain chain, License license, string username)
    {
        return chain.AssertThat(
            x => string.IsNullOrEmpty(username) || string.Equals(x.Customer?.Name, username, StringComparison.OrdinalIgnoreCase),
            new GeneralValidationFailure { Message = $"License is issued to {license.Customer?.Name}, not to {username}", HowToResolve = "Sign in as the licence holder" });
    }
}
