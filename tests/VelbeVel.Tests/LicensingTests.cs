/*
 * Tests how licences are signed, evaluated, installed and described. One key pair, created once
 * for the class, signs every licence that Licence builds, and Manager checks them with the public
 * half and a fixed clock, so signature and expiry results repeat from run to run. Evaluate is
 * tried on each status, Install and Check on which licences reach the suite folder, and
 * LicenseCheck on the edition and text it derives from a status.
 */
using System.Text;
using System.Text.Json.Nodes;
using VelbeVel.Core.Licensing;
using VelbeVel.Core.Localization;
using Xunit;

namespace VelbeVel.Tests;

public class LicensingTests
{
    /// <summary>
    /// Created once in the static initializer and shared by all tests: Licence signs with Private,
    /// and Manager verifies with Public, so any licence built here verifies.
    /// </summary>
    static readonly (string Private, string Public) Keys = LicenseFile.CreateKeyPair();
    /// <summary>
    /// A fixed "today" that both the issue date and the manager's clock derive from, so expiry
    /// results never depend on the real date.
    /// </summary>
    static readonly DateTime Today = new(2026, 6, 1);

    /// <summary>
    /// Builds a signed licence issued one year before Today; null apps becomes an empty list, and a
    /// null expiry means no end date in these tests.
    /// </summary>
    static string Licence(string[]? apps = null, DateTime? expires = null, string licensee = "Rossi Srl") =>
        LicenseFile.Sign(new LicenseInfo
        {
            Id = LicenseFile.NewId(), Licensee = licensee, Issued = Today.AddYears(-1), Expires = expires, Apps = apps ?? [],
        }, Keys.Private);

    /// <summary>
    /// The clock is a delegate, so passing a later day replays the same licence at another moment
    /// without signing it again.
    /// </summary>
    static LicenseManager Manager(DateTime? today = null) => new("DockPDF", Keys.Public, () => today ?? Today);

    [Fact]
    public void Evaluate_tells_each_status()
    {
        var manager = Manager();
        Assert.Equal(LicenseStatus.Valid, manager.Evaluate(Licence()).Status);
        // The manager was built for "DockPDF", so an app list with "dockpdf" shows the app name
        // match ignores case.
        Assert.Equal(LicenseStatus.Valid, manager.Evaluate(Licence(["dockpdf"])).Status);

        // The same signature over a payload with another licensee.
        var envelope = JsonNode.Parse(Licence())!;
        // Decodes the base64 payload, swaps the licensee and re-encodes it while keeping the old
        // signature, so Invalid proves the signature covers the payload bytes.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String((string)envelope["payload"]!));
        envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("Rossi", "Bianchi")));
        Assert.Equal(LicenseStatus.Invalid, manager.Evaluate(envelope.ToJsonString()).Status);
        // Properly signed but with an empty licensee, which still counts as Invalid.
        Assert.Equal(LicenseStatus.Invalid, manager.Evaluate(Licence(licensee: "")).Status);
        Assert.Equal(LicenseStatus.Invalid, manager.Evaluate("not a licence").Status);

        // Another app is told before expiry.
        Assert.Equal(LicenseStatus.OtherApp, manager.Evaluate(Licence(["ScreenLove"], Today.AddDays(-9))).Status);

        // Expiry is inclusive: a licence ending on Today is Valid that day and Expired only on the
        // following day.
        var lastDay = Licence(expires: Today);
        Assert.Equal(LicenseStatus.Valid, manager.Evaluate(lastDay).Status);
        Assert.Equal(LicenseStatus.Expired, Manager(Today.AddDays(1)).Evaluate(lastDay).Status);
    }

    [Fact]
    public void Install_writes_only_valid_and_expired_licences_where_Check_finds_them()
    {
        var folder = Temp.Folder();
        // Points the suite folder at a fresh temp folder, so Install writes and Check reads
        // LicenseFile.FileName there.
        using var env = new Env(("VELBEVEL_SUITE_FOLDER", folder));
        var path = Path.Combine(folder, LicenseFile.FileName);
        var manager = Manager();
        Assert.Equal(LicenseStatus.None, manager.Check().Status);

        Assert.Equal(LicenseStatus.OtherApp, manager.Install(Licence(["ScreenLove"])).Status);
        Assert.Equal(LicenseStatus.Invalid, manager.Install("not a licence").Status);
        // Neither OtherApp nor Invalid results write a file.
        Assert.False(File.Exists(path));

        // An expired licence is still written, and Check then reports Expired from the file.
        Assert.Equal(LicenseStatus.Expired, manager.Install(Licence(expires: Today.AddDays(-1))).Status);
        Assert.Equal(LicenseStatus.Expired, manager.Check().Status);

        // A valid licence replaces the expired file, and Check returns its path and parsed info.
        Assert.Equal(LicenseStatus.Valid, manager.Install(Licence()).Status);
        var check = manager.Check();
        Assert.Equal((LicenseStatus.Valid, path, "Rossi Srl"), (check.Status, check.Path, check.Info!.Licensee));
    }

    [Fact]
    public void LicenseCheck_gives_the_edition_and_description_of_each_status()
    {
        // Fixes the language, so the descriptions can be compared as exact English text.
        Languages.Set("en");
        var info = new LicenseInfo { Id = "DS-1", Licensee = "Rossi Srl", Expires = new DateTime(2026, 1, 31) };
        // Only Valid gives Business; every other status falls back to Free, even when licence info
        // is present.
        Assert.Equal(Edition.Business, new LicenseCheck(LicenseStatus.Valid, info, null).Edition);
        foreach (var status in new[] { LicenseStatus.Expired, LicenseStatus.OtherApp, LicenseStatus.Invalid, LicenseStatus.None })
            Assert.Equal(Edition.Free, new LicenseCheck(status, info, null).Edition);

        Assert.Equal("Business edition, licensed to Rossi Srl", new LicenseCheck(LicenseStatus.Valid, info, null).Description);
        Assert.Equal("The licence of Rossi Srl expired on 1/31/2026: free edition",
            new LicenseCheck(LicenseStatus.Expired, info, null).Description);
        Assert.Contains("Rossi Srl", new LicenseCheck(LicenseStatus.OtherApp, info, null).Description);
        // Without info, the Invalid text comes straight from the catalogue entry.
        Assert.Equal(CoreText.Strings["license.invalid"], new LicenseCheck(LicenseStatus.Invalid, null, null).Description);
        Assert.Equal("Free edition", new LicenseCheck(LicenseStatus.None, null, null).Description);
    }
}
