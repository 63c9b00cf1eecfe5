/*
 * On Awake it stores the instance and logger in statics, then creates a hidden GameObject that
 * survives scene loads and hosts the Studio component, set up with the plugin's config and folder.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;

namespace ShaderStudio
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.telsavan.shaderstudio";
        public const string NAME = "Shader Studio";
        public const string VERSION = "1.2.0";

        public static ManualLogSource Log;
        public static Plugin Instance;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            var go = new UnityEngine.GameObject("ShaderStudio");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            var studio = go.AddComponent<Studio>();
            studio.Setup(Config, Path.GetDirectoryName(Info.Location));

            Log.LogInfo(NAME + " " + VERSION + " loaded. Press " + studio.MenuKey.Value + " to open the menu.");
        }
    }
}
