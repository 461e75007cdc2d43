// Stand-in for the Standard.Licensing library (not served by any registry): collects the checks
// of one licence and runs them all, through the rule validator of the licence library (LorraLia.Loader.Security).
using System;
using System.Collections.Generic;
using System.Linq;
using LorraLia.Loader.Security;

namespace Standard.Licensing.Validation;

internal sealed class ValidationChainBuilder : IStartValidationChain, IValidationChain
{
    private readonly License license;
    // Each rule holds the licence itself, so the validator needs no context.
    private readonly RuleValidator validator = new(null);

    public ValidationChainBuilder(License license)
    {
        this.license = license;
    }

    public IStartValidationChain And() => this;

    public IValidationChain Add(Predicate<License> check, IValidationFailure failure)
    {
        var rule = validator.BeginRule();
        rule.Validate = _ => check(license);
        rule.FailureResult = new ValidationFailure { Message = failure.Message, HowToResolve = failure.HowToResolve };
        validator.Finish();
        return this;
    }

    public IEnumerable<IValidationFailure> Run()
    {
        return validator.Validate().Select(x => new GeneralValidationFailure { Message = x.Message, HowToResolve = x.HowToResolve }).ToArray();
    }
}
