/*
 * xUnit tests that create real certificates in the current user's personal store and check how
 * CertificateCreator creates, lists and finds them, along with the common layer's log and message
 * lookup. xUnit builds a new class instance for each test, so each test gets its own tag and date.
 * Dispose then clears the static common layer and removes every store certificate whose subject
 * contains the tag. Tests that set the common layer point its log at a temporary file and read
 * that file back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IxdeDor;
using MELRADEXStdBaseLib;
using Xunit;

// The common layer is static and the store is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CertificateCreatorTests : IDisposable
{
    // Every certificate of a test carries this organization, so that it finds only its own.
    private readonly string tag = "IxdeDor-Test-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// A midnight value has no fraction of a second, so it still equals NotBefore and NotAfter
    /// after they are converted back to UTC.
    /// </summary>
    private readonly DateTime today = DateTime.UtcNow.Date;

    private string Name(string commonName)
    {
        // Passing the text through X500DistinguishedName gives the same form that Subject returns,
        // so the string works both for searching and for comparing, e.g. "CN=Valid,
        // O=IxdeDor-Test-...".
        return new X500DistinguishedName("CN=" + commonName + ", O=" + tag).Name;
    }

    private X509Certificate2 Create(string commonName, DateTime start, DateTime end)
    {
        return CertificateCreator.CreateSelfSignCertificate(new X500DistinguishedName(Name(commonName)), start, end,
            CertificateCreator.CertStoreLocations.CERT_SYSTEM_STORE_CURRENT_USER, null);
    }

    public void Dispose()
    {
        // Resetting the static field stops one test's log from recording the next test's
        // creations.
        MELRADEXBaseSource.cMELRADEX = null;
        using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // FindBySubjectName matches the tag within the subject, and validOnly false includes
            // expired and not-yet-valid certificates, so everything this test created is removed.
            store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectName, tag, false));
        }
    }

    [Fact]
    public void CreateSelfSignCertificate_StoresTheCertificateWithItsPrivateKey()
    {
        X509Certificate2 created = Create("Created", today, today.AddDays(30));

        X509Certificate2 found = CertificateCreator.FindCert(StoreLocation.CurrentUser, Name("Created"), X509FindType.FindBySubjectDistinguishedName);

        Assert.Equal(created.Thumbprint, found.Thumbprint);
        Assert.True(created.HasPrivateKey);
        Assert.True(found.HasPrivateKey);
        Assert.NotNull(found.GetRSAPrivateKey());
        Assert.Equal(Name("Created"), found.Subject);
        // NotBefore and NotAfter come back in local time, so they are converted before being
        // compared with the UTC dates passed in.
        Assert.Equal(today, found.NotBefore.ToUniversalTime());
        Assert.Equal(today.AddDays(30), found.NotAfter.ToUniversalTime());
    }

    [Fact]
    public void CreateSelfSignCertificate_WithCommonLayer_LogsTheTriesTheStoreTook()
    {
        string log = Path.GetTempFileName();
        MELRADEXBaseSource.cMELRADEX = new MELRADEXBase(log);

        Create("Logged", today, today.AddDays(30));

        // The store copy is found on the first try, so the log holds exactly one stamped line.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d 1 attempts required to get certificate\. \r?\n$", File.ReadAllText(log));
        File.Delete(log);
    }

    [Fact]
    public void CreateSelfSignCertificate_WithCommonLayer_ThrowsWhenTheStoreCopyIsNeverFound()
    {
        string log = Path.GetTempFileName();
        MELRADEXBaseSource.cMELRADEX = new MELRADEXBase(log);

        // An expired certificate is stored, but FindCert passes it over on every try.
        MELRADEXException error = Assert.Throws<MELRADEXException>(() => Create("Expired", today.AddDays(-10), today.AddDays(-1)));

        // Message is the three numbered texts joined in order, each one ending where the next
        // begins.
        Assert.Equal(MELRADEXBaseSource.MELRADEX_Msg(6874) + MELRADEXBaseSource.MELRADEX_Msg(6875) + MELRADEXBaseSource.MELRADEX_Msg(6876), error.Message);
        // The try count is logged even when all ten tries fail and the call throws.
        Assert.Contains("10 attempts required to get certificate.", File.ReadAllText(log));
        File.Delete(log);
    }

    [Fact]
    public void ListCertificates_CountsAndNamesTheValidCertificatesOnly()
    {
        Create("Valid", today, today.AddDays(30));
        Create("Expired", today.AddDays(-10), today.AddDays(-1));

        string[] lines = CertificateCreator.ListCertificates(StoreLocation.CurrentUser)
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        // The store may hold other certificates, so the count is checked against the number of
        // listed lines rather than a fixed number.
        Assert.Equal("Number of certificates: " + (lines.Length - 1), lines[0]);
        Assert.Contains("X500DistinguishedName: " + Name("Valid"), lines);
        Assert.DoesNotContain("X500DistinguishedName: " + Name("Expired"), lines);
    }

    [Fact]
    public void FindCert_ReturnsTheValidCertificateThatExpiresLast()
    {
        Create("Shared", today, today.AddDays(10));
        X509Certificate2 latest = Create("Shared", today, today.AddDays(30));
        Create("Shared", today, today.AddDays(20));
        // This one ends last but starts in five days, so FindCert must skip it and pick the 30-day
        // certificate over the 10-day and 20-day ones.
        Create("Shared", today.AddDays(5), today.AddDays(60)); // not yet valid

        Assert.Equal(latest.Thumbprint, CertificateCreator.FindCert(StoreLocation.CurrentUser, Name("Shared"), X509FindType.FindBySubjectDistinguishedName).Thumbprint);
        // A name that matches nothing returns null instead of throwing.
        Assert.Null(CertificateCreator.FindCert(StoreLocation.CurrentUser, Name("Nobody"), X509FindType.FindBySubjectDistinguishedName));
    }

    [Fact]
    public void FindCerts_ReturnsEveryMatchExpiredOnesToo()
    {
        X509Certificate2 valid = Create("Any", today, today.AddDays(30));
        X509Certificate2 expired = Create("Any", today.AddDays(-10), today.AddDays(-1));

        X509Certificate2Collection found = CertificateCreator.FindCerts(StoreLocation.CurrentUser, tag, X509FindType.FindBySubjectName);

        // Both lists are sorted, so the order in which the store returns certificates does not
        // matter.
        Assert.Equal(new[] { expired.Thumbprint, valid.Thumbprint }.OrderBy(t => t), found.Cast<X509Certificate2>().Select(c => c.Thumbprint).OrderBy(t => t));
    }

    [Fact]
    public void CommonLayer_LogHonoursItsFlagsAndUnknownMessagesNameTheirNumber()
    {
        string log = Path.GetTempFileName();
        MELRADEXLog melradexLog = new MELRADEXBase(log).cMELRADEXLog;

        melradexLog.InsertMsg("plain", false, false);
        melradexLog.InsertMsg("stamped", true, true);

        // The first call adds neither a stamp nor a line end, so the second message's timestamp
        // follows "plain" directly.
        Assert.Matches(@"^plain\d{4}-\d\d-\d\d \d\d:\d\d:\d\d stamped\r?\n$", File.ReadAllText(log));
        // A null path builds a log without throwing but leaves it inactive.
        Assert.False(new MELRADEXBase(null).cMELRADEXLog.LogIsActive);
        // An unknown number returns text that names the number instead of failing.
        Assert.Contains("1234", MELRADEXBaseSource.MELRADEX_Msg(1234));
        File.Delete(log);
    }
}
