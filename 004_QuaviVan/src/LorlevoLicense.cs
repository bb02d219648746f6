/*
 * Works out the product's license state for the local SharePoint farm and keeps the license and
 * trial data in farm properties. A signed license block is read from one farm property and decoded
 * from base64url JSON. Its signature is checked against an embedded RSA public key with SHA-256,
 * and then its product, its binding (farm, server, server list or domain) and its expiry date are
 * validated. When no signed license is stored, an unsigned trial record in a second property is
 * read instead. CreateRequestCode builds the block a user sends out to obtain a license, and
 * ApplyLicense stores a returned block only if it verifies. GetStatus can keep the result in a
 * five-minute cache guarded by a lock, which every write clears.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;
using Microsoft.SharePoint.Administration;

namespace QuaviVan
{
    public static class LorlevoLicense
    {
        public const string ProductId = "PSPS2026-233";
        public const string ProductName = "Lorlevo Document Preview 2026";
        public const string ProductVersion = "2026.0.1";
        /// <summary>
        /// Farm property key that holds the normalized license text; ApplyLicense writes it and
        /// ReadSignedLicense reads it.
        /// </summary>
        public const string LicenseFarmProperty = "Lorlevo.DocumentPreview.2026.License";
        /// <summary>
        /// Farm property key that holds the JSON trial record written by EnsureTrialStarted; the
        /// record has no signature, and ReadTrial checks only its product id, farm id and expiry.
        /// </summary>
        public const string TrialFarmProperty = "Lorlevo.DocumentPreview.2026.Trial";
        /// <summary>
        /// Last status stored by GetStatus(true); null means nothing is cached, and InvalidateCache
        /// resets it after each write.
        /// </summary>
        private static LorlevoLicenseStatus cachedStatus;
        private static readonly object CacheLock = new object();
        private static DateTime cachedStatusTime = DateTime.MinValue;
        /// <summary>
        /// A status cached at minute 0 is reused until minute 5 and read again from then on.
        /// </summary>
        private static readonly TimeSpan StatusCacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// XML RSA key holding only a modulus and exponent, so this code can verify signed licenses
        /// but cannot create them.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>k1TXwtF5gJIQaBkRthk9rdPbWysPWvKCh0cA9PKrvkhDGjjWxHHDi9b1UroEwxKHUWQ21MMxEyixE2cfCAFkIubwAaQvafiOv1FL8QjNOU0sJmdNG/AuL8eHF2Txez/+pPEv/AIKLxe8g/yl5yBy0KHPn4ZF2Z5Ow4kDfErl5yoov/Gdy2eaiLpTFtHFw4lIXezplYg0Niu7n2+JMONHOLhEokN9zoDm0c5uLYpzA9acEo1moFJUxysjwS5Fxq1ruOecuxu56G71pafTJ242cq+37ITO3kM1xPL/sF//xy15opg6yhjFDPg8LBbu9L5x+QvzN2ZYIyD0pKcNChDd5Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Reads the status again on every call and ignores the cache.
        /// </summary>
        public static LorlevoLicenseStatus GetStatus()
        {
            return GetStatus(false);
        }

        /// <summary>
        /// The lock is held only around the cache read and the cache write, not during ReadStatus,
        /// so two threads that both find a stale cache may both read the farm, and the later write
        /// is kept.
        /// </summary>
        public static LorlevoLicenseStatus GetStatus(bool useCache)
        {
            if (useCache)
            {
                lock (CacheLock)
                {
                    if (IsCachedStatusFresh())
                        return cachedStatus;
                }
            }

            var status = ReadStatus();

            if (useCache)
            {
                lock (CacheLock)
                {
                    cachedStatus = status;
                    cachedStatusTime = DateTime.UtcNow;
                }
            }

            return status;
        }

        /// <summary>
        /// Prefers the signed license. Every outcome VerifyLicense can give, including Invalid and
        /// Expired, is returned as is. Only NoLicense, meaning an empty property, falls through to
        /// the unsigned trial record, so a stored license that fails verification reports Invalid
        /// even when a trial record exists.
        /// </summary>
        private static LorlevoLicenseStatus ReadStatus()
        {
            var licensed = ReadSignedLicense();
            if (licensed.Kind == LorlevoLicenseStatusKind.Licensed ||
                licensed.Kind == LorlevoLicenseStatusKind.Trial ||
                licensed.Kind == LorlevoLicenseStatusKind.Expired ||
                licensed.Kind == LorlevoLicenseStatusKind.Invalid)
                return licensed;

            return ReadTrial();
        }

        /// <summary>
        /// Builds an armored request block: the request is serialized to JSON, encoded as UTF-8,
        /// base64url-encoded without padding and wrapped at 76 characters between BEGIN and END
        /// lines; the server names arrive sorted and upper-cased from GetFarmServers.
        /// </summary>
        public static string CreateRequestCode(string productVersion)
        {
            var request = new LorlevoLicenseRequest();
            request.productId = ProductId;
            request.productVersion = productVersion;
            request.farmId = GetFarmId();
            request.machineName = Environment.MachineName;
            request.domain = GetDomainName();
            request.farmServers = GetFarmServers();
            // Dates here and in trial records use the yyyy-MM-dd form that IsExpired parses back.
            request.generatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd");

            var json = ToJson(request);
            var base64 = Base64UrlEncode(Encoding.UTF8.GetBytes(json));
            return "-----BEGIN LORLEVO LICENSE REQUEST-----\r\n" +
                   Wrap(base64) +
                   "\r\n-----END LORLEVO LICENSE REQUEST-----";
        }

        /// <summary>
        /// Verifies before storing, so the property receives only text that verified as Licensed or
        /// as a signed trial; a signed trial is stored even when Expired, because IsSignedTrial
        /// looks only at the payload type.
        /// </summary>
        public static LorlevoLicenseStatus ApplyLicense(string licenseText)
        {
            var normalized = NormalizeBlock(licenseText);
            var status = VerifyLicense(normalized);
            if (status.Kind != LorlevoLicenseStatusKind.Licensed && !IsSignedTrial(status))
                return status;

            var farm = SPFarm.Local;
            // Stores the normalized text with armor and whitespace removed; NormalizeBlock leaves
            // this text unchanged, so VerifyLicense reads it back the same way.
            farm.Properties[LicenseFarmProperty] = normalized;
            farm.Update();
            // Cleared after the farm update so that the next cached GetStatus reads the new
            // license.
            InvalidateCache();
            return status;
        }

        public static LorlevoLicenseStatus StartTrial()
        {
            return EnsureTrialStarted();
        }


        /// <summary>
        /// Writes the unsigned 30-day trial at most once per farm. A stored Licensed, Expired or
        /// Invalid license is returned first, and an existing trial record is read again rather
        /// than renewed. An active signed trial is not in that list, so it falls through to the
        /// unsigned trial steps.
        /// </summary>
        public static LorlevoLicenseStatus EnsureTrialStarted()
        {
            var farm = SPFarm.Local;
            var licensed = ReadSignedLicense();
            if (licensed.Kind == LorlevoLicenseStatusKind.Licensed ||
                licensed.Kind == LorlevoLicenseStatusKind.Expired ||
                licensed.Kind == LorlevoLicenseStatusKind.Invalid)
                return licensed;

            // The presence of a record alone blocks a restart, and ClearLicense never removes this
            // property.
            if (farm.Properties[TrialFarmProperty] != null)
                return ReadTrial();

            var trial = new LorlevoTrialInfo();
            trial.productId = ProductId;
            trial.farmId = GetFarmId();
            trial.startedAt = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // A trial started on day D is reported active through day D+30 and expired from day
            // D+31, because IsExpired uses a strict less-than on dates.
            trial.expiresAt = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
            farm.Properties[TrialFarmProperty] = ToJson(trial);
            farm.Update();
            InvalidateCache();

            var status = new LorlevoLicenseStatus();
            status.Kind = LorlevoLicenseStatusKind.Trial;
            status.Trial = trial;
            status.Message = "Trial is active until " + trial.expiresAt + ".";
            return status;
        }

        /// <summary>
        /// Removes only the signed license; the trial record stays, so ReadStatus falls back to it
        /// afterwards. Update runs even when nothing was removed.
        /// </summary>
        public static void ClearLicense()
        {
            var farm = SPFarm.Local;
            if (farm.Properties.ContainsKey(LicenseFarmProperty))
                farm.Properties.Remove(LicenseFarmProperty);
            farm.Update();
            InvalidateCache();
        }

        /// <summary>
        /// Returns NoLicense only for a missing or empty property; any exception, including one
        /// from farm access, becomes Invalid.
        /// </summary>
        private static LorlevoLicenseStatus ReadSignedLicense()
        {
            try
            {
                object value = SPFarm.Local.Properties[LicenseFarmProperty];
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                    return NewStatus(LorlevoLicenseStatusKind.NoLicense, "No license is installed.");

                return VerifyLicense(value.ToString());
            }
            catch (Exception ex)
            {
                return NewStatus(LorlevoLicenseStatusKind.Invalid, "Cannot read license: " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes in two layers. The outer text is base64url JSON with payload and signature
        /// fields, each of which is itself base64url. The signature is checked over the raw payload
        /// bytes with SHA-256 before those bytes are parsed as the payload JSON.
        /// </summary>
        private static LorlevoLicenseStatus VerifyLicense(string licenseText)
        {
            var status = new LorlevoLicenseStatus();
            try
            {
                // Normalizing here lets armored text be passed in directly, and already-normalized
                // stored text passes through unchanged.
                var block = FromJson<LorlevoLicenseBlock>(Encoding.UTF8.GetString(Base64UrlDecode(NormalizeBlock(licenseText))));
                var payloadBytes = Base64UrlDecode(block.payload);
                var signatureBytes = Base64UrlDecode(block.signature);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes))
                        return NewStatus(LorlevoLicenseStatusKind.Invalid, "License signature is invalid.");
                }

                var payload = FromJson<LorlevoLicensePayload>(Encoding.UTF8.GetString(payloadBytes));
                // License and AdditionalInfo are set before validation; a failed validation
                // returns a new status without them, which keeps IsSignedTrial false for it.
                status.License = payload;
                // Features are joined with semicolons: ["pdf","office"] becomes "pdf;office", and
                // missing features give an empty string.
                status.AdditionalInfo = payload.features == null ? "" : string.Join(";", payload.features);

                // An empty string means every binding check passed; any other value is the message
                // shown to the user.
                string validation = ValidatePayload(payload);
                if (validation != "")
                    return NewStatus(LorlevoLicenseStatusKind.Invalid, validation);

                bool expired = IsExpired(payload.expiresAt);
                string type = payload.type == null ? "" : payload.type.ToLowerInvariant();
                // A trial-type payload reports Trial or Expired, never Licensed.
                if (type == "trial")
                {
                    status.Kind = expired ? LorlevoLicenseStatusKind.Expired : LorlevoLicenseStatusKind.Trial;
                    status.Message = expired ? "Trial expired on " + payload.expiresAt + "." : "Trial is active until " + payload.expiresAt + ".";
                    return status;
                }

                if (expired)
                {
                    status.Kind = LorlevoLicenseStatusKind.Expired;
                    status.Message = "License expired on " + payload.expiresAt + ".";
                    return status;
                }

                status.Kind = LorlevoLicenseStatusKind.Licensed;
                status.Message = "Licensed.";
                return status;
            }
            catch (Exception ex)
            {
                // Any base64, JSON, key or signature exception becomes Invalid, with the exception
                // message appended.
                return NewStatus(LorlevoLicenseStatusKind.Invalid, "License format is invalid: " + ex.Message);
            }
        }

        /// <summary>
        /// Because the trial record is unsigned, the only checks are that its product id and farm
        /// id match and the expiry date.
        /// </summary>
        private static LorlevoLicenseStatus ReadTrial()
        {
            try
            {
                object value = SPFarm.Local.Properties[TrialFarmProperty];
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                    return NewStatus(LorlevoLicenseStatusKind.NoLicense, "No license is installed.");

                var trial = FromJson<LorlevoTrialInfo>(value.ToString());
                if (trial.productId != ProductId)
                    return NewStatus(LorlevoLicenseStatusKind.Invalid, "Trial product id is invalid.");
                if (trial.farmId != GetFarmId())
                    return NewStatus(LorlevoLicenseStatusKind.Invalid, "Trial belongs to another SharePoint farm.");

                var status = new LorlevoLicenseStatus();
                status.Trial = trial;
                if (IsExpired(trial.expiresAt))
                {
                    status.Kind = LorlevoLicenseStatusKind.Expired;
                    status.Message = "Trial expired on " + trial.expiresAt + ".";
                }
                else
                {
                    status.Kind = LorlevoLicenseStatusKind.Trial;
                    status.Message = "Trial is active until " + trial.expiresAt + ".";
                }
                return status;
            }
            catch (Exception ex)
            {
                return NewStatus(LorlevoLicenseStatusKind.Invalid, "Cannot read trial: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when the payload fits this machine, and a message otherwise. The
        /// type is matched ignoring case. Farm and trial need the farm id, and server needs only
        /// the machine name. Servers needs the farm id and this machine in the list. Domain needs
        /// the payload domain to occur as a substring of the machine's domain name, ignoring case.
        /// </summary>
        private static string ValidatePayload(LorlevoLicensePayload payload)
        {
            if (payload == null)
                return "License payload is empty.";
            if (payload.productId != ProductId)
                return "License is for another product.";

            string type = payload.type == null ? "" : payload.type.ToLowerInvariant();
            if (type == "trial")
            {
                if (payload.farmId != GetFarmId())
                    return "Trial belongs to another SharePoint farm.";
                return "";
            }
            if (type == "farm")
            {
                if (payload.farmId != GetFarmId())
                    return "License belongs to another SharePoint farm.";
                return "";
            }
            if (type == "server")
            {
                if (!string.Equals(payload.machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return "License belongs to another server.";
                return "";
            }
            if (type == "servers")
            {
                if (payload.farmId != GetFarmId())
                    return "License belongs to another SharePoint farm.";
                if (!ContainsServer(payload.servers, Environment.MachineName))
                    return "License is valid, but this server " + Environment.MachineName + " is not included.";
                return "";
            }
            if (type == "domain")
            {
                var domain = GetDomainName();
                if (string.IsNullOrEmpty(payload.domain) || domain.IndexOf(payload.domain, StringComparison.OrdinalIgnoreCase) < 0)
                    return "License belongs to another domain.";
                return "";
            }

            return "License type is invalid.";
        }

        /// <summary>
        /// A missing date never expires, and an unparseable date counts as expired. Otherwise a
        /// date ending on day D is valid through D and expired from D+1, compared with the UTC
        /// date.
        /// </summary>
        private static bool IsExpired(string date)
        {
            if (string.IsNullOrEmpty(date))
                return false;

            DateTime value;
            if (!DateTime.TryParse(date, out value))
                return true;

            return value.Date < DateTime.UtcNow.Date;
        }

        private static LorlevoLicenseStatus NewStatus(LorlevoLicenseStatusKind kind, string message)
        {
            var status = new LorlevoLicenseStatus();
            status.Kind = kind;
            status.Message = message;
            return status;
        }

        /// <summary>
        /// Callers hold CacheLock. A cached status also goes stale as soon as its license or trial
        /// expiry date passes, not only after five minutes.
        /// </summary>
        private static bool IsCachedStatusFresh()
        {
            if (cachedStatus == null)
                return false;

            if (DateTime.UtcNow - cachedStatusTime >= StatusCacheDuration)
                return false;

            if (cachedStatus.License != null && IsExpired(cachedStatus.License.expiresAt))
                return false;

            if (cachedStatus.Trial != null && IsExpired(cachedStatus.Trial.expiresAt))
                return false;

            return true;
        }

        /// <summary>
        /// Resetting the time as well as the status makes both freshness checks fail.
        /// </summary>
        private static void InvalidateCache()
        {
            lock (CacheLock)
            {
                cachedStatus = null;
                cachedStatusTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// True for any signed payload of type trial, whatever its Kind.
        /// </summary>
        private static bool IsSignedTrial(LorlevoLicenseStatus status)
        {
            return status != null && status.License != null && string.Equals(status.License.type, "trial", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The farm GUID in lower-case hyphenated form; farm ids in payloads and trial records are
        /// compared with ordinal, case-sensitive equality.
        /// </summary>
        private static string GetFarmId()
        {
            return SPFarm.Local.Id.ToString("D");
        }

        /// <summary>
        /// Returns an empty string on any failure, which makes a domain license fail validation.
        /// </summary>
        private static string GetDomainName()
        {
            try
            {
                var props = global::System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                return props.DomainName;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the farm server names upper-cased and sorted; if enumeration throws, the list
        /// keeps the names gathered so far plus this machine's name.
        /// </summary>
        private static string[] GetFarmServers()
        {
            var list = new System.Collections.Generic.List<string>();
            try
            {
                foreach (SPServer server in SPFarm.Local.Servers)
                {
                    if (server != null && !string.IsNullOrEmpty(server.Name))
                        list.Add(server.Name.ToUpperInvariant());
                }
            }
            catch
            {
                list.Add(Environment.MachineName.ToUpperInvariant());
            }
            list.Sort();
            return list.ToArray();
        }

        /// <summary>
        /// Case-insensitive membership; a null list or an empty name never matches.
        /// </summary>
        private static bool ContainsServer(string[] servers, string serverName)
        {
            if (servers == null || string.IsNullOrEmpty(serverName))
                return false;

            foreach (var server in servers)
            {
                if (string.Equals(server, serverName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Strips both pairs of armor lines and every CR, LF and space, so a wrapped pasted block
        /// reduces to the bare base64url string; null becomes empty.
        /// </summary>
        private static string NormalizeBlock(string text)
        {
            if (text == null)
                return "";

            return text
                .Replace("-----BEGIN LORLEVO LICENSE-----", "")
                .Replace("-----END LORLEVO LICENSE-----", "")
                .Replace("-----BEGIN LORLEVO LICENSE REQUEST-----", "")
                .Replace("-----END LORLEVO LICENSE REQUEST-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace(" ", "")
                .Trim();
        }

        /// <summary>
        /// Splits the text into 76-character lines joined by CRLF: 180 characters give lines of 76,
        /// 76 and 28, and empty text stays empty.
        /// </summary>
        private static string Wrap(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i += 76)
            {
                if (sb.Length > 0)
                    sb.Append("\r\n");
                sb.Append(text.Substring(i, Math.Min(76, text.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Standard base64 with the padding removed and + and / mapped to - and _.
        /// </summary>
        private static string Base64UrlEncode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reverses the mapping and restores padding from the length: remainder 2 adds "==" and
        /// remainder 3 adds "=". Remainder 1 is never valid, so FromBase64String throws, and
        /// VerifyLicense turns that into Invalid.
        /// </summary>
        private static byte[] Base64UrlDecode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Serializes to UTF-8 JSON text with DataContractJsonSerializer; FromJson reverses it.
        /// </summary>
        private static string ToJson<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static T FromJson<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
