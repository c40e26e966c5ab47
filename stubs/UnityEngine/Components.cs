// Stand-in for the Unity engine's built-in components. Nothing is drawn or simulated: each keeps
// the state that the scripts set and read.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Component
    {
        /// <summary>
        /// The first camera on an active object.
        /// </summary>
        public static Camera main
        {
            get { return Engine.objects.Where(o => o.activeSelf).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null); }
        }
    }

    public class Material
    {
        readonly Dictionary<string, Vector2> _textureScales = new Dictionary<string, Vector2>();

        public Vector2 mainTextureOffset { get; set; }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 scale;
            return _textureScales.TryGetValue(name, out scale) ? scale : new Vector2(1f, 1f);
        }

        public void SetTextureScale(string name, Vector2 scale)
        {
            _textureScales[name] = scale;
        }
    }

    public class MeshRenderer : Component
    {
        public Material[] materials { get; set; } = { new Material() };
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren)
        {
            isPlaying = true;
        }

        public void Stop(bool withChildren)
        {
            isPlaying = false;
        }

        /// <summary>
        /// No particles are simulated here, so there are none to clear.
        /// </summary>
        public void Clear(bool withChildren)
        {
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 worldCenterOfMass
        {
            get { return transform.position; }
        }
    }
}
