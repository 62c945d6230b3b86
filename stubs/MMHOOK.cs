// Stand-in for MMHOOK, the generated hook library: the two On.* hooks that this project adds.
// The game stand-in runs each hook around its own method, the first added innermost.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        static readonly List<hook_RecalculateStats> hooks = new();
        public static event hook_RecalculateStats RecalculateStats { add => hooks.Add(value); remove => hooks.Remove(value); }

        /// <summary>
        /// Hooks run only when this is called, which the stub's RecalculateStats does; a real
        /// MMHOOK hook detours the method itself, so every call to it passes through the hooks.
        /// </summary>
        internal static void Run(global::RoR2.CharacterBody self)
        {
            orig_RecalculateStats orig = b => b.BaseRecalculateStats();
            foreach (var hook in hooks) { var inner = orig; orig = b => hook(inner, b); }
            orig(self);
        }
    }
}

namespace On.RoR2.SurvivorMannequins
{
    public static class SurvivorMannequinSlotController
    {
        public delegate void orig_ApplyLoadoutToMannequinInstance(global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
        public delegate void hook_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
        static readonly List<hook_ApplyLoadoutToMannequinInstance> hooks = new();
        public static event hook_ApplyLoadoutToMannequinInstance ApplyLoadoutToMannequinInstance { add => hooks.Add(value); remove => hooks.Remove(value); }

        internal static void Run(global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self)
        {
            orig_ApplyLoadoutToMannequinInstance orig = s => s.ApplyLoadoutToMannequinInstance();
            foreach (var hook in hooks) { var inner = orig; orig = s => hook(inner, s); }
            orig(self);
        }
    }
}
