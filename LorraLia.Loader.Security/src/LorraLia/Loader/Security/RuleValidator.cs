/*
 * Collects validation rules and checks them against one context. BeginRule starts a pending rule,
 * When attaches a guard to it, and CommitRule or Finish moves it into a first-in, first-out queue.
 * Validate commits any pending rule, then yields a failure for each rule whose guard passes and
 * whose check fails. Validate empties the queue as it goes, so checking again requires adding the
 * rules again.
 */
using System;
using System.Collections.Generic;

namespace LorraLia.Loader.Security
{
    internal sealed class RuleValidator : IValidationChain, ITypedRule, IRuleEvaluator, IRuleSource, IConditionalRule, IFailureProvider, IRuleResultSink
    {
        private readonly Queue<IValidationRule> rules;
        private IValidationRule currentRule;
        private readonly IValidationContext context;

        public RuleValidator(IValidationContext context)
        {
            this.context = context;
            rules = new Queue<IValidationRule>();
        }

        public IValidationRule BeginRule()
        {
            // Beginning a new rule without committing the current one drops the current one.
            return currentRule = new ValidationRule();
        }

        public void CommitRule()
        {
            if (currentRule == null)
            {
                return;
            }

            rules.Enqueue(currentRule);
            currentRule = null;
        }

        public IConditionalRule When(System.Predicate<IValidationContext> predicate)
        {
            // Requires a pending rule from BeginRule; otherwise currentRule is null and this
            // throws NullReferenceException.
            currentRule.ValidateWhen = predicate;
            return this;
        }

        public IValidationChain Finish()
        {
            CommitRule();
            return this;
        }

        /// <summary>
        /// As an iterator, this runs nothing, not even CommitRule, until enumeration starts. Each
        /// dequeue is permanent, so stopping early loses the rules already read and leaves the rest
        /// queued.
        /// </summary>
        public IEnumerable<IValidationFailure> Validate()
        {
            CommitRule();
            while (rules.Count > 0)
            {
                IValidationRule rule = rules.Dequeue();
                // A null guard means the rule always runs.
                if (rule.ValidateWhen != null && !rule.ValidateWhen(context))
                {
                    continue;
                }

                if (rule.Validate(context))
                {
                    continue;
                }

                // A failing rule with no failure of its own yields a generic failure whose message
                // is string 140501.
                yield return rule.FailureResult
                             ?? new ValidationFailure { Message = ResourceStrings.GetString(140501) };
            }
        }

        System.Type ITypedRule.yobqyjxepo()
        {
            return GetType();
        }
    }
}
