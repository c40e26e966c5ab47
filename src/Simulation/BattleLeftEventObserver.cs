namespace Simulation
{
    /// <summary>
    /// Told when the local player leaves the battle.
    /// </summary>
    public class BattleLeftEventObserver
    {
    }
}
