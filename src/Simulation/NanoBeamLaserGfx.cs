/*
 * Draws the plain laser beam as a mesh whose local z scale is its length, without the texture
 * scrolling of the attacking beam. StartBeam and StopBeam grow or shrink that length with a
 * HOTween sequence or set it at once. While a sequence runs, IsTweening is true and UpdateBeam
 * ignores its input. Between tweens, UpdateBeam sets the length from the range and turns the beam
 * toward the hit point.
 */
using Holoville.HOTween;
using Holoville.HOTween.Core;
using UnityEngine;

namespace Simulation
{
    public class NanoBeamLaserGfx : MonoBehaviour
    {
        private const float TWEEN_TIME = .1f;

        public Transform beam;
        public float beamScaleFactor = 2.5f;        

        private Vector3 _hitPosition;
        private Transform _cameraTransform;
        private bool _isActive;
        private Sequence _tween;

        public bool IsActive
        {
            get { return _isActive; }
        }

        public bool IsTweening
        {
            get { return _tween != null; }
        }

        public float MaxRange
        {
            get;
            set;
        }

        /// <summary>
        /// A camera tagged as main must exist when Awake runs.
        /// </summary>
        private void Awake()
        {
            _cameraTransform = Camera.main.transform;
        }

        public void StartBeam(bool animate, float range, TweenDelegate.TweenCallback endStartCallback)
        {
            gameObject.SetActive(true);
            _isActive = true;
            if (animate)
            {
                if (_tween != null)
                {
                    _tween.Kill();
                }

                // The duration is proportional to range, so MaxRange must be set first: range 40
                // and MaxRange 100 give target z 100 over 0.04 s. The update callback is empty
                // because no texture follows the length.
                _tween = StartTween(range * beamScaleFactor, (range / MaxRange) * TWEEN_TIME, () =>
                {
                    _tween = null;
                    endStartCallback();
                },
                () => { }
                );
            }
            else
            {
                // A non-animated start cancels any sequence, sets the length and calls
                // endStartCallback before returning.
                if (_tween != null)
                {
                    _tween.Kill();
                    _tween = null;
                }
                var transform = this.transform;
                var localScale = transform.localScale;
                localScale.z = range * beamScaleFactor;
                transform.localScale = localScale;
                endStartCallback();
            }
        }

        public void StopBeam(bool animate)
        {
            // IsActive drops at once, but IsTweening stays true until the shrink sequence
            // completes and deactivates the object.
            _isActive = false;
            if (animate)
            {
                if (_tween != null)
                {
                    _tween.Kill();
                }

                _tween = StartTween(0f, TWEEN_TIME,
                    () =>
                    {
                        _tween = null;

                        gameObject.SetActive(false);
                    },
                    () => { }
                );
            }
            else
            {
                // Deactivating triggers OnDisable, which kills any running sequence.
                gameObject.SetActive(false);
                _tween = null;
            }
        }

        public void UpdateBeam(Vector3 hitPosition, float range)
        {
            if (_tween == null)
            {
                var myTransform = transform;
                _hitPosition = hitPosition;
                var localScale = myTransform.localScale;
                localScale.z = range * beamScaleFactor;
                myTransform.localScale = localScale;
                UpdateFaceCamera();
            }
        }

        private void UpdateFaceCamera()
        {
            // LookAt aims the forward axis at the hit point and uses the direction to the camera
            // as up, rolling the beam so its face turns toward the viewer.
            Vector3 upVector = _cameraTransform.position - beam.position;
            beam.LookAt(_hitPosition, upVector);
        }

        private Sequence StartTween(float targetLength, float time, TweenDelegate.TweenCallback endTweenCallback, TweenDelegate.TweenCallback updateTweenCallback)
        {
            // The sequence eases the z scale to targetLength while keeping x and y. It is started
            // before being returned, so the caller only stores it.
            Sequence tween = new Sequence(new SequenceParms().OnComplete(endTweenCallback).OnUpdate(updateTweenCallback));
            Vector3 localScale = transform.localScale;
            localScale.z = targetLength;
            tween.Append(HOTween.To(transform, time, new TweenParms().Prop("localScale", localScale).Ease(EaseType.EaseOutSine)));
            tween.Play();
            return tween;
        }

        private void OnDisable()
        {
            if (_tween != null)
            {
                _tween.Kill();
                _tween = null;
            }
        }
    }
}
