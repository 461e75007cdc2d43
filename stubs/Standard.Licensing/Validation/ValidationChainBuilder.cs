// Stand-in for the Standard.Licensing library (not served by any registry): collects the checks
// of one licence and runs them all.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Standard.Licensing.Validation;

internal sealed class ValidationChainBuilder : IStartValidationChain, IValidationChain
{
    private readonly License license;
    private readonly List<(Predicate<License> Check, IValidationFailure Failure)> checks = new();

    public ValidationChainBuilder(License license)
    {
        this.license = license;
    }

    public IStartValidationChain And() => this;

    public IValidationChain Add(Predicate<License> check, IValidationFailure failure)
    {
        checks.Add((check, failure));
        return this;
    }

    public IEnumerable<IValidationFailure> Run()
    {
        return checks.Where(x => !x.Check(license)).Select(x => x.Failure).ToArray();
    }
}
