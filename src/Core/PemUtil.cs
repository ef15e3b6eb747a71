/*
 * Loads certificates from files or raw bytes and exports them as PEM. Input whose first 64 bytes
 * contain "-----BEGIN" is parsed as PEM first. If that yields no certificate, or the input is
 * binary, it goes to X509Certificate2Collection.Import, which handles DER and PKCS7, with the
 * single-certificate constructor as the last attempt. LoadPfx is separate and keeps the private
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SslChain.Core
{
    /// <summary>
    /// 证书文件加载/导出：PEM / DER / PKCS7(P7B) / PFX。
    /// </summary>
    public static class PemUtil
    {
        private const string CertHeader = "-----BEGIN CERTIFICATE-----";
        private const string CertFooter = "-----END CERTIFICATE-----";

        public static string ToPem(X509Certificate2 cert)
        {
            byte[] der = cert.Export(X509ContentType.Cert);
            // InsertLineBreaks wraps the Base64 text every 76 characters, so the PEM body spans
            // several lines.
            string b64 = Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(CertHeader);
            sb.AppendLine(b64);
            sb.AppendLine(CertFooter);
            return sb.ToString();
        }

        public static List<X509Certificate2> ParsePem(string text)
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            if (string.IsNullOrEmpty(text)) return list;

            int idx = 0;
            while (true)
            {
                // Each pass takes the next header and the first footer after it. A header with no
                // footer ends the scan, and idx moves past the footer so blocks are read in order.
                int start = text.IndexOf(CertHeader, idx, StringComparison.Ordinal);
                if (start < 0) break;
                int bodyStart = start + CertHeader.Length;
                int end = text.IndexOf(CertFooter, bodyStart, StringComparison.Ordinal);
                if (end < 0) break;
                string b64 = text.Substring(bodyStart, end - bodyStart);
                // Line breaks and spaces inside the block are removed before decoding. A block
                // that fails to decode or load is dropped, and scanning continues with the next
                // one.
                b64 = b64.Replace("\r", "").Replace("\n", "").Replace(" ", "").Trim();
                try
                {
                    byte[] der = Convert.FromBase64String(b64);
                    list.Add(new X509Certificate2(der));
                }
                catch { /* 跳过坏块 */ }
                idx = end + CertFooter.Length;
            }
            return list;
        }

        public static List<X509Certificate2> LoadCertFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            List<X509Certificate2> list = new List<X509Certificate2>();

            string asciiHead = data.Length > 64 ? Encoding.ASCII.GetString(data, 0, 64) : Encoding.ASCII.GetString(data);
            bool isPem = asciiHead.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0;
            // A file holding only other PEM blocks, such as a key, also passes this test. It
            // yields no certificates, so it falls through to binary import.
            if (isPem)
            {
                string text = Encoding.UTF8.GetString(data);
                list.AddRange(ParsePem(text));
                if (list.Count > 0) return list;
            }

            try
            {
                X509Certificate2Collection coll = new X509Certificate2Collection();
                coll.Import(data);
                foreach (X509Certificate2 c in coll) list.Add(c);
            }
            catch
            {
                // Unlike ParseDerOrPkcs7, this last attempt is not guarded, so an unreadable file
                // raises the constructor's exception to the caller.
                list.Add(new X509Certificate2(data));
            }
            return list;
        }

        public static X509Certificate2 LoadPfx(string path, string password)
        {
            // MachineKeySet puts the key in the machine key container, Exportable allows it to be
            // exported again, and PersistKeySet keeps it after the object is released.
            return new X509Certificate2(path, password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>下载所得字节的统一解析（PEM 多块 / PKCS7 / DER 单证）。</summary>
        public static List<X509Certificate2> ParseAnyCertBytes(byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                int n = Math.Min(64, bytes.Length);
                string head = Encoding.ASCII.GetString(bytes, 0, n);
                if (head.IndexOf("-----BEGIN", StringComparison.Ordinal) >= 0)
                {
                    List<X509Certificate2> fromPem = ParsePem(Encoding.UTF8.GetString(bytes));
                    if (fromPem.Count > 0)
                        return fromPem;
                }
            }
            return ParseDerOrPkcs7(bytes);
        }

        /// <summary>解析 .p7b/PKCS7（可含多张证书）或 DER 单证。</summary>
        public static List<X509Certificate2> ParseDerOrPkcs7(byte[] bytes)
        {
            // Every failure is swallowed, so null or unparseable input returns an empty list
            // rather than throwing.
            List<X509Certificate2> list = new List<X509Certificate2>();
            try
            {
                X509Certificate2Collection coll = new X509Certificate2Collection();
                coll.Import(bytes);
                foreach (X509Certificate2 c in coll) list.Add(c);
            }
            catch
            {
                try { list.Add(new X509Certificate2(bytes)); } catch { }
            }
            return list;
        }
    }
}
