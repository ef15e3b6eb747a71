/*
 * Produces short display names for certificates and pulls single attributes out of
 * distinguished-name strings, for list rows and conflict reports.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    /// <summary>
    /// 证书显示名工具：优先取 subject 中的 CN；为空时回退到完整 subject，再回退到指纹。
    /// </summary>
    public static class CertNaming
    {
        public static string GetDisplayName(X509Certificate2 cert)
        {
            if (cert == null) return "";
            string cn = GetNameComponent(cert.Subject, "CN");
            if (!string.IsNullOrEmpty(cn)) return cn;
            string s = cert.Subject;
            return string.IsNullOrEmpty(s) ? cert.Thumbprint : s;
        }

        /// <summary>
        /// Splits the DN on commas and returns the trimmed value of the first segment whose key
        /// matches case-insensitively. For "CN=web01, O=Lab" with key "CN" it returns "web01"; a
        /// missing key gives empty text.
        /// </summary>
        public static string GetNameComponent(string dn, string key)
        {
            if (string.IsNullOrEmpty(dn)) return "";
            string[] parts = dn.Split(new char[] { ',' });
            string wanted = key + "=";
            for (int i = 0; i < parts.Length; i++)
            {
                string seg = parts[i].Trim();
                if (seg.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
                    return seg.Substring(wanted.Length).Trim();
            }
            return "";
        }
    }
}
