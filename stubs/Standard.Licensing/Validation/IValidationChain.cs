// Stand-in for the Standard.Licensing library (not served by any registry): a chain of licence
// checks that can be continued with And() or run.
namespace Standard.Licensing.Validation;

public interface IValidationChain
{
    IStartValidationChain And();
}
