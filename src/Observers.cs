/*
 * Relays game events to whoever subscribes: damage to entities and to the player, deaths, base
 * shields falling and returning, match start and end for each game mode, the chosen mode, the
 * game's result and players leaving. Each notifier keeps a multicast delegate that callers add
 * actions to, and some let them remove one. Its trigger method invokes the delegate only when at
 * least one action is subscribed, so triggering with no listeners does nothing. Actions run in the
 * order they were added. The cube classes carry a cube type through damage reports, and the
 * library maps each type to its weapon damage.
 */
using System;
using System.Collections.Generic;

public interface IPauseMenuController
{
}

public class CubeData
{
    public int cubeType;
}

public class InstantiatedCube
{
    readonly CubeData _data;

    public InstantiatedCube(int cubeType)
    {
        _data = new CubeData { cubeType = cubeType };
    }

    public CubeData GetData()
    {
        return _data;
    }
}

public class CubesLibrary
{
    /// <summary>
    /// Keyed by cube type; adding the same type again replaces its damage.
    /// </summary>
    readonly Dictionary<int, int> _weaponDamage = new Dictionary<int, int>();

    public void AddCube(int cubeType, int weaponDamage)
    {
        _weaponDamage[cubeType] = weaponDamage;
    }

    /// <summary>
    /// Throws KeyNotFoundException for a cube type that was never added.
    /// </summary>
    public int GetWeaponDamage(int cubeType)
    {
        return _weaponDamage[cubeType];
    }
}

public class PlayerDamageObserver
{
    event Action<int, int, List<InstantiatedCube>, bool> _onEntityDamage;
    event Action<int, List<InstantiatedCube>, bool> _onPlayerDamage;

    public void AddEntityDamageAction(Action<int, int, List<InstantiatedCube>, bool> action)
    {
        _onEntityDamage += action;
    }

    public void AddPlayerDamageAction(Action<int, List<InstantiatedCube>, bool> action)
    {
        _onPlayerDamage += action;
    }

    /// <summary>
    /// Only this variant passes the attacker's id as well; PlayerDamaged below reports destroyed
    /// cubes without one.
    /// </summary>
    public void EntityDamaged(int attackerId, int playerId, List<InstantiatedCube> destroyedCubes, bool killed)
    {
        if (_onEntityDamage != null) _onEntityDamage(attackerId, playerId, destroyedCubes, killed);
    }

    public void PlayerDamaged(int playerId, List<InstantiatedCube> destroyedCubes, bool killed)
    {
        if (_onPlayerDamage != null) _onPlayerDamage(playerId, destroyedCubes, killed);
    }
}

public class NetworkGameServer
{
    public event Action<int, int> onPlayerDeath;

    public void PlayerDied(int killerId, int deadPlayerId)
    {
        if (onPlayerDeath != null) onPlayerDeath(killerId, deadPlayerId);
    }
}

public class PlayersBaseShieldForES
{
    event Action<int> _onShieldDestroyed, _onShieldRestored;

    public void AddOnShieldDestroyedAction(Action<int> action)
    {
        _onShieldDestroyed += action;
    }

    public void RemoveOnShieldDestroyedAction(Action<int> action)
    {
        _onShieldDestroyed -= action;
    }

    public void AddOnShieldRestoredAction(Action<int> action)
    {
        _onShieldRestored += action;
    }

    public void RemoveOnShieldRestoredAction(Action<int> action)
    {
        _onShieldRestored -= action;
    }

    public void ShieldChanged(int playerId, bool destroyed)
    {
        // One trigger serves both events: true picks the destroyed actions, false the restored
        // ones, and only that set is called.
        Action<int> actions = destroyed ? _onShieldDestroyed : _onShieldRestored;
        if (actions != null) actions(playerId);
    }
}

public interface IGameModeEvents
{
    void MatchStarted();
    void MatchEnded();
}

public class TeamGameModeEvents : IGameModeEvents
{
    event Action _onMatchStarted, _onMatchEnded;

    public void AddOnMatchStartedAction(Action action)
    {
        _onMatchStarted += action;
    }

    public void AddOnMatchEndedAction(Action action)
    {
        _onMatchEnded += action;
    }

    public void MatchStarted()
    {
        if (_onMatchStarted != null) _onMatchStarted();
    }

    public void MatchEnded()
    {
        if (_onMatchEnded != null) _onMatchEnded();
    }
}

public class FreeForAllGameModeEvents : IGameModeEvents
{
    event Action _onMatchStarted;

    public void AddOnMatchStartedAction(Action action)
    {
        _onMatchStarted += action;
    }

    public void MatchStarted()
    {
        if (_onMatchStarted != null) _onMatchStarted();
    }

    /// <summary>
    /// A free-for-all match has no end actions.
    /// </summary>
    public void MatchEnded()
    {
    }
}

/// <summary>
/// Keeps the actions added to it and calls each with what it is told.
/// </summary>
public class ActionObserver<T>
{
    event Action<T> _actions;

    public void AddAction(Action<T> action)
    {
        _actions += action;
    }

    public void RemoveAction(Action<T> action)
    {
        _actions -= action;
    }

    public void Notify(T value)
    {
        if (_actions != null) _actions(value);
    }
}

/// <summary>
/// These subclasses fix the value passed on: the game mode in force, whether the game was won, and
/// the data of the player who left.
/// </summary>
public class GameModeObserver : ActionObserver<IGameModeEvents>
{
}

public class GameEndObserver : ActionObserver<bool>
{
}

public class PlayerLeftBattleObserver : ActionObserver<PlayerBattleData>
{
}
