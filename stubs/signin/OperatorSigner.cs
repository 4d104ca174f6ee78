// Stand-in for the sign-in service that vouches for an operator. It holds the service's P-256
// private key (whose public half is in SessionCrypto) and signs a client's handshake fields the way
// VerifyOperatorHandshake checks them. A client uses it for PROMPT2 requests; the tests compile it.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;

namespace BelreNor.Stubs
{
    public static class OperatorSigner
    {
        private const string PrivateKeyHex = "76bbbc84629b2057612c8d2290c7a71c3adba521a5030f5b31c4fd4b4c02f300";

        /// <summary>Firma r || s (64 byte, esadecimale) sui campi dell'handshake.</summary>
        public static string Sign(string channel, string hostId, string requesterId, string clientPubHex, string operatorToken)
        {
            var signer = new ECDsaSigner();
            signer.Init(true, new ECPrivateKeyParameters(new BigInteger(PrivateKeyHex, 16), EcdhKeyPair.Domain));
            BigInteger[] rs = signer.GenerateSignature(SessionCrypto.OperatorHandshakeDigest(channel, hostId, requesterId, clientPubHex, operatorToken));
            return SessionCrypto.ToHex(Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1])));
        }
    }
}
