using Standard.Licensing;

namespace LorraLia.Loader.Shared.Scaffolding;

/// <summary>
/// How many paid seats a licence grants; the workspace raises its aura limit only for a count above
/// zero. Its body is not in the first commit: it counts nothing and answers 0 for every licence, so
/// the unlicensed aura limit (GetLicenseLimit) stays in force.
/// </summary>
public static class LicenseCounter
{
    public static int brsilgqnbp(License license)
    {
        return 0;
    }
}
