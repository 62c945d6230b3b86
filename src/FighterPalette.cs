/*
 * Keeps the outfit's renderer materials in step with the palette skill. Each fixed step reads the
 * skill def in Fighter's palette slot and looks up its index in Fighter.Palettes, then calls Set.
 * Set reapplies only when the index changes, and any skin change also reapplies through
 * onSkinApplied. Apply swaps materials only on renderers that belong to the current skin's outfit.
 */
using RoR2;
using UnityEngine;

namespace Viltrumite
{
    /// Gives the current skin's outfit the materials of the palette chosen by the
    /// skill in the palette slot, and reapplies them whenever the skin changes.
    public class FighterPalette : MonoBehaviour
    {
        int palette;
        ModelSkinController msc;
        CharacterModel cm;

        void Awake()
        {
            cm = GetComponent<CharacterModel>();
            msc = GetComponent<ModelSkinController>();
            if (msc) msc.onSkinApplied += _ => Apply();
        }

        public void Set(int p)
        {
            // Without this check, FixedUpdate would rebuild the materials on every step.
            if (p == palette) return;
            palette = p;
            Apply();
        }

        void FixedUpdate()
        {
            var f = Fighter.I;
            var b = cm ? cm.body : null;
            if (!b || f.PaletteSlot < 0) return;
            var sk = b.GetComponents<GenericSkill>();
            if (f.PaletteSlot >= sk.Length) return;
            // A skill def that is not in the palette list gives IndexOf -1, which is clamped to
            // palette 0.
            Set(System.Math.Max(0, System.Array.IndexOf(f.Palettes, sk[f.PaletteSlot].skillDef)));
        }

        void Apply()
        {
            var f = Fighter.I;
            if (!cm || !msc) return;
            int s = msc.currentSkinIndex;
            if (s < 0 || s >= f.Skins.Length) return;
            string outfit = f.SkinOutfit[s];
            // A skin with no outfit keeps its own materials untouched.
            if (outfit == null) return;

            var r = cm.baseRendererInfos;
            var d = f.Skins[s].skinDefParams.rendererInfos;
            for (int i = 0; i < r.Length; i++)
            {
                var re = r[i].renderer;
                if (!re || Fighter.OutfitOf(re.name) != outfit) continue;
                var m = f.PaletteMaterial(outfit, palette, re.name);
                // If the palette has no material for this renderer, the skin's default material at
                // the same index is used.
                if (!m && i < d.Length) m = d[i].defaultMaterial;
                if (!m) continue;
                r[i].defaultMaterial = m;
                re.sharedMaterial = m;
            }
            cm.baseRendererInfos = r;
        }
    }
}
