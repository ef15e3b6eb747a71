/*
 * Repairs certificate chains on the local machine. For each non-self-signed certificate it
 * repeatedly builds an X509Chain with revocation checks off. When the chain is partial or ends in
 * an untrusted root, it downloads issuers from the AIA caIssuers URLs or installs the chain's own
 * self-signed top, putting self-signed certificates in the Root store and all others in the
 * CertificateAuthority store. When no further progress is possible, FinalVerdict rebuilds once
 * more and updates the Checked/Fixed/Failed counters of a shared FixResult. Separately,
 * conflicting roots can be backed up to a folder and removed, and RestoreRoots reinstalls whatever
 * root_*.cer files that folder holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    // 通用链修复：
    //   通过 AIA 下载链上缺失的上级证书并安装（中间证书装入中间证书存储，自签根装入根存储），使链构建成功；
    //   另提供冲突根证书的备份删除与回滚。
    public class ChainFixer
    {
        /// <summary>
        /// Caps the build, install and rebuild loop, so a chain that keeps yielding new installs
        /// without ever completing stops after six builds and goes to FinalVerdict.
        /// </summary>
        private const int MaxRounds = 6;  // 最大修复轮数，防止死循环

        private readonly Action<string> _log;

        public ChainFixer(Action<string> logger)
        {
            // A null logger becomes a no-op delegate, so Log never needs a null check.
            _log = logger ?? (m => { });
        }

        private void Log(string msg) { _log(msg); }

        // 通用修复：逐个处理非自签证书，统计检查 / 已修复 / 失败数
        public FixResult FixGeneric(IEnumerable<X509Certificate2> certs)
        {
            var r = new FixResult();
            foreach (var c in certs)
            {
                // Self-signed is judged only by comparing the Subject and Issuer strings, and such
                // certificates are not counted in Checked at all.
                if (c.Subject == c.Issuer)  // 跳过自签根证书本身
                    continue;
                r.Checked++;
                string disp = CertNaming.GetDisplayName(c);
                // Errors are isolated per certificate: an exception counts that one as Failed and
                // the loop continues. A chain already complete on the first build raises only
                // Checked, so Checked minus Fixed minus Failed gives the certificates that needed
                // nothing.
                try { FixSingleCert(c, disp, r); }
                catch (Exception ex)
                {
                    r.Failed++;
                    Log("处理出错: " + disp + " - " + ex.Message);
                }
            }
            return r;
        }

        // 单证书修复循环：
        //   重复（最多 MaxRounds 轮）：建链 → 有上级缺失证书则安装并继续；
        //   链已完整则结束；无法继续则输出最终结论。
        private void FixSingleCert(X509Certificate2 cert, string name, FixResult r)
        {
            // Example: in round 1 the build fails with PartialChain and an intermediate is
            // downloaded and installed. In round 2 the build succeeds and nothing is missing, so
            // Fixed is incremented and the method returns.
            for (int round = 1; round <= MaxRounds; round++)
            {
                var chain = new X509Chain();
                // With revocation off, unreachable CRL or OCSP endpoints never fail a build; only
                // trust, structure, time and signature problems drive the branches below.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                try
                {
                    bool built = chain.Build(cert);
                    if (built)
                    {
                        // A successful build can still rest on certificates that are not in the
                        // local stores. Each one reported is installed, and the store is chosen by
                        // whether it is self-signed.
                        var missing = ChainChecker.GetMissingIntermediates(chain);
                        if (missing.Count == 0)
                        {
                            if (round == 1) Log("已完整，无需修复: " + name);               // 初始即完整
                            else { r.Fixed++; Log("修复成功，链已完整: " + name); }          // 修复后达到完整
                            // The round number separates "complete from the start", which changes
                            // neither Fixed nor Failed, from "completed by this repair".
                            return;  // 结束循环，绝不继续往下
                        }
                        // 建链成功但 missing 非空：PARTIAL_CHAIN 补全
                        bool addedAny = false;
                        foreach (var m in missing)
                        {
                            var target = (m.Subject == m.Issuer) ? StoreName.Root : StoreName.CertificateAuthority;
                            if (CertStore.AddToStore(m, target))
                            {
                                addedAny = true;
                                Log((target == StoreName.Root)
                                    ? "已安装根证书: " + m.Subject
                                    : "已安装中间证书(此前不在本机存储): " + m.Subject);
                            }
                        }
                        // If nothing new was installed, another round would rebuild the same
                        // chain, so the loop stops here.
                        if (!addedAny)                         // 无法继续，输出最终结论
                        {
                            FinalVerdict(cert, name, r);
                            return;
                        }
                        continue;  // 已取得补丁但未完整 → 进入下一轮
                    }

                    // 建链非 Valid：按状态位分支修复
                    X509ChainStatusFlags all = X509ChainStatusFlags.NoError;
                    // ChainStatus can hold several entries; OR-ing them gives one mask to test
                    // each flag against.
                    foreach (var st in chain.ChainStatus) all |= st.Status;

                    bool patched = false;
                    if ((all & X509ChainStatusFlags.PartialChain) != 0)
                        patched = FixMissingIntermediate(chain, name);
                    // Root installation is tried only when the missing-intermediate path installed
                    // nothing. Otherwise the next round rebuilds first and re-examines the flags.
                    if (!patched && (all & X509ChainStatusFlags.UntrustedRoot) != 0)
                        patched = FixUntrustedRoot(chain, name);

                    if (!patched)                              // 无法继续，输出最终结论
                    {
                        FinalVerdict(cert, name, r);
                        return;
                    }
                    // patched=true：已取得补丁并安装 → 进入下一轮重新验证
                }
                finally { chain.Reset(); }
            }
            // Reached only when all six rounds installed something yet never produced a complete
            // chain.
            FinalVerdict(cert, name, r);  // 达到轮数上限：输出最终结论
        }

        // 缺中间证书：沿链顶端证书的 AIA 下载上级证书并安装到中间证书存储
        private bool FixMissingIntermediate(X509Chain chain, string name)
        {
            if (chain.ChainElements.Count == 0) return false;
            // The last element is the furthest certificate the build reached. In a partial chain
            // its issuer is the one missing, so its AIA URLs point at that issuer.
            var top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            var urls = AiaDownloader.ExtractCaIssuerUrls(top);
            if (urls.Count == 0)
            {
                Log("链顶端证书无 AIA，无法自动下载上级（可用「导入中间证书」手动补）: "
                    + CertNaming.GetDisplayName(top) + " <- " + name);
                return false;
            }
            bool anyAdded = false;
            foreach (var url in urls)
            {
                try
                {
                    // A failing URL is logged inside this try, and the remaining URLs are still
                    // tried.
                    var downloaded = AiaDownloader.Download(url, 30000);
                    foreach (var d in downloaded)
                    {
                        // A downloaded bundle may contain the top certificate itself, which is
                        // recognised by thumbprint and not reinstalled.
                        if (string.Equals(d.Thumbprint, top.Thumbprint))
                            continue;  // 跳过链顶端证书自身
                        if (d.Subject == d.Issuer)  // 自签根 → 确为本链签发者时才视为根证书，安装到受信任根存储
                        {
                            // A self-signed download is trusted only if SignsChain shows it
                            // anchors this chain, so an unrelated root in the same bundle is not
                            // added to Root. Intermediates get no such check.
                            if (SignsChain(top, downloaded, d) && CertStore.AddToStore(d, StoreName.Root))
                            {
                                anyAdded = true;
                                Log("已安装根证书: " + d.Subject);
                            }
                        }
                        else  // 非自签 → 中间证书，安装到「中间证书颁发机构」存储
                        {
                            if (CertStore.AddToStore(d, StoreName.CertificateAuthority))
                            {
                                anyAdded = true;
                                Log("已安装中间证书: " + d.Subject);
                            }
                        }
                    }
                }
                catch (Exception ex) { Log("下载失败: " + url + ": " + ex.Message); }
            }
            return anyAdded;
        }

        // 下载的自签根是否签发了本链：借下载的证书从链顶端重新建链，须到达该根且各级签名有效
        private static bool SignsChain(X509Certificate2 top, List<X509Certificate2> downloaded, X509Certificate2 root)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Putting every downloaded certificate in ExtraStore lets the build reach the
            // downloaded root without installing it. The Build result is ignored because an
            // untrusted root makes it false anyway.
            chain.ChainPolicy.ExtraStore.AddRange(downloaded.ToArray());
            try
            {
                chain.Build(top);
                var last = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                // Both conditions must hold: the chain ends exactly at this root, and no status
                // entry reports a bad signature.
                return last.Thumbprint == root.Thumbprint && SignaturesValid(chain);
            }
            finally { chain.Reset(); }
        }

        /// <summary>
        /// Only the NotSignatureValid bit is inspected, so untrusted-root, time or usage problems
        /// leave this true.
        /// </summary>
        private static bool SignaturesValid(X509Chain chain)
        {
            foreach (var st in chain.ChainStatus)
                if ((st.Status & X509ChainStatusFlags.NotSignatureValid) != 0) return false;
            return true;
        }

        // 根证书不受信任（UNTRUSTED_ROOT）：链的顶端元素（自签根）确实签发了本链时，安装到 ROOT 存储，
        // 由外层重新建链验证。
        private bool FixUntrustedRoot(X509Chain chain, string name)
        {
            int n = chain.ChainElements.Count;
            if (n == 0) return false;
            var rootElem = chain.ChainElements[n - 1].Certificate;
            // The top must be self-signed and every signature in the chain must verify before it
            // is trusted.
            if (rootElem.Subject != rootElem.Issuer || !SignaturesValid(chain))
                return false;  // 顶端不是自签根，或它没有签发本链 → 无法补全
            try
            {
                // A false result from AddToStore also returns false, which sends the caller to
                // FinalVerdict.
                if (CertStore.AddToStore(rootElem, StoreName.Root))
                {
                    Log("已安装根证书: " + rootElem.Subject);
                    return true;  // 已补全，让外层重新验证
                }
            }
            catch (Exception ex) { Log("安装根证书失败: " + rootElem.Subject + ": " + ex.Message); }
            return false;
        }

        // 修复结论：统一的最终判定入口。各分支在无法继续时调用本方法，
        // 重新建链后统计已修复，或给出仍缺中间证书 / 根不受信任 / 具体状态位等失败提示。
        private void FinalVerdict(X509Certificate2 cert, string name, FixResult r)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            try
            {
                // Builds from scratch so the verdict reflects the stores after every install made
                // so far.
                if (chain.Build(cert))
                {
                    // 判据：建链成功 但 仍 missing 非空 ⇒ 不算修复成功
                    var missing = ChainChecker.GetMissingIntermediates(chain);
                    // A chain that builds but still depends on certificates outside the local
                    // stores counts as Failed.
                    if (missing.Count == 0)
                    {
                        r.Fixed++;
                        Log("修复成功，链已完整: " + name);
                    }
                    else
                    {
                        r.Failed++;
                        Log("链仍依赖不在本机存储的中间证书: " + name);
                    }
                    return;
                }
                // 建链最终失败：输出具体原因（含有效期 NOT_TIME_VALID 等）
                X509ChainStatusFlags all = X509ChainStatusFlags.NoError;
                foreach (var s in chain.ChainStatus) all |= s.Status;
                r.Failed++;
                // Reasons are reported in order of precedence: PartialChain first, then
                // UntrustedRoot, and only then the remaining bits.
                if ((all & X509ChainStatusFlags.PartialChain) != 0)
                    Log("仍缺中间证书: " + name + "（AIA 下载失败或无 AIA，可手动导入中间证书）");
                else if ((all & X509ChainStatusFlags.UntrustedRoot) != 0)
                    Log("根证书仍不受信任: " + name);
                else
                    Log("无法自动修复: " + name + " - " + FlagsText(all));
            }
            finally { chain.Reset(); }
        }

        // 将 X509ChainStatusFlags 翻译为中文失败原因
        private static string FlagsText(X509ChainStatusFlags flags)
        {
            // Each known bit adds one phrase. For example, NotTimeValid together with Revoked
            // yields two phrases joined by the Chinese enumeration comma.
            var list = new List<string>();
            if ((flags & X509ChainStatusFlags.NotTimeValid) != 0) list.Add("证书已过期或未生效");
            if ((flags & X509ChainStatusFlags.NotTimeNested) != 0) list.Add("有效期不嵌套");
            if ((flags & X509ChainStatusFlags.Revoked) != 0) list.Add("证书已吊销");
            if ((flags & X509ChainStatusFlags.NotSignatureValid) != 0) list.Add("签名无效");
            if ((flags & X509ChainStatusFlags.NotValidForUsage) != 0) list.Add("证书用途不匹配");
            if ((flags & X509ChainStatusFlags.InvalidBasicConstraints) != 0) list.Add("基本约束无效");
            if ((flags & X509ChainStatusFlags.RevocationStatusUnknown) != 0) list.Add("吊销状态未知");
            if ((flags & X509ChainStatusFlags.Cyclic) != 0) list.Add("链存在循环");
            // 兜底：若无任何已知位，至少返回枚举名
            return list.Count == 0 ? flags.ToString() : string.Join("、", list.ToArray());
        }

        // 从受信任根存储删除传入的冲突根证书
        // - 删除前备份到 root_<thumbprint>.cer；最后禁用根证书自动更新
        public FixResult RemoveConflictRoots(List<X509Certificate2> roots, string backupDir)
        {
            var r = new FixResult();
            // A null or empty list returns zero counts without creating the folder or touching
            // auto-update.
            if (roots == null || roots.Count == 0)
            {
                Log("未选择要删除的冲突根。");
                return r;
            }
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);

            foreach (var c in roots)
            {
                r.Checked++;
                try
                {
                    // The name depends only on the thumbprint, so the same certificate passed
                    // twice overwrites one backup file. RestoreRoots later finds these files by
                    // the root_*.cer pattern.
                    string bak = Path.Combine(backupDir, "root_" + c.Thumbprint + ".cer");
                    // The backup is written before removal. If exporting or writing throws, the
                    // root stays in the store and counts as Failed.
                    File.WriteAllBytes(bak, c.Export(X509ContentType.Cert));
                    Log("已备份根证书: " + bak);
                    CertStore.RemoveFromStore(c, StoreName.Root);
                    Log("已删除冲突根: " + c.Subject);
                    r.Fixed++;
                }
                catch (Exception ex)
                {
                    r.Failed++;
                    Log("删除冲突根失败: " + c.Subject + ": " + ex.Message);
                }
            }

            // Runs once after the loop, whatever the removal results were. Its failure is only
            // logged and not counted in the result.
            try { RootAutoUpdate.Disable(); Log("已禁用根证书自动更新。"); }
            catch (Exception ex) { Log("禁用根证书自动更新失败: " + ex.Message); }
            return r;
        }

        // 把备份目录内的根证书重新安装回本机 Root 存储（回滚）
        public FixResult RestoreRoots(string backupDir)
        {
            var r = new FixResult();
            if (!Directory.Exists(backupDir)) { Log("无备份目录，无可回滚内容。"); return r; }
            var files = Directory.GetFiles(backupDir, "root_*.cer");
            foreach (var f in files)
            {
                r.Checked++;
                try
                {
                    var c = new X509Certificate2(f);
                    if (CertStore.AddToStore(c, StoreName.Root))
                        Log("已恢复根证书: " + c.Subject);
                    // Fixed is incremented whenever no exception occurs, even if AddToStore
                    // returned false and nothing was logged.
                    r.Fixed++;
                }
                catch (Exception ex) { r.Failed++; Log("恢复失败: " + f + ": " + ex.Message); }
            }
            return r;
        }
    }
}
