/*
 * Holds a respawn effect prefab and two audio event names, and on Start passes all three to the
 * injected AudioManager for pre-allocation, so injection must happen before Start.
 */
using Svelto.IoC;
using UnityEngine;

namespace Simulation
{
    public class NanoBeamData : MonoBehaviour
    {
        public GameObject RespawnEffectPrefab;

        public string AudioCubeDestroyed = "Play_white_cube_destroy";
        public string AudioCubeHealed = "Play_white_cube_heal";

        [Inject]
        internal AudioManager manager                                                                         {   private get;    set;    }

        void Start()
        {
            manager.PreAllocateEvents(AudioCubeDestroyed, AudioCubeHealed, RespawnEffectPrefab);
        }
    }
}
