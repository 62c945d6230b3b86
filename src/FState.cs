/*
 * Base state for this fighter's skills, giving subclasses shared helpers for full-body animation,
 * voice and sound through Fighter.I, a flat facing direction, an enemy-nearby test and a sphere
 * attack. Area is the damage path. It takes every hurtbox in a sphere and keeps each living body
 * other than the user's own that friendly fire rules allow, only once. It then builds one
 * DamageInfo per body from damageStat, with an optional per-victim multiplier and force. It
 * applies the damage, raises the global hit events and spawns an impact effect, and does all of
 * this only on the server.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;

namespace Viltrumite
{
    public abstract class FState : BaseSkillState
    {
        protected Fighter F => Fighter.I;
        // Skill animations play on the full-body override layer.
        public const string Layer = "FullBody, Override";
        public const string Rate = "Attack.playbackRate";

        /// <summary>
        /// Passing the duration together with the playback-rate parameter lets the clip stretch or
        /// shrink to fit the state's length; the 0.06 is the crossfade time.
        /// </summary>
        protected void PlayFull(string state, float duration)
            => PlayAnimation(Layer, state, Rate, duration, 0.06f);

        protected void Vo(string g) => F.Vo(gameObject, g);
        protected void Sfx(string g, float gain = 1) => F.Sfx(gameObject, g, gain);

        /// <summary>
        /// Returns as soon as one living hurtbox of another team is inside the sphere. Unlike Area,
        /// it compares team indices directly instead of asking the friendly fire rules, and it runs
        /// on clients as well as the server.
        /// </summary>
        protected bool Near(Vector3 c, float r)
        {
            foreach (var h in Physics.OverlapSphere(c, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hb = h.GetComponent<HurtBox>();
                if (hb && hb.healthComponent && hb.healthComponent != healthComponent && hb.healthComponent.alive
                    && hb.teamIndex != teamComponent.teamIndex) return true;
            }
            return false;
        }

        protected Vector3 Fwd
        {
            get
            {
                var v = characterDirection ? characterDirection.forward : transform.forward;
                v.y = 0;
                // A facing that is vertical or zero flattens to a near-zero vector, so world
                // forward is used instead and callers never get a zero direction; for example,
                // (0,1,0) flattens to (0,0,0) and yields Vector3.forward.
                return v.sqrMagnitude > 0.001f ? v.normalized : Vector3.forward;
            }
        }

        /// <summary>
        /// For example, Front(3) is the foot position plus 3 m along Fwd plus 1 m up.
        /// </summary>
        protected Vector3 Front(float dist, float up = 1f)
            => characterBody.footPosition + Fwd * dist + Vector3.up * up;

        /// <summary>
        /// Per-victim factor that multiplies damageStat times coef in Area.
        /// </summary>
        public delegate float Mult(HealthComponent victim);

        /// <summary>
        /// Per-victim force that replaces Area's default horizontal push.
        /// </summary>
        public delegate Vector3 Force(HurtBox victim);

        /// On the server, hits everything in a sphere that friendly fire rules allow,
        /// each body once, and pushes it. Returns the bodies that were hit.
        protected List<HealthComponent> Area(Vector3 c, float r, float coef, DamageSource src,
            float push = 400f, DamageType type = DamageType.Generic, Mult mult = null,
            HashSet<HealthComponent> once = null, Force force = null)
        {
            var hit = new List<HealthComponent>();
            // Clients get an empty list, so damage and hit events happen once, on the server.
            if (!NetworkServer.active || !characterBody) return hit;
            // A single crit roll covers the whole call, so every victim of one sweep shares the
            // same crit.
            bool crit = RollCrit();
            foreach (var h in Physics.OverlapSphere(c, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hb = h.GetComponent<HurtBox>();
                var hc = hb ? hb.healthComponent : null;
                // The hit check stops a body with several hurtboxes in the sphere from taking
                // damage more than once in the same call.
                if (!hc || hc == healthComponent || !hc.alive || hit.Contains(hc)) continue;
                // A once set that the caller keeps across several calls lets a multi-tick attack
                // hit each body only once in total.
                if (once != null && once.Contains(hc)) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(hc, teamComponent.teamIndex)) continue;
                hit.Add(hc);
                once?.Add(hc);
                // A horizontal direction from the attacker's core to the victim drives the default
                // push. A victim straight above or below gives a zero vector, so it gets no push.
                Vector3 dir = hb.transform.position - characterBody.corePosition;
                dir.y = 0;
                var di = new DamageInfo
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    crit = crit,
                    procCoefficient = 1f,
                    damage = damageStat * coef * (mult != null ? mult(hc) : 1f),
                    position = hb.transform.position,
                    force = force != null ? force(hb) : dir.normalized * push,
                    damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, src)
                };
                hc.TakeDamage(di);
                // These run after TakeDamage so the global on-hit handlers see the damage that was
                // already applied.
                GlobalEventManager.instance.OnHitEnemy(di, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(di, hc.gameObject);
                // The effect is oriented along -dir, back toward the attacker.
                EffectManager.SimpleImpactEffect(Fighter.HitEffect, hb.transform.position, -dir, true);
            }
            // The list holds only the bodies hit by this call, not those already in once.
            return hit;
        }

        /// <summary>
        /// Creates a shake emitter at pos with a fixed 30 Hz wave, reaching out to radius for the
        /// given duration.
        /// </summary>
        protected static void Shake(Vector3 pos, float amplitude, float duration, float radius)
        {
            var w = new Wave { amplitude = amplitude, frequency = 30f };
            ShakeEmitter.CreateSimpleShakeEmitter(pos, w, duration, radius, true);
        }
    }
}
