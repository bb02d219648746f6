/*
 * Tests the licence module against a new farm from the base class. They cover the layout and JSON
 * content of the request code, refusal of forged and garbled licences without storing them, one
 * trial per farm and its expiry stopping the assignment job, and clearing a stored licence while
 * keeping the trial. The tests read and change the farm property bag directly, so each depends on
 * the base class giving it an empty farm file.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;
using QuaviVan;
using QuaviVanFarm;
using Xunit;

namespace docPreview.Tests
{
    public class LicenseTests : FarmTest
    {
        private static string Base64Url(string sText)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
            // dropped, so "ab" (standard "YWI=") becomes "YWI".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sText)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void RequestCodeIsArmouredJsonForThisFarm()
        {
            // The code is split only on CRLF, so a body wrapped with bare LF would stay one long
            // line and fail the 76-character check.
            string[] lines = LorlevoLicense.CreateRequestCode(LorlevoLicense.ProductVersion).Split(new[] { "\r\n" }, StringSplitOptions.None);

            Assert.Equal("-----BEGIN LORLEVO LICENSE REQUEST-----", lines.First());
            Assert.Equal("-----END LORLEVO LICENSE REQUEST-----", lines.Last());
            Assert.All(lines, l => Assert.True(l.Length <= 76));
            // Joins the body lines between the two armour lines and maps the url-safe characters
            // back to standard base64.
            string sBody = string.Concat(lines.Skip(1).Take(lines.Length - 2)).Replace('-', '+').Replace('_', '/');
            // Pads back to a multiple of four: a 10-character body gives (10 + 3) / 4 * 4 = 12, so
            // two '=' are added.
            string sJson = Encoding.UTF8.GetString(Convert.FromBase64String(sBody.PadRight((sBody.Length + 3) / 4 * 4, '=')));
            Assert.Contains("\"productId\":\"PSPS2026-233\"", sJson);
            Assert.Contains("\"farmId\":\"" + SPFarm.Local.Id.ToString("D") + "\"", sJson);
            Assert.Contains("\"farmServers\":[\"" + Environment.MachineName.ToUpperInvariant() + "\"]", sJson);
        }

        [Fact]
        public void ForgedOrGarbledLicencesAreRefusedAndNotStored()
        {
            string sPayload = Base64Url("{\"productId\":\"PSPS2026-233\",\"type\":\"farm\",\"farmId\":\"" + SPFarm.Local.Id.ToString("D") + "\"}");
            // A well-formed envelope whose payload names this farm but whose signature is 256 'x'
            // bytes, so only the signature check can refuse it.
            string sForged = "-----BEGIN LORLEVO LICENSE-----\r\n" + Base64Url("{\"payload\":\"" + sPayload + "\",\"signature\":\"" + Base64Url(new string('x', 256)) + "\"}") + "\r\n-----END LORLEVO LICENSE-----";

            LorlevoLicenseStatus oForged = LorlevoLicense.ApplyLicense(sForged);
            LorlevoLicenseStatus oGarbled = LorlevoLicense.ApplyLicense("not a licence");

            Assert.Equal(LorlevoLicenseStatusKind.Invalid, oForged.Kind);
            Assert.Equal("License signature is invalid.", oForged.Message);
            Assert.Equal(LorlevoLicenseStatusKind.Invalid, oGarbled.Kind);
            Assert.StartsWith("License format is invalid", oGarbled.Message);
            // Neither refusal writes the licence property, so the status afterwards is still
            // NoLicense and not Invalid.
            Assert.Null(SPFarm.Local.Properties[LorlevoLicense.LicenseFarmProperty]);
            Assert.Equal(LorlevoLicenseStatusKind.NoLicense, LorlevoLicense.GetStatus().Kind);
        }

        [Fact]
        public void TrialStartsOncePerFarmAndBlocksTheJobOnceExpired()
        {
            LorlevoLicenseStatus oFirst = LorlevoLicense.StartTrial();
            LorlevoLicenseStatus oSecond = LorlevoLicense.StartTrial();
            Assert.Equal(LorlevoLicenseStatusKind.Trial, oSecond.Kind);
            Assert.Equal(oFirst.Trial.expiresAt, oSecond.Trial.expiresAt);

            // The trial record of this farm as it reads 31 days later.
            SPFarm.Local.Properties[LorlevoLicense.TrialFarmProperty] = ((string)SPFarm.Local.Properties[LorlevoLicense.TrialFarmProperty]).Replace(oFirst.Trial.expiresAt, DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"));
            // Saves the edited trial record so the calls below read the expired date.
            SPFarm.Local.Update();

            // Starting a trial again does not renew an expired one.
            Assert.Equal(LorlevoLicenseStatusKind.Expired, LorlevoLicense.StartTrial().Kind);
            FarmHost.RunJob(globfunc.cn_doc_preview_timer__assignment_job_name);
            Assert.EndsWith("ERROR: Asssignment Job Execute: Trial version expired", LastLogLine());
            // The job stops at the expired trial before it activates any site feature, so the site
            // has none.
            Assert.Equal(0, Site.Features.Count);
        }

        [Fact]
        public void ClearLicenseRemovesAStoredLicenceButNotTheTrial()
        {
            LorlevoLicense.StartTrial();
            // Stored text that does not parse as a licence makes GetStatus report Invalid, even
            // while a trial runs.
            SPFarm.Local.Properties[LorlevoLicense.LicenseFarmProperty] = "left by an earlier version";
            SPFarm.Local.Update();
            Assert.Equal(LorlevoLicenseStatusKind.Invalid, LorlevoLicense.GetStatus().Kind);

            LorlevoLicense.ClearLicense();

            Assert.False(SPFarm.Local.Properties.ContainsKey(LorlevoLicense.LicenseFarmProperty));
            // With the licence property gone, the status falls back to the trial record, which
            // ClearLicense leaves in place.
            Assert.Equal(LorlevoLicenseStatusKind.Trial, LorlevoLicense.GetStatus().Kind);
        }
    }
}
