using Xunit;

namespace Obdara.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void MissingKeyGivesNull() => Assert.Null(Settings.Get("NoSuchKey"));
    }
}
