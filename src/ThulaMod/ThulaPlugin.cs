/*
 * Registers a playable character whose attacks put a timed bleed on enemies, then read that bleed
 * back for bonus effects. Awake fills in a Fighter description. Only if its Init succeeds does it
 * create three buffs, the passive, four skills and a stat hook. RazorWound is a server-side
 * component on each victim that holds the stack count, the timer and the owning attacker. It
 * copies the count into the Razor buff, which the RecalculateStats hook and Stacks read to slow
 * enemies and scale damage. Each skill is an entity state that fires its hit once, at a fraction
 * of its duration, and returns to the main state when that duration ends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Viltrumite;

namespace ThulaMod
{
    /// <summary>
    /// Hard dependencies make BepInEx load these R2API modules before this plugin and refuse to
    /// load it without them.
    /// </summary>
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin("local.viltrumite.thula", "ThulaMod", "0.1.0")]
    public class ThulaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Created in Awake after Init succeeds, then read by the stat hook, by RazorWound and by
        /// the skills. They stay null if Init fails, but then no hook or skill is registered
        /// either.
        /// </summary>
        internal static BuffDef Razor, Root, Slow;

        private void Awake()
        {
            // WinAudio logs through Fighter.Log, so it is assigned before anything else runs.
            Fighter.Log = Logger;
            var f = new Fighter
            {
                Name = "Thula", Display = "Thula", Subtitle = "Viltrumite Bladeweaver",
                Description = "Thula fights with her bladed braid, bleeding enemies from range." +
                    "<color=#CCD3E0>\n\n< ! > Every braid hit adds Razor Wounds; five stacks also slow." +
                    "\n\n< ! > Impaling Lash drags the first enemy hit to you." +
                    "\n\n< ! > Braid Snare hits twice as hard on fully wounded enemies." +
                    "\n\n< ! > Whirling Execution stacks wounds on everything around you.</color>",
                Outro = "..and so she left, her braid red.", Fail = "..and so she fell, her braid cut.",
                Color = new Color(0.85f, 0.75f, 0.4f),
                Health = 140f, LevelHealth = 42f, Damage = 12f, LevelDamage = 2.4f, Armor = 15f, Regen = 2f,
                Speed = 8f, Mass = 200f, Sort = 104f,
            };
            // Init gets the plugin's folder. If it reports failure, nothing below runs, so no
            // buffs, skills or hook are added.
            if (!f.Init(Path.GetDirectoryName(Info.Location))) return;

            // These buffs drive the stat hook: Razor's count is the wound stack, Root stops
            // movement and Slow multiplies it by 0.6.
            Razor = Fighter.Buff("ThulaRazorWound", new Color(0.8f, 0.1f, 0.15f), true, true, Icons.Slashes());
            Root = Fighter.Buff("ThulaSnared", new Color(0.85f, 0.75f, 0.4f), false, true, Icons.Shockwave());
            Slow = Fighter.Buff("ThulaSnaredBoss", new Color(0.85f, 0.75f, 0.4f), false, true, Icons.Dash());

            f.Passive("Blade Braid",
                "Braid hits inflict <style=cIsDamage>Razor Wounds</style>: <style=cIsDamage>15% damage per second</style>" +
                " per stack for <style=cIsUtility>3s</style>, up to 5 stacks. At 5 stacks the enemy is <style=cIsUtility>slowed 10%</style>. New hits refresh the duration.");

            var whip = f.Skill<SteppedSkillDef>("PRIMARY", "Braid Whip",
                "Lash in a wide, long arc for <style=cIsDamage>200% damage</style>, adding <style=cIsDamage>1 Razor Wound</style>.",
                typeof(BraidWhip), "Weapon", 0f, InterruptPriority.Any, Icons.Slashes());
            // Two alternating swings; the step index reaches BraidWhip through SetStep and picks
            // the Primary1 or Primary2 animation.
            whip.stepCount = 2; whip.stepGraceDuration = 0.6f;

            f.Skill<SkillDef>("SECONDARY", "Impaling Lash",
                "Spear the first enemy in line for <style=cIsDamage>300% damage</style> and <style=cIsDamage>2 Razor Wounds</style>, pulling it to you.",
                typeof(ImpalingLash), "Weapon", 5f, InterruptPriority.Skill, Icons.Fireball());
            f.Skill<SkillDef>("UTILITY", "Braid Snare",
                "Whip the area around you for <style=cIsDamage>150% damage</style>, <style=cIsDamage>doubled</style> against" +
                " enemies with 5 Razor Wounds. <style=cIsUtility>Roots</style> enemies for 1.5s; bosses are <style=cIsUtility>slowed 40%</style> instead.",
                typeof(BraidSnare), "Weapon", 9f, InterruptPriority.Skill, Icons.Shockwave());
            f.Skill<SkillDef>("SPECIAL", "Whirling Execution",
                "Spin for <style=cIsUtility>3s</style>, striking around you for <style=cIsDamage>250%</style> every 0.5s," +
                " each strike adding a Razor Wound. The final strike deals <style=cIsDamage>+50%</style> to enemies with 5 Razor Wounds.",
                typeof(Whirl), "Weapon", 16f, InterruptPriority.PrioritySkill, Icons.Dash());

            Hooks();
            Logger.LogInfo($"Thula registered (stat fields resolved: {Stat.Ok})");
        }

        private static void Hooks()
        {
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                // The game's recalculation runs first, so the multiplier scales the freshly
                // computed move speed instead of being overwritten by it.
                orig(self);
                if (!self) return;
                // Factors multiply: full wounds plus Slow give 0.9 × 0.6 = 0.54, while Root forces
                // 0 regardless of the others. Nothing is written when no factor applies.
                float m = 1f;
                if (self.GetBuffCount(Razor) >= RazorWound.Max) m *= 0.9f;
                if (self.HasBuff(Slow)) m *= 0.6f;
                if (self.HasBuff(Root)) m = 0f;
                if (m != 1f) Stat.Set(Stat.MoveSpeed, self, self.moveSpeed * m);
            };
        }

        /// <summary>Server-side: current wound stacks on a target.</summary>
        public static int Stacks(HealthComponent hc) => hc && hc.body ? hc.body.GetBuffCount(Razor) : 0;
    }

    /// <summary>Razor Wound tracking: stacks up to 5, refreshed duplicates, ticking damage owned by
    /// the attacker. Attached on demand; the buff is the visible/stat-driven half.</summary>
    public class RazorWound : MonoBehaviour
    {
        /// <summary>
        /// Stack cap shared with the stat hook and with the skills' full-wound checks.
        /// </summary>
        public const int Max = 5;
        private CharacterBody body;
        private GameObject attacker;
        /// <summary>
        /// Snapshot of the attacker's damage stat, taken at each Apply, so later ticks use the
        /// value from the most recent hit.
        /// </summary>
        private float attackerDamage;
        /// <summary>
        /// left counts down from 3s and every Apply resets it; tick gathers time toward the next
        /// 0.5s damage pulse.
        /// </summary>
        private float left, tick;
        private int stacks;

        /// <summary>
        /// Server only. One component per victim is reused, so repeated hits share a single stack
        /// and timer. Each call makes the caller the owner of future ticks, caps the stack at Max
        /// (4 + 2 → 5) and restarts the 3s window. It then copies the count to the Razor buff so
        /// the stat hook and Stacks see it.
        /// </summary>
        public static void Apply(HealthComponent victim, GameObject attacker, int add)
        {
            if (!NetworkServer.active || !victim || !victim.alive || !victim.body) return;
            var w = victim.GetComponent<RazorWound>();
            if (!w)
            {
                w = victim.gameObject.AddComponent<RazorWound>();
            }
            w.body = victim.body;
            w.attacker = attacker;
            var ab = attacker ? attacker.GetComponent<CharacterBody>() : null;
            // If the attacker has no body, the previous damage snapshot is kept, which is 0 on a
            // fresh component.
            if (ab) w.attackerDamage = ab.damage;
            w.stacks = Mathf.Min(Max, w.stacks + add);
            w.left = 3f;
            w.body.SetBuffCount(ThulaPlugin.Razor.buffIndex, w.stacks);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body) return;
            float dt = Time.fixedDeltaTime;
            left -= dt; tick += dt;
            // Every 0.5s each stack deals 7.5% of the snapshotted damage. An attacker with 12
            // damage and 5 stacks deals 12 × 0.075 × 5 = 4.5 per pulse, or 9 per second. A proc
            // coefficient of 0 keeps the ticks from triggering on-hit items.
            if (tick >= 0.5f && stacks > 0)
            {
                tick = 0f;
                var hc = body.healthComponent;
                if (hc && hc.alive)
                {
                    hc.TakeDamage(new DamageInfo
                    {
                        attacker = attacker, inflictor = attacker,
                        damage = attackerDamage * 0.15f * 0.5f * stacks,   // 15%/s/stack over the 0.5s tick
                        procCoefficient = 0f, position = body.corePosition,
                        damageColorIndex = DamageColorIndex.Bleed,
                        damageType = new DamageTypeCombo(DamageType.DoT, DamageTypeExtended.Generic, DamageSource.NoneSpecified),
                    });
                }
            }
            // When the window runs out, all stacks drop at once and the buff is cleared; the
            // component stays attached for the next Apply.
            if (left <= 0f && stacks > 0)
            {
                stacks = 0;
                tick = 0f;
                body.SetBuffCount(ThulaPlugin.Razor.buffIndex, 0);
            }
        }
    }

    /// <summary>
    /// Base for the braid skills; it adds wound stacking on top of the shared Area hit.
    /// </summary>
    public abstract class BraidState : FState
    {
        /// <summary>Area hit that also stacks Razor Wounds; returns the targets hit.</summary>
        protected List<HealthComponent> Braid(Vector3 c, float r, float coef, DamageSource src, int wounds,
            float push = 300f, Mult mult = null, HashSet<HealthComponent> once = null, Force force = null)
        {
            // Wounds are applied only after Area returns, so any multiplier passed in reads the
            // stack counts from before this hit.
            var hits = Area(c, r, coef, src, push, DamageType.Generic, mult, once, force);
            foreach (var hc in hits) RazorWound.Apply(hc, gameObject, wounds);
            return hits;
        }
    }

    public class BraidWhip : BraidState, SteppedSkillDef.IStepSetter
    {
        private const float Dur = 0.6f;
        private int step;
        private float duration;
        private bool hit;
        /// <summary>
        /// Receives the combo index from SteppedSkillDef; with stepCount 2 it is 0 or 1.
        /// </summary>
        public void SetStep(int i) { step = i; }

        public override void OnEnter()
        {
            base.OnEnter();
            // At attack speed 1.5 the duration is 0.6 / 1.5 = 0.4s, and the hit lands at 0.16s.
            duration = Dur / attackSpeedStat;
            StartAimMode(duration + 0.5f, false);
            PlayFull("Primary" + (step + 1), duration);
            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
            Sfx("sfx_whip");
            if (Random.value < 0.3f) Vo(step == 0 ? "vo_light" : "vo_med");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit flag keeps the strike to once per state, even though FixedUpdate keeps
            // running past the threshold.
            if (!hit && fixedAge >= duration * 0.4f)
            {
                hit = true;
                // The arc is a sphere of radius 3.8 centered 3.5 units ahead of the body along the
                // aim, so it reaches about 7.3 units forward.
                var center = characterBody.corePosition + GetAimRay().direction.normalized * 3.5f;
                Braid(center, 3.8f, 2f, DamageSource.Primary, 1);
                if (Near(center, 3.8f)) Sfx("sfx_l", 0.7f);
            }
            // Only the authority ends the state; the state machine carries the change to the other
            // peers.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Before the strike lands, only Skill priority or higher can cut the swing; afterwards
        /// anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => hit ? InterruptPriority.Any : InterruptPriority.Skill;
        /// <summary>
        /// The step travels as a byte, so remote copies play the same Primary animation.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadByte(); }
    }

    public class ImpalingLash : BraidState
    {
        private const float Dur = 0.7f;
        private const float Range = 25f;
        private float duration;
        private bool hit;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = Dur / attackSpeedStat;
            StartAimMode(duration + 0.5f, true);
            PlayFull("Lash", duration);
            Vo("vo_lash");
            Sfx("sfx_lash");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hit && fixedAge >= duration * 0.35f)
            {
                hit = true;
                // Target search, damage and wounds run only on the server; the sound call below
                // sits outside this check.
                if (NetworkServer.active)
                {
                    var ray = GetAimRay();
                    // An 8 degree cone out to 25 units along the aim ray, sorted by distance.
                    // FirstOrDefault therefore yields the nearest enemy in line of sight, or null
                    // when none qualifies.
                    var search = new BullseyeSearch
                    {
                        viewer = characterBody, searchOrigin = ray.origin, searchDirection = ray.direction,
                        maxDistanceFilter = Range, maxAngleFilter = 8f,
                        teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()), filterByLoS = true,
                        sortMode = BullseyeSearch.SortMode.Distance,
                    };
                    search.RefreshCandidates();
                    // Removes the caster itself from the candidates.
                    search.FilterOutGameObject(gameObject);
                    var target = search.GetResults().FirstOrDefault();
                    var hc = target ? target.healthComponent : null;
                    if (hc)
                    {
                        // impale, then yank them in along the line
                        Vector3 toward = characterBody.corePosition - target.transform.position;
                        // Mass comes from the character motor, then from the rigidbody, and
                        // otherwise defaults to 100.
                        float m = hc.body && hc.body.characterMotor ? hc.body.characterMotor.mass
                            : (hc.body && hc.body.rigidbody ? hc.body.rigidbody.mass : 100f);
                        // Force grows with the distance beyond 2 units and with mass capped at
                        // 600. A 100-mass target 12 units away gets 10 × 3.2 × 100 = 3200 toward
                        // the caster and 600 upward. Within 2 units only the upward part remains.
                        Vector3 push = (toward.normalized * Mathf.Max(0f, toward.magnitude - 2f) * 3.2f + Vector3.up * 6f) * Mathf.Min(m, 600f);
                        var info = new DamageInfo
                        {
                            attacker = gameObject, inflictor = gameObject, damage = damageStat * 3f,
                            crit = RollCrit(), procCoefficient = 1f, position = target.transform.position,
                            force = push,
                            damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary),
                        };
                        hc.TakeDamage(info);
                        // TakeDamage by itself does not run on-hit item effects, so the global hit
                        // handlers are called with the same info.
                        GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
                        GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
                        EffectManager.SimpleImpactEffect(Fighter.HitEffect, target.transform.position, toward, true);
                        // Adds 2 stacks; Apply still caps the total at 5.
                        RazorWound.Apply(hc, gameObject, 2);
                    }
                }
                Sfx("sfx_pull");
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class BraidSnare : BraidState
    {
        private const float Dur = 0.7f;
        private const float Radius = 9f;
        private float duration;
        private bool hit;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = Dur / attackSpeedStat;
            PlayFull("Snare", duration);
            Vo("vo_snare");
            Sfx("sfx_snare");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hit && fixedAge >= duration * 0.4f)
            {
                hit = true;
                // A push of 0 leaves rooted enemies in place. The multiplier doubles damage on
                // targets already at 5 stacks, read before this hit's wound is added.
                foreach (var hc in Area(characterBody.corePosition, Radius, 1.5f, DamageSource.Utility, 0f, DamageType.Generic,
                    h => ThulaPlugin.Stacks(h) >= RazorWound.Max ? 2f : 1f))
                {
                    RazorWound.Apply(hc, gameObject, 1);
                    // Bosses get Slow (speed × 0.6) instead of Root (speed 0), each for 1.5s.
                    if (hc.body) hc.body.AddTimedBuff(hc.body.isBoss ? ThulaPlugin.Slow : ThulaPlugin.Root, 1.5f);
                }
                EffectManager.SpawnEffect(Fighter.Shockwave, new EffectData { origin = characterBody.footPosition, scale = Radius }, false);
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    public class Whirl : BraidState
    {
        private const float Dur = 3f;
        private const float Gap = 0.5f;
        private const float Radius = 6.5f;
        private int strikes;
        /// <summary>
        /// The first strike comes at 0.25s, then every 0.5s: 0.25, 0.75, … 2.75, six in all,
        /// finishing before the 3s end. These timings ignore attack speed.
        /// </summary>
        private float next = 0.25f;

        public override void OnEnter()
        {
            base.OnEnter();
            PlayFull("Whirl", Dur);
            Vo("vo_whirl");
            Sfx("sfx_whirl_start");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // At most one strike fires per frame, and the count stops at six.
            if (fixedAge >= next && strikes < 6)
            {
                strikes++;
                next += Gap;
                bool last = strikes == 6;
                // The sixth strike pushes harder and adds the 1.5× bonus against fully wounded
                // targets; earlier strikes pass no multiplier.
                Braid(characterBody.corePosition, Radius, 2.5f, DamageSource.Special, 1,
                    push: last ? 1500f : 200f, mult: last ? hc => ThulaPlugin.Stacks(hc) >= RazorWound.Max ? 1.5f : 1f : null);
                Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
                Sfx(last ? "sfx_whirl_end" : "sfx_whirl", 0.85f);
                if (last) Vo("vo_whirl_end");
                if (last) Shake(characterBody.corePosition, 1.5f, 0.3f, Radius);
            }
            if (isAuthority && fixedAge >= Dur) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Death priority keeps other skills from interrupting the spin.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
