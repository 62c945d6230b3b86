// Stand-in for Risk of Rain 2's own assembly (RoR2): the game's commando body and effect prefabs,
// catalogs that its load indexes, bodies with stats, buffs and health, teams, skills, skins,
// loadouts, the character-select mannequin, language tokens and convars. Written from this
// project's calls alone; what the real game shows or plays is printed as one line.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    /// <summary>
    /// This stub has only three teams, so Count is 3; the game also has Lunar and Void teams.
    /// </summary>
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Count }
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }
    public enum DamageColorIndex { Default, Heal, Bleed }
    [Flags] public enum DamageType : uint { Generic = 0, DoT = 1 << 1 }
    public enum DamageTypeExtended { Generic }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type; damageTypeExtended = extended; damageSource = source;
        }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit;
        public Vector3 position, force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex entityPrecise = new() { intVal = 10 };
    }

    public struct TeamMask
    {
        int teams;
        public bool HasTeam(TeamIndex t) => t > TeamIndex.None && (teams & 1 << (int)t) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex t) => new() { teams = (1 << (int)TeamIndex.Count) - 1 & ~(t > TeamIndex.None ? 1 << (int)t : 0) };
    }

    /// <summary>What the game's load indexes: content added through R2API.</summary>
    public static class ContentManager
    {
        public static readonly List<GameObject> bodyPrefabs = new();
        public static readonly List<SurvivorDef> survivorDefs = new();
        public static readonly List<BuffDef> buffDefs = new();
        public static readonly List<SkillDef> skillDefs = new();
        public static readonly List<SkillFamily> skillFamilies = new();
        public static readonly List<Type> entityStateTypes = new();
    }

    public static class RoR2Application
    {
        public static Action onLoad;

        /// <summary>The game's load: indexes the catalogs, then raises onLoad.</summary>
        public static void Load()
        {
            for (int i = 0; i < ContentManager.bodyPrefabs.Count; i++)
                ContentManager.bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            for (int i = 0; i < ContentManager.buffDefs.Count; i++) ContentManager.buffDefs[i].buffIndex = (BuffIndex)i;
            onLoad?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)ContentManager.bodyPrefabs.FindIndex(b => b.name == name);
    }

    /// <summary>The game's own prefabs, built in code the first time one is asked for.</summary>
    internal static class GameContent
    {
        static Dictionary<string, GameObject> assets;

        internal static GameObject Load(string key)
        {
            assets ??= Scene.Assets(() => new Dictionary<string, GameObject>
            {
                ["RoR2/Base/Commando/CommandoBody.prefab"] = Commando(),
                ["RoR2/Base/Loader/OmniImpactVFXLoader.prefab"] = new GameObject("OmniImpactVFXLoader"),
                ["RoR2/Base/FallBoots/BootShockwave.prefab"] = new GameObject("BootShockwave"),
            });
            return key != null && assets.TryGetValue(key, out var g) ? g : null;
        }

        static GameObject Child(string name, Transform parent, float x, float y, float z)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = new Vector3(x, y, z);
            return g;
        }

        static GameObject Commando()
        {
            var body = new GameObject("CommandoBody");
            var cb = body.AddComponent<CharacterBody>();
            cb.baseNameToken = "COMMANDO_BODY_NAME";
            cb.baseMaxHealth = 110f; cb.levelMaxHealth = 33f; cb.baseDamage = 12f; cb.levelDamage = 2.4f;
            cb.baseRegen = 1f; cb.levelRegen = 0.2f; cb.baseMoveSpeed = 7f;
            body.AddComponent<HealthComponent>();
            body.AddComponent<TeamComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<CharacterDirection>();
            var sl = body.AddComponent<SkillLocator>();
            sl.primary = body.AddComponent<GenericSkill>();
            sl.secondary = body.AddComponent<GenericSkill>();
            sl.utility = body.AddComponent<GenericSkill>();
            sl.special = body.AddComponent<GenericSkill>();
            foreach (var machine in new[] { "Body", "Weapon" })
            {
                var m = body.AddComponent<EntityStateMachine>();
                m.customName = machine;
                m.initialStateType = m.mainStateType = new SerializableEntityStateType(typeof(Idle));
            }
            var ml = body.AddComponent<ModelLocator>();
            ml.modelBaseTransform = Child("ModelBase", body.transform, 0, 0, 0).transform;
            var model = Child("mdlCommandoDualies", ml.modelBaseTransform, 0, 0, 0);
            ml.modelTransform = model.transform;
            model.AddComponent<Animator>();
            var cm = model.AddComponent<CharacterModel>();
            cm.body = cb;
            cm.itemDisplayRuleSet = new ItemDisplayRuleSet { name = "idrsCommando" };
            var fs = model.AddComponent<FootstepHandler>();
            fs.baseFootstepString = "Play_player_footstep";
            fs.footstepDustPrefab = new GameObject("GenericFootstepDust");
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var (n, x, y) in new[] { ("Base", 0f, 0f), ("Pelvis", 0f, 0.9f), ("Chest", 0f, 1.2f), ("Head", 0f, 1.5f),
                ("HandL", -0.4f, 1f), ("HandR", 0.4f, 1f), ("MuzzleLeft", -0.4f, 1.1f), ("MuzzleRight", 0.4f, 1.1f),
                ("FootL", -0.15f, 0f), ("FootR", 0.15f, 0f) })
                pairs.Add(new ChildLocator.NameTransformPair { name = n, transform = Child(n, model.transform, x, y, 0).transform });
            model.AddComponent<ChildLocator>().transformPairs = pairs.ToArray();
            var hurt = Child("MainHurtbox", model.transform, 0, 1, 0);
            hurt.layer = LayerIndex.entityPrecise.intVal;
            hurt.AddComponent<CapsuleCollider>().radius = 0.5f;
            var hb = hurt.AddComponent<HurtBox>();
            hb.healthComponent = body.GetComponent<HealthComponent>();
            hb.isBullseye = true;
            hb.hurtBoxGroup = model.AddComponent<HurtBoxGroup>();
            hb.hurtBoxGroup.hurtBoxes = new[] { hb };
            hb.hurtBoxGroup.mainHurtBox = hb;
            hb.hurtBoxGroup.bullseyeCount = 1;
            return body;
        }
    }

    /// <summary>Spawns bodies into the running stage.</summary>
    public static class Stage
    {
        /// <summary>Instantiates a body prefab on a team at a position, facing a direction, with a
        /// loadout's skills and skin; a player's body becomes the local user's.</summary>
        public static CharacterBody Spawn(GameObject prefab, TeamIndex team, Vector3 position, Vector3 facing,
            Loadout loadout = null, bool boss = false, bool player = false)
        {
            var go = UnityEngine.Object.Instantiate(prefab);
            go.transform.position = position;
            var body = go.GetComponent<CharacterBody>();
            body.teamComponent.teamIndex = team;
            body.isBoss = boss;
            body.GetComponent<CharacterDirection>().forward = facing;
            var skills = go.GetComponents<GenericSkill>();
            for (int i = 0; i < skills.Length; i++)
                skills[i].Assign(loadout?.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i) ?? 0);
            var msc = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            if (msc) msc.ApplySkin((int)(loadout?.bodyLoadoutManager.GetSkinIndex(body.bodyIndex) ?? 0));
            if (player) LocalUserManager.GetFirstLocalUser().cachedBody = body;
            Host.Print($"{body.name} spawns on team {team} at {position}");
            return body;
        }
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class ItemDisplayRuleSet : ScriptableObject { }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public class CharacterBody : MonoBehaviour
    {
        [Flags] public enum BodyFlags { None = 0, IgnoreFallDamage = 1 }

        public string baseNameToken, subtitleNameToken;
        public Color bodyColor;
        public float baseMaxHealth, levelMaxHealth, baseDamage, levelDamage, baseArmor, baseRegen, levelRegen,
            baseMoveSpeed, baseAttackSpeed = 1f, baseCrit = 1f, level = 1f;
        public BodyFlags bodyFlags;
        public Texture portraitIcon;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isBoss, isSprinting;

        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float crit { get; private set; }

        int[] buffs = new int[0];
        readonly List<(BuffDef buff, float end)> timedBuffs = new();

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public bool hasEffectiveAuthority => NetworkServer.active;
        public Vector3 footPosition => transform.position;
        /// <summary>
        /// Here the core is always 1 m above the transform; the game takes it from the body's core
        /// transform when one is set.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;

        void Awake()
        {
            RecalculateStats();
            healthComponent.health = maxHealth;
        }

        /// <summary>Runs the RecalculateStats hooks around the game's own computation.</summary>
        public void RecalculateStats() => On.RoR2.CharacterBody.Run(this);

        /// <summary>
        /// Unlike the game's RecalculateStats, this stub counts no items or buffs and scales only
        /// health and damage by level, so a buff changes stats only through a RecalculateStats
        /// hook; level 3 with 110 base and 33 per level gives 110 + 33 × 2 = 176 health.
        /// </summary>
        internal void BaseRecalculateStats()
        {
            float lv = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            damage = baseDamage + levelDamage * lv;
            armor = baseArmor;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            moveSpeed = baseMoveSpeed;
            healthComponent.fullHealth = maxHealth;
        }

        public int GetBuffCount(BuffDef def) => def && def.buffIndex >= 0 && (int)def.buffIndex < buffs.Length ? buffs[(int)def.buffIndex] : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if (buffs.Length <= (int)index) Array.Resize(ref buffs, (int)index + 1);
            if (buffs[(int)index] == count) return;
            buffs[(int)index] = count;
            Host.Print($"{name}: {ContentManager.buffDefs[(int)index].name} x{count}");
            // Stats are recomputed at once here; the game only marks them dirty and recomputes
            // them on its next fixed update.
            RecalculateStats();
        }

        /// <summary>A stackable buff gains a stack with its own timer; another one refreshes.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def.canStack && HasBuff(def))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == def) timedBuffs[i] = (def, Mathf.Max(timedBuffs[i].end, Time.fixedTime + duration));
                return;
            }
            timedBuffs.Add((def, Time.fixedTime + duration));
            SetBuffCount(def.buffIndex, GetBuffCount(def) + 1);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].end <= Time.fixedTime + 1e-4f)
                {
                    var def = timedBuffs[i].buff;
                    timedBuffs.RemoveAt(i);
                    SetBuffCount(def.buffIndex, GetBuffCount(def) - 1);
                }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, fullHealth;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>Lowers health (double on a crit), pushes the victim by the force and reports a death.</summary>
        public void TakeDamage(DamageInfo info)
        {
            if (!alive) return;
            // This stub applies no armor, shield or barrier, unlike the game, which reduces the
            // damage by the victim's armor first.
            float amount = info.crit ? info.damage * 2f : info.damage;
            health = Mathf.Max(0f, health - amount);
            var attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            Host.Print($"{name} takes {amount:F2} damage ({info.damageType.damageSource}{(info.crit ? ", crit" : "")}) from {(attacker ? attacker.name : "nothing")}: health {health:F2}/{fullHealth:F2}");
            var motor = body.characterMotor;
            if (motor && info.force.sqrMagnitude > 0f) motor.ApplyForce(info.force);
            if (alive) return;
            Host.Print($"{name} dies");
            GlobalEventManager.onCharacterDeathGlobal?.Invoke(new DamageReport { damageInfo = info, attackerBody = attacker, victimBody = body });
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public float mass = 100f;
        public bool isGrounded = true;
        public Vector3 velocity;

        public void ApplyForce(Vector3 force)
        {
            velocity += force / mass;
            Host.Print($"{name} is pushed to velocity {velocity}");
        }
    }

    public class CharacterDirection : MonoBehaviour { public Vector3 forward = Vector3.forward; }

    public class ModelLocator : MonoBehaviour { public Transform modelTransform, modelBaseTransform; }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable] public struct NameTransformPair { public string name; public Transform transform; }
        [SerializeField] internal NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public struct LightInfo { }

        public CharacterBody body;
        public bool autoPopulateLightInfos;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;
    }

    public class FootstepHandler : MonoBehaviour
    {
        public string baseFootstepString;
        public bool enableFootstepDust;
        public GameObject footstepDustPrefab;

        public void Footstep(string childName, GameObject dustPrefab) =>
            Host.Print($"footstep {baseFootstepString} from {childName} of {transform.root.name}{(enableFootstepDust && dustPrefab ? " with " + dustPrefab.name : "")}");
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;
        public HurtBoxGroup hurtBoxGroup;
        public int indexInGroup;
        public TeamIndex teamIndex => healthComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public SkinDef[] baseSkins;
        public Sprite icon;
    }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }

        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public CharacterModel.LightInfo[] lightReplacements;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public RuntimeAnimatorController _animatorController;
        public Avatar _avatar;
        public bool DelayLoadingAnimatorUntilMaterialsHaveCompleted;
        public int currentSkinIndex = -1;
        public event Action<int> onSkinApplied;

        /// <summary>Applies a skin's materials and activations to this model by renderer name.</summary>
        public void ApplySkin(int index)
        {
            var skin = skins[index];
            var cm = GetComponent<CharacterModel>();
            var parts = GetComponentsInChildren<Transform>(true);
            foreach (var ri in skin.skinDefParams.rendererInfos)
            {
                var r = parts.FirstOrDefault(t => t.name == ri.renderer.name)?.GetComponent<Renderer>();
                if (!r) continue;
                r.sharedMaterial = ri.defaultMaterial;
                if (cm)
                    for (int i = 0; i < cm.baseRendererInfos.Length; i++)
                        if (cm.baseRendererInfos[i].renderer == r) cm.baseRendererInfos[i].defaultMaterial = ri.defaultMaterial;
            }
            foreach (var a in skin.skinDefParams.gameObjectActivations)
                parts.FirstOrDefault(t => t.name == a.gameObject.name)?.gameObject.SetActive(a.shouldActivate);
            currentSkinIndex = index;
            Host.Print($"{transform.root.name} wears skin {Language.GetString(skin.nameToken)}");
            onSkinApplied?.Invoke(index);
        }
    }

    public class ViewablesCatalog
    {
        /// <summary>
        /// The constructor ignores its arguments in this stub; the game's node keeps its name and
        /// folder flag and joins its parent.
        /// </summary>
        public class Node { public Node(string name, bool isFolder, Node parent = null) { } }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public bool hideInCharacterSelect;
        [SerializeField] SkillFamily _skillFamily = null;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        int stock;
        float recharge;
        int step;

        void Awake() => Assign(0);

        /// <summary>Takes a variant of the slot's family, with full stock.</summary>
        internal void Assign(uint variant)
        {
            skillDef = _skillFamily && variant < _skillFamily.variants.Length ? _skillFamily.variants[variant].skillDef : null;
            stock = skillDef ? skillDef.baseMaxStock : 0;
        }

        void FixedUpdate()
        {
            if (!skillDef || stock >= skillDef.baseMaxStock) return;
            recharge += Time.fixedDeltaTime;
            if (recharge < skillDef.baseRechargeInterval) return;
            recharge = 0f;
            stock = Mathf.Min(skillDef.baseMaxStock, stock + skillDef.rechargeStock);
        }

        /// <summary>Starts the skill's state on the machine it names when stock and the current
        /// state allow; a stepped skill hands the state its step, alternating.</summary>
        public bool ExecuteIfReady()
        {
            if (!skillDef || stock < skillDef.requiredStock) return false;
            var machine = GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName);
            if (!machine || !machine.CanInterrupt(skillDef.interruptPriority)) return false;
            var state = (EntityState)Activator.CreateInstance(skillDef.activationState.stateType);
            if (skillDef is SteppedSkillDef stepped && state is SteppedSkillDef.IStepSetter setter)
            {
                if (machine.state is Idle && machine.state.fixedAge > stepped.stepGraceDuration) step = 0;
                setter.SetStep(step);
                step = (step + 1) % stepped.stepCount;
            }
            machine.SetNextState(state);
            stock -= skillDef.stockToConsume;
            Host.Print($"{name} uses {Language.GetString(skillDef.skillNameToken)}");
            return true;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        void Awake() => Enter((EntityState)Activator.CreateInstance(initialStateType.stateType));

        public bool CanInterrupt(InterruptPriority priority) => priority >= (nextState ?? state).GetMinimumInterruptPriority();
        public void SetNextState(EntityState next) => nextState = next;
        public void SetNextStateToMain() => nextState = (EntityState)Activator.CreateInstance(mainStateType.stateType);

        void Enter(EntityState next)
        {
            state?.OnExit();
            state = next;
            next.outer = this;
            next.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null)
            {
                var next = nextState;
                nextState = null;
                Enter(next);
            }
            state.FixedUpdate();
        }
    }

    public class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new();

        /// <summary>Each body's chosen skill variants, by slot, and skin.</summary>
        public class BodyLoadoutManager
        {
            readonly Dictionary<(BodyIndex, int), uint> variants = new();
            readonly Dictionary<BodyIndex, uint> skins = new();
            public uint GetSkillVariant(BodyIndex body, int slot) => variants.TryGetValue((body, slot), out var v) ? v : 0;
            public void SetSkillVariant(BodyIndex body, int slot, uint variant) => variants[(body, slot)] = variant;
            public uint GetSkinIndex(BodyIndex body) => skins.TryGetValue(body, out var s) ? s : 0;
            public void SetSkinIndex(BodyIndex body, uint skin) => skins[body] = skin;
        }
    }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new();
        public static Action<DamageReport> onCharacterDeathGlobal;
        // The stand-in game has no items, so a hit has no on-hit effects to run.
        public void OnHitEnemy(DamageInfo info, GameObject victim) { }
        public void OnHitAll(DamageInfo info, GameObject hitObject) { }
    }

    public static class FriendlyFireManager
    {
        /// <summary>Friendly fire is off: only a victim on another team is hit.</summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam) =>
            victim.body.teamComponent.teamIndex != attackerTeam;
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance }

        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public TeamMask teamMaskFilter;
        /// <summary>The stand-in has no level geometry, so every line of sight is clear.</summary>
        public bool filterByLoS;
        public SortMode sortMode;
        List<HurtBox> candidates = new();

        /// <summary>Live bullseye hurtboxes of the team mask within the distance and the angle.</summary>
        public void RefreshCandidates()
        {
            candidates = Scene.Live().SelectMany(g => g.GetComponents<HurtBox>())
                .Where(h => h.isBullseye && h.healthComponent && h.healthComponent.alive && teamMaskFilter.HasTeam(h.teamIndex))
                .Where(h => Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter
                    && Vector3.Angle(searchDirection, h.transform.position - searchOrigin) <= maxAngleFilter).ToList();
            if (sortMode == SortMode.Distance)
                candidates = candidates.OrderBy(h => Vector3.Distance(h.transform.position, searchOrigin)).ToList();
        }

        public void FilterOutGameObject(GameObject go) => candidates.RemoveAll(h => h.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public class EffectData
    {
        public Vector3 origin;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 position, Vector3 normal, bool transmit) =>
            Host.Print($"effect {effectPrefab.name} at {position}");

        public static void SpawnEffect(GameObject effectPrefab, EffectData data, bool transmit) =>
            Host.Print($"effect {effectPrefab.name} at {data.origin} scale {data.scale:F2}");
    }

    public struct Wave { public float amplitude, frequency; }

    public static class ShakeEmitter
    {
        public static void CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale) =>
            Host.Print($"camera shake {wave.amplitude:F2} at {wave.frequency:F0} Hz for {duration:F2}s within {radius:F2} of {position}");
    }

    public static class Util
    {
        /// <summary>
        /// Returns nothing in this stub; the game's PlaySound returns the id of the sound it
        /// started.
        /// </summary>
        public static void PlaySound(string soundString, GameObject gameObject) => Host.Print($"sound {soundString} on {gameObject.name}");
    }

    public class LocalUser { public CharacterBody cachedBody; }

    public static class LocalUserManager
    {
        static readonly LocalUser[] users = { new LocalUser() };
        /// <summary>
        /// This stub always has exactly one local user; the game gives null when there is none.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => users[0];
    }

    public static class Language
    {
        static readonly Dictionary<string, string> strings = new();
        internal static void Set(string token, string text) => strings[token] = text;
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
    }

    public class Console
    {
        public static Console instance { get; } = new();
        readonly Dictionary<string, ConVar.BaseConVar> convars = new[] { "volume_master", "volume_sfx" }
            .ToDictionary(n => n, n => new ConVar.BaseConVar("100"));
        /// <summary>
        /// Only volume_master and volume_sfx exist here, both starting at "100", and any other name
        /// gives null, while the game registers many more convars.
        /// </summary>
        public ConVar.BaseConVar FindConVar(string name) => convars.TryGetValue(name, out var c) ? c : null;
    }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        string value;
        public BaseConVar(string value) => this.value = value;
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public InterruptPriority interruptPriority;
        public bool isCombatSkill, cancelSprintingOnActivation, canceledFromSprinting, fullRestockOnAssign;
        public Sprite icon;
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
    }
}

namespace RoR2.SurvivorMannequins
{
    /// <summary>A character-select slot: shows a survivor's display prefab for a loadout.</summary>
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        SurvivorDef survivor;
        Loadout currentLoadout;
        Transform mannequinInstanceTransform;

        public void Show(SurvivorDef def, Loadout loadout)
        {
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            survivor = def;
            currentLoadout = loadout;
            mannequinInstanceTransform = Instantiate(def.displayPrefab, transform).transform;
            On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.Run(this);
        }

        internal void ApplyLoadoutToMannequinInstance()
        {
            var msc = mannequinInstanceTransform.GetComponentInChildren<ModelSkinController>();
            if (msc) msc.ApplySkin((int)currentLoadout.bodyLoadoutManager.GetSkinIndex(survivor.bodyPrefab.GetComponent<CharacterBody>().bodyIndex));
        }
    }
}
