// Stand-in for the Standard.Licensing library (not served by any registry): the kind of a licence.
namespace Standard.Licensing;

public enum LicenseType
{
    Trial = 1,
    Standard = 2
}
