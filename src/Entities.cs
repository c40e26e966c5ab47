using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Maps each player to the entity id of its robot.
/// </summary>
public class PlayerEntityMap
{
    readonly Dictionary<int, int> _entityIds = new Dictionary<int, int>();

    public void AddPlayerEntity(int playerId, int entityId)
    {
        _entityIds[playerId] = entityId;
    }

    internal bool HasEntity(int playerId)
    {
        return _entityIds.ContainsKey(playerId);
    }

    public int GetPlayerEntityID(TargetType type, int playerId)
    {
        return _entityIds[playerId];
    }
}

public class PlayersEntityQuery
{
    readonly PlayerEntityMap _entityMap;

    public PlayersEntityQuery(PlayerEntityMap entityMap)
    {
        _entityMap = entityMap;
    }

    /// <summary>
    /// True while the player has a robot in the battle.
    /// </summary>
    public bool HasQueryingEntity(TargetType type, int playerId)
    {
        return _entityMap.HasEntity(playerId);
    }
}

public class PlayersBaseForES
{
    readonly Dictionary<int, Rigidbody> _baseRigidbodies = new Dictionary<int, Rigidbody>();

    public void AddBaseRigidbody(int entityId, Rigidbody rigidbody)
    {
        _baseRigidbodies[entityId] = rigidbody;
    }

    /// <summary>
    /// The rigidbody of the entity's base cube, or null when it has none.
    /// </summary>
    public Rigidbody BaseRigidbody(TargetType type, int entityId)
    {
        Rigidbody rigidbody;
        _baseRigidbodies.TryGetValue(entityId, out rigidbody);
        return rigidbody;
    }
}

public class Date_ServerShared
{
    readonly float _battleStartTime = Time.time;

    /// <summary>
    /// Whole seconds of battle time since the battle began.
    /// </summary>
    public int MatchmakingTimer()
    {
        return (int)(Time.time - _battleStartTime);
    }
}
