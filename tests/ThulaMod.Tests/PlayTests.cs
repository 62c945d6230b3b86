/*
 * Drives each of Thula's four skills and her razor wounds against spawned Commando bodies,
 * measuring health lost, wound stacks and movement speed. Each test gets a fresh Thula with crit
 * at zero, so a hit deals its coefficient times thula.damage. Scene.Step advances the world a
 * given number of fixed steps between casting and checking. The Weapon state machine's current
 * state is read to check what it serializes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ThulaMod.Tests
{
    /// <summary>Thula as the local player at the origin, facing +z, with enemies spawned around her.</summary>
    public class PlayTests : Arena
    {
        readonly CharacterBody thula;

        public PlayTests()
        {
            thula = Thula();
            // No crits, so every hit deals its coefficient.
            thula.baseCrit = 0f;
            // Stats are recalculated so the zeroed crit takes effect.
            thula.RecalculateStats();
        }

        /// <summary>
        /// Health lost so far, e.g. 110 full with 86 left gives 24.
        /// </summary>
        static float Lost(CharacterBody b) => b.healthComponent.fullHealth - b.healthComponent.health;
        /// <summary>
        /// Wounds are counted as stacks of the plug-in's Razor buff.
        /// </summary>
        static int Wounds(CharacterBody b) => b.GetBuffCount(ThulaPlugin.Razor);
        EntityStates.EntityState Weapon => thula.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon").state;

        /// <summary>
        /// The bytes a skill state writes for network sync.
        /// </summary>
        static byte[] Serialized(EntityStates.EntityState state)
        {
            var w = new NetworkWriter();
            state.OnSerialize(w);
            return w.ToArray();
        }

        [Fact]
        public void BraidWhipHitsTheArcAheadAndAlternatesItsSteps()
        {
            var ahead = Enemy(0, 5);
            var behind = Enemy(0, -3);
            // Only the enemy ahead at z 5 is hit; the one at z -3 is behind her.
            Assert.True(thula.skillLocator.primary.ExecuteIfReady());
            Scene.Step();
            // The first swing serializes as step 0.
            Assert.Equal(new byte[] { 0 }, Serialized(Weapon));
            Scene.Step(20);
            // The whip hits for twice her damage and leaves one wound.
            Assert.Equal(2f * thula.damage, Lost(ahead), 3);
            Assert.Equal(1, Wounds(ahead));
            Assert.Equal(0f, Lost(behind));

            Scene.Step(20);
            // Once the first swing has ended, the next cast is the other step, serialized as 1.
            Assert.True(thula.skillLocator.primary.ExecuteIfReady());
            Scene.Step();
            var step = Serialized(Weapon);
            Assert.Equal(new byte[] { 1 }, step);
            // A state read back from those bytes must write the same bytes again.
            var copy = new BraidWhip();
            copy.OnDeserialize(new NetworkReader(step));
            Assert.Equal(step, Serialized(copy));
        }

        [Fact]
        public void ImpalingLashSpearsTheNearestEnemyInTheConeAndPullsIt()
        {
            // Near is straight ahead and closest; aside is off the axis and far lies behind near.
            var aside = Enemy(3, 6);
            var near = Enemy(0, 8);
            var far = Enemy(0, 12);
            Assert.True(thula.skillLocator.secondary.ExecuteIfReady());
            Scene.Step(30);
            Assert.Equal(3f * thula.damage, Lost(near), 3);
            Assert.Equal(2, Wounds(near));
            // A negative z velocity means near is being pulled back toward her at the origin.
            Assert.True(near.characterMotor.velocity.z < 0f);
            Assert.Equal((0f, 0f), (Lost(aside), Lost(far)));

            // The first targets are removed, and 260 steps let the lash come ready again.
            foreach (var e in new[] { aside, near, far }) UnityEngine.Object.Destroy(e.gameObject);
            // An enemy at z 26 lies beyond the lash's reach.
            var beyond = Enemy(0, 26);
            Scene.Step(260);
            Assert.True(thula.skillLocator.secondary.ExecuteIfReady());
            Scene.Step(30);
            Assert.Equal(0f, Lost(beyond));
        }

        [Fact]
        public void BraidSnareDoublesOnFullWoundsRootsAndSlowsBosses()
        {
            var wounded = Enemy(0, 4, health: 500f);
            var fresh = Enemy(4, 0);
            var boss = Enemy(-4, 0, boss: true);
            // Five wounds applied beforehand make the snare deal double on this target.
            RazorWound.Apply(wounded.healthComponent, thula.gameObject, 5);
            float before = Lost(wounded);
            Assert.True(thula.skillLocator.utility.ExecuteIfReady());
            Scene.Step(20);
            // Measured from after the wounds were applied: 1.5 times her damage, doubled.
            Assert.Equal(1.5f * thula.damage * 2f, Lost(wounded) - before, 3);
            Assert.Equal(1.5f * thula.damage, Lost(fresh), 3);
            // An ordinary enemy is rooted to zero speed, while a boss is only slowed to 60% of its
            // base speed.
            Assert.Equal(0f, fresh.moveSpeed);
            Assert.Equal(boss.baseMoveSpeed * 0.6f, boss.moveSpeed, 4);
            Scene.Step(75);
            // After 75 more steps both speeds are back at base.
            Assert.Equal((fresh.baseMoveSpeed, boss.baseMoveSpeed), (fresh.moveSpeed, boss.moveSpeed));
        }

        [Fact]
        public void WhirlingExecutionStrikesSixTimesAndCannotBeInterruptedBySkills()
        {
            var enemy = Enemy(0, 3, health: 1000f);
            Assert.True(thula.skillLocator.special.ExecuteIfReady());
            // Starts true, so the assertion fails unless the lambda ran and the cast was refused.
            bool interrupted = true;
            var log = Game.Capture(() =>
            {
                Scene.Step(40);
                interrupted = thula.skillLocator.secondary.ExecuteIfReady();
                Scene.Step(120);
            });
            Assert.False(interrupted);
            // Each strike's damage is read from the log lines tagged Special.
            var strikes = Regex.Matches(log, @"takes ([\d.]+) damage \(Special\)").Select(m => float.Parse(m.Groups[1].Value)).ToList();
            float strike = 2.5f * thula.damage;
            // Five wounds are on by the sixth strike, which deals +50%.
            Assert.Equal(new[] { strike, strike, strike, strike, strike, strike * 1.5f }, strikes);
            Assert.Contains("camera shake", log);
            // When the special has finished, the Weapon machine is back in Idle.
            Assert.IsType<EntityStates.Idle>(Weapon);
        }

        [Fact]
        public void RazorWoundsTickStackToFiveRefreshAndClear()
        {
            var enemy = Enemy(0, 20, health: 500f);
            // Two wounds tick for 30 steps at 15% of her damage times 0.5 each, e.g. damage 12
            // gives 1.8 lost.
            RazorWound.Apply(enemy.healthComponent, thula.gameObject, 2);
            Scene.Step(30);
            Assert.Equal(thula.damage * 0.15f * 0.5f * 2, Lost(enemy), 3);
            // Four more on top of two caps at five stacks.
            RazorWound.Apply(enemy.healthComponent, thula.gameObject, 4);
            Assert.Equal(5, Wounds(enemy));
            // Five wounds slow the target by 10%.
            Assert.Equal(enemy.baseMoveSpeed * 0.9f, enemy.moveSpeed, 4);
            // All five stay through 140 more steps, then all are gone within the next 20, and the
            // speed returns to base.
            Scene.Step(140);
            Assert.Equal(5, Wounds(enemy));
            Scene.Step(20);
            Assert.Equal(0, Wounds(enemy));
            Assert.Equal(enemy.baseMoveSpeed, enemy.moveSpeed);
        }
    }
}
