using DorreRio.App.Models;

namespace DorreRio.App.Tests;

public class RedemptionRulesTests
{
    [Fact]
    public void PastedTextGivesItsCodeTierAndChannel()
    {
        var code = RedemptionRules.Extract("旧码ab3defghij，兑换码：\n AB7C DEFG HIJ SVIP。");

        Assert.Equal("ab7cdefghijsvip", code);
        Assert.Equal(MembershipTier.Svip, RedemptionRules.Tier(code));
        Assert.Equal("AB", RedemptionRules.Channel(code));
    }
}
