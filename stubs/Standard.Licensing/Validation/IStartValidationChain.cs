// Stand-in for the Standard.Licensing library (not served by any registry): a chain of licence
// checks that a next check can be added to.
namespace Standard.Licensing.Validation;

public interface IStartValidationChain
{
}
