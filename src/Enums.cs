/*
 * Enumerations for uniform value kinds and shader compile progress states.
 */
using UnityEngine;

namespace ShaderStudio {
    public enum UType { Float, Float2, Float3, Float4, Int, Bool, Texture }
    public enum CompileStatus { NotCompiled, Waiting, Compiling, Ok, Error }
}
