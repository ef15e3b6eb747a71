/*
 * Finds CA Issuers URLs in a certificate's Authority Information Access extension and downloads
 * the certificates they point to. ExtractCaIssuerUrls first scans the extension's raw DER bytes.
 * Only when that yields nothing does it fall back to a regex over the extension's formatted text.
 * Download fetches one URL over HTTP or HTTPS and hands the bytes to PemUtil.ParseAnyCertBytes, so
 * callers get PEM, DER or PKCS7 content back as a certificate list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace SslChain.Core
{
    /// <summary>
    /// AIA 补全：从证书的 Authority Information Access 提取 CA Issuers URL，
    /// 经 HTTP/HTTPS 下载并解析（PEM / DER / PKCS7）。
    /// </summary>
    public static class AiaDownloader
    {
        private const string AiaOid = "1.3.6.1.5.5.7.1.1";
        private static readonly byte[] CaIssuersOidBody = new byte[] { 0x2B, 0x06, 0x01, 0x05, 0x05, 0x07, 0x30, 0x02 };

        /// <summary>
        /// Adds TLS 1.2 to whatever protocols are already enabled, so HTTPS URLs can be fetched.
        /// The empty catch keeps a failure here from breaking the type initializer, which would
        /// make every member of the class unusable.
        /// </summary>
        static AiaDownloader()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
        }

        public static List<string> ExtractCaIssuerUrls(X509Certificate2 cert)
        {
            List<string> urls = new List<string>();
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext.Oid == null || ext.Oid.Value != AiaOid) continue;
                ExtractFromDer(ext.RawData, urls);
                // The list is shared across all AIA extensions, so the text fallback runs only
                // while nothing has been found yet.
                if (urls.Count == 0)
                    ExtractFromFormatted(ext.Format(false), urls);
            }
            return urls;
        }

        private static void ExtractFromDer(byte[] data, List<string> urls)
        {
            // This is a pattern scan, not full ASN.1 parsing. It looks for an OID tag 0x06 with
            // length 8 followed by the bytes of CaIssuersOidBody, then expects a context tag [6]
            // URI right after it.
            for (int i = 0; i + 12 <= data.Length; i++)
            {
                if (data[i] != 0x06 || data[i + 1] != 0x08) continue;
                bool match = true;
                for (int j = 0; j < CaIssuersOidBody.Length; j++)
                {
                    if (data[i + 2 + j] != CaIssuersOidBody[j]) { match = false; break; }
                }
                if (!match) continue;

                int p = i + 2 + CaIssuersOidBody.Length;
                if (data[p] != 0x86) continue; // [6] uniformResourceIdentifier
                p++;
                if (p >= data.Length) continue;

                int len;
                // A short-form length is the byte itself, so 0x2A gives 42. In long form the low
                // seven bits count the length bytes that follow, and only one or two are accepted;
                // for example 0x81 0x90 gives 144.
                if ((data[p] & 0x80) == 0) { len = data[p]; p++; }
                else
                {
                    int n = data[p] & 0x7F;
                    if (n == 0 || n > 2 || p + n >= data.Length) continue;
                    len = 0;
                    for (int k = 1; k <= n; k++) len = (len << 8) | data[p + k];
                    p += n + 1;
                }
                if (len <= 0 || p + len > data.Length) continue;

                string url = System.Text.Encoding.ASCII.GetString(data, p, len);
                if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && url.IndexOf("://", StringComparison.Ordinal) > 0)
                {
                    if (!urls.Contains(url)) urls.Add(url);
                }
                // Resumes scanning just after the URL bytes; the loop's i++ supplies the final
                // step.
                i = p + len - 1;
            }
        }

        private static void ExtractFromFormatted(string formatted, List<string> urls)
        {
            if (string.IsNullOrEmpty(formatted)) return;
            MatchCollection mc = Regex.Matches(formatted, @"https?://[^\s,\)]+", RegexOptions.IgnoreCase);
            foreach (Match m in mc)
            {
                string u = m.Value;
                string low = u.ToLowerInvariant();
                if (low.EndsWith(".crt") || low.EndsWith(".cer") || low.EndsWith(".p7c") || low.EndsWith(".p7b") || low.EndsWith(".der"))
                    if (!urls.Contains(u)) urls.Add(u);
            }
        }

        public static List<X509Certificate2> Download(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "sslchain";
            req.AllowAutoRedirect = true;

            using (WebResponse resp = req.GetResponse())
            using (Stream inStream = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[8192];
                int read;
                while ((read = inStream.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, read);
                return PemUtil.ParseAnyCertBytes(ms.ToArray());
            }
        }
    }
}
