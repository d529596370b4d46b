using System;
using System.IO;
using Xunit;

namespace SYRONEX.Tests
{
    public class ShellTests
    {
        [Fact]
        public void ThemeJobStoresTheChoiceInTheDataFolder()
        {
            using (var f = new Fixture())
            using (var c = f.Controller())
            {
                var reply = Fixture.Json(c.Execute("theme", Fixture.P("value", "light")));
                Assert.Equal("light", reply["value"]);
                Assert.True(LauncherTheme.Load(f.Data).Light);
                Assert.Throws<Exception>(() => c.Execute("theme", Fixture.P("value", "blue")));
            }
        }
    }
}
