/*
 * Makes key-pair generators and hands out LicenseKeyPair objects that wrap pairs from kwukayiwnd.
 * The constructors chain into the two-argument one: the parameterless form takes its strength from
 * constant 6, and the one-argument form adds bytes from kwukayivsh.awhgmbnbsi built from constant
 * 34.
 */
using System.Text;


namespace LorraLia.Loader.Security
{
    public class KeyPairGenerator
    {
        private readonly kwukayiwad generator;

        public KeyPairGenerator() : this(ConstantPool.GetInt32(6))
        {
        }

        public KeyPairGenerator(int strength) : this(strength, kwukayivsh.awhgmbnbsi(ConstantPool.GetInt32(34)))
        {
        }

        public KeyPairGenerator(int strength, byte[] matter)
        {
            // matter goes to the named random source before that source feeds the generator, so
            // every pair from this instance comes from the same prepared source.
            kwukayivsh rngCryptoServiceProvider = kwukayivsh.awhgmbnbsg(ResourceStrings.GetString(140559));
            rngCryptoServiceProvider.uqbhgjucgo(matter);

            kwukayiwba randomGenerator = new kwukayiwba(rngCryptoServiceProvider, strength);

            generator = new kwukayiwnd();
            // The generator is set up here, before any CreateKeyPair call reaches ugtfkdrkmx.
            generator.ugtfkdrkmw(randomGenerator);

        }

        public static KeyPairGenerator Create()
        {
            return new KeyPairGenerator();
        }

        public LicenseKeyPair CreateKeyPair()
        {
            return new LicenseKeyPair(generator.ugtfkdrkmx());
        }
    }
}
