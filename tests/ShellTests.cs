using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// The part of the start and its built-in tests that runs without Windows: the PUBG save fixture
/// that --self-test and the UI harness feed to PubgGraphics, and FeatureTests.Run's rule checks.
/// </summary>
public class ShellTests
{
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void Save_fixture_reads_back_its_values_and_ends_outside_the_graphics_fields(bool separate, bool optional)
    {
        var values = new GraphicsProfile(9, 4, 6, 4, separate ? true : null);
        var bytes = FeatureTests.SaveFixture(separate, values, optional);
        Assert.Equal(values, PubgGraphics.Read(bytes));
        Assert.Equal(optional ? 9 : null, PubgGraphics.ReadOptionalInt(bytes, "GFBestQBattle"));
        Assert.Equal(optional ? 4 : null, PubgGraphics.ReadOptionalInt(bytes, "GFBestQLobby"));
        // The self-tests flip the last byte as a game-side change: the save stays valid, reads the
        // same, and a later graphics edit keeps the flipped byte.
        bytes[^1] ^= 1;
        Assert.Equal(values, PubgGraphics.Read(bytes));
        Assert.Equal(bytes[^1], PubgGraphics.Edit(bytes, new GraphicsProfile(5, 5, 7, 7, false))[^1]);
    }

    [Fact]
    public void Save_fixture_without_values_holds_a_profile_no_test_edits_to()
        => Assert.Equal(new GraphicsProfile(3, 3, 4, 4, false), PubgGraphics.Read(FeatureTests.SaveFixture(true, null, true)));

    [Fact]
    public void Feature_rule_checks_all_pass()
    {
        var lines = FeatureTests.Run().ToArray();
        Assert.Equal(7, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }
}
