using System.Linq;
using System.Reflection;
using Xunit;

public class WobblyNetworkMessagesTests
{
    [Fact]
    public void MessageIdsAreUniqueAndStartAt101()
    {
        byte[] ids = typeof(WobblyNetworkMessages).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (byte)f.GetValue(null)).ToArray();

        Assert.NotEmpty(ids);
        Assert.Equal(ids.Length, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(id >= 101));
    }
}
