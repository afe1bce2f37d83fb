using Xunit;

namespace TormeZa.Tests
{
    public class ServerTests
    {
        [Fact]
        public void DebugCommandAnswersOk()
        {
            Assert.Equal("1/", Server.Send("OAD"));
        }
    }
}
