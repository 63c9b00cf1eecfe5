/*
 * Declares the exports of the native effect library and loads it from an explicit file path. Load
 * must succeed before any other call: it checks that the file exists, loads it, and then calls
 * SS_IsReady to confirm the exports resolve. Strings are sent as NUL-terminated UTF-8 byte arrays,
 * and text comes back in caller-owned buffers, cut at the first zero byte or at the returned
 * length.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace ShaderStudio
{
    /// <summary>
    /// P/Invoke into ShaderStudioNative.dll.
    /// The DLL must be loaded before Mono can resolve these; we P/Invoke kernel32 directly so
    /// it works no matter what the launcher's working directory is.
    /// </summary>
    internal static class Native
    {
        const string Dll = "ShaderStudioNative";

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibraryW(string path);

        [DllImport(Dll)] public static extern int SS_Init(IntPtr unityTexture);
        [DllImport(Dll)] public static extern int SS_IsReady();
        [DllImport(Dll)] static extern int SS_Compile(byte[] source, byte[] entry, byte[] fileName, byte[] err, int errLen);
        [DllImport(Dll)] public static extern void SS_Release(int program);
        [DllImport(Dll)] public static extern void SS_BeginFrame(IntPtr src, IntPtr dst, IntPtr depth, int w, int h, float[] globals, int nGlobals);
        [DllImport(Dll)] public static extern void SS_SetUserTexture(int slot, IntPtr tex);
        [DllImport(Dll)] public static extern void SS_AddPass(int program, int w, int h, int isFinal, float mix, float[] parameters, int nParams);
        [DllImport(Dll)] public static extern void SS_EndFrame(int serial);
        [DllImport(Dll)] public static extern IntPtr SS_GetRenderEventFunc();
        [DllImport(Dll)] static extern int SS_PopLog(byte[] buf, int len);

        public static bool Loaded { get; private set; }
        public static string LoadError { get; private set; }

        public static bool Load(string dir)
        {
            string path = Path.Combine(dir, "ShaderStudioNative.dll");
            // Each failure path sets LoadError and leaves Loaded false.
            if (!File.Exists(path)) { LoadError = "ShaderStudioNative.dll not found next to the plugin (" + path + ")"; return false; }
            IntPtr h = LoadLibraryW(path);
            // GetLastWin32Error gives the loader's error code because the import declares
            // SetLastError = true.
            if (h == IntPtr.Zero) { LoadError = "Could not load ShaderStudioNative.dll (error " + Marshal.GetLastWin32Error() + ")"; return false; }
            // The first real call binds the imports, so a missing export shows up here as an
            // exception.
            try { SS_IsReady(); } catch (Exception e) { LoadError = "Native entry points missing: " + e.Message; return false; }
            Loaded = true;
            return true;
        }

        /// <summary>
        /// The terminator is appended before encoding, so the native side receives a C string.
        /// </summary>
        static byte[] Z(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        public static int Compile(string source, string fileName, out string messages)
        {
            var err = new byte[16384];
            // The entry name passed is always "_SS_Main", so every generated source must define
            // that function.
            int r = SS_Compile(Z(source), Z("_SS_Main"), Z(fileName), err, err.Length);
            // Messages end at the first zero byte, or fill the whole buffer if there is none.
            int n = Array.IndexOf(err, (byte)0); if (n < 0) n = err.Length;
            messages = Encoding.UTF8.GetString(err, 0, n);
            return r;
        }

        public static string PopLog()
        {
            // Returns an empty string before loading, so callers can poll without checking Loaded.
            if (!Loaded) return "";
            var b = new byte[8192];
            int n = SS_PopLog(b, b.Length);
            // A count of zero or less means there is no pending log text.
            return n <= 0 ? "" : Encoding.UTF8.GetString(b, 0, n);
        }
    }
}
