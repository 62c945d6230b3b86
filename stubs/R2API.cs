// Stand-in for R2API, the modding API: language tokens, content added to the game's catalogs,
// and prefab clones. Each does its work in the game stand-in. Written from this project's calls.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Set(key, value);
    }

    /// <summary>Adds content that the game's load then indexes.</summary>
    public static class ContentAddition
    {
        public static void AddBody(GameObject bodyPrefab) => ContentManager.bodyPrefabs.Add(bodyPrefab);
        public static void AddSurvivorDef(SurvivorDef def) => ContentManager.survivorDefs.Add(def);
        public static void AddBuffDef(BuffDef def) => ContentManager.buffDefs.Add(def);
        public static void AddSkillDef(SkillDef def) => ContentManager.skillDefs.Add(def);
        public static void AddSkillFamily(SkillFamily family) => ContentManager.skillFamilies.Add(family);

        public static void AddEntityState(Type state, out bool wasAdded)
        {
            wasAdded = !ContentManager.entityStateTypes.Contains(state);
            if (wasAdded) ContentManager.entityStateTypes.Add(state);
        }
    }

    public static class PrefabAPI
    {
        /// <summary>A copy that is itself a prefab: inactive, never run.</summary>
        public static GameObject InstantiateClone(GameObject original, string name, bool registerNetwork = true)
        {
            var clone = Scene.Assets(() => UnityEngine.Object.Instantiate(original));
            clone.name = name;
            return clone;
        }
    }
}
