using RoR2;
using UnityEngine;

namespace Viltrumite
{
    /// Footsteps by distance travelled, a landing sound after a hard fall, and voice
    /// lines for spawning, kills and taking damage.
    public class FighterFeet : MonoBehaviour
    {
        const float Stride = 2.4f;       // metres of horizontal travel per step
        const float SprintStride = 3.2f; // the same while sprinting
        CharacterBody body;
        FootstepHandler feet;
        float dist, fallSpeed, painCd;
        bool left;
        bool greeted;

        void Start()
        {
            body = GetComponent<CharacterBody>();
            var ml = GetComponent<ModelLocator>();
            if (ml && ml.modelTransform) feet = ml.modelTransform.GetComponent<FootstepHandler>();
        }

        /// A kill line now and then, at most once every eight seconds. Holds the fixed time at
        /// which the next one may play, shared by all bodies.
        static float killCdEnd;

        public static void OnKill()
        {
            // Plays on roughly 30% of kills.
            if (Time.fixedTime < killCdEnd || Random.value > .3f) return;
            Fighter.I.Vo(LocalUserManager.GetFirstLocalUser()?.cachedBody
                ? LocalUserManager.GetFirstLocalUser().cachedBody.gameObject : null, "vo_kill");
            killCdEnd = Time.fixedTime + 8;
        }
        /// <summary>
        /// -1 means no reading yet, so the first tick cannot trigger a pain line.
        /// </summary>
        float lastHp = -1;
        bool wasGrounded = true;

        void FixedUpdate()
        {
            if (!body) return;
            // In bare FixedUpdate, so the clocks need step scaling themselves.
            float dt = Time.fixedDeltaTime;
            painCd -= dt;
            var motor = body.characterMotor;
            if (motor)
            {
                bool grounded = motor.isGrounded;
                if (grounded)
                {
                    var v = motor.velocity;
                    v.y = 0;
                    dist += v.magnitude * dt;
                    // At 7.2 m/s walking, a step comes every third of a second. The reset drops
                    // any overshoot.
                    if (dist >= (body.isSprinting ? SprintStride : Stride))
                    {
                        dist = 0;
                        // Alternate feet each stride.
                        if (feet) feet.Footstep(left ? "FootL" : "FootR", feet.footstepDustPrefab);
                        else Util.PlaySound("Play_player_footstep", gameObject);
                        left = !left;
                    }
                    // fallSpeed holds the fastest downward speed while airborne. The sound plays
                    // only after a fall faster than 15 m/s.
                    if (!wasGrounded && fallSpeed < -15f)
                        Util.PlaySound("Play_char_land", gameObject);
                    fallSpeed = 0;
                }
                else
                {
                    fallSpeed = Mathf.Min(fallSpeed, motor.velocity.y);
                }
                wasGrounded = grounded;
            }
            // Voice lines only from the copy of the body that has authority.
            if (!body.hasEffectiveAuthority || !body.healthComponent) return;
            // Once per component, that is once per spawned body.
            if (!greeted) { greeted = true; Fighter.I.Vo(gameObject, "vo_spawn"); }
            var hc = body.healthComponent;
            // A pain line when health drops by more than 4% of full health, graded by the size of the drop.
            if (lastHp >= 0 && painCd <= 0 && hc.alive && hc.health < lastHp - hc.fullHealth * .04f)
            {
                float frac = (lastHp - hc.health) / hc.fullHealth;
                // A drop of 0.3 gives vo_painh, 0.15 gives vo_painm, and 0.05 gives vo_painl.
                Fighter.I.Vo(gameObject, frac > .25f ? "vo_painh" : frac > .1f ? "vo_painm" : "vo_painl");
                painCd = 2.5f;
            }
            // Updated during the cooldown too, so a drop taken then is never voiced later.
            lastHp = hc.health;
        }
    }
}
