/*
 * Tests a certificate named on the command line, taken either from the Windows personal store or
 * from a PKCS#12 file given as "file,password". Main reads the certificate's KeyUsage extension to
 * decide whether it can sign and decrypt, and stops unless it has at least one of these and a
 * private key. When decryption is possible, it signs a sample message (if signing is possible),
 * encrypts it, decrypts it and exports the certificate as PEM. A file whose private key lacks a
 * key exchange algorithm is first rebuilt by CorrectionKeyExchangeAlgorithm, which runs OpenSSL
 * through RunDosCommand with arguments built by QuoteArgument.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Xml;

namespace testcertificat
{
    class Program
    {
        /// <summary>
        /// UTF-16 little-endian, so each character of the test text becomes two bytes.
        /// </summary>
        static Encoding unicode = Encoding.Unicode;

        static void Main(string[] args)
        {
            bool decryptPossible = false;
            bool signaturePossible = false;

            // The file form must reach the program as one token, because it is later split on the
            // comma inside args[0].
            if (args.Length != 1)
            {
                Console.WriteLine("\r\n\r\ntestCertificat, version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());

                Console.WriteLine("\r\nErreur de syntaxe !");
                Console.WriteLine("\r\n-> Pour un test de certificat dans magasin Windows :");
                Console.WriteLine("\ttestcertificat <nom du certificat dans magasin>");
                Console.WriteLine("\tLe nom du certificat correspond à son libellé tel qu'il apparait dans la colonne 'Délivré à' dans le gestionnaire de certificat Windows.");

                Console.WriteLine("\r\n-> Pour un test de certificat sous forme de fichier pfx/p12 :");
                Console.WriteLine("\ttestcertificat <nom du fichier certificat, mot de passe>");
                return;
            }

            string[] p12Split = null;
            string outputFilename = "";
            // The store is searched first, and the argument is read as "file,password" only when
            // that search returns null.
            X509Certificate2 aCertif = FindCertificate(args[0]);

            if (aCertif == null)
            {
                // on essaye avec un fichier certificat
                p12Split = args[0].Split(new Char[] { ',' });

                // Exactly two parts are needed, so a password containing a comma gives three parts
                // and falls into the syntax message.
                if (p12Split.Length == 2)
                {
                    try
                    {
                        aCertif = new X509Certificate2(p12Split[0], p12Split[1]);
                        
                        // Derives the base name for the PEM export: "certs\client.p12" gives
                        // "client".
                        FileInfo finfo = new FileInfo(p12Split[0]);
                        if (finfo != null)
                        {
                            outputFilename = finfo.Name;
                            outputFilename = outputFilename.Replace(finfo.Extension, "");
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Vérifiez le mot de passe de la ligne de commande");
                    }
                }
                else
                {
                    Console.WriteLine("Verifiez la syntaxe de la commande. Si il s'agit d'un fichier certificat, il faut ajouter le mot de passe dans la ligne de commande");
                }
            }
            else
            {
                // For a store certificate the subject text itself becomes the base name of the
                // exported PEM file.
                outputFilename = args[0];
            }

            if (aCertif == null)
            {
                Console.WriteLine("Certificat '{0}' introuvable", args[0]);
                return;
            }

            // The standard KeyUsage extension; the indexer returns null when the certificate does
            // not carry it.
            X509KeyUsageExtension aUtilisationCertificat = (X509KeyUsageExtension)aCertif.Extensions["2.5.29.15"];
            Console.WriteLine("");

            if (aUtilisationCertificat != null)
            {
                // Certificat utilisable pour *décrypter* les messages sont fourni encrypté
                if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.KeyEncipherment) != 0)
                {
                    decryptPossible = true;
                    Console.WriteLine("-> Certificat utilisable pour decrypter les messages (KeyEncipherment).");
                }
                if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0)
                {
                    // Certificat utilisable pour *signer* les messages
                    signaturePossible = true;
                    Console.WriteLine("-> Certificat utilisable pour signer les messages (NonRepudiation).");
                }
                if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0)
                {
                    // Certificat utilisable pour *signer* les messages
                    signaturePossible = true;
                    Console.WriteLine("-> Certificat utilisable pour signer les messages (DigitalSignature).");
                }

                // The other usage flags are printed only when one of the two capabilities is
                // missing.
                if (!signaturePossible || !decryptPossible)
                {
                    // debug !!
                    // certif utilisable pour X
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.CrlSign) != 0)
                        Console.WriteLine("X509KeyUsageFlags.CrlSign");
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.DataEncipherment) != 0)
                        Console.WriteLine("X509KeyUsageFlags.DataEncipherment");
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.DecipherOnly) != 0)
                        Console.WriteLine("X509KeyUsageFlags.DecipherOnly");
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.EncipherOnly) != 0)
                        Console.WriteLine("X509KeyUsageFlags.EncipherOnly");
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.KeyAgreement) != 0)
                        Console.WriteLine("X509KeyUsageFlags.KeyAgreement");
                    if ((aUtilisationCertificat.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0)
                        Console.WriteLine("X509KeyUsageFlags.KeyCertSign");
                }

            }
            else
            {
                Console.WriteLine("-> Certificat inutilisable, propriété 'KeyUsage' non-disponible.");
            }

            // Also reached when KeyUsage is absent, since both flags then stay false.
            if (!signaturePossible && !decryptPossible)
            {
                Console.WriteLine("-> Certificat inutilisable pour signer, decrypter les messages.");
                return;
            }

            // Signing and decrypting both need the private key, so its absence ends the test.
            if (!aCertif.HasPrivateKey)
            {
                Console.WriteLine("Le certificat ne possède pas de clé privée (obligatoire pour signer/décrypter)");
                return;
            }

            // All tests run only in this branch, so a certificate that can only sign ends after
            // the private key check.
            if (decryptPossible) // test encryption ?
            {

                // Il faut d'abord corriger la propriété 'KeyExchangeAlgorithm'
                // Si le certificat provient du magasin, il n'est pas possible de corriger cette erreur
                // Il faut alors exporter le certificat depuis le magasin sous forme de fichier
                // Il faudra alors ensuite impérativement utiliser ce nouveau certificat pour la suite
                if (aCertif.PrivateKey.KeyExchangeAlgorithm == null)
                {
                    Console.WriteLine("\r\nLa propriété 'KeyExchangeAlgorithm' du certificat n'est pas renseignée.");
                    Console.WriteLine("La fonction de décrytage ne fonctionnera pas.");

                    // p12Split is non-null here only when the certificate came from a file,
                    // because the store lookup must have failed first.
                    if (p12Split != null)
                    {
                        Console.Write("\r\n-> Correction du certificat...");
                        if (CorrectionKeyExchangeAlgorithm(p12Split[0], p12Split[1]))
                        {
                            // The file on disk has been rebuilt, so it is loaded again; the object
                            // loaded earlier still holds the uncorrected key.
                            aCertif = new X509Certificate2(p12Split[0], p12Split[1]);
                            Console.WriteLine("\r\n* Certificat corrigé.");
                            Console.WriteLine("* ATTENTION ! il faudra impérativement utiliser ce certificat corrigé pour la suite.\r\n\r\n");
                        }
                        else
                        {
                            Console.WriteLine("\r\nErreur durant le processus de correction du certificat.");
                            return;
                        }
                    }
                    else
                    {
                        Console.WriteLine("\r\nLa correction n'est pas possible sur un certificat dans le magasin.");
                        Console.WriteLine("Veuillez d'abord exporter le certificat sous forme p12, puis relancer cette procédure afin de procéder à la correction.");
                        return;
                    }
                }

                // "test certificat" has 15 characters, giving 30 bytes here.
                Byte[] dataToEncrypt = unicode.GetBytes("test certificat");
                Console.WriteLine("");
                Console.WriteLine("");

                Byte[] dataAfterMessageSigning = null;
                if (signaturePossible)
                {

                    try
                    {
                        Console.WriteLine("-> Signature du message" + Environment.NewLine);
                        // The signed CMS structure, not the raw text, is what gets encrypted next.
                        dataAfterMessageSigning = SignMsg(dataToEncrypt, aCertif);
                        Console.WriteLine("");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Erreur pendant la signature :");
                        Console.WriteLine(ex.ToString());
                        return;
                    }
                }
                else
                {
                    // Without signing, the plain bytes go straight to encryption.
                    dataAfterMessageSigning = dataToEncrypt;
                }
                
                // crypter
                Byte[] dataAfterMessageEncrypting = null;
                try
                {
                    Console.WriteLine("-> Cryptage du message");
                    dataAfterMessageEncrypting = EncryptMsg(dataAfterMessageSigning, aCertif);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erreur pendant le cryptage :");
                    Console.WriteLine(ex.ToString());
                    return;
                }

                try
                {
                    Console.WriteLine("-> Decryptage du message");
                    // The round trip counts as successful when decryption throws no exception; the
                    // returned bytes are not compared with the input.
                    dataAfterMessageSigning = DecryptMsg(dataAfterMessageEncrypting, aCertif);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Erreur pendant le decryptage :");
                    Console.WriteLine(ex.ToString());
                    return;
                }

                Console.WriteLine(Environment.NewLine + "Message crypté et décrypté avec succès !");

                // The file name is relative, so the PEM file lands in the current working
                // directory.
                if (exportPublicKeyPEM(outputFilename + ".pem", aCertif))
                {
                    Console.WriteLine();
                    Console.WriteLine(string.Format("La clé publique a été exportée dans le fichier {0}", outputFilename + ".pem"));
                }
            }
        }

        /// <summary>
        /// Wraps msg in a CMS SignedData structure with the content attached and returns its
        /// encoded bytes.
        /// </summary>
        public static byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            SignedCms signedCms = new SignedCms(contentInfo);

            CmsSigner cmsSigner = new CmsSigner(signerCert);
            // No certificate is embedded, so a verifier must obtain the signer's certificate
            // elsewhere.
            cmsSigner.IncludeOption = X509IncludeOption.None;

            Console.WriteLine("Signature du message par {0}", signerCert.SubjectName.Name);

            // Passing false for silent lets the key provider prompt the user, for example for a
            // PIN.
            signedCms.ComputeSignature(cmsSigner, false);
            return signedCms.Encode();
        }


        /// <summary>
        /// Builds a CMS EnvelopedData structure encrypted for the single recipient certificate and
        /// returns its encoding.
        /// </summary>
        public static byte[] EncryptMsg(byte[] msg, X509Certificate2 recipientCert)
        {
            ContentInfo contentInfo = new ContentInfo(msg);
            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo);

            // The recipient is identified by issuer name and serial number, which DecryptMsg's
            // certificate must match.
            CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipientCert);
            envelopedCms.Encrypt(recipient);

            return envelopedCms.Encode();
        }


        /// <summary>
        /// Decodes an EnvelopedData blob and decrypts it with the given certificate's private key.
        /// </summary>
        public static byte[] DecryptMsg(byte[] encodedEnvelopedCms, X509Certificate2 encryptCertificate)
        {
            EnvelopedCms envelopedCms = new EnvelopedCms();
            envelopedCms.Decode(encodedEnvelopedCms);

            X509Certificate2Collection certCollection = new X509Certificate2Collection(encryptCertificate);
            // Only the first recipient is used, which matches EncryptMsg since it creates exactly
            // one.
            envelopedCms.Decrypt(envelopedCms.RecipientInfos[0], certCollection);

            return envelopedCms.Encode();
        }


        /// <summary>
        /// Recherche un certificat contenu dans un magasin de certificat
        /// </summary>
        /// <param name="SubjectName">Nom libre du certificat</param>
        /// <returns>Le certificat ou null si introuvable</returns>
        public static X509Certificate2 FindCertificate(string SubjectName)
        {
            // Returns the first certificate whose subject matches, or null on any exception.
            X509Certificate2 Result = null;
            // This constructor opens the current user's personal store.
            X509Store CertificateStore = new X509Store(StoreName.My);

            try
            {
                // OpenExistingOnly makes Open throw instead of creating the store when it does not
                // exist.
                CertificateStore.Open(OpenFlags.OpenExistingOnly);
                // Matching by subject name is a substring match, and false keeps expired or
                // untrusted certificates in the result.
                X509Certificate2Collection CertificateCollection = CertificateStore.Certificates.Find(X509FindType.FindBySubjectName, SubjectName, false);
                // When nothing matches, reading the first element throws, and the catch turns that
                // into null.
                if (CertificateCollection.Count >= 0)
                {
                    Result = CertificateCollection[0];
                }
            }
            catch
            {
                Result = null;
            }
            // Close runs on both paths because the catch swallows the exception.
            CertificateStore.Close();
            return Result;
        }

        /// <summary>
        /// Exporte la clé publique au format PEM
        /// </summary>
        /// <param name="nomFicExport">fichier à exporter</param>
        /// <param name="Certif">objet certificat</param>
        /// <returns></returns>
        public static bool exportPublicKeyPEM(string nomFicExport, X509Certificate2 Certif)
        {            
            // Returns true once the file is written; any exception is printed and gives false.
            try
            {
                // On prend la clé publique du certif et on le met au format PEM
                byte[] rawData = Certif.Export(X509ContentType.Cert);
                StreamWriter exportFile = new StreamWriter(nomFicExport);
                exportFile.WriteLine("-----BEGIN CERTIFICATE-----");
                // InsertLineBreaks splits the Base64 text into lines of 76 characters.
                exportFile.WriteLine(System.Convert.ToBase64String(rawData, Base64FormattingOptions.InsertLineBreaks));
                exportFile.WriteLine("-----END CERTIFICATE-----");
                exportFile.Close();
                exportFile.Dispose();
                exportFile = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Procède à la correction du certificat p12 pour la propriété 'KeyExchangeAlgorithm'
        /// </summary>
        /// <param name="p12Filename">Certificat à corriger</param>
        /// <param name="p12Password">Mot de passe du certificat</param>
        /// <returns>Le certificat a-t-il été corrigé ?</returns>
        public static bool CorrectionKeyExchangeAlgorithm(string p12Filename, string p12Password)
        {
            // Round-trips the PKCS#12 file through OpenSSL so the rebuilt file carries a usable
            // key exchange algorithm; returns true only if both OpenSSL runs exit with code 0.
            bool correctResult = false;
            bool backupDone = false;

            string cmdLine;
            string backupFilename = p12Filename + ".backup";

            // on a besoin d'utiliser openssl pour corriger le fichier

            try
            {
                // The OpenSSL executable and its two DLLs come from embedded resources and are
                // written to the current working directory.
                File.WriteAllBytes(@"ssleay32.dll", Properties.Resources.ssleay32);
                File.WriteAllBytes(@"libeay32.dll", Properties.Resources.libeay32);
                File.WriteAllBytes(@"openssl.exe", Properties.Resources.openssl);

                // The original is renamed first, so it stays recoverable and the output path is
                // free for the rebuilt file.
                File.Move(p12Filename, backupFilename);
                // Restoring the backup only makes sense once the rename has succeeded.
                backupDone = true;

                // Extracts certificate and key to tmp.pem; using the same password for -passout
                // keeps the key in the PEM encrypted with it.
                cmdLine = string.Format(@"pkcs12 -passin {0} -passout {0} -in {1} -out tmp.pem", QuoteArgument("pass:" + p12Password), QuoteArgument(backupFilename));
                if (RunDosCommand(@"openssl.exe", cmdLine))
                {
                    // Re-exports tmp.pem to the original name under the same password, which is
                    // why Main can reload it with p12Split[1].
                    cmdLine = string.Format(@"pkcs12 -passin {0} -passout {0} -export -in tmp.pem -out {1}", QuoteArgument("pass:" + p12Password), QuoteArgument(p12Filename));
                    correctResult = RunDosCommand(@"openssl.exe", cmdLine);
                }
            }
            catch
            {
                correctResult = false;
            }

            // en cas d'échec, on remet le certificat d'origine
            if (backupDone && !correctResult)
            {
                // Overwrites any partial output with the backup; after success the .backup file is
                // left in place.
                File.Move(backupFilename, p12Filename, true);
            }
            
            // Deleting can fail while the OpenSSL process still holds its files, so it is retried.
            bool DeleteDone = false;
            int testCount = 0;
            while (!DeleteDone)
            {
                try
                {
                    // supprimer
                    File.Delete(@"tmp.pem");
                    File.Delete(@"openssl.exe");
                    File.Delete(@"libeay32.dll");
                    File.Delete(@"ssleay32.dll");
                    DeleteDone = true;
                }
                catch
                {
                    // File.Delete does not throw for missing files, so a retry can pass files that
                    // an earlier attempt already removed.
                    System.Threading.Thread.Sleep(500);
                    testCount++;
                    // Gives up after four failed attempts, about two seconds of waiting, leaving
                    // any undeleted files behind.
                    if (testCount > 3)
                    {
                        DeleteDone = true;
                    }
                }
            }
            return correctResult;
        }

        /// <summary>
        /// Encadre un argument de ligne de commande entre guillemets
        /// </summary>
        /// <param name="value">Argument à protéger</param>
        /// <returns>L'argument protégé</returns>
        private static string QuoteArgument(string value)
        {
            // Quotes a value following the Windows command-line parsing convention so the child
            // process sees it as one unchanged argument; null becomes "".
            StringBuilder quoted = new StringBuilder("\"");
            int backslashCount = 0;
            foreach (char c in value ?? "")
            {
                // Backslashes are held back, because how many to write depends on the next
                // character.
                if (c == '\\')
                {
                    backslashCount++;
                    continue;
                }
                // Before a quote, each pending backslash is doubled and one more escapes the
                // quote: a\"b becomes "a\\\"b".
                if (c == '"')
                    quoted.Append('\\', backslashCount * 2 + 1);
                else
                    quoted.Append('\\', backslashCount);
                quoted.Append(c);
                backslashCount = 0;
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashCount * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Execute un process en affichant un message pendant l'execution
        /// </summary>
        /// <param name="FileName">Executable</param>
        /// <param name="Arguments">Argument de la ligne de commande</param>
        /// <returns>le process a-t-il démarré et réussi ?</returns>
        private static bool RunDosCommand(string FileName, string Arguments)
        {
            // Starts the process, waits for it to exit, and returns true only when it started and
            // its exit code is 0.
            System.Diagnostics.Process newProcess = new System.Diagnostics.Process();
            newProcess.StartInfo.FileName = FileName;
            newProcess.StartInfo.Arguments = Arguments;

            bool result = newProcess.Start();
            if (result)
            {
                while (!newProcess.HasExited)
                {
                    // Polling every 500 ms prints dots only during even seconds, so the console
                    // shows progress while the process runs.
                    if (DateTime.Now.Second % 2 == 0)
                    {
                        Console.Write(".");
                    }

                    System.Threading.Thread.Sleep(500);
                }
                // A nonzero exit code is reported as failure even though the process started.
                result = newProcess.ExitCode == 0;
            }

            newProcess.Close();
            newProcess.Dispose();

            return result;
        }
    }
}
