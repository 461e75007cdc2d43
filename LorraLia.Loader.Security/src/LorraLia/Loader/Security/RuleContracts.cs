using System;

namespace LorraLia.Loader.Security
{
    // The contracts RuleValidator and IRuleFilter use, with only the members they use.

    internal interface IValidationContext
    {
    }

    internal interface IValidationFailure : IErrorDetails
    {
    }

    internal sealed class ValidationFailure : IValidationFailure
    {
        public string Message { get; set; }

        public string HowToResolve { get; set; }
    }

    internal interface IValidationRule
    {
        Predicate<IValidationContext> ValidateWhen { get; set; }

        Predicate<IValidationContext> Validate { get; set; }

        IValidationFailure FailureResult { get; set; }
    }

    internal sealed class ValidationRule : IValidationRule
    {
        public Predicate<IValidationContext> ValidateWhen { get; set; }

        public Predicate<IValidationContext> Validate { get; set; }

        public IValidationFailure FailureResult { get; set; }
    }

    internal interface ITypedRule
    {
        Type yobqyjxepo();
    }

    internal interface IValidationChain
    {
    }

    internal interface IRuleEvaluator
    {
    }

    internal interface IRuleSource
    {
    }

    internal interface IConditionalRule
    {
    }

    internal interface IFailureProvider
    {
    }

    internal interface IRuleResultSink
    {
    }

    public interface ITypeProvider
    {
    }

    public interface IWhenBuilder
    {
    }

    public class ValidationSubject
    {
    }
}
