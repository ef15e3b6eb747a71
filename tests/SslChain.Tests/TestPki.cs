using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;
using SslChain.Core;
using Xunit;

// Every test writes to the machine's certificate stores and registry, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SslChain.Tests
{
    /// <summary>
    /// Certificates made with the openssl command line in a temporary folder, which an HttpListener
    /// on 127.0.0.1 serves as the CA's AIA server. Dispose removes every certificate made here from
    /// the My, CertificateAuthority and Root stores and puts DisableRootAutoUpdate back.
    /// </summary>
    public sealed class TestPki : IDisposable
    {
        private const string AutoUpdateKey = @"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot";
        private static readonly StoreName[] Stores = { StoreName.My, StoreName.CertificateAuthority, StoreName.Root };
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sslchain-test-" + Guid.NewGuid().ToString("N"));
        public readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly int Port;
        private readonly List<X509Certificate2> _made = new List<X509Certificate2>();
        public readonly object AutoUpdateBefore = ReadAutoUpdate();
        private readonly HttpListener _listener = new HttpListener();

        public TestPki()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "openssl.cnf"),
                "[req]\ndistinguished_name=dn\n[dn]\n[ca]\nbasicConstraints=critical,CA:TRUE\n"
                + "keyUsage=critical,keyCertSign,cRLSign,digitalSignature\nsubjectKeyIdentifier=hash\n"
                + "[leaf]\nbasicConstraints=CA:FALSE\nsubjectKeyIdentifier=hash\n");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(Url(""));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string file) { return "http://127.0.0.1:" + Port + "/" + file; }

        public string PathOf(string file) { return Path.Combine(Dir, file); }

        /// <summary>
        /// Makes NAME.key, NAME.pem and NAME.cer (DER). The subject is "/CN=NAME TAG" unless given;
        /// issuer names an earlier certificate (self-signed without one), keyOf reuses its key,
        /// and each space-separated aia URL becomes a caIssuers entry.
        /// </summary>
        public X509Certificate2 Make(string name, string issuer = null, string keyOf = null, string subject = null,
            bool leaf = false, string aia = null)
        {
            string key = keyOf != null ? "-key " + keyOf + ".key" : "-newkey rsa:2048 -nodes -keyout " + name + ".key";
            string args = "req -x509 -config openssl.cnf -extensions " + (leaf ? "leaf" : "ca") + " " + key
                + " -subj \"" + (subject ?? "/CN=" + name + " " + Tag) + "\" -days 30 -out " + name + ".pem";
            if (issuer != null) args += " -CA " + issuer + ".pem -CAkey " + issuer + ".key";
            if (aia != null) args += " -addext \"authorityInfoAccess=caIssuers;URI:" + aia.Replace(" ", ",caIssuers;URI:") + "\"";
            OpenSsl(args);
            OpenSsl("x509 -in " + name + ".pem -outform DER -out " + name + ".cer");
            var cert = new X509Certificate2(PathOf(name + ".cer"));
            _made.Add(cert);
            return cert;
        }

        /// <summary>
        /// Puts the self-signed root NAME into Root and, into CertificateAuthority, a cross
        /// certificate with its subject, issued by the root NAME-old; sameKey gives the cross
        /// certificate the root's key. Returns the root.
        /// </summary>
        public X509Certificate2 AddConflictRoot(string name, string oldSubject = null, bool sameKey = true)
        {
            Make(name + "-old", subject: oldSubject);
            var root = Make(name);
            CertStore.AddToStore(root, StoreName.Root);
            var cross = Make(name + "-cross", issuer: name + "-old", keyOf: sameKey ? name : null, subject: "/CN=" + name + " " + Tag);
            CertStore.AddToStore(cross, StoreName.CertificateAuthority);
            return root;
        }

        public void OpenSsl(string args)
        {
            var r = Run("openssl", args, Dir);
            Assert.True(r.Item1 == 0, "openssl " + args + ": " + r.Item2);
        }

        /// <summary>Runs the built sslchain.exe under mono and returns its standard output.</summary>
        public static string RunSslChain(string command)
        {
            string exe = typeof(CertStore).Assembly.Location;
            var r = Run("mono", "\"" + exe + "\" " + command, Path.GetDirectoryName(exe));
            Assert.True(r.Item1 == 0, r.Item2);
            return r.Item2;
        }

        private static Tuple<int, string> Run(string file, string args, string dir)
        {
            var psi = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output + err.Result);
            }
        }

        public static bool InStore(X509Certificate2 cert, StoreName name)
        {
            return CertStore.FindByThumbprint(cert.Thumbprint, name) != null;
        }

        public static object ReadAutoUpdate()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(AutoUpdateKey, false))
                return k == null ? null : k.GetValue("DisableRootAutoUpdate");
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                string file = PathOf(Path.GetFileName(ctx.Request.Url.AbsolutePath));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            foreach (var cert in _made)
                foreach (var store in Stores)
                    CertStore.RemoveFromStore(cert, store);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(AutoUpdateKey))
            {
                if (AutoUpdateBefore == null) k.DeleteValue("DisableRootAutoUpdate", false);
                else k.SetValue("DisableRootAutoUpdate", AutoUpdateBefore, RegistryValueKind.DWord);
            }
            Directory.Delete(Dir, true);
        }
    }
}
