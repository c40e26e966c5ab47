/*
 * Draws the attacking beam as a mesh whose local z scale is its length, scrolling its texture
 * every frame and retiling it so the pattern keeps its density at any length. StartBeam and
 * StopBeam either grow or shrink that length with a HOTween sequence or set it at once. While a
 * sequence runs, _tween is non-null, IsTweening is true and UpdateBeam ignores its input. Between
 * tweens, UpdateBeam sets the length from the range and turns the beam toward the hit point.
 */
using Holoville.HOTween;
using Holoville.HOTween.Core;
using UnityEngine;

namespace Simulation
{
    public class NanoBeamGfx : MonoBehaviour
    {
        private const float TWEEN_TIME = .1f;

        public Transform beam;
        public float beamPeriod = 3f;
        public float beamScaleFactor = 2.5f;

        private float _beamTimer;
        private Material _beamMaterial;
        private Vector3 _hitPosition;
        private Transform _cameraTransform;
        private float _initialBeamTexScale;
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
        /// A camera tagged as main must exist at Awake. Reading materials gives this renderer its
        /// own material instance, so the texture changes below affect only this beam. The starting
        /// y tiling is kept as the base per unit of length.
        /// </summary>
        private void Awake()
        {
            _cameraTransform = Camera.main.transform;
            _beamMaterial = beam.GetComponentInChildren<MeshRenderer>().materials[0];
            _initialBeamTexScale = _beamMaterial.mainTextureScale.y;
        }

        public void StartBeam(bool animate, float range, TweenDelegate.TweenCallback endStartCallback)
        {
            _beamTimer = 0f;
            gameObject.SetActive(true);
            _isActive = true;
            if (animate)
            {
                if (_tween != null)
                {
                    _tween.Kill();
                }

                // The beam grows to range times beamScaleFactor over a time proportional to range,
                // so MaxRange must be set first: range 50 and MaxRange 100 give target z 125 over
                // 0.05 s. endStartCallback runs only when the sequence completes.
                _tween = StartTween(range * beamScaleFactor, (range / MaxRange) * TWEEN_TIME, () =>
                {
                    _tween = null;
                    endStartCallback();
                }, () =>
                {
                    UpdateScale();
                }
                );
            }
            else
            {
                if (_tween != null)
                {
                    _tween.Kill();
                    _tween = null;
                }
                // A non-animated start sets the length at once and calls endStartCallback before
                // returning.
                var transform = this.transform;
                var localScale = transform.localScale;
                localScale.z = range * beamScaleFactor;
                transform.localScale = localScale;
                UpdateScale();
                endStartCallback();
            }
        }

        public void StopBeam(bool animate)
        {
			// IsActive drops at once, but IsTweening stays true until the shrink sequence
			// completes and hides the object.
			_isActive = false;
			if(animate) {
				if(_tween != null)
				{
					_tween.Kill();
				}

				_tween = StartTween(0f, TWEEN_TIME,
					() => {
						_tween = null;
						
						gameObject.SetActive(false);
					}, () => {
						UpdateScale();
					}
				);
			} else {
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
                UpdateScale();
                UpdateFaceCamera();
            }
        }

        private void Update()
        {
            _beamTimer += Time.deltaTime;
            float periodAbs = Mathf.Abs(beamPeriod);
            // The timer wraps by the period's magnitude: with period 3, a timer of 3.02 becomes
            // 0.02.
            if (_beamTimer > periodAbs)
            {
                _beamTimer -= periodAbs;
            }
            UpdateBeamTexture();
        }

        private void UpdateBeamTexture()
        {
            // The offset runs from 0 to 1 over one period. A negative beamPeriod gives a negative
            // offset, so the texture scrolls the other way.
            float offset = _beamTimer / beamPeriod;
            _beamMaterial.mainTextureOffset = new Vector2(0f, offset);
        }

        private void UpdateFaceCamera()
        {
            // LookAt aims the forward axis at the hit point and uses the direction to the camera
            // as up, which rolls the beam so its face turns toward the viewer.
            Vector3 upVector = _cameraTransform.position - beam.position;
            beam.LookAt(_hitPosition, upVector);
        }

        private Sequence StartTween(float targetLength, float time, TweenDelegate.TweenCallback endTweenCallback, TweenDelegate.TweenCallback updateTweenCallback)
        {
            Sequence tween = new Sequence(new SequenceParms().OnComplete(endTweenCallback).OnUpdate(updateTweenCallback));
            Vector3 localScale = transform.localScale;
            localScale.z = targetLength;
            tween.Append(HOTween.To(transform, time, new TweenParms().Prop("localScale", localScale).Ease(EaseType.EaseOutSine)));
            tween.Play();
            return tween;
        }

        private void UpdateScale()
        {
            // Tiling grows with length: a base of 0.1 and z 125 give 12.5. The same scale goes to
            // the main, _BumpMap and _HighLights textures so the layers stay aligned.
            float distance = transform.localScale.z;
            Vector2 texScale = _beamMaterial.mainTextureScale;
            texScale.y = distance * _initialBeamTexScale;
            _beamMaterial.mainTextureScale = texScale;
            _beamMaterial.SetTextureScale("_BumpMap", texScale);
            _beamMaterial.SetTextureScale("_HighLights", texScale);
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
