/*
 * Picks between a plain laser beam and an attacking beam from each frame's hit result, and keeps
 * the muzzle flashes, Fabric audio events and one impact effect in step with that choice.
 * StartBeam begins firing, UpdateBeam runs each frame to switch beams on a change of target, and
 * StopBeam or Deactivate ends firing with or without animation. The effect objects, Effects and
 * MaxRange are set from outside, and the muzzle flashes must be assigned before Start caches their
 * particle systems. _currentEffect, _currentHitObject and _currentAudio record the one impact
 * effect and the one impact sound active at any time, so switching effects first stops the old
 * ones.
 */
using Fabric;
using Holoville.HOTween.Core;
using UnityEngine;

namespace Simulation
{
    public class NanoBeamGfxController : MonoBehaviour
    {
        public NanoBeamLaserGfx NormalBeam;
        public NanoBeamGfx AttackingBeam;

        public GameObject HealingEffect
        {
            private get;
            set;
        }

        public GameObject AttackingEffect
        {
            private get;
            set;
        }

        public GameObject ProtoniumEffect
        {
            private get;
            set;
        }

        public GameObject DustImpactEffect
        {
            private get;
            set;
        }

        public GameObject HitSelfEffect
        {
            private get;
            set;
        }

        public GameObject FusionShieldEffect
        {
            private get;
            set;
        }

        public GameObject MuzzleFlash
        {
            private get;
            set;
        }
        public GameObject MuzzleFlashAttack
        {
            private get;
            set;
        }

        public BeamEffects Effects { get; set; }

        /// <summary>
        /// Forwarded to both beams, which use it to scale the duration of an animated start.
        /// </summary>
        public float MaxRange
        {
            set
            {
                NormalBeam.MaxRange = value;
                AttackingBeam.MaxRange = value;
            }
        }

		/// <summary>
		/// Both beams start hidden until a StartBeam call shows one.
		/// </summary>
		void Start() 
		{
            NormalBeam.gameObject.SetActive(false);
            AttackingBeam.gameObject.SetActive(false);
            MuzzleFlashAttackParticle = MuzzleFlashAttack.GetComponent<ParticleSystem>();
            MuzzleFlashParticle = MuzzleFlash.GetComponent<ParticleSystem>();
		}

        /// <summary>
        /// A hit counts as attacking when it is on an enemy and not on self; a beam switch happens
        /// only when that differs from the attacking beam's IsActive. When it matches, for example
        /// while an enemy is still held with the attacking beam active, neither branch runs and
        /// only the per-frame update below applies.
        /// </summary>
        internal void UpdateBeam(Vector3 hitPosition, float range, HitResult hit, Vector3 forward)
        {
            bool attacking = hit.IsEnemy && !hit.IsSelf;
            if (attacking && !AttackingBeam.IsActive)
            {
                // The normal beam stays visible while the attacking beam grows and stops only in
                // the completion callback. The callback places the impact effect at the
                // hitPosition and forward captured on this frame.
                AttackingBeam.StartBeam(true, range, () =>
                {
                    SelectImpactEffect(hit.IsEnemy, hit.IsAlly, hit.IsSelf, hit.IsDust, hit.TargetType);
                    UpdateImpactEffect(hitPosition, forward);
                    NormalBeam.StopBeam(false);
                });
                MuzzleFlashAttack.SetActive(true);
                MuzzleFlashAttackParticle.Play(true);
                MuzzleFlash.SetActive(false);
                MuzzleFlashParticle.Stop(true);
                    EventManager.Instance.PostEvent(Effects.DisruptorStart, EventAction.PlaySound, null, gameObject);
                if (hit.IsFusionShield)
                {
                    EventManager.Instance.PostEvent(Effects.AudioHitElectroPlateLoop, EventAction.PlaySound, null, gameObject);
                }
                else
                {
                    EventManager.Instance.PostEvent(Effects.DisruptorLoop, EventAction.PlaySound, null, gameObject);
                }
                // The laser loop is stopped here because the attacking loop sounds replace it.
                EventManager.Instance.PostEvent(Effects.LaserLoop, EventAction.StopSound, null, gameObject);
            }
            else if (!attacking && AttackingBeam.IsActive)
            {
                // The attacking beam shrinks over its tween while the normal beam appears at once.
                // Its callback therefore places the impact effect immediately.
                AttackingBeam.StopBeam(true);
                NormalBeam.StartBeam(false, range, () =>
                {
                    SelectImpactEffect(hit.IsEnemy, hit.IsAlly, hit.IsSelf, hit.IsDust, hit.TargetType);
                    UpdateImpactEffect(hitPosition, forward);
                });
                MuzzleFlashAttack.SetActive(false);
                MuzzleFlashAttackParticle.Stop(true);
                MuzzleFlash.SetActive(true);
                MuzzleFlashParticle.Play(true);
                    EventManager.Instance.PostEvent(Effects.DisruptorEnd, EventAction.PlaySound, null, gameObject);
                    EventManager.Instance.PostEvent(Effects.AudioHitElectroPlateLoop, EventAction.StopSound, null, gameObject);
                    EventManager.Instance.PostEvent(Effects.DisruptorLoop, EventAction.StopSound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.LaserLoop, EventAction.PlaySound, null, gameObject);
            }

            // While either beam is tweening, beam length, aim and impact effect are left alone;
            // they resume on the first frame after the last sequence ends. An attacking-beam
            // shrink started above keeps IsTweening true for its 0.1 s.
            if (!AttackingBeam.IsTweening && !NormalBeam.IsTweening)
            {
                if (NormalBeam.IsActive)
                {
                    NormalBeam.UpdateBeam(hitPosition, range);
                }

                if (AttackingBeam.IsActive)
                {
                    AttackingBeam.UpdateBeam(hitPosition, range);
                }
                SelectImpactEffect(hit.IsEnemy, hit.IsAlly, hit.IsSelf, hit.IsDust, hit.TargetType);
                UpdateImpactEffect(hitPosition, forward);
            }
        }
        /// <summary>
        /// Cached in Start, so Start must run before any beam call.
        /// </summary>
        ParticleSystem MuzzleFlashAttackParticle;
        ParticleSystem MuzzleFlashParticle;

        /// <summary>
        /// Starts one beam animated, chosen by the same attacking rule as UpdateBeam; the other
        /// beam is not stopped here. The impact effect appears only when the grow sequence
        /// completes.
        /// </summary>
        internal void StartBeam(Vector3 hitPosition, float range, HitResult hit, Vector3 forward)
        {
            bool attacking = hit.IsEnemy && !hit.IsSelf;
            if (attacking)
            {
                AttackingBeam.StartBeam(true, range, () =>
                {
                    SelectImpactEffect(hit.IsEnemy, hit.IsAlly, hit.IsSelf, hit.IsDust, hit.TargetType);
                    UpdateImpactEffect(hitPosition, forward);
                });
                EventManager.Instance.PostEvent(Effects.DisruptorStart, EventAction.PlaySound, null, gameObject);
                // A fusion-shield hit replaces the disruptor loop with the electro-plate loop;
                // UpdateBeam and StopBeam stop both of them.
                if (hit.IsFusionShield)
                {
                    EventManager.Instance.PostEvent(Effects.AudioHitElectroPlateLoop, EventAction.PlaySound, null, gameObject);
                }
                else
                {
                    EventManager.Instance.PostEvent(Effects.DisruptorLoop, EventAction.PlaySound, null, gameObject);
                }
                MuzzleFlashAttack.SetActive(true);
                MuzzleFlashAttackParticle.Play(true);
            }
            else
            {
                NormalBeam.StartBeam(true, range, () =>
                {
                    SelectImpactEffect(hit.IsEnemy, hit.IsAlly, hit.IsSelf, hit.IsDust, hit.TargetType);
                    UpdateImpactEffect(hitPosition, forward);
                });
                EventManager.Instance.PostEvent(Effects.LaserLoop, EventAction.PlaySound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.LaserStart, EventAction.PlaySound, null, gameObject);
                MuzzleFlash.SetActive(true);
                MuzzleFlashParticle.Play(true);
            }
        }

        /// <summary>
        /// The impact effect and its sound go first. Then whichever beam is active shrinks, with
        /// its end sound, and its loop and muzzle flash stop.
        /// </summary>
        public void StopBeam()
        {
            DeactivateImpactEffect(_currentEffect);
            if (AttackingBeam.IsActive)
            {
                AttackingBeam.StopBeam(true);
                EventManager.Instance.PostEvent(Effects.DisruptorEnd, EventAction.PlaySound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.DisruptorLoop, EventAction.StopSound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.AudioHitElectroPlateLoop, EventAction.StopSound, null, gameObject);
                MuzzleFlashAttack.SetActive(false);
                MuzzleFlashAttackParticle.Stop(true);
            }

            if (NormalBeam.IsActive)
            {
                NormalBeam.StopBeam(true);
                EventManager.Instance.PostEvent(Effects.LaserLoop, EventAction.StopSound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.LaserEnd, EventAction.PlaySound, null, gameObject);
                MuzzleFlash.SetActive(false);
                MuzzleFlashParticle.Stop(true);
            }
        }

        /// <summary>
        /// _currentEffect is the shown impact effect or null. _currentHitObject is the effect
        /// object emitting an impact sound, null when none plays, and _currentAudio is the event
        /// name needed to stop it.
        /// </summary>
        GameObject _currentEffect;
        GameObject _currentHitObject;
        string _currentAudio;

        /// <summary>
        /// Passing the effect already shown does nothing, so calling this every frame does not
        /// restart its particles. A different effect first deactivates the old one, which also
        /// stops the current impact sound.
        /// </summary>
        private void ActivateImpactEffect(GameObject effect)
        {
            if (_currentEffect != effect)
            {
                DeactivateImpactEffect(_currentEffect);
                _currentEffect = effect;
                effect.SetActive(true);
                effect.GetComponent<ParticleSystem>().Play(true);
            }
        }

        /// <summary>
        /// The impact sound is stopped even when effect is null or inactive. Stop and Clear drop
        /// any live particles so none linger after hiding. _currentEffect is cleared only when the
        /// given effect was active.
        /// </summary>
        private void DeactivateImpactEffect(GameObject effect)
        {
            if (_currentHitObject != null)
            {
                EventManager.Instance.PostEvent(_currentAudio, EventAction.StopSound, null, _currentHitObject);
                _currentHitObject = null;
            }

            if (effect != null && effect.activeSelf)
            {
                ParticleSystem ps = effect.GetComponent<ParticleSystem>();
                ps.Stop(true);
                ps.Clear(true);
                effect.SetActive(false);
                _currentEffect = null;
            }
        }

        /// <summary>
        /// Priority runs self, then enemy or ally, then dust, then nothing. A team base or fusion
        /// tower shows the protonium effect whichever side it belongs to. A hit on none of these
        /// removes the current effect and its sound.
        /// </summary>
        private void SelectImpactEffect(bool isEnemy, bool isAlly, bool isSelf, bool isDust, TargetType type)
        {
            if (isSelf)
            {
                ActivateImpactEffect(HitSelfEffect);
                // Because a switch of effect has just cleared the old sound, the new one starts
                // here. For example, moving from dust to self stops AudioHitGround on
                // DustImpactEffect, then posts it on HitSelfEffect. With an unchanged effect, the
                // sound already playing is kept.
                ActivateSound(HitSelfEffect, Effects.AudioHitGround);
            }
            else if (isEnemy || isAlly)
            {
                if (type == TargetType.TeamBase || type == TargetType.FusionTower)
                {
                    ActivateImpactEffect(ProtoniumEffect);
                }
                else
                {
                    // Enemy and ally hits play no impact sound, unlike self and dust hits.
                    GameObject effect = isAlly ? HealingEffect : AttackingEffect;
                    ActivateImpactEffect(effect);
                }
            }
            else if (isDust)
            {
                if (type == TargetType.FusionShield)
                {
                    ActivateImpactEffect(FusionShieldEffect);
                    ActivateSound(FusionShieldEffect, Effects.AudioHitFusionShield);
                }
                else
                {
                    ActivateImpactEffect(DustImpactEffect);
                    ActivateSound(DustImpactEffect, Effects.AudioHitGround);
                }
            }
            else
            {
                DeactivateImpactEffect(_currentEffect);
            }
        }

        /// <summary>
        /// A sound plays only when none is recorded, so repeated calls on later frames do not
        /// re-post it. Posting on hitObject makes the effect object the sound's source.
        /// </summary>
        private void ActivateSound(GameObject hitObject, string audio)
        {
            if (_currentHitObject == null)
            {
                _currentHitObject = hitObject;
                EventManager.Instance.PostEvent(audio, EventAction.PlaySound, null, _currentHitObject);
                _currentAudio = audio;
            }
        }

        private void UpdateImpactEffect(Vector3 hitPosition, Vector3 forward)
        {
            if (_currentEffect != null)
            {
                // The effect sits at the hit point with its forward axis along the given
                // direction.
                Quaternion rotation = Quaternion.LookRotation(forward);
                _currentEffect.transform.position = hitPosition;
                _currentEffect.transform.rotation = rotation;
            }
        }

        /// <summary>
        /// Hides both beams and flashes at once, with no shrink animation and no end sounds. Audio
        /// and impact cleanup is skipped when no EventManager instance exists.
        /// </summary>
        public void Deactivate()
        {
            AttackingBeam.StopBeam(false);
            MuzzleFlashAttack.SetActive(false);
            MuzzleFlashAttackParticle.Stop(true);
            NormalBeam.StopBeam(false);

            MuzzleFlash.SetActive(false);
            MuzzleFlashParticle.Stop(true);

            if (EventManager.Instance != null)
            {
                DeactivateImpactEffect(_currentEffect);
                EventManager.Instance.PostEvent(Effects.DisruptorLoop, EventAction.StopSound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.AudioHitElectroPlateLoop, EventAction.StopSound, null, gameObject);
                EventManager.Instance.PostEvent(Effects.LaserLoop, EventAction.StopSound, null, gameObject);
                if (_currentHitObject != null)
                {
                    EventManager.Instance.PostEvent(Effects.AudioHitGround, EventAction.StopSound, null, _currentHitObject);
                    _currentHitObject = null;
                }
            }
        }
    }
}
