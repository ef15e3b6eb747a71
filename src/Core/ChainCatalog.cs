/*
 * Loads the embedded list of recommended chain tails and checks it before use. The XML resource is
 * parsed with DTDs off and a size cap. Each listed certificate is read from its own embedded
 * resource and matched against its SHA-256 attribute. Each rule's certificate references are then
 * resolved by id. A rule is accepted only when it ends in a self-signed CA, every link is a valid
 * issuer link, and its first certificate's Identity is not used by an earlier rule. Any problem
 * throws, so a catalog is either fully loaded or not returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace SslChain.Core
{
    /// <summary>
    /// Tail runs from the rule's entry certificate to its self-signed root; Version is copied from
    /// the catalog, not read from the rule.
    /// </summary>
    public sealed class ChainRule
    {
        public string Id;
        public string Name;
        public string Version;
        public string Source;
        public DateTime ReviewBy;
        public readonly List<X509Certificate2> Tail = new List<X509Certificate2>();
    }

    public sealed class ChainCatalog
    {
        public string Version;
        public readonly List<ChainRule> Rules = new List<ChainRule>();
        public readonly List<X509Certificate2> Certificates = new List<X509Certificate2>();
        public static ChainCatalog Load()
        {
            Assembly assembly = typeof(ChainCatalog).Assembly;
            var catalog = new ChainCatalog();
            var xml = new XmlDocument();
            xml.XmlResolver = null;
            using (Stream input = assembly.GetManifestResourceStream("SslChain.Data.recommended-chains.xml"))
            {
                if (input == null) throw new InvalidOperationException("内嵌推荐链清单缺失。");
                using (XmlReader reader = SecureReader(input))
                {
                    xml.Load(reader);
                }
            }
            // A missing version attribute gives an empty string rather than null.
            catalog.Version = xml.DocumentElement.GetAttribute("version");
            var byId = new Dictionary<string, X509Certificate2>();
            foreach (XmlElement node in xml.SelectNodes("/catalog/certificates/certificate"))
            {
                // The file attribute names an embedded resource under the certificates prefix, and
                // a null stream means that resource is absent.
                using (Stream input = assembly.GetManifestResourceStream("SslChain.Data.certificates." + node.GetAttribute("file")))
                {
                    if (input == null) throw new InvalidOperationException("内嵌证书缺失: " + node.GetAttribute("id"));
                    using (var memory = new MemoryStream())
                    {
                        input.CopyTo(memory);
                        var certificate = new X509Certificate2(memory.ToArray());
                        // Compared exactly against Hash output, so the attribute must be written
                        // in the 64-character uppercase hex form.
                        if (CertificateVerifier.Hash(certificate) != node.GetAttribute("sha256"))
                            throw new InvalidOperationException("内嵌证书摘要不匹配。");
                        // Dictionary.Add throws on a repeated id.
                        byId.Add(node.GetAttribute("id"), certificate);
                        catalog.Certificates.Add(certificate);
                    }
                }
            }
            var entrances = new HashSet<string>();
            foreach (XmlElement rule in xml.SelectNodes("/catalog/rules/rule"))
            {
                var item = new ChainRule();
                item.Id = rule.GetAttribute("id");
                item.Name = rule.GetAttribute("name");
                item.Version = catalog.Version;
                item.Source = rule.GetAttribute("source");
                // The date must be exactly yyyy-MM-dd and is parsed with the invariant culture;
                // any other form throws FormatException.
                item.ReviewBy = DateTime.ParseExact(rule.GetAttribute("reviewBy"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                foreach (XmlElement node in rule.SelectNodes("certificate"))
                {
                    // An unknown ref throws KeyNotFoundException from the dictionary.
                    item.Tail.Add(byId[node.GetAttribute("ref")]);
                }
                if (item.Tail.Count == 0 || !CertificateVerifier.IsSelfSigned(item.Tail[item.Tail.Count - 1]))
                    throw new InvalidOperationException("规则没有有效终点根: " + item.Id);
                // Keyed on Identity, so two rules whose entry certificates share subject and key
                // collide even when the certificates differ.
                if (!entrances.Add(CertificateVerifier.Identity(item.Tail[0])))
                    throw new InvalidOperationException("规则入口不唯一: " + item.Id);
                for (int i = 0; i < item.Tail.Count - 1; i++)
                    if (!CertificateVerifier.IsIssuer(item.Tail[i], item.Tail[i + 1]))
                        throw new InvalidOperationException("规则签名关系无效: " + item.Id);
                catalog.Rules.Add(item);
            }

            return catalog;
        }

        /// <summary>
        /// Prohibits DTDs, resolves nothing external and caps the document at 4194304 characters.
        /// </summary>
        internal static XmlReader SecureReader(Stream stream)
        {
            var settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            settings.MaxCharactersInDocument = 4194304;
            return XmlReader.Create(stream, settings);
        }
    }
}
