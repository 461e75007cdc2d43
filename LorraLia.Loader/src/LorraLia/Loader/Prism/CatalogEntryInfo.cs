/*
 * Holds four strings describing a catalog entry and gives the class value semantics. Two instances
 * are equal when their types match and all four fields compare equal ordinally, and the hash code
 * mixes the same inputs, so equal instances hash alike. Clone uses the private copy constructor to
 * produce a separate instance with the same field values, so a caller can edit the copy without
 * changing the original.
 */
using System;
using System.Collections.Generic;

namespace LorraLia.Loader.Prism
{
    public sealed partial class CatalogEntryInfo : IEquatable<CatalogEntryInfo>
    {
        private string description;
        private string uri;
        private string registrationUri;
        private string profileUri;

        public CatalogEntryInfo()
        {
        }

        private CatalogEntryInfo(CatalogEntryInfo original)
        {
            description = original.description;
            uri = original.uri;
            registrationUri = original.registrationUri;
            profileUri = original.profileUri;
        }

        /// <summary>
        /// Because the class is sealed, this is always the same type. The check in Equals therefore
        /// always passes for two instances, and its hash term is a constant.
        /// </summary>
        private Type EqualityContract => typeof(CatalogEntryInfo);

        public string Description
        {
            get => description;
            set => description = value;
        }

        public string Uri
        {
            get => uri;
            set => uri = value;
        }

        public string RegistrationUri
        {
            get => registrationUri;
            set => registrationUri = value;
        }

        public string ProfileUri
        {
            get => profileUri;
            set => profileUri = value;
        }

        public static bool operator !=(CatalogEntryInfo r1, CatalogEntryInfo r2)
        {
            return !(r1 == r2);
        }

        /// <summary>
        /// The same reference, including two nulls, is equal, and a null left side against a
        /// non-null right side is unequal. Otherwise Equals decides, and it also returns false for
        /// a null right side.
        /// </summary>
        public static bool operator ==(CatalogEntryInfo r1, CatalogEntryInfo r2)
        {
            if ((object) r1 == (object) r2)
                return true;
            if ((object) r1 != null)
                return r1.Equals(r2);
            return false;
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running value by -1521134295 and adds the next field's
            // hash, with a null string contributing 0. Setting a property after the instance is
            // stored in a hash-based collection changes this value.
            return (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract)*-1521134295 + 
                      EqualityComparer<string>.Default.GetHashCode(description))*-1521134295 + 
                     EqualityComparer<string>.Default.GetHashCode(uri))*-1521134295 + 
                    EqualityComparer<string>.Default.GetHashCode(registrationUri))*-1521134295 + 
                   EqualityComparer<string>.Default.GetHashCode(profileUri);
        }

        public override bool Equals(object other)
        {
            return Equals(other as CatalogEntryInfo);
        }

        public bool Equals(CatalogEntryInfo other)
        {
            if ((object) other == null)
                return false;
            if (EqualityContract != other.EqualityContract)
                return false;
            if (!EqualityComparer<string>.Default.Equals(description, other.description))
                return false;
            if (EqualityComparer<string>.Default.Equals(uri, other.uri))
            {
                if (EqualityComparer<string>.Default.Equals(registrationUri, other.registrationUri))
                    return EqualityComparer<string>.Default.Equals(profileUri, other.profileUri);
            }
            return false;
        }

        public CatalogEntryInfo Clone()
        {
            return new CatalogEntryInfo(this);
        }
    }
}
