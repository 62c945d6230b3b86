// The host's part: BepInEx loads the plug-in, the game loads, and a player plays Thula: her skills,
// a kill, her skins and colours, and the character-select mannequin. The stand-ins print what
// the game would show or play; a "winmm:" line is a clip reaching the audio device (each blank
// clip has its own length, so the byte count tells which one).
using System;
using System.Linq;
using RoR2;
using RoR2.SurvivorMannequins;
using ThulaMod;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Console = System.Console;

new GameObject("BepInEx_Manager").AddComponent<ThulaPlugin>();
RoR2Application.Load();

var survivor = ContentManager.survivorDefs.First(s => s.name == "Thula");
var skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
Console.WriteLine($"Survivor {Language.GetString(survivor.displayNameToken)}, body {survivor.bodyPrefab.name}");
Console.WriteLine($"  passive: {Language.GetString(skills.passiveSkill.skillNameToken)}");
foreach (var slot in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
    Console.WriteLine($"  skill: {Language.GetString(slot.skillFamily.variants[0].skillDef.skillNameToken)}");

// Seeded, so that each run plays the same.
UnityEngine.Random.InitState(3);

// In play: Thula as the local player, a commando of the monster team 5 m in front of her.
var thula = Stage.Spawn(survivor.bodyPrefab, TeamIndex.Player, Vector3.zero, Vector3.forward, player: true);
var commando = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
var enemy = Stage.Spawn(commando, TeamIndex.Monster, new Vector3(0, 0, 5), -Vector3.forward);
enemy.baseMaxHealth = 2000f;
enemy.RecalculateStats();
enemy.healthComponent.health = enemy.maxHealth;
var braid = thula.skillLocator;
foreach (var (skill, steps) in new[] { (braid.primary, 40), (braid.primary, 200), (braid.secondary, 200), (braid.utility, 100), (braid.special, 200) })
{
    Console.WriteLine($"-- {Language.GetString(skill.skillDef.skillNameToken)}");
    skill.ExecuteIfReady();
    Scene.Step(steps);
}
Console.WriteLine($"{enemy.name}: health {enemy.healthComponent.health:F2}/{enemy.healthComponent.fullHealth:F2}, move speed {enemy.moveSpeed:F2}");

// A kill: the whip finishes a commando with 10 health left, and the kill signal plays a kill line
// (three kills in ten do, and with this seed this one does).
UnityEngine.Object.Destroy(enemy.gameObject);
var weak = Stage.Spawn(commando, TeamIndex.Monster, new Vector3(0, 0, 5), -Vector3.forward);
weak.healthComponent.health = 10f;
Console.WriteLine("-- Braid Whip");
braid.primary.ExecuteIfReady();
Scene.Step(100);

// Looks: Thula in War Armor with Color Variant 1, and the character-select mannequin in her
// default outfit with Color Variant 2.
var palette = Array.FindIndex(survivor.bodyPrefab.GetComponents<GenericSkill>(), s => s.skillName == "ThulaPalette");
var bodyIndex = BodyCatalog.FindBodyIndex("ThulaBody");
var loadout = new Loadout();
loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, 1);
loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, palette, 1);
var armored = Stage.Spawn(survivor.bodyPrefab, TeamIndex.Player, new Vector3(10, 0, 0), Vector3.forward, loadout);
Scene.Step();
Wearing(armored.modelLocator.modelTransform.gameObject);

loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, 0);
loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, palette, 2);
var mannequin = new GameObject("MannequinSlot").AddComponent<SurvivorMannequinSlotController>();
mannequin.Show(survivor, loadout);
Wearing(mannequin.gameObject);

static void Wearing(GameObject model)
{
    foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>())
        Console.WriteLine($"  {r.name} wears {r.sharedMaterial.name}");
}
