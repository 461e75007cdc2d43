// Stand-in for the Standard.Licensing library (not served by any registry): why a licence check
// failed.
namespace Standard.Licensing.Validation;

public interface IValidationFailure
{
    string Message { get; set; }

    string HowToResolve { get; set; }
}
