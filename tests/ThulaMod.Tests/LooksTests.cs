/*
 * Checks Thula's skins and colour palettes on spawned models and on the character-select
 * mannequin, and the icons drawn for her skills and portrait. Choose builds a loadout from a skin
 * index and a palette variant. Each model is spawned through Arena's Thula and read after one
 * scene step. Materials are compared with Assert.Same, so each part must wear the very object
 * Fighter.I.Load returns for that path.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Viltrumite;
using Xunit;

namespace ThulaMod.Tests
{
    public class LooksTests : Arena
    {
        /// <summary>
        /// Skin indices in the order LoadTests checks: Default, War Armor, Gala II.
        /// </summary>
        const int Default = 0, Armor = 1, Gala = 2;

        static Loadout Choose(int skin, int palette)
        {
            var loadout = new Loadout();
            // The palette is stored as the chosen variant of the fighter's palette skill slot,
            // beside the skin index.
            loadout.bodyLoadoutManager.SetSkinIndex(Fighter.I.Index, (uint)skin);
            loadout.bodyLoadoutManager.SetSkillVariant(Fighter.I.Index, Fighter.I.PaletteSlot, (uint)palette);
            return loadout;
        }

        /// <summary>
        /// Searches inactive children too, since an outfit's parts may be switched off; First
        /// throws if no part has that name.
        /// </summary>
        static SkinnedMeshRenderer Part(Component model, string name) =>
            model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == name);

        static Material Bundled(string path) => Fighter.I.Load<Material>(path);

        [Fact]
        public void SpecialSkinSwitchesOnItsOutfitAndWearsItsOwnMaterials()
        {
            var model = Thula(Choose(Gala, 0)).modelLocator.modelTransform;
            // The renderers are read only after one scene step.
            Scene.Step();
            Assert.Equal("Gala II", Language.GetString(Fighter.I.Skins[Gala].nameToken));
            // The special skin turns on the Armor__ parts and turns off the Base body part.
            Assert.True(Part(model, "Armor__Body").gameObject.activeSelf);
            Assert.False(Part(model, "Body").gameObject.activeSelf);
            // A special skin's parts wear materials from its own skins folder, not from the shared
            // materials folder.
            Assert.Same(Bundled("skins/gala_2/matArmor__Body.mat"), Part(model, "Armor__Body").sharedMaterial);
            Assert.Same(Bundled("skins/gala_2/matArmor__Hair.mat"), Part(model, "Armor__Hair").sharedMaterial);
        }

        [Fact]
        public void SpecialWithoutItsIconIsSkippedWithAWarning()
        {
            var log = Game.LoadCopy(dir =>
            {
                // The copy gets the real bundle, then its manifest is edited to list a special
                // whose files the bundle lacks.
                Game.CopyBundle(dir);
                var manifest = Path.Combine(dir, "thula/assets/thula/skins.json");
                // Inserting at the head of the specials array makes gala_3 the first of two
                // specials.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"specials\": [",
                    "\"specials\": [ { \"id\": \"gala_3\", \"outfit\": \"Armor\", \"group\": \"Gala\" },"));
            });
            // The manifest still counts gala_3, but that skin is skipped with a warning, so the
            // skin total stays at three.
            Assert.Contains("[Thula] manifest: 2 outfits, 2 specials", log);
            Assert.Contains("[Warning:  ThulaMod] [Thula] skin gala_3 missing from bundle", log);
            Assert.Contains("[Thula] skins: 3", log);
        }

        [Fact]
        public void ColourVariantRecoloursTheCurrentOutfitAndFollowsSkinChanges()
        {
            // Palette variant 1 reads from the *_2 folders, such as armor_2 and base_2; variant 2
            // in the mannequin test reads from base_3.
            var model = Thula(Choose(Armor, 1)).modelLocator.modelTransform;
            Scene.Step();
            Assert.Same(Bundled("skins/armor_2/matArmor__Body.mat"), Part(model, "Armor__Body").sharedMaterial);
            // armor_2 has no hair material, so the skin's stays; the Base outfit is not touched.
            Assert.Same(Bundled("materials/armor__hair.mat"), Part(model, "Armor__Hair").sharedMaterial);
            Assert.Same(Bundled("materials/body.mat"), Part(model, "Body").sharedMaterial);

            // The skin switch keeps palette 1, so the Base parts now take their base_2 materials.
            model.GetComponent<ModelSkinController>().ApplySkin(Default);
            Assert.Same(Bundled("skins/base_2/matBody.mat"), Part(model, "Body").sharedMaterial);
            Assert.Same(Bundled("skins/base_2/matHair.mat"), Part(model, "Hair").sharedMaterial);
        }

        [Fact]
        public void MannequinWearsTheChosenVariant()
        {
            var slot = new GameObject("MannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            // Default skin with palette 2: the body takes base_3's material, while the hair keeps
            // the shared one.
            slot.Show(Game.Thula, Choose(Default, 2));
            Assert.Same(Bundled("skins/base_3/matBody.mat"), Part(slot, "Body").sharedMaterial);
            Assert.Same(Bundled("materials/hair.mat"), Part(slot, "Hair").sharedMaterial);

            // A second fighter, with the next body in the catalog and hooked as Init hooks it,
            // leaves Thula's mannequin alone.
            var other = new Fighter { Name = "Other", Index = Fighter.I.Index + 1, PaletteSlot = Fighter.I.PaletteSlot };
            // Reflection reaches the private HookMannequin on the second fighter.
            typeof(Fighter).GetMethod("HookMannequin", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(other, null);
            // With the second hook in place, showing Thula again must give the same body material
            // as before.
            slot.Show(Game.Thula, Choose(Default, 2));
            Assert.Same(Bundled("skins/base_3/matBody.mat"), Part(slot, "Body").sharedMaterial);
            // The slot was not spawned through Arena, so it is destroyed here.
            Object.Destroy(slot.gameObject);
        }

        [Fact]
        public void DrawnIconsAreOpaqueWithARimAndTheirShapeInTheForegroundColour()
        {
            var skills = Game.Thula.bodyPrefab.GetComponent<SkillLocator>();
            // The icon texture of the first variant in a slot's skill family.
            Texture2D Icon(GenericSkill s) => s.skillFamily.variants[0].skillDef.icon.texture;
            // Each entry pairs an icon with a pixel inside its drawn shape and the colour expected
            // there; the portrait's shape is red.
            var icons = new (Texture2D icon, int x, int y, Color shape)[]
            {
                (Icon(skills.primary), 64, 64, new Color(1f, .92f, .85f)),
                (Icon(skills.secondary), 64, 57, new Color(1f, .95f, .6f)),
                (Icon(skills.utility), 86, 41, new Color(.8f, .6f, 1f)),
                (Icon(skills.special), 108, 74, new Color(.75f, .85f, 1f)),
                ((Texture2D)Game.Thula.bodyPrefab.GetComponent<CharacterBody>().portraitIcon, 64, 64, new Color(.85f, .15f, .15f)),
            };
            foreach (var (icon, x, y, shape) in icons)
            {
                // Every icon is 128 by 128, and every pixel is fully opaque.
                Assert.Equal((128, 128), (icon.width, icon.height));
                for (int i = 0; i < 128; i++)
                    for (int j = 0; j < 128; j++)
                        Assert.Equal(1f, icon.GetPixel(i, j).a);
                // Opposite corners must both show the rim colour.
                AssertColour(new Color(.85f, .8f, .75f), icon.GetPixel(0, 0));
                AssertColour(new Color(.85f, .8f, .75f), icon.GetPixel(127, 127));
                AssertColour(shape, icon.GetPixel(x, y));
            }
        }

        static void AssertColour(Color expected, Color actual)
        {
            // Each channel may differ by 0.02; alpha is not compared here.
            Assert.Equal(expected.r, actual.r, 0.02f);
            Assert.Equal(expected.g, actual.g, 0.02f);
            Assert.Equal(expected.b, actual.b, 0.02f);
        }
    }
}
