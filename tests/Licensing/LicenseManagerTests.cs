/*
 * Tests LicenseManager from a raw key down to the rules that decide binding, expiry and which
 * licence screen to show. A key is "pvsi.", then a base64url JSON payload, a dot and a base64url
 * signature. Keys signed in the test use a throwaway RSA key whose public half is passed to the
 * constructor. A default-constructed manager uses its own key, so a random signature never
 * verifies. The static rule methods are called directly with fixed dates and fingerprints.
 */
using System.Security.Cryptography;
using System.Text;
using WelvaTo.Licensing;
using Xunit;

namespace MelnoNia.Tests.Licensing;

public class LicenseManagerTests
{
    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is cut.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] Json(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// The cases are null, a key with only two parts, a wrong prefix, and a '+' that base64url does
    /// not allow.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("pvsi.abc")]
    [InlineData("xxxx.abc.def")]
    [InlineData("pvsi.ab+c.def")]
    public void MalformedKeyIsRefusedAsInvalidKey(string? key)
    {
        // The null-forgiving operator lets the null case reach Activate.
        var result = new LicenseManager().Activate(key!);
        Assert.False(result.Success);
        Assert.Equal(ActivationError.InvalidKey, result.Error);
    }

    [Fact]
    public void ForgedSignatureIsRefusedAsInvalidSignature()
    {
        var payload = B64Url(Json("{\"ver\":1,\"lid\":\"L1\",\"edition\":\"S\",\"binding\":\"F\"}"));
        // 256 random bytes have the size of an RSA-2048 signature but do not verify. VerifyKey and
        // Activate must both report InvalidSignature.
        var key = "pvsi." + payload + "." + B64Url(RandomNumberGenerator.GetBytes(256));
        var (parsed, error) = new LicenseManager().VerifyKey(key);
        Assert.Null(parsed);
        Assert.Equal(ActivationError.InvalidSignature, error);
        Assert.Equal(ActivationError.InvalidSignature, new LicenseManager().Activate(key).Error);
    }

    [Fact]
    public void SignedPayloadOfUnknownVersionIsUnsupported()
    {
        using var rsa = RSA.Create(2048);
        var bytes = Json("{\"ver\":3,\"lid\":\"L1\",\"edition\":\"S\",\"binding\":\"F\"}");
        var sig = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The manager trusts the throwaway key's public half, so the signature passes and the
        // version 3 payload is what gets refused.
        var manager = new LicenseManager(rsa.ToXmlString(false));
        Assert.Equal(ActivationError.UnsupportedVersion, manager.VerifyKey("pvsi." + B64Url(bytes) + "." + B64Url(sig)).error);
    }

    [Fact]
    public void WithoutStoredLicenceTheCurrentLicenceIsUnlicensed()
    {
        // Expects a new manager to find no stored licence in the test environment.
        var info = new LicenseManager().GetCurrentLicense();
        Assert.False(info.IsValid);
        Assert.Equal(LicenseEdition.Unlicensed, info.Edition);
        Assert.Equal(LicenseScreenContext.BuyOptions, LicenseManager.DetermineScreenContext(info));
    }

    [Fact]
    public void ParsePayloadAppliesVersionAndBindingRules()
    {
        // Dates use the yyyyMMdd form. "W" maps to Wachstum, "expiry" to Expiry and "upd" to
        // UpdatesUntil.
        var v1 = LicenseManager.ParsePayload(Json("{\"ver\":1,\"lid\":\"L1\",\"edition\":\"W\",\"binding\":\"M\",\"expiry\":\"20270131\",\"upd\":\"20271231\"}"));
        Assert.NotNull(v1);
        Assert.Equal(LicenseEdition.Wachstum, v1!.Edition);
        Assert.Equal(new DateTime(2027, 1, 31), v1.Expiry);
        Assert.Equal(new DateTime(2027, 12, 31), v1.UpdatesUntil);

        var v2 = LicenseManager.ParsePayload(Json("{\"ver\":2,\"lid\":\"L2\",\"edition\":\"S\",\"binding\":\"G\",\"fguid\":\"{AB000000-0000-0000-0000-0000000000CD}\"}"));
        // The farm GUID is normalised to lower case without braces.
        Assert.Equal("ab000000-0000-0000-0000-0000000000cd", v2!.FarmGuid);

        // Each of these payloads parses to null: binding G under version 1 without fguid, an fguid
        // that is not a GUID, unknown edition X, a dashed date and JSON that is not an object.
        Assert.Null(LicenseManager.ParsePayload(Json("{\"ver\":1,\"lid\":\"L1\",\"edition\":\"S\",\"binding\":\"G\"}")));
        Assert.Null(LicenseManager.ParsePayload(Json("{\"ver\":2,\"lid\":\"L1\",\"edition\":\"S\",\"binding\":\"G\",\"fguid\":\"nope\"}")));
        Assert.Null(LicenseManager.ParsePayload(Json("{\"ver\":1,\"lid\":\"L1\",\"edition\":\"X\",\"binding\":\"F\"}")));
        Assert.Null(LicenseManager.ParsePayload(Json("{\"ver\":1,\"lid\":\"L1\",\"edition\":\"S\",\"binding\":\"F\",\"expiry\":\"2027-01-31\"}")));
        Assert.Null(LicenseManager.ParsePayload(Json("[1]")));
    }

    [Fact]
    public void MachineBindingRejectsOtherMachineAndUsedTrial()
    {
        // The trial marker ran out the day before "now".
        var now = new DateTime(2026, 6, 1);
        var marker = new TrialMarker { HardwareFingerprint = "FP1", ExpiryDate = new DateTime(2026, 5, 31) };
        Assert.Equal(ActivationError.None, LicenseManager.EvaluateMachineBinding("M", null, "FP1", now));
        // Binding F ignores the trial marker. Binding M checks the fingerprint first and then
        // whether the trial is over.
        Assert.Equal(ActivationError.None, LicenseManager.EvaluateMachineBinding("F", marker, "FP1", now));
        Assert.Equal(ActivationError.WrongMachine, LicenseManager.EvaluateMachineBinding("M", marker, "FP2", now));
        Assert.Equal(ActivationError.TrialAlreadyUsed, LicenseManager.EvaluateMachineBinding("M", marker, "FP1", now));
        marker.ExpiryDate = now;
        // A marker that expires exactly at "now" no longer counts as a used trial. Only an expiry
        // strictly before "now" does.
        Assert.Equal(ActivationError.None, LicenseManager.EvaluateMachineBinding("M", marker, "FP1", now));
    }

    [Fact]
    public void FarmBindingComparesNormalisedGuids()
    {
        var payload = new LicensePayload(2, "L", LicenseEdition.Standard, null, "G", null, null, "ab000000-0000-0000-0000-0000000000cd");
        // The stored GUID and the braced upper-case one match once both are normalised.
        Assert.Equal(ActivationError.None, LicenseManager.EvaluateFarmBinding(payload, "{AB000000-0000-0000-0000-0000000000CD}"));
        Assert.Equal(ActivationError.WrongFarm, LicenseManager.EvaluateFarmBinding(payload, Guid.NewGuid().ToString()));
        Assert.Equal(ActivationError.FarmUnknown, LicenseManager.EvaluateFarmBinding(payload, null));
        // Without binding G the farm is not checked, so a null farm passes.
        Assert.Equal(ActivationError.None, LicenseManager.EvaluateFarmBinding(payload with { Binding = "F" }, null));
    }

    [Fact]
    public void ExpiryCountsByCalendarDate()
    {
        Assert.False(LicenseManager.IsExpired(null, DateTime.UtcNow));
        // Only the date counts: 23:00 on the expiry day is still valid, while midnight the next
        // day is expired.
        Assert.False(LicenseManager.IsExpired(new DateTime(2025, 1, 10), new DateTime(2025, 1, 10, 23, 0, 0)));
        Assert.True(LicenseManager.IsExpired(new DateTime(2025, 1, 10), new DateTime(2025, 1, 11)));
    }

    [Fact]
    public void ScreenContextShowsPurchasedOnlyForBoughtBindings()
    {
        // Builds a valid licence that differs only in edition and binding.
        LicenseInfo Info(LicenseEdition e, string b) => new(e, null, "L", true, b, null, null, null);
        Assert.Equal(LicenseScreenContext.StandardPurchased, LicenseManager.DetermineScreenContext(Info(LicenseEdition.Standard, "F")));
        Assert.Equal(LicenseScreenContext.WachstumPurchased, LicenseManager.DetermineScreenContext(Info(LicenseEdition.Wachstum, "G")));
        // Binding M falls back to buy options even for a valid Standard licence.
        Assert.Equal(LicenseScreenContext.BuyOptions, LicenseManager.DetermineScreenContext(Info(LicenseEdition.Standard, "M")));
    }
}
