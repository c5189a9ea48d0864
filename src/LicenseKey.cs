/*
 * Checks a licence key against the organization name and, only when it holds, stores it as an XML
 * web resource and publishes it. IsCorrectLicenseKey rejects a malformed or expired key before any
 * cryptography, then verifies the RSA PKCS#1 SHA-256 signature over the upper-cased organization
 * name, a bar and the date text. GetOutputLicenseKey runs that check first, so a rejected key
 * writes nothing. An accepted key is created or updated through serviceAdmin and then published,
 * and both paths answer JSON with Status "ok" or "fail".
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RALDEVEL.D365IconsAndTooltips.CustomAction
{
    /// <summary>
    /// Checks a licence key and stores it when it is correct. A key reads "yyyy-MM-dd.SIGNATURE":
    /// its expiry date, then the Base64 RSA SHA-256 signature of "ORGANIZATIONNAME|yyyy-MM-dd"
    /// made with the maker's private key.
    /// </summary>
    public class LicenseKey
    {
        /// <summary>
        /// The maker's RSA public key (XML form). It is not part of this repository.
        /// </summary>
        private const string LICENSE_PUBLIC_KEY = "<LICENSE_PUBLIC_KEY>";

        public bool IsCorrectLicenseKey(string licenseKey, string organizationName)
        {
            // A count of 2 keeps any later dots inside the signature part, so "2030-01-31.QUJD"
            // gives "2030-01-31" and "QUJD". A null key becomes empty, which gives one part and
            // returns false.
            var parts = (licenseKey ?? string.Empty).Trim().Split(new[] { '.' }, 2);
            // The format must match exactly, so "2030-1-31" fails. A key still passes on its
            // expiry day itself, because only a date before today's UTC date is rejected.
            if (parts.Length != 2
                || !DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expire)
                || expire.Date < DateTime.UtcNow.Date)
            {
                return false;
            }
            try
            {
                var signature = Convert.FromBase64String(parts[1]);
                // The date is signed as written in the key, and the name is upper-cased, so its
                // case never matters: "myorg" with "2030-01-31" signs "MYORG|2030-01-31".
                var data = Encoding.UTF8.GetBytes((organizationName ?? string.Empty).ToUpperInvariant() + "|" + parts[0]);
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(LICENSE_PUBLIC_KEY);
                    return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is XmlException)
            {
                // A signature that is not Base64, or key material that cannot be read, gives false
                // here instead of an exception reaching the caller.
                return false;
            }
        }

        /// <summary>
        /// A correct key is stored as pl_/d365icons/license.xml and published; any other key writes
        /// nothing.
        /// </summary>
        public string GetOutputLicenseKey(IOrganizationService serviceAdmin, IOrganizationService serviceUser, string json, string organizationName)
        {
            var input = SimpleJson.DeserializeObject<InputLicenseKey>(json);
            // A null input or a missing LicenseKey leaves key null, which is answered as "fail".
            var key = input?.LicenseKey?.Trim();
            if (string.IsNullOrEmpty(key) || !IsCorrectLicenseKey(key, organizationName))
            {
                return SimpleJson.SerializeObject(new OutputLicenseKey { Status = "fail" });
            }
            Helper.CreateD365IconsAndTooltipsDataSolution(serviceAdmin, serviceUser);
            // The stored content is Base64 of the UTF-8 text <license>KEY</license>, and XElement
            // escapes characters such as & in the key.
            var content = Convert.ToBase64String(Encoding.UTF8.GetBytes(new XElement("license", key).ToString()));
            var query = new QueryByAttribute { EntityName = Webresource.EntityLogicalName, ColumnSet = new ColumnSet("webresourceid") };
            query.AddAttributeValue("name", Helper.WEB_RESOURCE_LICENSE);
            var records = serviceAdmin.RetrieveMultiple(query);
            Guid id;
            if (records.Entities.Count == 0)
            {
                var webResource = new Entity(Webresource.EntityLogicalName) { ["name"] = Helper.WEB_RESOURCE_LICENSE, ["displayname"] = Helper.WEB_RESOURCE_LICENSE, ["webresourcetype"] = new OptionSetValue((int)Helper.WebResource.Xml), ["content"] = content };
                // Only a newly created web resource is added to the solution. An existing one just
                // has its content replaced.
                id = serviceAdmin.Create(webResource);
                Helper.AddWebResourceToSolution(serviceAdmin, serviceUser, id);
            }
            else
            {
                id = records.Entities[0].Id;
                serviceAdmin.Update(new Entity(Webresource.EntityLogicalName, id) { ["content"] = content });
            }
            // Publishing only this web resource, by its id in D format, makes the new content the
            // one that is read.
            serviceAdmin.Execute(new PublishXmlRequest { ParameterXml = string.Format("<importexportxml><webresources><webresource>{0:D}</webresource></webresources></importexportxml>", id) });
            return SimpleJson.SerializeObject(new OutputLicenseKey { Status = "ok" });
        }
    }
}
