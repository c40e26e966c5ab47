using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

public enum TargetType
{
    Player,
    FusionShield,
    TeamBase,
    FusionTower
}

public class PlayerBattleData
{
    public int pid;
}

/// <summary>
/// The battle's participants, each on a team and each a player, a bot or a neutral entity.
/// </summary>
public class PlayersExposedFunctionsToESFs
{
    readonly Dictionary<int, int> _teams = new Dictionary<int, int>();
    readonly HashSet<int> _bots = new HashSet<int>();
    readonly HashSet<int> _neutralEntities = new HashSet<int>();
    int _controllerId;

    public void AddPlayer(int playerId, int groupId, bool isBot, bool isNeutralEntity)
    {
        _teams[playerId] = groupId;
        if (isBot) _bots.Add(playerId);
        if (isNeutralEntity) _neutralEntities.Add(playerId);
    }

    public void SetPlayersControllerId(int playerId)
    {
        _controllerId = playerId;
    }

    /// <summary>
    /// True for players only: bots and neutral entities are not accepted.
    /// </summary>
    public bool PlayerIDExists(TargetType type, int playerId)
    {
        return _teams.ContainsKey(playerId) && !_bots.Contains(playerId) && !_neutralEntities.Contains(playerId);
    }

    public bool IsPlayerANeutralEntity(TargetType type, int playerId)
    {
        return _neutralEntities.Contains(playerId);
    }

    public int GetPlayersControllerId()
    {
        return _controllerId;
    }

    public List<int> GetPlayersIds(TargetType type)
    {
        return _teams.Keys.ToList();
    }

    /// <summary>
    /// The player's team, or -1 for an id that is not in the battle (the local player before it joins).
    /// </summary>
    public int GetPlayerGroupId(TargetType type, int playerId)
    {
        int groupId;
        return _teams.TryGetValue(playerId, out groupId) ? groupId : -1;
    }

    public ReadOnlyCollection<int> GetPlayersIdsFromGroup(TargetType type, int groupId)
    {
        return _teams.Where(pair => pair.Value == groupId).Select(pair => pair.Key).ToList().AsReadOnly();
    }
}

public class PlayerNamesContainer
{
    readonly Dictionary<int, string> _names = new Dictionary<int, string>();

    public void AddPlayerName(int playerId, string displayName)
    {
        _names[playerId] = displayName;
    }

    public string GetPlayerDisplayName(int playerId)
    {
        return _names[playerId];
    }
}

public class PlayersEntityDataBase
{
    readonly Dictionary<int, int> _fullHealth = new Dictionary<int, int>();
    readonly Dictionary<int, int> _currentHealth = new Dictionary<int, int>();
    event Action<int, int, int, TargetType> _onPlayerHealthChanged;

    public void AddPlayer(int playerId, int fullHealth)
    {
        _fullHealth[playerId] = fullHealth;
        _currentHealth[playerId] = fullHealth;
    }

    public void AddOnPlayerHealthChanged(Action<int, int, int, TargetType> action)
    {
        _onPlayerHealthChanged += action;
    }

    public void RemoveOnPlayerHealthChanged(Action<int, int, int, TargetType> action)
    {
        _onPlayerHealthChanged -= action;
    }

    /// <summary>
    /// The player's health as a fraction of its full health, from 0 to 1.
    /// </summary>
    public float GetCurrentPlayerFamilyHP(TargetType type, int playerId)
    {
        return (float)_currentHealth[playerId] / _fullHealth[playerId];
    }

    /// <summary>
    /// Applies delta to otherId's health, within 0 and its full health, then tells the listeners.
    /// </summary>
    public void ChangeHealth(int playerId, int otherId, int delta, TargetType type)
    {
        _currentHealth[otherId] = Math.Clamp(_currentHealth[otherId] + delta, 0, _fullHealth[otherId]);
        if (_onPlayerHealthChanged != null) _onPlayerHealthChanged(playerId, otherId, delta, type);
    }
}
