using System.IO;
using Xunit;

namespace ShaderStudio.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_creates_the_user_folder_and_logs_the_menu_key()
        {
            using (var g = new TestGame())
            {
                Assert.True(File.Exists(Path.Combine(g.ConfigDir, "com.telsavan.shaderstudio.cfg")));
                Assert.Contains("API_REFERENCE", string.Join(",", Directory.GetFiles(g.UserShaders)));
                Assert.Contains("Shader Studio 1.2.0 loaded. Press F8 to open the menu.", g.Log);
            }
        }
    }
}
