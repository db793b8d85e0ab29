using Xunit;

namespace GameloopFix.Tests;

/// <summary>
/// The part of the start's --self-test that runs without Windows: FeatureTests.Run, which
/// SelfTests.Run appends to test-results.txt, checks the PubgGraphics rules on its own save fixtures.
/// </summary>
public class ShellTests
{
    [Fact]
    public void Feature_rule_checks_all_pass()
    {
        var lines = FeatureTests.Run().ToArray();
        Assert.Equal(7, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("PASS ", line));
    }
}
