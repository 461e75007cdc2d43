// Stand-in for the Standard.Licensing library (not served by any registry): a failed licence check.
namespace Standard.Licensing.Validation;

public class GeneralValidationFailure : IValidationFailure
{
    public string Message { get; set; }

    public string HowToResolve { get; set; }

    public override string ToString() => Message;
}
