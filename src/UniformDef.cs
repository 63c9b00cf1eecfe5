/*
 * Plain data holders. UniformDef describes one shader uniform: its type, optional range, default
 * values, enum names, tooltip and slot, and from these it derives how many floats it carries.
 * PassDef pairs an entry name with a scale that defaults to 1.
 */
using System;

namespace ShaderStudio
{
    public class UniformDef
    {
        public string Name;
        public UType Type;
        public bool IsColor;
        public bool HasRange;
        public float Min = 0f;
        public float Max = 1f;
        public float Step;
        public float[] Default = new float[4];
        public string[] EnumNames;
        public string File;
        public string Tooltip;
        public int Slot;

        /// <summary>
        /// Float2, Float3 and Float4 give 2, 3 and 4, Texture gives 0, and every other type counts
        /// as one float.
        /// </summary>
        public int Components
        {
            get
            {
                switch (Type)
                {
                    case UType.Float2: return 2;
                    case UType.Float3: return 3;
                    case UType.Float4: return 4;
                    case UType.Texture: return 0;
                    default: return 1;
                }
            }
        }
    }

    public class PassDef
    {
        public string Entry;
        public float Scale = 1f;
    }
}
