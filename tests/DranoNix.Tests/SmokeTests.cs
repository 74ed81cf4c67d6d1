using Xunit;
namespace DranoNix.Tests
{
    public class SmokeTests
    {
        [Fact] public void Splits() { Assert.Equal(2, DranoNix.Cfg.Split("a;b").Length); }
    }
}
