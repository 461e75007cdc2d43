using LorraLia.Loader.Security;
using Xunit;

namespace LorraLia.Tests;

public sealed class SecurityTests
{
    private sealed class Context : IValidationContext
    {
    }

    [Fact]
    public void RuleValidatorReportsFailedRuleAndSkipsRuleWhoseConditionIsFalse()
    {
        var context = new Context();
        var validator = new RuleValidator(context);
        var failure = new ValidationFailure { Message = "failed" };

        var failing = validator.BeginRule();
        failing.Validate = c => c != context;
        failing.FailureResult = failure;
        validator.CommitRule();

        var skipped = validator.BeginRule();
        skipped.Validate = _ => false;
        skipped.FailureResult = new ValidationFailure();
        validator.When(_ => false);
        validator.Finish();

        Assert.Equal(new IValidationFailure[] { failure }, validator.Validate());
    }
}
