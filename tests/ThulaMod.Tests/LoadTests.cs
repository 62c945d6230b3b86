/*
 * Checks what loading the plug-in leaves in the game's catalogs. The first test covers the
 * registered Thula survivor: her stats, hurtbox, child locator, skins and palettes. The second
 * loads a copy of the dll without its bundle, which must log an error and add no bodies, survivors
 * or buffs. The last two cover how the manifest reader handles partial and malformed JSON. The
 * first two read Game.Log, so the host loads once before either runs.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using Viltrumite;
using Xunit;

namespace ThulaMod.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeRegistersThulaWithHerModelSkinsAndTokens()
        {
            // The registration line must report the stat fields as resolved, so the base stats
            // checked below came through.
            Assert.Contains("Thula registered (stat fields resolved: True)", Game.Log);
            var survivor = Game.Thula;
            Assert.Equal("Thula", Language.GetString(survivor.displayNameToken));
            Assert.NotNull(survivor.displayPrefab.GetComponent<FighterPalette>());
            var body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal(BodyCatalog.FindBodyIndex("ThulaBody"), body.bodyIndex);
            Assert.Equal((140f, 12f, 15f, 8f, 0.4f), (body.baseMaxHealth, body.baseDamage, body.baseArmor, body.baseMoveSpeed, body.levelRegen));
            Assert.Equal(200f, body.GetComponent<CharacterMotor>().mass);
            Assert.Equal("Blade Braid", Language.GetString(body.GetComponent<SkillLocator>().passiveSkill.skillNameToken));

            var model = body.GetComponent<ModelLocator>().modelTransform;
            var head = model.GetComponentsInChildren<Transform>(true).First(t => t.name == "head");
            var hurtbox = model.GetComponentInChildren<CapsuleCollider>(true);
            // The capsule's height is the head bone's height in model space plus 0.25, so a head
            // at 1.55 gives a 1.80 capsule; the 4 is decimal places of precision.
            Assert.Equal(model.InverseTransformPoint(head.position).y + 0.25f, hurtbox.height, 4);
            // Its centre sits at half the height, so the capsule stands on the model's origin.
            Assert.Equal(hurtbox.height / 2, hurtbox.center.y, 4);
            // Hits on the hurtbox must reach the body's own HealthComponent.
            Assert.Same(body.GetComponent<HealthComponent>(), hurtbox.GetComponent<HurtBox>().healthComponent);

            var locator = model.GetComponent<ChildLocator>();
            // Each locator child must hang directly under the bone paired with it, e.g. MuzzleLeft
            // under hand_l.
            foreach (var (child, bone) in new[] { ("Head", "head"), ("HandR", "hand_r"), ("MuzzleLeft", "hand_l"), ("Chest", "spine_04"), ("Base", "mdlThula") })
                Assert.Equal(bone, locator.FindChild(child).parent.name);

            // Skins come in this index order, which LooksTests uses as Default 0, Armor 1, Gala 2.
            Assert.Equal(new[] { "Default", "War Armor", "Gala II" }, Fighter.I.Skins.Select(s => Language.GetString(s.nameToken)));
            Assert.Equal(new[] { "Default Colors", "Color Variant 1", "Color Variant 2" }, Fighter.I.Palettes.Select(p => Language.GetString(p.skillNameToken)));
        }

        [Fact]
        public void WithoutTheBundleNothingIsRegistered()
        {
            // Touching Game.Log loads the host first, so the counts below already include Thula.
            _ = Game.Log;
            int bodies = ContentManager.bodyPrefabs.Count, survivors = ContentManager.survivorDefs.Count, buffs = ContentManager.buffDefs.Count;
            // The empty prepare leaves the copy's folder holding only the dll, with no thula
            // bundle beside it.
            var log = Game.LoadCopy(dir => { });
            Assert.Contains("[Error  :  ThulaMod] thula asset bundle not found next to the dll", log);
            Assert.DoesNotContain("registered", log);
            // All three catalog counts must be unchanged after the failed load.
            Assert.Equal((bodies, survivors, buffs), (ContentManager.bodyPrefabs.Count, ContentManager.survivorDefs.Count, ContentManager.buffDefs.Count));
        }

        [Fact]
        public void ManifestReadsWhatItCanOfMissingKeysAndOddValues()
        {
            // The second outfit entry is a bare number, the variant list mixes an escaped string
            // with a number and null, and specials is an object instead of an array.
            var m = MiniJson.Manifest("{ \"outfits\": [ { \"name\": \"Base\", \"display\": 3, \"variants\": [\"a\\u0041\\n\\\"\", 1, null] }, 5 ], \"specials\": {} }");
            Assert.Null(m.@char);
            var o = Assert.Single(m.outfits);
            // display holds a number rather than a string, so it reads as null; the absent default
            // is null too.
            Assert.Equal(("Base", null, null), (o.name, o.display, o.@default));
            // Only the string variant survives, with its escapes turned into A, a newline and a
            // quote.
            Assert.Equal(new[] { "aA\n\"" }, o.variants);
            Assert.Empty(m.specials);
            Assert.Empty(m.materials);
        }

        /// <summary>
        /// Empty input, an unclosed array, a misspelled literal and a top-level array must each
        /// throw; the exception type is left open.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{ \"outfits\": [")]
        [InlineData("{ \"char\": tru }")]
        [InlineData("[1, 2]")]
        public void MalformedManifestThrows(string json) => Assert.ThrowsAny<Exception>(() => MiniJson.Manifest(json));
    }
}
