/*
 * Stand-in for the payer's report web service (its real address is outside this machine): a small
 * HTTPS SOAP server on localhost answering pobierzRaporty for one payer. For that payer it answers
 * "0" with every report file of its folder last written on or after dataOd, each packed as
 * raport.xml into a zip archive encrypted with AES-256; for anyone else a non-zero code, a message
 * and no reports. It asks for HTTP Basic credentials first. Its certificate is self-signed for
 * localhost and trusted through the current user's Root store, from which it removes its own
 * earlier certificates.
 * Start: dotnet run --project stubs/SerwerPlatnika -- PORT LOGIN HASLO NIP FOLDER HASLO_ARCHIWUM
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public static class SerwerPlatnika
{
    private const string Podmiot = "CN=localhost, O=SerwerPlatnika";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Main(string[] args)
    {
        WebApplication app = Start(int.Parse(args[0]), args[1], args[2], args[3], args[4], args[5]);
        Console.WriteLine($"SerwerPlatnika: https://localhost:{args[0]}/");
        app.WaitForShutdown();
    }

    public static WebApplication Start(int port, string login, string haslo, string nip, string folder, string hasloArchiwum)
    {
        X509Certificate2 certyfikat = Certyfikat();
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(certyfikat)));
        WebApplication app = builder.Build();
        app.Run(async context =>
        {
            if (!context.Request.Headers.Authorization.ToString().StartsWith("Basic "))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"SerwerPlatnika\"";
                return;
            }
            XDocument zapytanie = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            XElement pobierz = zapytanie.Descendants().First(e => e.Name.LocalName == "pobierzRaporty");
            XNamespace ns = pobierz.Name.Namespace;
            string Pole(string nazwa) => (string)pobierz.Element(ns + nazwa);
            bool platnik = Pole("login") == login && Pole("haslo") == haslo && Pole("nip") == nip;
            DateTime dataOd = DateTime.Parse(Pole("dataOd"));
            XElement raporty = new XElement(ns + "raporty");
            if (platnik)
            {
                foreach (string plik in Directory.GetFiles(folder, "*.xml").Where(p => File.GetLastWriteTime(p) >= dataOd).Order())
                    raporty.Add(new XElement(ns + "Raport", new XElement(ns + "zawartosc", Convert.ToBase64String(Archiwum(plik, hasloArchiwum)))));
            }
            var odpowiedz = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(ns + "pobierzRaportyResponse",
                new XElement(ns + "pobierzRaportyResult", platnik ? "0" : "1"),
                new XElement(ns + "komunikat", platnik ? "" : "Nieznany płatnik"),
                raporty)));
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(odpowiedz.ToString(SaveOptions.DisableFormatting));
        });
        app.Start();
        return app;
    }

    private static byte[] Archiwum(string plik, string haslo)
    {
        var wynik = new MemoryStream();
        using (var zip = new ZipOutputStream(wynik) { Password = haslo })
        {
            zip.PutNextEntry(new ZipEntry("raport.xml") { AESKeySize = 256 });
            zip.Write(File.ReadAllBytes(plik));
        }
        return wynik.ToArray();
    }

    private static X509Certificate2 Certyfikat()
    {
        using RSA rsa = RSA.Create(2048);
        var zadanie = new CertificateRequest(Podmiot, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        zadanie.CertificateExtensions.Add(san.Build());
        var ski = new X509SubjectKeyIdentifierExtension(zadanie.PublicKey, false);
        zadanie.CertificateExtensions.Add(ski);
        zadanie.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(ski));
        zadanie.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 certyfikat = zadanie.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        using var magazyn = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        magazyn.Open(OpenFlags.ReadWrite);
        magazyn.RemoveRange(magazyn.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, Podmiot, false));
        magazyn.Add(X509CertificateLoader.LoadCertificate(certyfikat.RawData));
        return X509CertificateLoader.LoadPkcs12(certyfikat.Export(X509ContentType.Pfx), null);
    }
}
