using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// One game at a time: the engine stand-in is a single process-wide world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderStudio.Tests
{
    /// <summary>
    /// A fresh game folder holding the built plugin folder and an empty config, started by the host
    /// program as a player starts the game.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        public readonly string Dir;
        public readonly GameHost.GameHost Host;

        public TestGame(Action<TestGame> beforeStart = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "ss-test-" + Guid.NewGuid().ToString("N"));
            var plugins = Path.Combine(GameHost.GameHost.DefaultGameDir, "BepInEx", "plugins");
            foreach (var f in Directory.GetFiles(plugins, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Dir, "BepInEx", "plugins", Path.GetRelativePath(plugins, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            beforeStart?.Invoke(this);
            Host = new GameHost.GameHost(Dir);
            Host.Frames(1);
        }

        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string UserDir => Path.Combine(ConfigDir, "ShaderStudio");
        public string UserShaders => Path.Combine(UserDir, "shaders");
        public string PluginDir => Path.Combine(Dir, "BepInEx", "plugins", "ShaderStudio");
        public string Log => File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log"));

        /// <summary>Runs the commands in order and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            var sb = new StringBuilder();
            foreach (var c in commands) sb.Append(Host.Run(c));
            return sb.ToString();
        }

        public string Screen => Host.Run("screen");
        public string State => Host.Run("state");

        /// <summary>The screen line of the first control whose text contains this.</summary>
        public string Line(string text) => Screen.Split('\n').FirstOrDefault(l => l.Contains(text));

        /// <summary>Runs the game in real time until the condition holds; fails after the timeout.</summary>
        public void Until(Func<bool> condition, float seconds = 20f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out; screen:\n" + Screen);
                Host.Wait(0.05f);
            }
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
