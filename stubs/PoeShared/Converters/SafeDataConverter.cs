// Stand-in for the maker's PoeShared library (not served by any registry): stores a SecureString
// setting protected for the current Windows user (Data Protection API); it runs on Windows only.
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PoeShared.Scaffolding;

namespace PoeShared.Converters;

public sealed class SafeDataConverter : JsonConverter<SecureString>
{
    public override void WriteJson(JsonWriter writer, SecureString value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.ToUnsecuredString()), null, DataProtectionScope.CurrentUser);
        writer.WriteValue(Convert.ToBase64String(protectedBytes));
    }

    public override SecureString ReadJson(JsonReader reader, Type objectType, SecureString existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.Value is not string text || string.IsNullOrEmpty(text))
        {
            return null;
        }

        var plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes).ToSecuredString();
    }
}
