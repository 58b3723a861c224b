// Stand-in : la cryptographie de .NET Core absente de net48 et de Mono :
// - System.Security.Cryptography.AesGcm ;
// - la méthode statique Rfc2898DeriveBytes.Pbkdf2 ;
// - ECDsaOpenSsl, une clé ECDSA qui marche partout (sous Mono, ECDsa.Create lève NotImplementedException) ;
// - l'import et l'export SPKI et PKCS#8 des clés ECDSA (ExportSubjectPublicKeyInfo, ImportSubjectPublicKeyInfo,
//   ExportPkcs8PrivateKey, ImportPkcs8PrivateKey).
// Le travail est confié à BouncyCastle.Cryptography. Seuls les membres appelés par le programme sont là.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography
{
    /// <summary>AES en mode GCM (stand-in de System.Security.Cryptography.AesGcm).</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _cle;
        private readonly int _etiquette;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            if (key == null || (key.Length != 16 && key.Length != 24 && key.Length != 32))
                throw new CryptographicException("Taille de clé AES invalide.");
            if (tagSizeInBytes < 12 || tagSizeInBytes > 16)
                throw new ArgumentException("Taille d'étiquette invalide.", nameof(tagSizeInBytes));
            _cle = (byte[])key.Clone();
            _etiquette = tagSizeInBytes;
        }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            if (ciphertext.Length != plaintext.Length || tag.Length != _etiquette)
                throw new ArgumentException("Tailles incohérentes.");
            GcmBlockCipher g = Chiffreur(true, nonce, associatedData);
            byte[] sortie = new byte[g.GetOutputSize(plaintext.Length)];
            int n = g.ProcessBytes(plaintext, 0, plaintext.Length, sortie, 0);
            g.DoFinal(sortie, n);
            Buffer.BlockCopy(sortie, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(sortie, plaintext.Length, tag, 0, _etiquette);
        }

        /// <summary>Lève CryptographicException si l'étiquette ne correspond pas (donnée modifiée ou mauvaise clé).</summary>
        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            if (plaintext.Length != ciphertext.Length || tag.Length != _etiquette)
                throw new ArgumentException("Tailles incohérentes.");
            GcmBlockCipher g = Chiffreur(false, nonce, associatedData);
            byte[] entree = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, entree, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, entree, ciphertext.Length, tag.Length);
            byte[] sortie = new byte[g.GetOutputSize(entree.Length)];
            try
            {
                int n = g.ProcessBytes(entree, 0, entree.Length, sortie, 0);
                g.DoFinal(sortie, n);
            }
            catch (InvalidCipherTextException e)
            {
                Array.Clear(sortie, 0, sortie.Length);
                throw new CryptographicException("L'étiquette d'authentification ne correspond pas.", e);
            }
            Buffer.BlockCopy(sortie, 0, plaintext, 0, plaintext.Length);
        }

        private GcmBlockCipher Chiffreur(bool chiffre, byte[] nonce, byte[]? associees)
        {
            if (nonce == null || nonce.Length != 12)
                throw new ArgumentException("Le nonce AES-GCM fait 12 octets.", nameof(nonce));
            GcmBlockCipher g = new(new AesEngine());
            g.Init(chiffre, new AeadParameters(new KeyParameter(_cle), _etiquette * 8, nonce, associees));
            return g;
        }

        public void Dispose() => Array.Clear(_cle, 0, _cle.Length);
    }

    /// <summary>La dérivation PBKDF2 statique de .NET Core (stand-in de Rfc2898DeriveBytes.Pbkdf2).</summary>
    public static class Rfc2898DeriveBytesStatique
    {
        extension(Rfc2898DeriveBytes)
        {
            // This stub makes no check of its own before handing the arguments to BouncyCastle,
            // whereas .NET's Pbkdf2 throws ArgumentOutOfRangeException when iterations or
            // outputLength is not positive.
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                Pkcs5S2ParametersGenerator g = new(DigestUtilities.GetDigest(hashAlgorithm.Name));
                g.Init(password, salt, iterations);
                return ((KeyParameter)g.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
            }
        }
    }

    /// <summary>
    /// Clé ECDSA calculée par BouncyCastle (stand-in de ECDsaOpenSsl de .NET Core) : signature au format
    /// IEEE P1363 (r puis s, à taille fixe), comme ECDsa.SignData de .NET.
    /// </summary>
    public sealed class ECDsaOpenSsl : ECDsa
    {
        private DerObjectIdentifier _oid;
        private ECDomainParameters _domaine;
        private ECPrivateKeyParameters? _prive;
        private ECPublicKeyParameters _public;

        public ECDsaOpenSsl() : this(ECCurve.NamedCurves.nistP256) { }
        public ECDsaOpenSsl(ECCurve curve) => GenerateKey(curve);

        public override void GenerateKey(ECCurve curve)
        {
            Courbe(curve);
            ECKeyPairGenerator g = new();
            g.Init(new ECKeyGenerationParameters(_oid, new SecureRandom()));
            AsymmetricCipherKeyPair p = g.GenerateKeyPair();
            _prive = (ECPrivateKeyParameters)p.Private;
            _public = (ECPublicKeyParameters)p.Public;
        }

        /// <summary>
        /// This stub accepts only named curves: an OID that BouncyCastle knows, or P-256, P-384 or
        /// P-521 by friendly name. An explicit curve with no OID throws
        /// PlatformNotSupportedException here, while .NET's ECDsaOpenSsl also takes explicit prime
        /// and characteristic-2 curves.
        /// </summary>
        private void Courbe(ECCurve curve)
        {
            string oid = curve.Oid?.Value ?? "";
            if (oid == "")
                oid = curve.Oid?.FriendlyName switch
                {
                    "nistP256" or "ECDSA_P256" => "1.2.840.10045.3.1.7",
                    "nistP384" or "ECDSA_P384" => "1.3.132.0.34",
                    "nistP521" or "ECDSA_P521" => "1.3.132.0.35",
                    _ => throw new PlatformNotSupportedException("Courbe elliptique non prise en charge.")
                };
            _oid = new DerObjectIdentifier(oid);
            X9ECParameters x9 = ECNamedCurveTable.GetByOid(_oid) ?? throw new PlatformNotSupportedException("Courbe elliptique non prise en charge.");
            _domaine = new ECNamedDomainParameters(_oid, x9);
            KeySizeValue = x9.Curve.FieldSize;
            LegalKeySizesValue = [new KeySizes(KeySizeValue, KeySizeValue, 0)];
        }

        private int TailleOctets => (_domaine.N.BitLength + 7) / 8;

        public override byte[] SignHash(byte[] hash)
        {
            if (_prive == null) throw new CryptographicException("Clé privée absente.");
            // Here k is derived from the private key and the hash through HMAC-SHA-256, whatever
            // hash was used, so signing the same hash twice gives the same signature. The real
            // ECDsaOpenSsl leaves k to OpenSSL, which draws it at random, so two signatures of the
            // same hash differ. Both kinds verify the same way.
            ECDsaSigner s = new(new HMacDsaKCalculator(DigestUtilities.GetDigest("SHA-256")));
            s.Init(true, _prive);
            BigInteger[] rs = s.GenerateSignature(hash);
            byte[] sig = new byte[2 * TailleOctets];
            rs[0].ToByteArrayUnsigned().CopyTo(sig, TailleOctets - rs[0].ToByteArrayUnsigned().Length);
            rs[1].ToByteArrayUnsigned().CopyTo(sig, sig.Length - rs[1].ToByteArrayUnsigned().Length);
            return sig;
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (signature == null || signature.Length != 2 * TailleOctets) return false;
            ECDsaSigner s = new();
            s.Init(false, _public);
            return s.VerifySignature(hash, new BigInteger(1, signature, 0, TailleOctets), new BigInteger(1, signature, TailleOctets, TailleOctets));
        }

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            IDigest d = DigestUtilities.GetDigest(hashAlgorithm.Name);
            d.BlockUpdate(data, offset, count);
            return DigestUtilities.DoFinal(d);
        }

        protected override byte[] HashData(IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            using IO.MemoryStream m = new();
            data.CopyTo(m);
            byte[] b = m.ToArray();
            return HashData(b, 0, b.Length, hashAlgorithm);
        }

        public override ECParameters ExportParameters(bool includePrivateParameters)
        {
            if (includePrivateParameters && _prive == null) throw new CryptographicException("Clé privée absente.");
            return new ECParameters
            {
                Curve = ECCurve.CreateFromValue(_oid.Id),
                Q = new ECPoint
                {
                    X = _public.Q.Normalize().AffineXCoord.GetEncoded(),
                    Y = _public.Q.Normalize().AffineYCoord.GetEncoded()
                },
                D = includePrivateParameters ? _prive!.D.ToByteArrayUnsigned() : null
            };
        }

        /// <summary>
        /// .NET's ECDsaOpenSsl checks the parameters with ECParameters.Validate and throws
        /// CryptographicException on missing or mismatched sizes; this stub makes no such check
        /// before building the key.
        /// </summary>
        public override void ImportParameters(ECParameters parameters)
        {
            Courbe(parameters.Curve);
            _prive = parameters.D != null ? new ECPrivateKeyParameters("EC", new BigInteger(1, parameters.D), _oid) : null;
            _public = parameters.Q.X != null
                ? new ECPublicKeyParameters("EC", _domaine.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y)), _oid)
                : new ECPublicKeyParameters("EC", _domaine.G.Multiply(_prive!.D).Normalize(), _oid);
        }

        internal AsymmetricKeyParameter Publique => _public;
        internal AsymmetricKeyParameter Privee => _prive ?? throw new CryptographicException("Clé privée absente.");

        internal void Importe(AsymmetricKeyParameter cle)
        {
            if (cle is ECPrivateKeyParameters pr)
            {
                Courbe(ECCurve.CreateFromValue(pr.PublicKeyParamSet.Id));
                _prive = new ECPrivateKeyParameters("EC", pr.D, _oid);
                _public = new ECPublicKeyParameters("EC", _domaine.G.Multiply(pr.D).Normalize(), _oid);
            }
            else if (cle is ECPublicKeyParameters pu)
            {
                Courbe(ECCurve.CreateFromValue(pu.PublicKeyParamSet.Id));
                _prive = null;
                _public = new ECPublicKeyParameters("EC", pu.Q, _oid);
            }
            else throw new CryptographicException("Ce n'est pas une clé ECDSA.");
        }
    }

    /// <summary>Import et export SPKI / PKCS#8 des clés ECDSA (méthodes de .NET Core absentes de net48).</summary>
    public static class ECDsaImportExport
    {
        extension(ECDsa cle)
        {
            public byte[] ExportSubjectPublicKeyInfo()
                => SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Copie(cle, false).Publique).GetDerEncoded();

            public byte[] ExportPkcs8PrivateKey()
                => PrivateKeyInfoFactory.CreatePrivateKeyInfo(Copie(cle, true).Privee).GetDerEncoded();

            public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
            {
                Importe(cle, PublicKeyFactory.CreateKey(source));
                bytesRead = Asn1Object.FromByteArray(source).GetDerEncoded().Length;
            }

            public void ImportPkcs8PrivateKey(byte[] source, out int bytesRead)
            {
                Importe(cle, PrivateKeyFactory.CreateKey(source));
                bytesRead = Asn1Object.FromByteArray(source).GetDerEncoded().Length;
            }
        }

        /// <summary>Une clé ECDSA d'un autre fournisseur passe par ses paramètres.</summary>
        private static ECDsaOpenSsl Copie(ECDsa cle, bool prive)
        {
            if (cle is ECDsaOpenSsl b) return b;
            ECDsaOpenSsl c = new();
            c.ImportParameters(cle.ExportParameters(prive));
            return c;
        }

        private static void Importe(ECDsa cle, AsymmetricKeyParameter k)
        {
            if (cle is ECDsaOpenSsl b) { b.Importe(k); return; }
            ECDsaOpenSsl c = new();
            c.Importe(k);
            cle.ImportParameters(c.ExportParameters(k.IsPrivate));
        }
    }
}
