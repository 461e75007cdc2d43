/*
 * Settings record for subscribing to a shared aura set, stored through Newtonsoft.Json. It counts
 * as valid only once ShareId is non-empty.
 */
using System;
using System.Security;
using JetBrains.Annotations;
using Newtonsoft.Json;
using PoeShared.Converters;

namespace LorraLia.UI.Sync.Subscriptions
{
    public sealed record ShareAuraSubscriptionConfig : AuraFolderSubscriptionConfig
    {
        /// <summary>
        /// Starts at 1 and is read and written only through the Version override.
        /// </summary>
        private int version = 1;

        public string ShareId { get; [UsedImplicitly] set; }

        [JsonConverter(typeof(SafeDataConverter))]
        public SecureString UserName { get; [UsedImplicitly] set; }

        public override bool IsValid => !string.IsNullOrEmpty(ShareId);

        public override int Version {
            get { return version; }
            set { version = value; }
        }
    }
}
