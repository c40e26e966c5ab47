namespace Simulation
{
    /// <summary>
    /// What the weapon's aim hits.
    /// </summary>
    public class HitResult
    {
        public bool IsEnemy, IsAlly, IsSelf, IsDust, IsFusionShield;
        public TargetType TargetType;
    }
}
