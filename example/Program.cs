// Creates a self-signed certificate in the CurrentUser "My" store, then lists and finds it:
// dotnet run --project example -- "CN=Some Name, O=Some Org" [LOGFILE]
using System;
using System.Security.Cryptography.X509Certificates;
using IxdeDor;
using MELRADEXStdBaseLib;

// The distinguished name is required and the log file path is optional.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- \"CN=Some Name, O=Some Org\" [LOGFILE]");
    return 1;
}
// A malformed name throws here, before the store is touched.
X500DistinguishedName name = new X500DistinguishedName(args[0]);
if (args.Length > 1)
{
    // The common layer is set only when a log path is given; the tests show that creation then
    // logs its tries and throws MELRADEXException when the stored copy is never found.
    MELRADEXBaseSource.cMELRADEX = new MELRADEXBase(args[1]);
}

// Both ends come from one UTC instant, so the validity lasts exactly one year.
DateTime now = DateTime.UtcNow;
X509Certificate2 created = CertificateCreator.CreateSelfSignCertificate(name, now, now.AddYears(1),
    CertificateCreator.CertStoreLocations.CERT_SYSTEM_STORE_CURRENT_USER, null);
Console.WriteLine("Created: " + created.Subject + ", thumbprint " + created.Thumbprint + ", HasPrivateKey " + created.HasPrivateKey);

Console.Write(CertificateCreator.ListCertificates(StoreLocation.CurrentUser));

// Returns null when no valid certificate matches, which the next line handles.
X509Certificate2 found = CertificateCreator.FindCert(StoreLocation.CurrentUser, name.Name, X509FindType.FindBySubjectDistinguishedName);
Console.WriteLine(found == null
    ? "FindCert: nothing found"
    : "FindCert: " + found.Thumbprint + ", NotAfter " + found.NotAfter + ", HasPrivateKey " + found.HasPrivateKey);

// For "CN=Some Name, O=Some Org" this gives "Some Name"; the search also returns expired matches.
string commonName = created.GetNameInfo(X509NameType.SimpleName, false);
X509Certificate2Collection all = CertificateCreator.FindCerts(StoreLocation.CurrentUser, commonName, X509FindType.FindBySubjectName);
Console.WriteLine("FindCerts: " + (all == null ? 0 : all.Count) + " certificates for \"" + commonName + "\"");
return 0;
