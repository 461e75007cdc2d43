// Stand-in for the Standard.Licensing library (not served by any registry): the licence checks.
// The signature check of this stand-in verifies nothing and so always fails: no licence passes it.
using System;
using System.Collections.Generic;

namespace Standard.Licensing.Validation;

public static class LicenseValidationExtensions
{
    public static IStartValidationChain Validate(this License license)
    {
        return new ValidationChainBuilder(license);
    }

    public static IValidationChain AssertThat(this IStartValidationChain chain, Predicate<License> predicate, IValidationFailure failure)
    {
        return ((ValidationChainBuilder) chain).Add(predicate, failure);
    }

    public static IValidationChain ExpirationDate(this IStartValidationChain chain)
    {
        return chain.AssertThat(x => x.Expiration > DateTime.UtcNow, new GeneralValidationFailure { Message = "Licensing for this product has expired!", HowToResolve = "Your license is expired." });
    }

    public static IValidationChain Signature(this IStartValidationChain chain, string publicKey)
    {
        return chain.AssertThat(_ => false, new GeneralValidationFailure { Message = "License signature validation error!", HowToResolve = "The license signature cannot be verified by the Standard.Licensing stand-in." });
    }

    public static IEnumerable<IValidationFailure> AssertValidLicense(this IValidationChain chain)
    {
        return ((ValidationChainBuilder) chain).Run();
    }
}
