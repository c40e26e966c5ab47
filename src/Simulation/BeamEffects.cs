/*
 * Keeps one event name for each beam sound: a start, loop and end for the disruptor and for the
 * laser, plus three hit sounds. The fields are public and writable, so any name can be replaced on
 * a single instance.
 */
namespace Simulation
{
    /// <summary>
    /// The sound events of the nano beam.
    /// </summary>
    public class BeamEffects
    {
        public string DisruptorStart = "Play_nano_disruptor_start";
        public string DisruptorLoop = "Play_nano_disruptor_loop";
        public string DisruptorEnd = "Play_nano_disruptor_end";
        public string LaserStart = "Play_nano_laser_start";
        public string LaserLoop = "Play_nano_laser_loop";
        public string LaserEnd = "Play_nano_laser_end";
        public string AudioHitGround = "Play_nano_hit_ground";
        public string AudioHitFusionShield = "Play_nano_hit_fusion_shield";
        public string AudioHitElectroPlateLoop = "Play_nano_hit_electroplate_loop";
    }
}
