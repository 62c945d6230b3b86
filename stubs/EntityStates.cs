// Stand-in for the game's entity states (EntityStates): the states that EntityStateMachine runs,
// with the body's stats taken on entering, its aim and its animations. Written from this
// project's calls alone; an animation that the real game would play is printed as one line.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; private set; }

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => gameObject.GetComponent<CharacterBody>();
        protected CharacterDirection characterDirection => gameObject.GetComponent<CharacterDirection>();
        protected HealthComponent healthComponent => gameObject.GetComponent<HealthComponent>();
        protected TeamComponent teamComponent => gameObject.GetComponent<TeamComponent>();
        protected bool isAuthority => NetworkServer.active;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        /// <summary>Plays an animation state on the model's Animator, over the given duration.</summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            var model = gameObject.GetComponent<ModelLocator>()?.modelTransform;
            var animator = model ? model.GetComponent<Animator>() : null;
            if (animator)
                Host.Print($"{model.name} plays {animationStateName} on {layerName} over {duration:F2}s ({animator.runtimeAnimatorController?.name})");
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat;

        public override void OnEnter()
        {
            var body = characterBody;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
        }

        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;
        protected TeamIndex GetTeam() => teamComponent.teamIndex;
        /// <summary>From the body's core along the way it faces.</summary>
        protected Ray GetAimRay() => new(characterBody.corePosition, characterDirection.forward);
        // The stand-in's bodies always face their aim, so there is no aim mode to start.
        protected void StartAimMode(float duration, bool snap) { }
    }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }
}
