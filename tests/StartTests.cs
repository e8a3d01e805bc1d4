using Xunit;

namespace YAPYAPExpanded.Tests;

public class StartTests
{
    [Fact]
    public void PluginTypeLoads() { Assert.Equal("YAPYAPExpanded", typeof(Plugin).Assembly.GetName().Name); }
}
