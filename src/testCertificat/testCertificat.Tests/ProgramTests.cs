/*
 * These xUnit tests run the compiled program in a child process whose HOME and working directory
 * are a fresh temporary folder. Each test first writes PKCS#12 files, or a .NET user-store entry,
 * into that folder. It then checks the console text and compares any exported PEM with the
 * original DER bytes. The last test calls Program.CorrectionKeyExchangeAlgorithm in-process
 * instead, after pointing the process's current directory at the same folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace testcertificat.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Succes = "Message crypté et décrypté avec succès !";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder,
        /// removed recursively by Dispose.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory("testCertificat").FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        // Lance le programme compilé, avec HOME et le répertoire courant dans un dossier vide
        string Run(params string[] args)
        {
            // Only standard output is captured, and relative outputs such as "alice.pem" land in
            // home because it is the working directory.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = home, RedirectStandardOutput = true };
            // Runs the program assembly copied next to the test assembly, passing each argument
            // unquoted through ArgumentList.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "testCertificat.dll"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Overriding HOME makes .NET's Unix CurrentUser store resolve under home, which the
            // store test relies on.
            info.Environment["HOME"] = home;
            using Process process = Process.Start(info);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // Crée un certificat RSA autosigné, avec l'extension KeyUsage si usages est fourni
        static X509Certificate2 MakeCertificate(string cn, X509KeyUsageFlags? usages)
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=" + cn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (usages.HasValue)
                request.CertificateExtensions.Add(new X509KeyUsageExtension(usages.Value, false));
            // NotBefore is one day in the past, so the certificate is already valid when the
            // program checks it.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        }

        /// <summary>
        /// Signing plus key encipherment, the usage pair these tests expect the program to accept.
        /// </summary>
        const X509KeyUsageFlags SignerDecrypter = X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment;

        /// <summary>
        /// Returns the "file,password" argument form, e.g. "alice.p12,secret"; with privateKey
        /// false the certificate is reloaded from RawData so the exported file carries no key.
        /// </summary>
        string WriteP12(string cn, X509KeyUsageFlags? usages, bool privateKey = true)
        {
            X509Certificate2 cert = MakeCertificate(cn, usages);
            if (!privateKey)
                cert = X509CertificateLoader.LoadCertificate(cert.RawData);
            File.WriteAllBytes(Path.Combine(home, cn + ".p12"), cert.Export(X509ContentType.Pkcs12, "secret"));
            return cn + ".p12,secret";
        }

        void AssertPem(string pemName, byte[] der)
        {
            // Parses the PEM the program wrote and requires its DER to match byte for byte.
            X509Certificate2 pem = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(home, pemName)));
            Assert.Equal(der, pem.RawData);
        }

        [Fact]
        public void FichierCertificat_SigneCrypteDecrypteEtExportePem()
        {
            string arg = WriteP12("alice", SignerDecrypter);
            byte[] der = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(home, "alice.p12"), "secret").RawData;

            Assert.Contains(Succes, Run(arg));
            AssertPem("alice.pem", der);
        }

        [Fact]
        public void CertificatDuMagasin_TrouveParSonNom()
        {
            X509Certificate2 cert = MakeCertificate("bob", SignerDecrypter);
            // This is the on-disk layout .NET uses for CurrentUser\My on Unix, one passwordless
            // thumbprint.pfx per certificate.
            string store = Directory.CreateDirectory(Path.Combine(home, ".dotnet/corefx/cryptography/x509stores/my")).FullName;
            File.WriteAllBytes(Path.Combine(store, cert.Thumbprint + ".pfx"), cert.Export(X509ContentType.Pkcs12));

            // A bare argument without a comma is looked up as a certificate name in the store.
            Assert.Contains(Succes, Run("bob"));
            AssertPem("bob.pem", cert.RawData);
        }

        [Fact]
        public void Refus_ChacunAvecSonMessage()
        {
            Assert.Contains("Erreur de syntaxe !", Run());

            WriteP12("carol", SignerDecrypter);
            Assert.Contains("Vérifiez le mot de passe de la ligne de commande", Run("carol.p12,faux"));

            // A name that matches neither a file nor a store entry.
            Assert.Contains("Verifiez la syntaxe de la commande", Run("inconnu"));

            Assert.Contains("propriété 'KeyUsage' non-disponible", Run(WriteP12("sansusage", null)));

            string output = Run(WriteP12("autorite", X509KeyUsageFlags.KeyCertSign));
            Assert.Contains("X509KeyUsageFlags.KeyCertSign", output);
            Assert.Contains("inutilisable pour signer, decrypter", output);

            Assert.Contains("ne possède pas de clé privée", Run(WriteP12("sanscle", SignerDecrypter, false)));
        }

        [Fact]
        public void Correction_EnEchecRendLeFichierEtNettoie()
        {
            string p12 = Path.Combine(home, "erin.p12");
            WriteP12("erin", SignerDecrypter);
            byte[] original = File.ReadAllBytes(p12);
            string cwd = Environment.CurrentDirectory;
            // The method works relative to the current directory, which is process-wide state, so
            // it is restored in finally.
            Environment.CurrentDirectory = home;
            try
            {
                // openssl.exe déjà exécutable (réécrit par la correction, il garde ses droits) : mauvais mot de passe, openssl échoue
                File.WriteAllBytes("openssl.exe", new byte[0]);
                File.SetUnixFileMode("openssl.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // On failure the p12 must be byte-identical, with no leftover backup and
                // openssl.exe removed.
                Assert.False(Program.CorrectionKeyExchangeAlgorithm(p12, "faux"));
                Assert.Equal(original, File.ReadAllBytes(p12));
                Assert.False(File.Exists(p12 + ".backup"));
                Assert.False(File.Exists("openssl.exe"));

                // sauvegarde d'une exécution précédente : rien n'est écrasé, les exécutables sont supprimés
                File.WriteAllText(p12 + ".backup", "ancien");
                // An existing backup makes it fail even with the right password, leaving that
                // backup untouched.
                Assert.False(Program.CorrectionKeyExchangeAlgorithm(p12, "secret"));
                Assert.Equal(original, File.ReadAllBytes(p12));
                Assert.Equal("ancien", File.ReadAllText(p12 + ".backup"));
                Assert.False(File.Exists("openssl.exe"));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
