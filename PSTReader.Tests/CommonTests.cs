/*
 * Tests the license model and the helpers around it: certificates made and opened with RSA keys,
 * JSON and Base64 round trips, the CRC, the validity rule, block-wise RSA in CryptHelper and SID
 * checks in DomainJoinStatus. Each RSA test generates fresh 2048-bit key pairs, so no key material
 * is kept. NewLicense gives a license that passes the validity rule on any day, and the theory
 * varies one field at a time from it.
 */
using System.Security.Cryptography;
using PSTReader.Common;
using Xunit;

namespace PSTReader.Tests
{
    public class CommonTests
    {
        // LoadCertificate accepts only licences for this product id (the placeholder in LicenseHelper).
        private const string ProductId = "YOUR_SERVICE_ID";

        /// <summary>
        /// Dates are relative to today: the license started yesterday and ends in 30 days, so it
        /// lies inside its period whenever the tests run.
        /// </summary>
        private static License NewLicense(string productId = ProductId) => new License
        {
            LicenseId = "L-0001",
            ProductId = productId,
            OrganizationName = "Example Org",
            DepartmentName = "Sales",
            TenantId = Guid.Parse("11111111-2222-3333-4444-555555555555"),
            StartDate = DateOnly.FromDateTime(DateTime.Now).AddDays(-1),
            EndDate = DateOnly.FromDateTime(DateTime.Now).AddDays(30),
            LicenseType = LicenseType.Personal,
            NumberOfLicense = 5,
            Issuer = "Tests"
        };

        [Fact]
        public void Certificate_OpensOnlyWithItsPrivateKeyAndProductId()
        {
            using RSA pair = RSA.Create(2048);
            using RSA other = RSA.Create(2048);
            string publicKey = pair.ExportSubjectPublicKeyInfoPem();
            string privateKey = pair.ExportPkcs8PrivateKeyPem();
            License license = NewLicense();

            string certificate = LicenseHelper.CreateCertificate(license, publicKey);

            // Comparing ToJson output compares every serialized field. With ?. a null result fails
            // the assertion instead of throwing.
            Assert.Equal(license.ToJson(), LicenseHelper.LoadCertificate(certificate, privateKey)?.ToJson());
            // A private key from another pair, another product id and a text that is not a key
            // must each give null, or an empty certificate, and must not throw.
            Assert.Null(LicenseHelper.LoadCertificate(certificate, other.ExportPkcs8PrivateKeyPem()));
            string otherCertificate = LicenseHelper.CreateCertificate(NewLicense("OTHER_PRODUCT"), publicKey);
            Assert.Null(LicenseHelper.LoadCertificate(otherCertificate, privateKey));
            Assert.Equal(string.Empty, LicenseHelper.CreateCertificate(license, "not a key"));
        }

        [Fact]
        public void License_RoundTripsThroughJsonAndBase64_AndCrcFollowsContent()
        {
            License license = NewLicense();

            Assert.Equal(license.ToJson(), License.FromJson(license.ToJson())?.ToJson());
            Assert.Equal(license.ToJson(), License.FromBase64(license.ToBase64())?.ToJson());
            // Two licenses built alike must give the same CRC, and changing one field (5 to 6
            // licenses) must change it.
            Assert.Equal(license.GetCrc(), NewLicense().GetCrc());
            License changed = NewLicense();
            changed.NumberOfLicense = 6;
            Assert.NotEqual(license.GetCrc(), changed.GetCrc());
        }

        /// <summary>
        /// Each row gives the type, start and end as days from today, the license count and the
        /// expected result. The first row shows that a count of 0 still passes, while the second
        /// fails on the Invalid type alone.
        /// </summary>
        [Theory]
        [InlineData(LicenseType.Personal, -1, 30, 0, true)]
        [InlineData(LicenseType.Invalid, -1, 30, 1, false)]
        [InlineData(LicenseType.Personal, 1, 30, 1, false)]    // not yet started
        [InlineData(LicenseType.Personal, -30, -1, 1, false)]  // expired
        [InlineData(LicenseType.Personal, 0, 0, 1, false)]     // start not before end
        [InlineData(LicenseType.Trial, -1, 30, -1, false)]     // negative number of licences
        public void IsValidityPeriod_FollowsTypeDatesAndCount(
            LicenseType type, int startDays, int endDays, int count, bool expected)
        {
            License license = NewLicense();
            DateOnly today = DateOnly.FromDateTime(DateTime.Now);
            license.LicenseType = type;
            license.StartDate = today.AddDays(startDays);
            license.EndDate = today.AddDays(endDays);
            license.NumberOfLicense = count;

            Assert.Equal(expected, license.IsValidityPeriod);
        }

        [Fact]
        public void CryptHelper_RoundTripsTextLongerThanOneBlock()
        {
            using RSA pair = RSA.Create(2048);
            CryptHelper encrypter = new CryptHelper();
            encrypter.ImportPublicKey(pair.ExportRSAPublicKeyPem());
            CryptHelper decrypter = new CryptHelper();
            decrypter.ImportPrivateKey(pair.ExportRSAPrivateKeyPem());
            // Each repeat is 29 UTF-8 bytes (13 ASCII, five katakana of 3 bytes each, one space),
            // so 40 repeats make 1160 bytes. One OAEP-SHA256 block of a 2048-bit key holds 256 −
            // 64 − 2 = 190 bytes, so CryptHelper encrypts 7 blocks.
            string text = string.Concat(Enumerable.Repeat("Mail archive ライセンス ", 40));

            string cipher = encrypter.RsaEncrypt(text);

            // Each block encrypts to exactly 256 bytes, so more than 256 proves that more than one
            // block was written; here it is 7 × 256 = 1792.
            Assert.True(Convert.FromBase64String(cipher).Length > 256); // several blocks of a 2048-bit key
            Assert.Equal(text, decrypter.RsaDecrypt(cipher));
        }

        [Fact]
        public void DomainJoinStatus_KnowsTheServiceAccountsBySid()
        {
            Assert.True(new DomainJoinStatus { UserSID = "S-1-5-18" }.IsLocalSystemUser);
            Assert.True(new DomainJoinStatus { UserSID = "S-1-5-19" }.IsLocalServiceUser);
            Assert.True(new DomainJoinStatus { UserSID = "S-1-5-20" }.IsLocalNetworkServiceUser);

            // A domain-style SID, beginning S-1-5-21, must match none of the three service
            // accounts.
            DomainJoinStatus user = new DomainJoinStatus { UserSID = "S-1-5-21-1004336348-1177238915-682003330-1001" };
            Assert.False(user.IsLocalSystemUser || user.IsLocalServiceUser || user.IsLocalNetworkServiceUser);
        }
    }
}
