/*
 * Checks LicenseService through what it returns: the status record read as JSON, refused
 * activations, licence removal, and MatchesPeriod's comparison of a project's reporting period
 * with filled form boxes. All tests share the one licence data folder that TestSetup points at a
 * temporary folder before any test, and they run one at a time, so each can expect that no licence
 * is stored.
 */
using System.Text.Json;
using ForeignTrust.Reporting;

namespace ForeignTrust.Tests;

public class LicenseServiceTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Status's result is serialized to a JsonElement so that its properties are read by their JSON
    /// names (edition, registered, userId) without depending on its type.
    /// </summary>
    static JsonElement Status() => JsonSerializer.SerializeToElement(LicenseService.Status());

    [Fact]
    public void StatusOnAFreshDataFolderIsDemoWithASixDigitUserId()
    {
        JsonElement status = Status();

        Assert.Equal("demo", status.GetProperty("edition").GetString());
        Assert.False(status.GetProperty("registered").GetBoolean());
        Assert.Matches("^[0-9]{6}$", status.GetProperty("userId").GetString());
        // A second Status call must give the same userId, so the id stays stable from one call to
        // the next.
        Assert.Equal(status.GetProperty("userId").GetString(), Status().GetProperty("userId").GetString());
    }

    [Fact]
    public void ActivationWithAWrongPasscodeIsRefusedAndTheStatusStaysDemo()
    {
        JsonElement project = Json("""{"taxYear":"2025","sampleData":false,"fields":{"fName":"Jordan Example"}}""");

        // Two wrong passcodes of different shapes get the same message, and neither of them
        // registers the installation, as the next two asserts show.
        Assert.Equal("Invalid registration passcode for this installation.",
            LicenseService.Activate("lfsxxxxxx", project, true));
        Assert.Equal("Invalid registration passcode for this installation.",
            LicenseService.Activate("LFS12345", project, true));
        Assert.False(LicenseService.IsRegistered());
        Assert.Equal("demo", Status().GetProperty("edition").GetString());
    }

    [Fact]
    public void RemovalWithNoLicenceRemovesNothing()
    {
        Assert.False(LicenseService.IsRegistered());
        Assert.False(LicenseService.RemoveLicense());
        Assert.Equal("demo", Status().GetProperty("edition").GetString());
    }

    /// <summary>
    /// Each row gives the form, the project's period fields, the filled boxes, the tax year and the
    /// expected result. For example, a calendar-year 2025 Form 3520 matches f1_1 holding 25, but it
    /// fails once fiscal box f1_2 is also filled. A 2025-07-01 to 2026-06-30 fiscal year fails for
    /// tax year 2025.
    /// </summary>
    [Theory]
    [InlineData("3520", """{"fPeriod":"calendar"}""", """{"f1_1[0]":{"value":"25"}}""", "2025", true)]
    [InlineData("3520", """{"fPeriod":"fiscal","fYearBegin":"2024-07-01","fYearEnd":"2025-06-30"}""",
        """{"f1_2[0]":{"value":"07/01"},"f1_3[0]":{"value":"24"},"f1_4[0]":{"value":"06/30"},"f1_5[0]":{"value":"25"}}""", "2025", true)]
    [InlineData("3520A", """{"aYearBegin":"2026-01-01","aYearEnd":"2026-12-31"}""", """{"f1_01[0]":{"value":"26"}}""", "2026", true)]
    [InlineData("3520A", """{"aYearBegin":"2024-07-01","aYearEnd":"2025-06-30"}""",
        """{"f1_02[0]":{"value":"07/01"},"f1_03[0]":{"value":"24"},"f1_04[0]":{"value":"06/30"},"f1_05[0]":{"value":"25"}}""", "2025", true)]
    [InlineData("3520", """{"fPeriod":"calendar"}""", """{"f1_1[0]":{"value":"25"},"f1_2[0]":{"value":"01/01"}}""", "2025", false)]
    [InlineData("3520A", """{"aYearBegin":"2024-07-01","aYearEnd":"2025-06-30"}""", """{"f1_01[0]":{"value":"25"}}""", "2025", false)]
    [InlineData("3520", """{"fPeriod":"fiscal","fYearBegin":"2025-07-01","fYearEnd":"2026-06-30"}""",
        """{"f1_2[0]":{"value":"07/01"},"f1_3[0]":{"value":"25"},"f1_4[0]":{"value":"06/30"},"f1_5[0]":{"value":"26"}}""", "2025", false)]
    [InlineData("3520", """{"fPeriod":"calendar"}""", """{"f1_1[0]":{"value":"24"}}""", "2024", false)]
    public void MatchesPeriodAcceptsOnlyTheBoxLayoutOfTheProjectsPeriod(string form, string fields, string boxes,
        string year, bool expected)
    {
        Assert.Equal(expected, LicenseService.MatchesPeriod(Json("""{"fields":""" + fields + "}"), Json(boxes), form, year));
    }
}
