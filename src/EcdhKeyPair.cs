using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace BelreNor
{
    /// <summary>
    /// Coppia di chiavi P-256 effimera per l'ECDH di sessione. La chiave pubblica viaggia come blob
    /// ECC di 72 byte: intestazione di 8 byte ("ECK1", lunghezza 32) seguita da X e Y.
    /// </summary>
    internal sealed class EcdhKeyPair : IDisposable
    {
        private static readonly X9ECParameters Curve = NistNamedCurves.GetByName("P-256");
        internal static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        private static readonly byte[] BlobHeader = { 0x45, 0x43, 0x4B, 0x31, 0x20, 0x00, 0x00, 0x00 };

        private ECPrivateKeyParameters privateKey;

        public string PublicHex { get; private set; }

        public EcdhKeyPair()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            privateKey = (ECPrivateKeyParameters)pair.Private;
            var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
            byte[] blob = new byte[72];
            Buffer.BlockCopy(BlobHeader, 0, blob, 0, 8);
            Buffer.BlockCopy(q.AffineXCoord.GetEncoded(), 0, blob, 8, 32);
            Buffer.BlockCopy(q.AffineYCoord.GetEncoded(), 0, blob, 40, 32);
            PublicHex = SessionCrypto.ToHex(blob);
        }

        /// <summary>SHA-256 della coordinata X del punto condiviso; lancia se la chiave del peer non è valida.</summary>
        public byte[] DeriveSharedSecret(string peerPubHex)
        {
            if (privateKey == null) throw new ObjectDisposedException("EcdhKeyPair");
            byte[] blob = SessionCrypto.HexToBytes(peerPubHex);
            if (blob == null || blob.Length != 72 || !SessionCrypto.ConstantTimeBytesEquals(blob, 0, BlobHeader, 0, 8))
                throw new CryptographicException("Chiave pubblica del peer non valida.");
            byte[] x = new byte[32], y = new byte[32];
            Buffer.BlockCopy(blob, 8, x, 0, 32);
            Buffer.BlockCopy(blob, 40, y, 0, 32);
            // ValidatePoint refuses a point that is not on the curve.
            var point = Curve.Curve.ValidatePoint(new BigInteger(1, x), new BigInteger(1, y));
            var agreement = new ECDHBasicAgreement();
            agreement.Init(privateKey);
            byte[] shared = BigIntegers.AsUnsignedByteArray(32, agreement.CalculateAgreement(new ECPublicKeyParameters(point, Domain)));
            using (var sha = SHA256.Create())
            {
                byte[] secret = sha.ComputeHash(shared);
                Array.Clear(shared, 0, shared.Length);
                return secret;
            }
        }

        public void Dispose()
        {
            privateKey = null;
        }
    }
}
