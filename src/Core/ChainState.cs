/*
 * Lists the outcomes a certificate chain check can report, numbered zero through five.
 */
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    public enum ChainState
    {
        Ok = 0,
        MissingIntermediate = 1,
        UntrustedRoot = 2,
        SelfSigned = 3,
        Incomplete = 4,
        Error = 5
    }
}
