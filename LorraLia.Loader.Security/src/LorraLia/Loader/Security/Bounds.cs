/*
 * Carries an integer Min and Max as plain mutable fields, internal to this assembly.
 */
namespace LorraLia.Loader.Security
{
    internal struct Bounds
    {
        public int Min;
        
        public int Max;
    }
}
