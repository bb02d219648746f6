/*
 * Data contracts for licensing, plus a status object that is not serialized. LorlevoLicensePayload
 * carries the license terms. LorlevoLicenseBlock pairs a payload string with a signature string.
 * LorlevoLicenseRequest holds request details, and LorlevoTrialInfo holds trial start and expiry.
 * LorlevoLicenseStatus keeps the parsed license or trial, a Kind and message texts, and derives
 * from Kind whether previews are allowed.
 */
using System.Runtime.Serialization;

namespace QuaviVan
{
    [DataContract]
    public class LorlevoLicensePayload
    {
        /// <summary>
        /// The DataMember Order values fix the sequence in which members are serialized, so
        /// reordering or renumbering them changes the serialized layout. Dates and timestamps are
        /// kept as strings.
        /// </summary>
        [DataMember(Order = 1)] public string productId;
        [DataMember(Order = 2)] public string licenseId;
        [DataMember(Order = 3)] public string type;
        [DataMember(Order = 4)] public string farmId;
        [DataMember(Order = 5)] public string machineName;
        [DataMember(Order = 6)] public string domain;
        [DataMember(Order = 7)] public string[] servers;
        [DataMember(Order = 8)] public string issuedAt;
        [DataMember(Order = 9)] public string expiresAt;
        [DataMember(Order = 10)] public string supportExpiresAt;
        [DataMember(Order = 11)] public string[] features;
    }

    // Blok licence, tj. obalka payloadu
    [DataContract]
    public class LorlevoLicenseBlock
    {
        /// <summary>
        /// The payload is held as a string here, not as a nested LorlevoLicensePayload object.
        /// </summary>
        [DataMember(Order = 1)] public string payload;
        [DataMember(Order = 2)] public string signature;
    }

    // Obsah souboru struktury .wreq
    [DataContract]
    public class LorlevoLicenseRequest
    {
        [DataMember(Order = 1)] public string productId;
        [DataMember(Order = 2)] public string productVersion;
        [DataMember(Order = 3)] public string farmId;
        [DataMember(Order = 4)] public string machineName;
        [DataMember(Order = 5)] public string domain;
        [DataMember(Order = 6)] public string[] farmServers;
        [DataMember(Order = 7)] public string generatedAt;
    }

    // Informace o startu trialu
    [DataContract]
    public class LorlevoTrialInfo
    {
        [DataMember(Order = 1)] public string productId;
        [DataMember(Order = 2)] public string farmId;
        [DataMember(Order = 3)] public string startedAt;
        [DataMember(Order = 4)] public string expiresAt;
    }

    public class LorlevoLicenseStatus
    {
        public LorlevoLicensePayload License;
        public LorlevoTrialInfo Trial;

        /// <summary>
        /// This is computed from Kind on every read, so it is true only for Licensed or Trial.
        /// </summary>
        public bool AllowsPreview
        {
            get { return Kind == LorlevoLicenseStatusKind.Licensed || Kind == LorlevoLicenseStatusKind.Trial; }
        }

        /// <summary>
        /// A new status starts as NoLicense, so AllowsPreview is false until Kind is set.
        /// </summary>
        public LorlevoLicenseStatusKind Kind = LorlevoLicenseStatusKind.NoLicense;

        public string Message = "";
        public string AdditionalInfo = "";
    }
}
