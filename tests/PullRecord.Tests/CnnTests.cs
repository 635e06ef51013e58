using Xunit;

namespace PullRecord.Tests
{
    public class CnnTests
    {
        [Fact]
        public void ReadsSettingsFromAppConfig()
        {
            Assert.Equal("http://localhost/iclock/api", Cnn.InterfaceUrl);
            Assert.Equal("test-key", Cnn.PullInterfaceKey);
            Assert.Equal("1", Cnn.PullDay);
            Assert.StartsWith("Data Source=127.0.0.1,1433;", Cnn.MySQLContionString);
        }
    }
}
