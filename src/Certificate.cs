/*
 * Lists, lets the user pick, and signs with certificates from the current user's personal store,
 * returning results as JObject fields. List and Select apply the same filter: they skip
 * certificates whose NotAfter has passed and those whose issuer name matches either of two fixed
 * names. Sign finds a certificate by thumbprint, SHA-256-hashes the caller's bytes, and passes the
 * hash to LerAssinarHash, which picks the algorithm from the public key OID. VerifySignature
 * repeats that OID dispatch, and Sign only logs its outcome.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using NLog;

namespace NativeHost.Signer
{
    public class Certificate
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns {"certs": [...]}, with one entry per certificate that passes the filter; an
        /// empty or fully filtered store yields an empty array, not null.
        /// </summary>
        public static JObject List()
        {
            logger.Debug("Executando List()...");

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certCollection = store.Certificates;
            JObject certs = new JObject();
            JArray jCollection = new JArray();
            certs.Add("certs", jCollection);
            foreach (X509Certificate2 cert in certCollection)
            {
                // Compared with local time, so a certificate expiring exactly now is dropped;
                // certificates not yet valid are kept.
                if (cert.NotAfter <= DateTime.Now) continue;
                // With true, GetNameInfo reads the issuer's name rather than the subject's; the
                // match below ignores case under the current culture.
                var issuerCN = cert.GetNameInfo(X509NameType.DnsName, true);
                if (
                    issuerCN.Equals("MS-Organization-Access", StringComparison.CurrentCultureIgnoreCase) ||
                    issuerCN.Equals("Token Signing Public Key", StringComparison.CurrentCultureIgnoreCase)
                ) continue;
                JObject cCert = new JObject();
                cCert["thumbPrint"] = cert.Thumbprint;
                cCert["issuer"] = cert.Issuer;
                cCert["subject"] = cert.Subject;
                cCert["commonName"] = cert.GetNameInfo(X509NameType.DnsName, false);
                cCert["issuerCN"] = issuerCN;
                // The expiry string is formatted and parsed back under the same current culture,
                // so the JSON carries a date value.
                cCert["expirationDate"] = DateTime.Parse(cert.GetExpirationDateString());
                jCollection.Add(cCert);
            }
            return certs;
        }

        /// <summary>
        /// Shows the system certificate picker over the same filtered set List returns. Returns
        /// null on cancel, on an empty choice or on any exception, and ProcessMessage reports that
        /// null as "not selected".
        /// </summary>
        public static JObject Select()
        {
            logger.Debug("Executando Select()...");
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                X509Certificate2Collection storeCerts = store.Certificates;
                X509Certificate2Collection certCollection = new X509Certificate2Collection();
                X509Certificate2Enumerator en = storeCerts.GetEnumerator();
                while (en.MoveNext())
                {
                    var cert = en.Current;
                    if (cert.NotAfter <= DateTime.Now) continue;
                    var issuerCN = cert.GetNameInfo(X509NameType.DnsName, true);
                    if (
                        issuerCN.Equals("MS-Organization-Access", StringComparison.CurrentCultureIgnoreCase) ||
                        issuerCN.Equals("Token Signing Public Key", StringComparison.CurrentCultureIgnoreCase)
                    ) continue;

                    certCollection.Add(cert);
                }

                var scollection = X509Certificate2UI.SelectFromCollection(
                    certCollection, "Certificados digitais", "Selecione seu certificado",
                    X509SelectionFlag.SingleSelection
                );
                // SingleSelection returns at most one certificate, so index 0 is the user's
                // choice.
                if (scollection == null || scollection.Count == 0) return null;
                var certDaVez = scollection[0];
                return new JObject
                {
                    ["thumbPrint"] = certDaVez.Thumbprint,
                    ["publicKey"] = ExportToPEM(certDaVez),
                };
            }
            catch (Exception e)
            {
                logger.Error(e, "Selecionando certificado");
                return null;
            }
        }

        /// <summary>
        /// hashString is a comma-separated list of integers such as "72,-1,16", one per byte, and
        /// the SHA-256 of those bytes is what gets signed. Every failure path returns a result
        /// message instead of throwing; on success result is "ok" and signature holds the raw
        /// signature bytes.
        /// </summary>
        public static JObject Sign(string thumbprint, string hashString)
        {
            logger.Debug("Executando Sign()...");
            JObject jMsgRetorno = new JObject();
            if (string.IsNullOrEmpty(thumbprint))
            {
                jMsgRetorno["result"] = "Thumbprint do Certificado não informado.";
                return jMsgRetorno;
            }

            if (string.IsNullOrEmpty(hashString))
            {
                jMsgRetorno["result"] = "Conteúdo para assinar não informado.";
                return jMsgRetorno;
            }

            try
            {
                var cert = GetCertFromThumbprint(thumbprint);
                if (cert == null)
                {
                    jMsgRetorno["result"] = $"Certificate not found for Thumbprint:{thumbprint}.";
                    return jMsgRetorno;
                }

                SHA256Managed sha256 = new SHA256Managed();
                // Int32.Parse tolerates spaces around each element, but an empty element (for
                // example from a trailing comma) throws and is reported through the catch below.
                var hashStringArr = hashString.Trim().Split(',');
                var hashNewBytes = new byte[hashStringArr.Length];
                var i = 0;
                foreach (var h in hashStringArr)
                {
                    // Accepts signed or unsigned byte notation: -1 becomes 255 and 200 stays 200.
                    var elBytes = Int32.Parse(h);
                    if (elBytes < 0)
                        elBytes = elBytes + 256;
                    hashNewBytes[i++] = (byte) elBytes;
                }

                var hashSign = sha256.ComputeHash(hashNewBytes);
                var sign = LerAssinarHash(cert, hashSign);
                if (sign == null)
                {
                    jMsgRetorno["result"] = "Erro assinando (RSA/DSA/CSP certificate).";
                    return jMsgRetorno;
                }

                // Newtonsoft serializes a byte array token as a Base64 string in the reply.
                jMsgRetorno["signature"] = sign; // byte array
                jMsgRetorno["result"] = "ok";
                var isSignVerified = VerifySignature(cert, hashSign, sign);
                logger.Debug("Validação assinatura: {0}", isSignVerified);
                return jMsgRetorno;
            }
            catch (Exception exMsg)
            {
                jMsgRetorno["result"] = exMsg.ToString();
                return jMsgRetorno;
            }
        }

        /// <summary>
        /// Linear scan that upper-cases both sides, so thumbprint case does not matter; returns the
        /// first match or null. Unlike List and Select, it does not skip expired certificates.
        /// thumbprint must not be null.
        /// </summary>
        public static X509Certificate2 GetCertFromThumbprint(string thumbprint)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            X509Certificate2 certSelected = null;
            X509Certificate2Enumerator en = store.Certificates.GetEnumerator();
            while (en.MoveNext())
            {
                var cert = en.Current;
                if (cert.Thumbprint.ToUpper().Equals(thumbprint.ToUpper()))
                {
                    certSelected = cert;
                    break;
                }
            }

            return certSelected;
        }

        /// <summary>
        /// Two characters per byte, high nibble first: "1aFF" gives {0x1A, 0xFF}. An odd length
        /// throws before any conversion.
        /// </summary>
        private static byte[] HexStringToByteArray(string hex)
        {
            logger.Debug("Hex2String=>{0}", hex);
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte) ((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Subtracts an offset chosen by character range: '7' (55) gives 7, and both 'C' (67) and
        /// 'c' (99) give 12.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = (int) hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        /// <summary>
        /// Uses the same OID dispatch as LerAssinarHash, so the two must stay in step. Unknown key
        /// types and CryptographicException both give false.
        /// </summary>
        public static bool VerifySignature(X509Certificate2 cert, byte[] hashSign, byte[] signature)
        {
            logger.Debug("Cert.PublickKey.OID => {0}", cert.PublicKey.Oid.Value);
            try
            {
                switch (cert.PublicKey.Oid.Value)
                {
                    case "1.2.840.113549.1.1.1": //RSA
                        var rsa = cert.GetRSAPrivateKey();
                        return rsa.VerifyHash(hashSign, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                    case "1.2.840.10040.4.1": //DSA
                        var dsa = cert.GetDSAPrivateKey();
                        return dsa.VerifySignature(hashSign, signature);

                    case "1.2.840.10045.2.1": //ECC
                        var ecc = cert.GetECDsaPrivateKey();
                        return ecc.VerifyHash(hashSign, signature);

                    default:
                        return false;
                }
            }
            catch (CryptographicException cryptEx)
            {
                logger.Error(cryptEx, "Lendo dispositivo");
                return false;
            }
        }

        /// <summary>
        /// Picks the signing call from the public key OID: RSA uses SHA-256 with PKCS#1 v1.5
        /// padding, DSA uses SignData, and ECDSA signs the hash as given. Returns null for other
        /// key types or on a CryptographicException, which Sign reports as a signing error.
        /// </summary>
        public static byte[] LerAssinarHash(X509Certificate2 cert, byte[] hashSign)
        {
            logger.Debug("Executando LerDispositivo()...");
            logger.Debug("Cert.PublickKey.OID => {0}", cert.PublicKey.Oid.Value);
            try
            {
                switch (cert.PublicKey.Oid.Value)
                {
                    case "1.2.840.113549.1.1.1": //RSA
                        var rsa = cert.GetRSAPrivateKey();
                        return rsa.SignHash(hashSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                    case "1.2.840.10040.4.1": //DSA
                        var dsa = cert.GetDSAPrivateKey();
                        return dsa.SignData(hashSign, HashAlgorithmName.SHA256);

                    case "1.2.840.10045.2.1": //ECC
                        var ecc = cert.GetECDsaPrivateKey();
                        return ecc.SignHash(hashSign);

                    default:
                        return null;
                }
            }
            catch (CryptographicException cryptEx)
            {
                logger.Error(cryptEx, "Lendo dispositivo: {0}", cryptEx.ToString());
            }

            return null;
        }

        /// <summary>
        /// Base64-encodes the DER export and splits it into 64-character lines between the PEM
        /// markers. For 1000 Base64 characters, c is 16: fifteen full lines, then 1000 - 960 = 40
        /// characters.
        /// </summary>
        private static string ExportToPEM(X509Certificate cert)
        {
            logger.Debug("Executando ExporttoPEM()...");
            var builder = new StringBuilder();


            string b64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            var c = Math.Ceiling(b64.Length / 64.0);
            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            for (var i = 0; i < c; i++)
            {
                var partLenth = i * 64 + 64 > b64.Length
                    ? b64.Length - i * 64
                    : 64;
                builder.AppendLine(b64.Substring(i * 64, partLenth));
            }

            builder.AppendLine("-----END CERTIFICATE-----");
            return builder.ToString();
        }

        private static void Swap(ref byte a, ref byte b)
        {
            var c = a;
            a = b;
            b = c;
        }

        /// <summary>
        /// Works in place on each complete 4-byte group, swapping bytes 0 and 2 and bytes 1 and 3,
        /// so {1,2,3,4} becomes {3,4,1,2}; a shorter trailing group is left as it is.
        /// </summary>
        private static byte[] FlipInt32(byte[] rawData)
        {
            for (var i = 0; i < rawData.Length; i = i + 4)
            {
                if (rawData.Length >= i + 1 && rawData.Length >= i + 2 && rawData.Length >= i + 4)
                {
                    Swap(ref rawData[i], ref rawData[i + 2]);
                    Swap(ref rawData[i + 1], ref rawData[i + 3]);
                }
            }

            return rawData;
        }
    }
}
