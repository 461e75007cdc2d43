/*
 * Builds queued validation rules and reports the ones that fail, makes and exports key pairs, and
 * loads lookup tables of numbers and strings from embedded assembly resources. RuleBuilder keeps
 * one open rule at a time. BeginRule opens it, When attaches a condition, and CommitRule or Commit
 * moves it into a first-in-first-out queue that GetFailures empties. KeyPairGenerator seeds a
 * random source and gives it to a key provider, and KeyPairHolder passes the key material it gets
 * back to CryptoHelper for encryption or Base64 export. Sizes and text ids used throughout come
 * from the Constants and ResourceStrings tables, which their static constructors read once, on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace LorraLia.Loader.Security
{
    /// <summary>
    /// Every chaining call returns this same object, so all the interface views share one rule
    /// queue and one open rule.
    /// </summary>
    internal sealed class RuleBuilder : ValidationBase, IValidatorType, IRuleChain, IRuleFinisher, IConditionalRule, IValidationSource, IFailureSource
    {
        public RuleBuilder(ValidationContext context)
        {
            this.context = context;
            rules = new Queue<ValidationRule>();
        }
        /// <summary>
        /// Makes the new rule current and replaces any open rule that was not committed, so that
        /// rule never reaches the queue.
        /// </summary>
        public ValidationRule BeginRule()
        {
            return currentRule = new drfanyxnzj();
        }
        /// <summary>
        /// Does nothing when no rule is open, so Commit followed by GetFailures cannot queue the
        /// same rule twice.
        /// </summary>
        public void CommitRule()
        {
            if (currentRule == null) return;
            rules.Enqueue(currentRule);
            currentRule = null;
        }
        /// <summary>
        /// Uses currentRule directly, so BeginRule must have run first.
        /// </summary>
        public IConditionalRule When(Predicate<ValidationContext> predicate)
        {
            currentRule.ValidateWhen = predicate;
            return this;
        }
        public ValidationBase Commit()
        {
            CommitRule();
            return this;
        }
        /// <summary>
        /// This is an iterator, so even the CommitRule call waits until enumeration starts. Rules
        /// are dequeued as they are checked, which means a second enumeration sees only rules added
        /// after the first.
        /// </summary>
        public IEnumerable<ValidationOutcome> GetFailures()
        {
            CommitRule();
            while (rules.Count > 0)
            {
                var rule = rules.Dequeue();
                // A null condition means the rule always applies; a false condition skips the rule
                // without calling Validate.
                if (rule.ValidateWhen != null && !rule.ValidateWhen(context))
                    continue;
                if (rule.Validate(context))
                    continue;
                // A failing rule yields its own FailureResult, or a generic failure whose message
                // comes from the string table when it has none.
                yield return rule.FailureResult ?? new ValidationFailure { Message = ResourceStrings.GetString(187692) };
            }
        }
        /// <summary>
        /// Returns the runtime type of the object, which is RuleBuilder.
        /// </summary>
        Type IValidatorType.qmtdurknmu()
        {
            return GetType();
        }
        private readonly Queue<ValidationRule> rules;
        private ValidationRule currentRule;
        private readonly ValidationContext context;
    }
    /// <summary>
    /// Turns key blobs into Base64 text and back, either encrypted with a passphrase or as plain
    /// exported key bytes.
    /// </summary>
    internal static class CryptoHelper
    {
        public static string Encrypt(KeyBlob key, string passPhrase)
        {
            // A fresh salt is made on each call, so encrypting the same key with the same
            // passphrase gives different text each time; the salt length comes from the constants
            // table.
            var salt = new byte[Constants.GetInt32(30)];

            // The generator is seeded with freshly generated seed bytes before it fills the salt.
            var random = SecureRandom.pmcfcqmgej(ResourceStrings.GetString(187585));
            random.xtlbkpxtmy(SecureRandom.pmcfcqmgel(Constants.GetInt32(30)));
            random.NextBytes(salt);

            // The algorithm id, passphrase characters, salt, a further table constant and the key
            // go to the cipher, and its output bytes are Base64-encoded.
            return Convert.ToBase64String(Cipher.dnogblrbud(algorithmId, passPhrase.ToCharArray(), salt, Constants.GetInt32(57), key));
        }
        public static KeyBlob Decrypt(string encryptedKey, string passPhrase)
        {
            // The reverse of Encrypt: only the passphrase and the decoded bytes are passed, so the
            // caller never supplies the salt separately.
            return Cipher.dnogblrbtz(passPhrase.ToCharArray(), Convert.FromBase64String(encryptedKey));
        }
        public static string ExportKey(KeyBlob key)
        {
            return Convert.ToBase64String(KeySerializer.oxdoxlpqju(key)
                                              .yugehfenoa()
                                              .mgntnvtcyo());
        }
        public static KeyBlob ImportKey(string key)
        {
            return KeyFormatter.qaiuyvwmcb(Convert.FromBase64String(key));
        }
        /// <summary>
        /// Set once, when the type is first used, from the product descriptor.
        /// </summary>
        private static readonly string algorithmId = ProductDescriptor.mrpaxpoqbv.Id;
    }
    /// <summary>
    /// All the set-up happens in the constructor; each later GetKeyPair call asks the same provider
    /// for a pair.
    /// </summary>
    public class KeyPairGenerator
    {
        /// <summary>
        /// The default key size is read from the constants table at index 6.
        /// </summary>
        public KeyPairGenerator()
            : this(Constants.GetInt32(6))
        {
        }
        /// <summary>
        /// With no seed given, a fresh seed is generated, with its length taken from the constants
        /// table.
        /// </summary>
        public KeyPairGenerator(int keySize)
            : this(keySize, SecureRandom.pmcfcqmgel(Constants.GetInt32(34)))
        {
        }
        /// <summary>
        /// The seed is applied before the random source is wrapped together with the key size, so
        /// the provider is set up exactly once per generator.
        /// </summary>
        public KeyPairGenerator(int keySize, byte[] seed)
        {
            var random = SecureRandom.pmcfcqmgej(ResourceStrings.GetString(187594));
            random.xtlbkpxtmy(seed);

            var parameters = new RandomSource(random, keySize);

            provider = new KeyProvider();
            provider.yqkxjlmxgr(parameters);
        }
        public static KeyPairGenerator Create()
        {
            return new KeyPairGenerator();
        }
        public KeyPairHolder GetKeyPair()
        {
            return new KeyPairHolder(provider.yqkxjlmxgs());
        }
        private readonly IKeyProvider provider;
    }
    /// <summary>
    /// Gives out the public key as plain Base64 and the private key only in passphrase-encrypted
    /// form.
    /// </summary>
    public class KeyPairHolder
    {
        internal KeyPairHolder(KeyMaterial keyPair)
        {
            this.keyPair = keyPair;
        }
        public string Encrypt(string passPhrase)
        {
            return CryptoHelper.Encrypt(keyPair.Private, passPhrase);
        }
        public string ExportPublicKey()
        {
            return CryptoHelper.ExportKey(keyPair.Public);
        }
        private readonly KeyMaterial keyPair;
    }
    /// <summary>
    /// Looks up strings by an integer id in a table read from an embedded resource the first time
    /// it is needed.
    /// </summary>
    internal sealed class ResourceStrings
    {
        public static string GetString(int id)
        {
            return StringTable.instance.Lookup(id);
        }

        /// <summary>
        /// Rebuilds a resource name by XOR-ing each character of a fixed string with 93 ^ key;
        /// StringTable calls it with key 0.
        /// </summary>
        public static string DecodeString(int key)
        {
            const string encoded = "\u000E(76\u001E";
            var chars = encoded.ToCharArray();
            for (var i = chars.Length - 1; i >= 0; i--)
            {
                chars[i] ^= (char) (93 ^ key);
            }
            return new string(chars);
        }
        private sealed class StringTable
        {
            /// <summary>
            /// decode must be assigned before instance, because the private constructor below calls
            /// decode.
            /// </summary>
            static StringTable()
            {
                decode = ResourceStrings.DecodeString;
                instance = new StringTable();
            }
            private StringTable()
            {
                // GetManifestResourceStream returns null when no resource has that name.
                var resource = typeof (StringTable).GetTypeInfo()
                    .Assembly.GetManifestResourceStream(decode.Invoke(0));
                using (var stream = StreamHelper.lwxosmvfgr(resource)) using (var reader = new BinaryReader(stream))
                {
                    long length;
                    // Each string's id is its starting byte position p in the stream, turned into
                    // (p + 70) ^ -578363, so ids passed to GetString are derived values and not
                    // sequential indexes.
                    for (length = stream.Length; stream.Position < length;)
                        strings.Add(((int) stream.Position + 70) ^ -578363, reader.ReadString());
                }
            }
            /// <summary>
            /// An id that is not in the table throws KeyNotFoundException from the dictionary
            /// indexer.
            /// </summary>
            public string Lookup(int id)
            {
                return strings[id];
            }
            private Dictionary<int, string> strings = new Dictionary<int, string>();
            private static readonly DecodeFunc decode;
            public static readonly StringTable instance;
        }
        private delegate string DecodeFunc(int key);
    }
    /// <summary>
    /// Typed number tables read by index, plus a reader for single arrays stored in serialized
    /// form.
    /// </summary>
    internal sealed class Constants
    {
        /// <summary>
        /// A bad index throws IndexOutOfRangeException. If the stored count for a section was zero
        /// or less, that array was never created and any call fails.
        /// </summary>
        public static int GetInt32(int index)
        {
            return ValueTable.instance.ints[index];
        }
        public static long GetInt64(int index)
        {
            return ValueTable.instance.longs[index];
        }
        public static float GetSingle(int index)
        {
            return ValueTable.instance.floats[index];
        }
        public static double GetDouble(int index)
        {
            return ValueTable.instance.doubles[index];
        }
        /// <summary>
        /// The bytes must hold exactly one array record in the layout that ReadArray expects.
        /// </summary>
        public static Array Deserialize(byte[] data)
        {
            using (var stream = StreamHelper.lwxosmvfgr(new MemoryStream(data)))
            {
                return ValueTable.ReadArray(stream);
            }
        }
        /// <summary>
        /// Rebuilds the resource name by XOR-ing each character of a fixed string with 149.
        /// </summary>
        public static string DecodeText()
        {
            const string encoded = "ÍôÜÇ";
            var chars = encoded.ToCharArray();
            for (var i = chars.Length - 1; i >= 0; i--)
            {
                chars[i] ^= (char) 149;
            }
            return new string(chars);
        }
        private sealed class ValueTable
        {
            internal int[] ints;

            internal long[] longs;

            internal float[] floats;

            internal double[] doubles;

            /// <summary>
            /// As in StringTable, decode must be set before instance is built.
            /// </summary>
            static ValueTable()
            {
                decode = Constants.DecodeText;
                instance = new ValueTable();
            }

            private ValueTable()
            {
                var stream = StreamHelper.lwxosmvfgr(typeof (ValueTable).GetTypeInfo().Assembly.GetManifestResourceStream(decode.Invoke()));
                ReadTables(stream);
            }

            /// <summary>
            /// There are four sections in a fixed order: int, long, float, double. Each starts with
            /// an Int32 count hidden by its own XOR mask, and a count of zero or less leaves that
            /// array null. Elements fill from the last index down, so the first stored value ends
            /// up at index count - 1.
            /// </summary>
            private void ReadTables(Stream stream)
            {
                using (var reader = new BinaryReader(stream))
                {
                    int count = reader.ReadInt32() ^ 611977251;
                    if (count > 0)
                    {
                        ints = new int[count];
                        while (count --> 0)
                            ints[count] = reader.ReadInt32() ^ 1570531939;
                    }
                    count = reader.ReadInt32() ^ 1569767013;
                    if (count > 0)
                    {
                        longs = new long[count];
                        while (count --> 0) longs[count] = reader.ReadInt64() ^ 477399061;
                    }
                    count = reader.ReadInt32() ^ 1601497125;
                    if (count > 0)
                    {
                        floats = new float[count];
                        while (count --> 0) floats[count] = reader.ReadSingle();
                    }
                    count = reader.ReadInt32() ^ 770350403;
                    if (count > 0)
                    {
                        doubles = new double[count];
                        while (count --> 0) doubles[count] = reader.ReadDouble();
                    }
                }
            }
            /// <summary>
            /// The layout is a type name, a masked length and one type-code byte. Type.GetType with
            /// throwOnError set to true throws if the name does not resolve, even for codes 1 and
            /// 2, which never use the type afterwards.
            /// </summary>
            internal static Array ReadArray(MemoryStream stream)
            {
                using (var reader = new BinaryReader(stream))
                {
                    var typeName = reader.ReadString();
                    var length = reader.ReadInt32() ^ 749295642;
                    var typeCode = reader.ReadByte();
                    var type = Type.GetType(typeName, true);
                    // Code 1 returns raw bytes, code 2 returns characters, and every other code
                    // builds an array of the named type.
                    if (typeCode == 1)
                    {
                        var bytes = new byte[length];
                        reader.Read(bytes, 0, length);
                        return bytes;
                    }
                    if (typeCode == 2)
                    {
                        return reader.ReadChars(length);
                    }

                    var array = Array.CreateInstance(type, length);
                    FillArray(typeCode, array, length, reader);
                    return array;
                }
            }
            /// <summary>
            /// Codes 3 to 13 each pick the BinaryReader method of matching width. Each value is
            /// boxed and stored with SetValue, so its type must fit the element type created from
            /// typeName. Any other code throws InvalidOperationException.
            /// </summary>
            private static void FillArray(byte typeCode, Array array, int length, BinaryReader reader)
            {
                var i = 0;
                while (i < length)
                {
                    object value;
                    switch (typeCode)
                    {
                        case 3:
                            {
                                value = reader.ReadBoolean();
                                break;
                            }

                        case 4:
                            {
                                value = reader.ReadDouble();
                                break;
                            }

                        case 5:
                            {
                                value = reader.ReadInt16();
                                break;
                            }

                        case 6:
                            {
                                value = reader.ReadInt32();
                                break;
                            }

                        case 7:
                            {
                                value = reader.ReadInt64();
                                break;
                            }

                        case 8:
                            {
                                value = reader.ReadSByte();
                                break;
                            }

                        case 9:
                            {
                                value = reader.ReadSingle();
                                break;
                            }

                        case 10:
                            {
                                value = reader.ReadUInt16();
                                break;
                            }

                        case 11:
                            {
                                value = reader.ReadUInt32();
                                break;
                            }

                        case 12:
                            {
                                value = reader.ReadUInt64();
                                break;
                            }

                        case 13:
                            {
                                value = reader.ReadDecimal();
                                break;
                            }

                        default:
                            {
                                throw new InvalidOperationException();
                            }
                    }
                    array.SetValue(value, i);
                    i++;
                }
            }
            private static readonly Constants.TextDecoder decode;
            public static readonly Constants.ValueTable instance;
        }
        private delegate string TextDecoder();
    }
}
