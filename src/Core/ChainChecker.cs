/*
 * Classifies a certificate's chain into a ChainState without changing any store. Check builds an
 * X509Chain with revocation checking off. A chain that builds but relies on upper certificates
 * absent from the machine stores is reported as missing intermediates; otherwise the combined
 * chain status flags decide. StateText turns the result into a display label.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    /// <summary>
    /// 链完整性检测（仅检测，不修复）：构建 X509Chain，归类链的状态。
    /// </summary>
    public static class ChainChecker
    {
        public static ChainState Check(X509Certificate2 cert)
        {
            if (cert == null) return ChainState.Error;
            // Self-signed is decided by comparing the subject and issuer strings alone, so no
            // chain is built for such certificates.
            if (cert.Subject == cert.Issuer) return ChainState.SelfSigned;

            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            try
            {
                bool built = chain.Build(cert);
                bool missingMid = built && GetMissingIntermediates(chain).Count > 0;
                if (built && !missingMid) return ChainState.Ok;
                if (missingMid) return ChainState.MissingIntermediate;

                X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
                foreach (X509ChainStatus s in chain.ChainStatus) flags |= s.Status;

                // PartialChain is checked before UntrustedRoot, so a chain carrying both flags
                // reports missing intermediates.
                if ((flags & X509ChainStatusFlags.PartialChain) != 0) return ChainState.MissingIntermediate;
                if ((flags & X509ChainStatusFlags.UntrustedRoot) != 0) return ChainState.UntrustedRoot;
                return ChainState.Incomplete;
            }
            finally { chain.Reset(); }
        }

        /// <summary>从链中提取本机证书库没有的上级证书。</summary>
        public static List<X509Certificate2> GetMissingIntermediates(X509Chain chain)
        {
            List<X509Certificate2> list = new List<X509Certificate2>();
            // Index 0 is the leaf itself and is skipped. Every later element, the root included,
            // is checked against the machine stores.
            for (int i = 1; i < chain.ChainElements.Count; i++)
            {
                X509Certificate2 c = chain.ChainElements[i].Certificate;
                if (!CertStore.ExistsInMachineStores(c)) list.Add(c);
            }
            return list;
        }

        public static string StateText(ChainState state)
        {
            switch (state)
            {
                case ChainState.Ok: return "完整";
                case ChainState.MissingIntermediate: return "缺少中间证书";
                case ChainState.UntrustedRoot: return "根证书不受信任";
                case ChainState.SelfSigned: return "自签名";
                case ChainState.Incomplete: return "链不完整";
                default: return "检测出错";
            }
        }
    }
}
