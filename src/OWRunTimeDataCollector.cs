/*
 * Turns in-match events into named game events, each with a text payload, and sends them through a
 * native event DLL using the handle of an injected database connection. Injected observers call
 * back into this class for health changes, weapon hits, deaths, base shields, game mode start and
 * game end. Tick does the per-frame work: it checks how close own-team bases are to opposing ones,
 * ends heal streaks, and flushes damage totals once per second. Dictionaries keyed by player id
 * carry state from the health callbacks to the tick, and BattleLeft prunes a departing player's
 * keys. Handlers are hooked only when SetBattleLeftObserver runs, and once the database reports
 * closing, every send through RegisterGameEvent is skipped.
 */
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using Svelto.IoC;
using OWGameEvents;
using Svelto.Context;
using Svelto.Ticker;

/// <summary>
/// Acts as an injected, ticked collector. OnDependenciesInjected runs first, SetBattleLeftObserver
/// starts listening to game events, Tick is driven by the framework ticker, and
/// OnFrameworkDestroyed tears the subscriptions down.
/// </summary>
public class OWRunTimeDataCollector : IInitialize, IWaitForFrameworkDestruction, ITickable
{
    /// <summary>
    /// Compared against the normalized health fraction from GetCurrentPlayerFamilyHP. A value below
    /// 0.25 counts as near death, and a value above it clears the near-death flag on a heal.
    /// </summary>
    protected const float DEATH_THRESHOLD = 0.25f;
    /// <summary>
    /// Seconds without a further heal before a heal streak ends and a no-heal event is sent. An
    /// entry at 0.45 that receives a 0.1 tick reaches 0.55, so it is reported and removed.
    /// </summary>
    protected const float SEND_RATE = 0.5f;
    protected const float BASE_AREA_RAY_SQUARED = 22500;
    /// <summary>
    /// Compared with the squared distance between base centers of mass, which avoids a square root.
    /// Bases closer than 50 units count as near.
    /// </summary>
    protected const float ENEMY_PLAYER_MAX_DISTANCE_SQUARED = 2500; //50^2
    /// <summary>
    /// Starting value of both base event timers, so they begin as if this many seconds had already
    /// passed.
    /// </summary>
    protected const float BASE_EVENTS_TIME = 5;
    /// <summary>
    /// Interval in seconds between flushes of the accumulated damage totals in Tick.
    /// </summary>
    protected const float DAMAGE_EVENTS_SEND_RATE = 1;

    /// <summary>
    /// Ids whose damage triggers the active base attack event in HandleDamagingCase. BattleLeft
    /// removes an id when that player leaves.
    /// </summary>
    protected HashSet<int>                               _enemyPlayersAttackingBase = new HashSet<int>();
    /// <summary>
    /// Maps each own-team player id to the set of opposing ids whose base is within range. An empty
    /// or missing set means the next enemy to come close triggers a new enemies-near event.
    /// </summary>
    protected Dictionary<int, HashSet<int>>              _playersNearEnemies        = new Dictionary<int, HashSet<int>>();
    /// <summary>
    /// Maps the myPlayerId of a damage callback to the attackerId last recorded in the non-enemy
    /// branch. The assistance check reads this map.
    /// </summary>
    protected Dictionary<int, int>                       _attackingAttackedList     = new Dictionary<int, int>();
    /// <summary>
    /// Maps an id to the seconds since its last heal. An entry exists only during a heal streak and
    /// is removed once SEND_RATE passes without another heal.
    /// </summary>
    protected Dictionary<int, float>                     _healedAtTimeList          = new Dictionary<int, float>();
    /// <summary>
    /// Ids already reported as near death. Each id is reported once until a heal lifts it above
    /// DEATH_THRESHOLD, it dies or it leaves the battle.
    /// </summary>
    protected HashSet<int>                               _playersNearDeath          = new HashSet<int>();
    /// <summary>
    /// Maps myPlayerId to per-attacker sums of the negative health deltas. Two hits of -30 and -20
    /// add up to -50, which is the value sent on the next flush.
    /// </summary>
    protected Dictionary<int, Dictionary<int, float>>    _damageDataDictionary      = new Dictionary<int, Dictionary<int, float>>();
    /// <summary>
    /// Maps myPlayerId to per-attacker sums of weapon damage looked up by cube type. Only pairs
    /// that also appear in _damageDataDictionary are reported; both maps are cleared together on
    /// each flush.
    /// </summary>
    protected Dictionary<int, Dictionary<int, float>>    _cpuDamageDataDictionary   = new Dictionary<int, Dictionary<int, float>>();
    protected int                                        _myTeamBaseHealth, _enemyTeamBaseHealth, _myBaseNearDeathThreshold, _enemyBaseNearDeathThreshold;

    protected Simulation.BattleLeftEventObserver battleLeftObserver;

    protected float  _damageEventsTimer;
    /// <summary>
    /// Set once from the game-class check, and decides whether the database-closed callback is
    /// hooked at all.
    /// </summary>
    protected bool   _overwolfRunning;
    /// <summary>
    /// Starts true, so events are sent until OnDatabaseClosed runs. After that, RegisterGameEvent
    /// does nothing for the rest of this instance's life.
    /// </summary>
    protected internal bool _databaseOpened = true;
    protected float  _myBaseEventsTimer = BASE_EVENTS_TIME, _enemyBaseEventsTimer = BASE_EVENTS_TIME;

    /// <summary>
    /// Static scratch lists reused on every tick. They collect keys during the heal-timer loop
    /// because a dictionary cannot be changed while a foreach walks it.
    /// </summary>
    private static List<int> playersToRemove = new List<int>();
    private static List<int> playersToIncrement = new List<int>();
    /// <summary>
    /// A single static builder that every event payload is assembled into. Each send overwrites it,
    /// so a payload must be used before the next RegisterGameEvent call.
    /// </summary>
    protected internal static StringBuilder _builder = new StringBuilder();
    public void OnDependenciesInjected()
    {
        // Checks whether the game class with the configured id is running, using the wrapper
        // manager.
        _overwolfRunning = WrapperManager.IsGameClassRunning(Wrappers.OWConstants.GAME_ID);

        // Without a running game class the close callback is never hooked, and _databaseOpened
        // stays true.
        if(_overwolfRunning)
        {
            owGameEvents.onDatabaseClosed += OnDatabaseClosed;
        }
    }
    public void OnFrameworkDestroyed()
    {
        // Removes the handlers that RegisterToEvents added by method reference.
        UnregisterFromEvents();
        // Removing a handler that was never added, or was already removed by OnDatabaseClosed,
        // leaves the event unchanged, so this line is harmless in either case.
        owGameEvents.onDatabaseClosed -= OnDatabaseClosed;
    }

    [Inject]
    internal PlayersExposedFunctionsToESFs playerInfoFunctions { get; set; }

    [Inject]
    internal NetworkGameServer netGameServer { get; set; }

    [Inject]
    internal PlayersEntityDataBase playersEntityDB { get; set; }

    [Inject]
    internal PlayersBaseShieldForES playersBaseShields { get; set; }

    [Inject]
    internal PlayerNamesContainer playerNames { get; set; }

    [Inject]
    internal PlayerDamageObserver playerDamageObserver { get; set; }

    [Inject]
    internal PlayersBaseForES playersBaseForES { get; set; }

    [Inject]
    internal Date_ServerShared date { get; set; }

    [Inject]
    internal OWDatabaseConnection owGameEvents { get; set; }

    [Inject]
    internal GameModeObserver gameModeObserver { get; set; }

    [Inject]
    internal PlayerEntityMap playerEntityMap { get; set; }

    [Inject]
    internal IPauseMenuController iPauseMenuController { get; set; }

    [Inject]
    internal GameEndObserver gameEndObserver { get; set; }

    [Inject]
    internal CubesLibrary cubesLibrary { get; set; }

    [Inject]
    internal PlayerLeftBattleObserver playerLeftBattleObserver { get; set; }

    [Inject]
    internal PlayersEntityQuery playersEntityQuery { get; set; }

    /// <summary>
    /// Entry point that starts the collector. No game event handlers are active until this runs.
    /// </summary>
    public void SetBattleLeftObserver(Simulation.BattleLeftEventObserver observer)
    {
        battleLeftObserver = observer;
        // Registers after the observer is stored. A second call would add every handler again.
        RegisterToEvents();
    }
    /// <summary>
    /// Hooks every callback this class reacts to. Subclasses can override it, paired with
    /// UnregisterFromEvents.
    /// </summary>
    protected virtual void RegisterToEvents()
    {
        gameModeObserver.AddAction(OnGameModeStarted);

        playersEntityDB.AddOnPlayerHealthChanged(HandleOnPlayerHealthChanged);

        // Handles weapon hits on entities. The hit is counted only when attackerId is a known
        // Player id, and the total grows by the weapon damage of each hit target's cube type.
        playerDamageObserver.AddEntityDamageAction((attackerId, myPlayerId, targetIds, killed) =>
        {
            if(playerInfoFunctions.PlayerIDExists(TargetType.Player, attackerId))
            {
                // Creates the outer and inner entries on first use, so the += below always finds a
                // key. The inner entry starts at 0.
                if(!_cpuDamageDataDictionary.ContainsKey(myPlayerId))
                {
                    _cpuDamageDataDictionary.Add(myPlayerId, new Dictionary<int, float>());
                }

                if(!_cpuDamageDataDictionary[myPlayerId].ContainsKey(attackerId))
                {
                    _cpuDamageDataDictionary[myPlayerId].Add(attackerId, 0);
                }
                // With three targets of a cube type worth 10 each, the attacker's total for this
                // victim grows by 30. An empty target list adds nothing but still creates the
                // entries.
                for (int i = 0; i < targetIds.Count; i++)
                {
                    _cpuDamageDataDictionary[myPlayerId][attackerId] += cubesLibrary.GetWeaponDamage(targetIds[i].GetData().cubeType);
                }
            }
        });

        // Handles hits from the local player's own weapons. The attacker is always the controller
        // id, and the counting works the same as for entity damage.
        playerDamageObserver.AddPlayerDamageAction((myPlayerId, targetIds, killed) =>
        {
            int attackerId = playerInfoFunctions.GetPlayersControllerId();

            if (!_cpuDamageDataDictionary.ContainsKey(myPlayerId))
            {
                _cpuDamageDataDictionary.Add(myPlayerId, new Dictionary<int, float>());
            }

            if (!_cpuDamageDataDictionary[myPlayerId].ContainsKey(attackerId))
            {
                _cpuDamageDataDictionary[myPlayerId].Add(attackerId, 0);
            }
            for (int i = 0; i < targetIds.Count; i++)
            {
                _cpuDamageDataDictionary[myPlayerId][attackerId] += cubesLibrary.GetWeaponDamage(targetIds[i].GetData().cubeType);
            }
        });

        playerLeftBattleObserver.AddAction(BattleLeft);

        gameEndObserver.AddAction(OnGameEnded);

        // A plain C# event, so it is removed with -= in UnregisterFromEvents.
        netGameServer.onPlayerDeath += OnPlayerDeath;

        playersBaseShields.AddOnShieldDestroyedAction(OnBaseShieldDestroyed);
        playersBaseShields.AddOnShieldRestoredAction(OnBaseShieldRestored);
    }

    /// <summary>
    /// Sends the shield-restored event with the owner's display name and the matchmaking timer as
    /// timestamp.
    /// </summary>
    void OnBaseShieldRestored(int playerId)
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_SHIELD_RESTORED,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.RESTORED_SHIELD_ID,
            Wrappers.OWConstants.QUOTE,
            playerNames.GetPlayerDisplayName(playerId),
            Wrappers.OWConstants.QUOTE,
            Wrappers.OWConstants.COMMA,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);
    }

    /// <summary>
    /// Sends the shield-destroyed event in the same shape as the restored one.
    /// </summary>
    void OnBaseShieldDestroyed(int playerId)
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_SHIELD_DESTROYED,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.DESTROYED_SHIELD_ID,
            Wrappers.OWConstants.QUOTE,
            playerNames.GetPlayerDisplayName(playerId),
            Wrappers.OWConstants.QUOTE,
            Wrappers.OWConstants.COMMA,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);
    }

    /// <summary>
    /// Sends a death event naming both the killer and the victim.
    /// </summary>
    void OnPlayerDeath(int killerId, int deadPlayerID)
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_PLAYER_DEATH,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.KILLER_ID,
            Wrappers.OWConstants.QUOTE,
            playerNames.GetPlayerDisplayName(killerId),
            Wrappers.OWConstants.QUOTE,
            Wrappers.OWConstants.COMMA,
            Wrappers.OWConstants.VICTIM_ID,
            Wrappers.OWConstants.QUOTE,
            playerNames.GetPlayerDisplayName(deadPlayerID),
            Wrappers.OWConstants.QUOTE,
            Wrappers.OWConstants.COMMA,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);

        // Clears the near-death flag so the victim can be reported again after it respawns.
        _playersNearDeath.Remove(deadPlayerID);
    }

    /// <summary>
    /// Sends victory or defeat, with only a timestamp as payload.
    /// </summary>
    void OnGameEnded(bool won)
    {
        if (won)
        {
            RegisterGameEvent(Wrappers.OWConstants.EVENT_VICTORY,
                Wrappers.OWConstants.OPEN_BRACKET,
                Wrappers.OWConstants.TIMESTAMP,
                date.MatchmakingTimer().ToString(),
                Wrappers.OWConstants.CLOSE_BRACKET);
        }
        else
        {
            RegisterGameEvent(Wrappers.OWConstants.EVENT_DEFEAT,
                Wrappers.OWConstants.OPEN_BRACKET,
                Wrappers.OWConstants.TIMESTAMP,
                date.MatchmakingTimer().ToString(),
                Wrappers.OWConstants.CLOSE_BRACKET);
        }
    }

    /// <summary>
    /// Reverses RegisterToEvents for the method-reference handlers.
    /// </summary>
    protected virtual void UnregisterFromEvents()
    {
        gameModeObserver.RemoveAction(OnGameModeStarted);
        playersEntityDB.RemoveOnPlayerHealthChanged(HandleOnPlayerHealthChanged);
        playerLeftBattleObserver.RemoveAction(BattleLeft);
        gameEndObserver.RemoveAction(OnGameEnded);
        netGameServer.onPlayerDeath -= OnPlayerDeath;
        playersBaseShields.RemoveOnShieldDestroyedAction(OnBaseShieldDestroyed);
        playersBaseShields.RemoveOnShieldRestoredAction(OnBaseShieldRestored);
    }

    /// <summary>
    /// Runs the proximity and heal-streak checks every frame, then flushes damage totals once at
    /// least DAMAGE_EVENTS_SEND_RATE seconds have passed and there is something to send.
    /// </summary>
    public virtual void Tick(float deltaSec)
    {
        TwoTeamsModesEvents(deltaSec);
        // The timer keeps growing while nothing is recorded, so the first damage after a quiet
        // spell is flushed on the very next tick.
        _damageEventsTimer += deltaSec;
        if (_damageEventsTimer >= DAMAGE_EVENTS_SEND_RATE && _damageDataDictionary.Count > 0)
        {
            bool isEnemy;
            foreach (KeyValuePair<int, Dictionary<int, float>> pairs in _damageDataDictionary)
            {
                foreach (KeyValuePair<int, float> damagePairs in pairs.Value)
                {
                    // The inner key is the attacker. If it is a known Player id the entry is sent
                    // as damage given, otherwise as damage taken from that id.
                    isEnemy = playerInfoFunctions.PlayerIDExists(TargetType.Player, damagePairs.Key);
                    if (isEnemy)
                    {
                        // Names the outer key as victim and sends the summed value, which is
                        // negative because health deltas were added.
                        RegisterGameEvent(Wrappers.OWConstants.EVENT_GIVE_DAMAGE,
                            Wrappers.OWConstants.OPEN_BRACKET,
                            Wrappers.OWConstants.DAMAGE,
                            damagePairs.Value.ToString(),
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.VICTIM_ID,
                            Wrappers.OWConstants.QUOTE,
                            playerNames.GetPlayerDisplayName(pairs.Key),
                            Wrappers.OWConstants.QUOTE,
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.TIMESTAMP,
                            date.MatchmakingTimer().ToString(),
                            Wrappers.OWConstants.CLOSE_BRACKET);
                    }
                    else
                    {
                        // Names the inner key as the damage source.
                        RegisterGameEvent(Wrappers.OWConstants.EVENT_TAKE_DAMAGE,
                            Wrappers.OWConstants.OPEN_BRACKET,
                            Wrappers.OWConstants.DAMAGE,
                            damagePairs.Value.ToString(),
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.PLAYER_ID,
                            Wrappers.OWConstants.QUOTE,
                            playerNames.GetPlayerDisplayName(damagePairs.Key),
                            Wrappers.OWConstants.QUOTE,
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.TIMESTAMP,
                            date.MatchmakingTimer().ToString(),
                            Wrappers.OWConstants.CLOSE_BRACKET);
                    }

                    //Added damage from cpu enemies
                    if (_cpuDamageDataDictionary.ContainsKey(pairs.Key) && _cpuDamageDataDictionary[pairs.Key].ContainsKey(damagePairs.Key))
                    {
                        // CPU damage is sent only for pairs that also recorded a health delta, and
                        // it uses the same given-or-taken choice.
                        float cpuDmg = _cpuDamageDataDictionary[pairs.Key][damagePairs.Key];
                        if (isEnemy)
                        {
                            RegisterGameEvent(Wrappers.OWConstants.EVENT_GIVE_CPU_DAMAGE,
                                Wrappers.OWConstants.OPEN_BRACKET,
                                Wrappers.OWConstants.CPU_DAMAGE,
                                cpuDmg.ToString(),
                                Wrappers.OWConstants.COMMA,
                                Wrappers.OWConstants.VICTIM_ID,
                                Wrappers.OWConstants.QUOTE,
                                playerNames.GetPlayerDisplayName(pairs.Key),
                                Wrappers.OWConstants.QUOTE,
                                Wrappers.OWConstants.COMMA,
                                Wrappers.OWConstants.TIMESTAMP,
                                date.MatchmakingTimer().ToString(),
                                Wrappers.OWConstants.CLOSE_BRACKET);
                        }
                        else
                        {
                            RegisterGameEvent(Wrappers.OWConstants.EVENT_TAKE_CPU_DAMAGE,
                                Wrappers.OWConstants.OPEN_BRACKET,
                                Wrappers.OWConstants.CPU_DAMAGE,
                                cpuDmg.ToString(),
                                Wrappers.OWConstants.COMMA,
                                Wrappers.OWConstants.PLAYER_ID,
                                Wrappers.OWConstants.QUOTE,
                                playerNames.GetPlayerDisplayName(damagePairs.Key),
                                Wrappers.OWConstants.QUOTE,
                                Wrappers.OWConstants.COMMA,
                                Wrappers.OWConstants.TIMESTAMP,
                                date.MatchmakingTimer().ToString(),
                                Wrappers.OWConstants.CLOSE_BRACKET);
                        }
                    }
                }
            }

            // Both maps are emptied together, so unmatched CPU totals are discarded and each flush
            // covers only the last interval.
            _damageDataDictionary.Clear();
            _cpuDamageDataDictionary.Clear();
            _damageEventsTimer = 0;
        }
    }

    /// <summary>
    /// Tracks when opposing bases come within range of own-team bases and sends an event when a
    /// player goes from no nearby enemies to at least one. It then advances or ends the heal
    /// streaks.
    /// </summary>
    protected void TwoTeamsModesEvents(float deltaSec)
    {
        _myBaseEventsTimer += deltaSec;
        _enemyBaseEventsTimer += deltaSec;

        HashSet<int> nearEnemies;

        List<int> ids = playerInfoFunctions.GetPlayersIds(TargetType.Player);
        // The own team is the group of the local controller's player id.
        int myTeamId = playerInfoFunctions.GetPlayerGroupId(TargetType.Player, playerInfoFunctions.GetPlayersControllerId());
        ReadOnlyCollection<int> playersFromTeam = playerInfoFunctions.GetPlayersIdsFromGroup(TargetType.Player, myTeamId);
        // The loop walks backwards by index, and each own-team player needs a querying entity and
        // a base rigidbody to be checked.
        for (int k = playersFromTeam.Count - 1; k >= 0; k--)
        {
            int actorPlayerId = playersFromTeam[k];
            if (playersEntityQuery.HasQueryingEntity(TargetType.Player, actorPlayerId))
            {
                int actorEntityId = playerEntityMap.GetPlayerEntityID(TargetType.Player, actorPlayerId);

                Rigidbody actorRb = playersBaseForES.BaseRigidbody(TargetType.Player, actorEntityId);
                // Unity's bool conversion on a Rigidbody is false for null or destroyed objects,
                // so players without a live base are skipped.
                if(!actorRb) continue;
                for (int j = ids.Count - 1; j >= 0; j--)
                {
                    int affectedPlayerId = ids[j];
                    // Skips players of the own team, leaving only opposing ids.
                    if (playerInfoFunctions.GetPlayerGroupId(TargetType.Player, affectedPlayerId) == myTeamId) continue;
                    if (playersEntityQuery.HasQueryingEntity(TargetType.Player, affectedPlayerId))
                    {
                        int affectedEntityId = playerEntityMap.GetPlayerEntityID(TargetType.Player, affectedPlayerId);
                        Rigidbody affectedRb = playersBaseForES.BaseRigidbody(TargetType.Player, affectedEntityId);

                        if (!affectedRb) continue;

                        // Uses squared distance between world centers of mass. Bases 40 units
                        // apart give 1600, which is under 2500 and counts as near.
                        float diff = (actorRb.worldCenterOfMass - affectedRb.worldCenterOfMass).sqrMagnitude;
                        if (diff < ENEMY_PLAYER_MAX_DISTANCE_SQUARED)
                        {
                            // TryGetValue sets nearEnemies to null when the key is missing, and
                            // that case is handled below. An existing but empty set is reused
                            // instead.
                            if (!_playersNearEnemies.TryGetValue(actorPlayerId, out nearEnemies) || nearEnemies.Count == 0)
                            {
                                if (nearEnemies == null)
                                {
                                    nearEnemies = new HashSet<int>();
                                    _playersNearEnemies.Add(actorPlayerId, nearEnemies);
                                }

                                // Sent only on the transition from empty to occupied. With B at 40
                                // units the event fires and the set becomes {B}; a later C at 30
                                // units just joins the set.
                                RegisterGameEvent(
                                    Wrappers.OWConstants.EVENT_ENEMIES_NEAR,
                                    Wrappers.OWConstants.OPEN_BRACKET,
                                    Wrappers.OWConstants.NEAR_PLAYER_ID,
                                    Wrappers.OWConstants.QUOTE,
                                    playerNames.GetPlayerDisplayName(actorPlayerId),
                                    Wrappers.OWConstants.QUOTE,
                                    Wrappers.OWConstants.COMMA,
                                    Wrappers.OWConstants.ENEMY_ID,
                                    Wrappers.OWConstants.QUOTE,
                                    playerNames.GetPlayerDisplayName(affectedPlayerId),
                                    Wrappers.OWConstants.QUOTE,
                                    Wrappers.OWConstants.COMMA,
                                    Wrappers.OWConstants.TIMESTAMP,
                                    date.MatchmakingTimer().ToString(),
                                    Wrappers.OWConstants.CLOSE_BRACKET);
                            }

                            // HashSet.Add already ignores duplicates, so the Contains check has no
                            // effect on the result.
                            if (!nearEnemies.Contains(affectedPlayerId))
                            {
                                nearEnemies.Add(affectedPlayerId);
                            }
                        }
                        else if (_playersNearEnemies.TryGetValue(actorPlayerId, out nearEnemies))
                        {
                            // Once every enemy has moved out of range the set is empty, so the
                            // next approach fires a fresh event.
                            nearEnemies.Remove(affectedPlayerId);
                        }
                    }
                }
            }
        }

        playersToRemove.Clear();
        playersToIncrement.Clear();
        // Each entry is the time since that id last healed. Crossing SEND_RATE ends the streak.
        foreach (KeyValuePair<int, float> pair in _healedAtTimeList)
        {
            // Adds this tick's delta before comparing, so a streak ends on the tick that crosses
            // 0.5 seconds rather than one tick later.
            float timeSinceHeal = pair.Value + deltaSec;
            if (timeSinceHeal >= SEND_RATE)
            {
                // Ids that are not known Player ids get the no-heal event. Known ones get the ally
                // variant naming them as victim.
                if (!playerInfoFunctions.PlayerIDExists(TargetType.Player, pair.Key))
                {
                    RegisterGameEvent(Wrappers.OWConstants.EVENT_NO_HEAL,
                        Wrappers.OWConstants.OPEN_BRACKET,
                        Wrappers.OWConstants.PLAYER_ID,
                        Wrappers.OWConstants.QUOTE,
                        playerNames.GetPlayerDisplayName(pair.Key),
                        Wrappers.OWConstants.QUOTE,
                        Wrappers.OWConstants.COMMA,
                        Wrappers.OWConstants.TIMESTAMP,
                        date.MatchmakingTimer().ToString(),
                        Wrappers.OWConstants.CLOSE_BRACKET);
                }
                else
                {
                    RegisterGameEvent(Wrappers.OWConstants.EVENT_ALLY_NO_HEAL,
                        Wrappers.OWConstants.OPEN_BRACKET,
                        Wrappers.OWConstants.VICTIM_ID,
                        Wrappers.OWConstants.QUOTE,
                        playerNames.GetPlayerDisplayName(pair.Key),
                        Wrappers.OWConstants.QUOTE,
                        Wrappers.OWConstants.COMMA,
                        Wrappers.OWConstants.TIMESTAMP,
                        date.MatchmakingTimer().ToString(),
                        Wrappers.OWConstants.CLOSE_BRACKET);
                }

                playersToRemove.Add(pair.Key);
            }
        else playersToIncrement.Add(pair.Key);

        }

        // Removals and increments are applied after the foreach, because changing the dictionary
        // during enumeration would throw.
        for (int i = playersToRemove.Count - 1; i >= 0; i--)
        {
            _healedAtTimeList.Remove(playersToRemove[i]);
        }

        for (int i = playersToIncrement.Count - 1; i >= 0; i--)
        {
            // Writes the increased time back for streaks that are still running.
            _healedAtTimeList[playersToIncrement[i]] = _healedAtTimeList[playersToIncrement[i]] + deltaSec;
        }
    }

    /// <summary>
    /// Team modes get both match start and end callbacks, free-for-all only a start callback, and
    /// any other mode type gets none.
    /// </summary>
    void OnGameModeStarted(IGameModeEvents gameMode)
    {
        if (gameMode is TeamGameModeEvents teamMode)
        {
            teamMode.AddOnMatchStartedAction(OnTeamMatchStarted);
            teamMode.AddOnMatchEndedAction(OnTeamMatchEnded);
        }
        else if (gameMode is FreeForAllGameModeEvents freeForAllMode)
        {
            freeForAllMode.AddOnMatchStartedAction(OnFreeForAllMatchStarted);
        }
    }

    /// <summary>
    /// Splits on the sign of delta, and a zero delta does nothing. isMe and isEnemy come from
    /// PlayerIDExists on myPlayerId and attackerId respectively.
    /// </summary>
    protected virtual void HandleOnPlayerHealthChanged(int myPlayerId, int attackerId, int delta, TargetType targetType)
    {
        bool isMe = playerInfoFunctions.PlayerIDExists(TargetType.Player, myPlayerId);
        bool isEnemy = playerInfoFunctions.PlayerIDExists(TargetType.Player, attackerId);

        // Also cleared by RegisterGameEvent before each payload, so this reset does not change
        // what is sent.
        _builder.Length = 0;
        if (delta > 0)
        {
            HandleHealingCase(myPlayerId, attackerId, delta, targetType, isMe, isEnemy);
        }
        else if (delta < 0)
        {
            HandleDamagingCase(myPlayerId, attackerId, delta, isMe, isEnemy);
        }
    }

    /// <summary>
    /// Reads the normalized health of attackerId, not myPlayerId, and keys both the near-death flag
    /// and the damage totals by that id.
    /// </summary>
    protected void HandleDamagingCase(int myPlayerId, int attackerId, int delta, bool isMe, bool isEnemy)
    {
        // The near-death checks below compare this fraction with DEATH_THRESHOLD. A fraction of
        // 0.2 is sent as 20.
        float currentHealthNormalized = playersEntityDB.GetCurrentPlayerFamilyHP(TargetType.Player, attackerId);
        if(isEnemy)
        {
            // Sent once per id until a heal lifts it above the threshold, it dies, or it leaves. A
            // value of exactly 0.25 is not reported.
            if (currentHealthNormalized < DEATH_THRESHOLD && !_playersNearDeath.Contains(attackerId))
            {
                RegisterGameEvent(Wrappers.OWConstants.EVENT_ENEMY_NEAR_DEATH,
                                Wrappers.OWConstants.OPEN_BRACKET,
                                Wrappers.OWConstants.PLAYER_HEALTH_PERCENTAGE,
                                (currentHealthNormalized * 100).ToString(),
                                Wrappers.OWConstants.COMMA,
                                Wrappers.OWConstants.TIMESTAMP,
                                date.MatchmakingTimer().ToString(),
                                Wrappers.OWConstants.CLOSE_BRACKET);
                _playersNearDeath.Add(attackerId);
            }

            // Same lazy creation as the CPU map, so the += always hits an existing inner entry
            // starting at 0.
            if (!_damageDataDictionary.ContainsKey(myPlayerId))
            {
                _damageDataDictionary.Add(myPlayerId, new Dictionary<int, float>());
            }

            if (!_damageDataDictionary[myPlayerId].ContainsKey(attackerId))
            {
                _damageDataDictionary[myPlayerId].Add(attackerId, 0);
            }

            _damageDataDictionary[myPlayerId][attackerId] += delta;
        }
        else
        {
            // The non-enemy branch records damage only when myPlayerId is a known Player id. Other
            // cases can still send a near-death event, except for neutral entities.
            if(isMe)
            {
                if (currentHealthNormalized < DEATH_THRESHOLD && !_playersNearDeath.Contains(attackerId))
                {
                    RegisterGameEvent(Wrappers.OWConstants.EVENT_PLAYER_NEAR_DEATH,
                            Wrappers.OWConstants.OPEN_BRACKET,
                            Wrappers.OWConstants.NEAR_DEATH_PLAYER_ID,
                            Wrappers.OWConstants.QUOTE,
                            playerNames.GetPlayerDisplayName(attackerId),
                            Wrappers.OWConstants.QUOTE,
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.PLAYER_HEALTH_PERCENTAGE,
                            (currentHealthNormalized * 100).ToString(),
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.TIMESTAMP,
                            date.MatchmakingTimer().ToString(),
                            Wrappers.OWConstants.CLOSE_BRACKET);

                    _playersNearDeath.Add(attackerId);
                }

                if (!_damageDataDictionary.ContainsKey(myPlayerId))
                {
                    _damageDataDictionary.Add(myPlayerId, new Dictionary<int, float>());
                }

                if (!_damageDataDictionary[myPlayerId].ContainsKey(attackerId))
                {
                    _damageDataDictionary[myPlayerId].Add(attackerId, 0);
                }

                _damageDataDictionary[myPlayerId][attackerId] += delta;
            }
            else if (currentHealthNormalized < DEATH_THRESHOLD && !_playersNearDeath.Contains(attackerId)
                     && !playerInfoFunctions.IsPlayerANeutralEntity(TargetType.Player, attackerId))
            {
                RegisterGameEvent(Wrappers.OWConstants.EVENT_PLAYER_NEAR_DEATH,
                    Wrappers.OWConstants.OPEN_BRACKET,
                    Wrappers.OWConstants.NEAR_DEATH_PLAYER_ID,
                    Wrappers.OWConstants.QUOTE,
                    playerNames.GetPlayerDisplayName(attackerId),
                    Wrappers.OWConstants.QUOTE,
                    Wrappers.OWConstants.COMMA,
                    Wrappers.OWConstants.PLAYER_HEALTH_PERCENTAGE,
                    (currentHealthNormalized * 100).ToString(),
                    Wrappers.OWConstants.COMMA,
                    Wrappers.OWConstants.TIMESTAMP,
                    date.MatchmakingTimer().ToString(),
                    Wrappers.OWConstants.CLOSE_BRACKET);

                _playersNearDeath.Add(attackerId);
            }

            // Overwrites any earlier entry, so only the latest recorded attacker is kept for
            // myPlayerId. Enemy-branch calls never reach this line.
            _attackingAttackedList[myPlayerId] = attackerId;
        }

        // Fires on every damaging call from an id in the set, with no flag to limit repeats.
        if (_enemyPlayersAttackingBase.Contains(attackerId))
        {
            RegisterGameEvent(Wrappers.OWConstants.EVENT_ACTIVE_BASE_ATTACK,
                                  Wrappers.OWConstants.OPEN_BRACKET,
                                  Wrappers.OWConstants.BASE_DEFENDER_ID,
                                  Wrappers.OWConstants.QUOTE,
                                  playerNames.GetPlayerDisplayName(myPlayerId),
                                  Wrappers.OWConstants.QUOTE,
                                  Wrappers.OWConstants.COMMA,
                                  Wrappers.OWConstants.TIMESTAMP,
                                  date.MatchmakingTimer().ToString(),
                                  Wrappers.OWConstants.CLOSE_BRACKET);
        }

        int damageInflictedBy = -1;
        // Follows the chain: earlier a call stored map[X] = Y. A later call with attackerId X
        // finds Y here and checks whether X is in Y's near-enemies set.
        if (_attackingAttackedList.TryGetValue(attackerId, out damageInflictedBy))
        {
            HashSet<int> playersNearInflictor = null;
            if (_playersNearEnemies.TryGetValue(damageInflictedBy, out playersNearInflictor))
            {
                // When myPlayerId is Y itself no event is sent, so the event goes only to a third
                // player who damages X.
                if (playersNearInflictor.Contains(attackerId) && myPlayerId != damageInflictedBy)
                {
                    RegisterGameEvent(Wrappers.OWConstants.EVENT_ASSISTANCE_TO_ALLIED,
                                    Wrappers.OWConstants.OPEN_BRACKET,
                                    Wrappers.OWConstants.ASSISTING_PLAYER_ID,
                                    Wrappers.OWConstants.QUOTE,
                                    playerNames.GetPlayerDisplayName(myPlayerId),
                                    Wrappers.OWConstants.QUOTE,
                                    Wrappers.OWConstants.COMMA,
                                    Wrappers.OWConstants.ALLY_ID,
                                    Wrappers.OWConstants.QUOTE,
                                    playerNames.GetPlayerDisplayName(damageInflictedBy),
                                    Wrappers.OWConstants.QUOTE,
                                    Wrappers.OWConstants.COMMA,
                                    Wrappers.OWConstants.TIMESTAMP,
                                    date.MatchmakingTimer().ToString(),
                                    Wrappers.OWConstants.CLOSE_BRACKET);
                }
            }
        }
    }

    /// <summary>
    /// Clears the near-death flag once health rises above the threshold. For known Player ids it
    /// starts or extends a heal streak, unless the heal comes from a fusion shield.
    /// </summary>
    void HandleHealingCase(int myPlayerId, int attackerId, int delta, TargetType targetType, bool isMe, bool isEnemy)
    {
        if (_playersNearDeath.Contains(attackerId))
        {
            // Uses a strict >, so a heal that lands exactly on 0.25 keeps the flag.
            if (playersEntityDB.GetCurrentPlayerFamilyHP(TargetType.Player, attackerId) > DEATH_THRESHOLD)
            {
                _playersNearDeath.Remove(attackerId);
            }
        }

        if (isMe || isEnemy)
        {
            if (targetType != TargetType.FusionShield)
            {
                // Only the first heal of a streak sends an event. Later heals just reset the timer
                // to 0, which pushes back the no-heal event.
                if (!_healedAtTimeList.ContainsKey(attackerId))
                {
                    // When myPlayerId is known the event is healed-by-ally with attackerId named,
                    // otherwise heal-to-ally naming myPlayerId. The delta is sent as the health
                    // amount in both cases.
                    if (isMe)
                    {
                        RegisterGameEvent(Wrappers.OWConstants.EVENT_HEALED_BY_ALLY,
                            Wrappers.OWConstants.OPEN_BRACKET,
                            Wrappers.OWConstants.HEALTH,
                            delta.ToString(),
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.PLAYER_ID,
                            Wrappers.OWConstants.QUOTE,
                            playerNames.GetPlayerDisplayName(attackerId),
                            Wrappers.OWConstants.QUOTE,
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.TIMESTAMP,
                            date.MatchmakingTimer().ToString(),
                            Wrappers.OWConstants.CLOSE_BRACKET);
                    }
                    else
                    {
                        RegisterGameEvent(Wrappers.OWConstants.EVENT_HEAL_TO_ALLY,
                            Wrappers.OWConstants.OPEN_BRACKET,
                            Wrappers.OWConstants.HEALTH,
                            delta.ToString(),
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.VICTIM_ID,
                            Wrappers.OWConstants.QUOTE,
                            playerNames.GetPlayerDisplayName(myPlayerId),
                            Wrappers.OWConstants.QUOTE,
                            Wrappers.OWConstants.COMMA,
                            Wrappers.OWConstants.TIMESTAMP,
                            date.MatchmakingTimer().ToString(),
                            Wrappers.OWConstants.CLOSE_BRACKET);
                    }

                    _healedAtTimeList.Add(attackerId, 0);
                }
                else
                {
                    _healedAtTimeList[attackerId] = 0;
                }
            }
        }
    }

    /// <summary>
    /// Drops the departing player's id as a key from the per-player collections, so a later player
    /// reusing the id starts with no flags or totals.
    /// </summary>
    void BattleLeft(PlayerBattleData iPlayerData)
    {
        _enemyPlayersAttackingBase.Remove(iPlayerData.pid);
        _healedAtTimeList.Remove(iPlayerData.pid);
        _playersNearEnemies.Remove(iPlayerData.pid);
        _attackingAttackedList.Remove(iPlayerData.pid);
        _playersNearDeath.Remove(iPlayerData.pid);
        _damageDataDictionary.Remove(iPlayerData.pid);
    }

    /// <summary>
    /// Turns off all later sends and unhooks itself, so the callback runs at most once.
    /// </summary>
    void OnDatabaseClosed()
    {
        _databaseOpened = false;
        owGameEvents.onDatabaseClosed -= OnDatabaseClosed;
    }

    /// <summary>
    /// Start and end callbacks for team matches send only a timestamp.
    /// </summary>
    void OnTeamMatchStarted()
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_TEAM_MATCH_STARTED,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);
    }

    void OnTeamMatchEnded()
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_TEAM_MATCH_ENDED,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);
    }

    void OnFreeForAllMatchStarted()
    {
        RegisterGameEvent(Wrappers.OWConstants.EVENT_FFA_MATCH_STARTED,
            Wrappers.OWConstants.OPEN_BRACKET,
            Wrappers.OWConstants.TIMESTAMP,
            date.MatchmakingTimer().ToString(),
            Wrappers.OWConstants.CLOSE_BRACKET);
    }

    /// <summary>
    /// Concatenates the payload pieces in order with no separators, so callers pass brackets,
    /// quotes and commas as separate pieces. It then sends the name and text to the native trigger.
    /// </summary>
    void RegisterGameEvent(string eventName, params string[] data)
    {
        // When the database has closed, the event and its payload are dropped without building
        // anything.
        if (_databaseOpened)
        {
            _builder.Length = 0;
            for (int i = 0; i < data.Length; i++)
            {
                _builder.Append(data[i]);
            }

            OwGameEventsDllWrapper.OwGameEvent gameEvent = new OwGameEventsDllWrapper.OwGameEvent();
            // Name and payload are converted to native strings before being stored on the event
            // struct.
            gameEvent.SetName(OWStringUtility.ToNative(eventName));
            gameEvent.SetData(OWStringUtility.ToNative(_builder.ToString()));
            // The struct is passed by ref together with the connection handle, which must still be
            // valid at this point.
            OwGameEventsDllWrapper.owgame_events_trigger_event(owGameEvents.GetHandle(), ref gameEvent);
        }
    }
}
