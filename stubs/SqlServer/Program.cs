// Stand-in for Microsoft SQL Server: a TDS 7.4 server on 127.0.0.1 that Microsoft.Data.SqlClient and EF Core's
// SqlServer provider reach unchanged (SQL logins, TLS inside PRELOGIN, MARS). Each database is a SQLite file that the
// T-SQL engine (Engine/) keeps in DataFolder. Settings: appsettings.json beside the program (Port, DataFolder, Logins).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SqlServerStandIn;

var dir = AppContext.BaseDirectory;
var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.json"))).RootElement;
var logins = settings.GetProperty("Logins").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.OrdinalIgnoreCase);
var engine = new SqliteEngine(Path.Combine(dir, settings.GetProperty("DataFolder").GetString()!));
var certificate = LoadCertificate(Path.Combine(dir, "localhost.crt"), Path.Combine(dir, "localhost.key"));
var listener = new TcpListener(IPAddress.Loopback, settings.GetProperty("Port").GetInt32());
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}");
while (true)
    _ = new TdsConnection(await listener.AcceptTcpClientAsync(), engine, certificate, logins).RunAsync();

// Self-signed certificate for localhost and 127.0.0.1, made on first start; stubs/SqlServer/start makes it trusted.
static X509Certificate2 LoadCertificate(string crtFile, string keyFile)
{
    if (!File.Exists(crtFile))
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var keyId = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
        request.CertificateExtensions.Add(keyId); // key ids: OpenSSL finds this one among other trusted CN=localhost certificates
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(keyId));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
        File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(crtFile, certificate.ExportCertificatePem());
    }
    return X509Certificate2.CreateFromPemFile(crtFile, keyFile);
}
