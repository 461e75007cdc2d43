// HIDDEN: the product's hidden-constant lookup (its values are kept out of the code). No file holds
// the table, and none is decoded or written here: GetDouble gives only the shape its callers need
// and returns 0. Rests on it: the region selector's scan period and minimum region size (both 0).
namespace LorraLia.Shared.Services;

public static class ConstantArrays
{
    public static double GetDouble(int index) => 0;
}
