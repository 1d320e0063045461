/*
 * Defines a license record that can be turned into JSON, into Base64 of its UTF-16 JSON text, and
 * into a CRC-64 over that Base64 text. LicenseHelper.CreateCertificate encrypts the license JSON
 * with a PEM public key through CryptHelper. LoadCertificate reverses that with the private key
 * and keeps the result only when its ProductId equals the service id constant.
 * ConfirmLicenseRegistrationAsync posts a nine-field comma-separated record of device, domain-join
 * and license data, with two custom headers, and reads a registration time and license type from
 * the comma-separated reply. These three methods catch every exception and return an empty string,
 * null or NA instead.
 */
using DeviceId;
using System;
using System.IO.Hashing;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PSTReader.Common
{
        /// <summary>
        /// PSTReader license
        /// </summary>
        public class License
        {
                /// <summary>
                /// License ID
                /// </summary>
                public string LicenseId { get; set; }
                /// <summary>
                /// Product ID
                /// </summary>
                public string ProductId { get; set; }
                /// <summary>
                /// Organization name
                /// </summary>
                public string OrganizationName { get; set; }
                /// <summary>
                /// Department name
                /// </summary>
                public string DepartmentName { get; set; }
                /// <summary>
                /// Tenant ID
                /// </summary>
                public Guid TenantId { get; set; }
                /// <summary>
                /// Tenant name
                /// </summary>
                public string? TenantName { get; set; }
                /// <summary>
                /// Validity period Start Date
                /// </summary>
                public DateOnly StartDate { get; set; }
                /// <summary>
                /// Validity period End Date
                /// </summary>
                public DateOnly EndDate { get; set; }
                /// <summary>
                /// License Type
                /// </summary>
                public LicenseType LicenseType { get; set; }
                /// <summary>
                /// Number of client licenses
                /// When unpersonalized, it indicates the maximum number of devices that can be used simultaneously.
                /// When personalized, it indicates the number of seats.
                /// </summary>
                public int NumberOfLicense { get; set; }
                /// <summary>
                /// Issue Date
                /// </summary>
                public DateTimeOffset? IssuedDateTime { get; set; }
                /// <summary>
                /// Issuer
                /// </summary>
                public string? Issuer { get; set; }
                /// <summary>
                /// Device info the issue was made for
                /// </summary>
                public string? IssuedDevice { get; set; }

                /// <summary>
                /// Is it within the valid period?
                /// </summary>
                [JsonIgnore]
                public bool IsValidityPeriod
                {
                        // Computed on each read and excluded from JSON, so serialized licenses
                        // never carry a stale validity flag.
                        get
                        {
                                // Both ends are inclusive against today's local date, but
                                // StartDate must be strictly before EndDate, so a one-day license
                                // whose start equals its end is never valid, even on that day;
                                // NumberOfLicense of zero still passes.
                                if (LicenseType != LicenseType.Invalid &&
								StartDate <= DateOnly.FromDateTime(DateTime.Now) && EndDate >= DateOnly.FromDateTime(DateTime.Now) &&
								StartDate < EndDate &&
								NumberOfLicense >= 0)
                                {
                                        return true;
                                }
                                return false;
                        }
                }

                // Is it a personalized license?
                [JsonIgnore]
                public bool IsNamed
                {
                        // Queries the device's domain-join state on every read, so the result can
                        // change between reads without the license changing.
                        get
                        {
                                DeviceStatus status = new DeviceStatus();
                                DomainJoinStatus djStatus = status.GetDomainJoinInformation();

                                // All four checks must hold: the license names a tenant, join info
                                // exists, it carries a tenant id, and that id parsed as a Guid
                                // equals TenantId. A non-Guid tenant id string makes the Guid
                                // constructor throw out of this getter.
                                if (!string.IsNullOrWhiteSpace(TenantName) &&
                                        djStatus != null &&
                                        !string.IsNullOrWhiteSpace(djStatus.TenantId) &&
                                        new Guid(djStatus.TenantId) == TenantId)
                                {
                                        return true;
                                }
                                return false;
                        }
                }

                /// <summary>
                /// Convert the license information to a JSON string.
                /// </summary>
                /// <returns>JSON string.</returns>
                public string ToJson()
                {
                        // Properties marked JsonIgnore are skipped, so serializing does not
                        // trigger the device query in IsNamed.
                        return JsonSerializer.Serialize(this);
                }
                /// <summary>
                /// Create a license instance from a JSON string
                /// </summary>
                public static License? FromJson(string json)
                {
                        // Returns null when the text is the JSON literal null and throws
                        // JsonException when the text is malformed.
                        return JsonSerializer.Deserialize<License>(json);
                }
                /// <summary>
                /// Convert the license information to Base64 encoded string.
                /// </summary>
                public string ToBase64()
                {
                        string json = ToJson();
                        // Encoding.Unicode is UTF-16 little-endian, two bytes per character, so
                        // FromBase64 must decode with the same encoding to get the JSON back.
                        return Convert.ToBase64String(Encoding.Unicode.GetBytes(json));
                }
                /// <summary>
                /// Create a license instance from a Base64 encoded string
                /// </summary>
                public static License? FromBase64(string b64)
                {
                        // Throws FormatException on text that is not Base64, and a JsonException
                        // if the decoded text is not license JSON.
                        return JsonSerializer.Deserialize<License>(Encoding.Unicode.GetString(Convert.FromBase64String(b64)));
                }
                /// <summary>
                /// Generate CRC
                /// </summary>
                public ulong GetCrc()
                {
                        // The checksum covers the Base64 form, so any change to a serialized
                        // property changes the result.
                        Crc64 crc64 = new Crc64();
                        string json = ToBase64();
                        // Hashes the UTF-16 bytes of the Base64 text, not the raw JSON bytes, so
                        // another party can match it only by repeating the same ToBase64 and
                        // UTF-16 steps.
                        crc64.Append(Encoding.Unicode.GetBytes(json));
                        return crc64.GetCurrentHashAsUInt64();
                }
        }

        /// <summary>
        /// Has only static members, so the empty public constructor is never needed to call them.
        /// </summary>
        public class LicenseHelper
        {
                // Authentication information required when accessing the server
                private const string SECRET_HEADER = $"X-Secret-Pst";
                /// <summary>
                /// Sent as the value of SECRET_HEADER on every registration check.
                /// </summary>
                private const string SECRET_SECRET = @"YOUR_SERVICE_SECRET";
                private const string PID_HEADER = @"X-Serivce-Id";
                /// <summary>
                /// Sent as the value of PID_HEADER, and also the ProductId that LoadCertificate
                /// requires.
                /// </summary>
                private const string PID_VALUE = @"YOUR_SERVICE_ID";

                /// <summary>
                /// Used only for the Accept header; the request body type comes from StringContent.
                /// </summary>
                private const string CONTENT_TYPE = @"text/plain";

                public LicenseHelper() { }

                /// <summary>
                /// Create a license
                /// </summary>
                public static string CreateCertificate(License license, string PublicKeyInPem)
                {
                        // A bad key, a serialization error or an encryption error all give an
                        // empty string, so callers must treat empty as failure.
                        try
                        {
                                CryptHelper crypt = new CryptHelper();
                                // Only the matching private key passed to LoadCertificate can read
                                // the returned text.
                                crypt.ImportPublicKey(PublicKeyInPem);

                                // Produces the same JSON as license.ToJson.
                                string json = JsonSerializer.Serialize(license);
                                return crypt.RsaEncrypt(json);
                        }
                        catch
                        {
                                return string.Empty;
                        }
                }

                /// <summary>
                /// Returns null when the key or text cannot be used, when the JSON is the null
                /// literal, or when the license belongs to another product.
                /// </summary>
                public static License? LoadCertificate(string certLicense, string PrivateKeyInPem)
                {
                        try
                        {
                                CryptHelper crypt = new CryptHelper();
                                crypt.ImportPrivateKey(PrivateKeyInPem);

                                License? license = JsonSerializer.Deserialize<License>(crypt.RsaDecrypt(certLicense));
                                if (license != null)
                                {
                                        // A correctly encrypted license for a different ProductId
                                        // is discarded, so callers cannot tell it apart from a
                                        // decryption failure.
                                        if (license.ProductId != PID_VALUE)
                                        {
                                                license = null;
                                        }
                                }

                                return license;
                        }
                        catch
                        {
                                return null;
                        }
                }

                /// <summary>
                /// Check with the PSTReaderWeb service if the license has been registered.
                /// </summary>
                public static async Task<(SERVICE_STATUS status, DateTime? datetimeRegisterd, LicenseType? licenseType)>
                        ConfirmLicenseRegistrationAsync(License? license)
                {
                        // Both stay null unless the reply contains the matching field.
                        DateTime? datetimeRegisterd = null;
                        LicenseType? licenseType = null;

                        try
                        {
                                // Retrieve the device ID
                                DeviceStatus status = new DeviceStatus();
                                string deviceId = LicenseHelper.GetDeviceId();
                                // A null result here leads to a NullReferenceException below,
                                // which the catch turns into NA.
                                DomainJoinStatus djStatus = status.GetDomainJoinInformation();

                                // A new client per call is disposed when the block ends, so header
                                // setup below starts from an empty header set.
                                using (HttpClient httpClient = new HttpClient())
                                {
                                        // Configure the POST data
                                        // 1. Check flag (0 if no license is given, otherwise 1)
                                        // 2. Device ID
                                        // 3. Device Join user email address
                                        // 4. Entra ID user object ID
                                        // 5. azureTenantId
                                        // 6. Organization name in the license
                                        // 7. Number of licenses
                                        // 8. CRC (of the transmitted license)
                                        // 9. The transmitted license encoded with Base64
                                        StringBuilder sb = new StringBuilder();
                                        // The record always has nine fields: with a license it
                                        // looks like
                                        // "1,deviceId,email,objectId,tenantId,Org,5,crc,base64",
                                        // and without one it is
                                        // "0,deviceId,email,objectId,tenantId" followed by four
                                        // empty fields.
                                        sb.Append(license == null ? "0" : "1");
                                        sb.Append(',');
                                        sb.Append(deviceId);
                                        sb.Append(',');

                                        // Prefers UserEmail, falls back to JoinUserEmail, and
                                        // leaves the field empty when both are blank.
                                        if (!string.IsNullOrWhiteSpace(djStatus.UserEmail))
                                        {
                                                sb.Append(djStatus.UserEmail);
                                        }
                                        else if (!string.IsNullOrWhiteSpace(djStatus.JoinUserEmail))
                                        {
                                                sb.Append(djStatus.JoinUserEmail);
                                        }

                                        sb.Append(',');
                                        sb.Append(djStatus.UserObjectId);
                                        sb.Append(',');
                                        // A missing tenant id becomes an empty field, so the
                                        // separator count does not change.
                                        sb.Append(djStatus.TenantId == null ? @"" : djStatus.TenantId);
                                        sb.Append(',');
                                        if (license != null)
                                        {
                                                if (!string.IsNullOrWhiteSpace(license.OrganizationName))
                                                {
                                                        sb.Append(license.OrganizationName + ",");
                                                }
                                                else
                                                {
                                                        // A blank organization name still emits its
                                                        // separator so the later fields keep their
                                                        // positions.
                                                        sb.Append(",");
                                                }
                                                sb.Append(license.NumberOfLicense.ToString() + ",");    // Number Of License
                                                // Sent as a decimal ulong computed over the same
                                                // Base64 text that follows.
                                                sb.Append(license.GetCrc().ToString() + ",");   // CRC
                                                // The Base64 alphabet has no comma, so this last
                                                // field can be split off unambiguously.
                                                sb.Append(license.ToBase64()); // Base64 encoded json
                                        }
                                        else
                                        {
                                                // Three separators plus an empty value fill the
                                                // organization, count, CRC and Base64 slots.
                                                sb.Append(",");
                                                sb.Append(",");
                                                sb.Append(",");
                                                sb.Append(@"");
                                        }


                                        // Encoding.Default is UTF-8 on .NET Core and later, the
                                        // runtime that DateOnly and System.IO.Hashing require.
                                        StringContent content = new StringContent(sb.ToString(), System.Text.Encoding.Default);
                                        // Clears any Accept value before asking for plain text
                                        // only.
                                        httpClient.DefaultRequestHeaders.Accept.Clear();

                                        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(CONTENT_TYPE));

                                        // Add authentication information
                                        if (httpClient.DefaultRequestHeaders.Contains(SECRET_HEADER))
                                        {
                                                httpClient.DefaultRequestHeaders.Remove(SECRET_HEADER);
                                        }
                                        // Skips header value format validation, so the value is
                                        // sent exactly as stored.
                                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(SECRET_HEADER, SECRET_SECRET);

                                        if (httpClient.DefaultRequestHeaders.Contains(PID_HEADER))
                                        {
                                                httpClient.DefaultRequestHeaders.Remove(PID_HEADER);
                                        }
                                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(PID_HEADER, PID_VALUE);

                                        // Send the request
                                        var response = await httpClient.PostAsync("https://license-service.example/globalservice/api/pst/check", content);
                                        // Even an empty body splits into one empty element;
                                        // decoding that gives zero bytes, ToInt64 throws, and the
                                        // call returns NA.
                                        string[] s = (await response.Content.ReadAsStringAsync()).Split(',');

                                        // The registration date is contained as a Base64 string in the first item
                                        if (s.Length > 0)
                                        {
                                                // The first field must decode to at least eight
                                                // bytes; ToInt64 reads the first eight in machine
                                                // byte order, and FromBinary takes the DateTimeKind
                                                // from the top two bits.
                                                long lbr = BitConverter.ToInt64(Convert.FromBase64String(s[0]));
                                                datetimeRegisterd = DateTime.FromBinary(lbr);
                                        }
                                        // Determine if registered as Named License by the second item
                                        if (s.Length > 1)
                                        {
                                                // The date above is read for any status, but the
                                                // license type is taken only on 200 or 201, so other
                                                // replies leave it null.
                                                if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.Created)
                                                {
                                                        int l;
                                                        if (int.TryParse(s[1], out l))
                                                        {
                                                                // The cast does not check range, so any integer the
                                                                // service sends becomes a LicenseType value, defined
                                                                // or not.
                                                                licenseType = (LicenseType)l;
                                                        }
                                                }
                                        }

                                        // The numeric HTTP status passes through unchanged, so a
                                        // code with no SERVICE_STATUS member still comes back as
                                        // that number.
                                        return ((SERVICE_STATUS)response.StatusCode, datetimeRegisterd, licenseType);
                                }
                        }
                        catch
                        {
                                // Network errors, reply parsing errors and missing join info all
                                // end here with NA and no date or type.
                                return (SERVICE_STATUS.NA, null, null);
                        }
                }

                /// <summary>
                /// Get the device ID using the DeviceId module.
                /// </summary>
                public static string GetDeviceId()
                {
                        // Built only from the Windows device id component, so the string depends
                        // on what the DeviceId library reads on the current machine.
                        return new DeviceIdBuilder().OnWindows(windows => windows.AddWindowsDeviceId()).ToString();
                }
        }
}
