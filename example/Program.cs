// The host's part: BepInEx loads the plug-in, the game loads, and the registered survivor is shown.
using Console = System.Console;
using System.Linq;
using RoR2;
using ThulaMod;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<ThulaPlugin>();
RoR2Application.Load();

var survivor = ContentManager.survivorDefs.First(s => s.name == "Thula");
var skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
Console.WriteLine($"Survivor {Language.GetString(survivor.displayNameToken)}, body {survivor.bodyPrefab.name}");
Console.WriteLine($"  passive: {Language.GetString(skills.passiveSkill.skillNameToken)}");
foreach (var slot in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
    Console.WriteLine($"  skill: {Language.GetString(slot.skillFamily.variants[0].skillDef.skillNameToken)}");
