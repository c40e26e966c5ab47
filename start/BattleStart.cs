// The start: plays the part of the game's context (binding, injection, teardown), of the engine's
// scene (the nano beam's prefab) and of the game's server (a battle script, one command a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Fabric;
using Simulation;
using Svelto.IoC;
using UnityEngine;

/// <summary>
/// Owns the shared game objects for one run and binds them into the container for the collector. It
/// builds the beam's scene objects, then reads the battle script, turning each command into a call
/// on those objects. After each frame and beam command it prints what the beam shows.
/// </summary>
class BattleStart
{
    readonly Container _container = new Container();
    readonly PlayersExposedFunctionsToESFs _players = new PlayersExposedFunctionsToESFs();
    readonly PlayerNamesContainer _names = new PlayerNamesContainer();
    readonly PlayersEntityDataBase _entityDataBase = new PlayersEntityDataBase();
    readonly PlayerDamageObserver _damageObserver = new PlayerDamageObserver();
    readonly CubesLibrary _cubes = new CubesLibrary();
    readonly NetworkGameServer _server = new NetworkGameServer();
    readonly PlayersBaseShieldForES _baseShields = new PlayersBaseShieldForES();
    readonly GameModeObserver _gameModeObserver = new GameModeObserver();
    readonly GameEndObserver _gameEndObserver = new GameEndObserver();
    readonly PlayerLeftBattleObserver _leftObserver = new PlayerLeftBattleObserver();
    readonly PlayerEntityMap _entityMap = new PlayerEntityMap();
    readonly PlayersBaseForES _bases = new PlayersBaseForES();
    /// <summary>
    /// Built on _entityMap in the constructor, so robots added through the map are seen by this
    /// query.
    /// </summary>
    readonly PlayersEntityQuery _entityQuery;
    readonly OWDatabaseConnection _database;
    internal readonly OWRunTimeDataCollector collector;
    /// <summary>
    /// Null until the first "mode" command; "match" throws FormatException before then.
    /// </summary>
    IGameModeEvents _gameMode;
    /// <summary>
    /// Pre-incremented in Robot, so the first robot gets entity id 1 and no id repeats within a
    /// run.
    /// </summary>
    int _lastEntityId;

    internal readonly AudioManager audioManager = new AudioManager();
    internal readonly EventManager eventManager;
    internal readonly NanoBeamGfxController weapon;
    internal readonly NanoBeamData nanoBeamData;
    /// <summary>
    /// Kept in the order of the names below, which fixes the indices the weapon's fields are read
    /// from.
    /// </summary>
    readonly GameObject[] _impactEffects;
    readonly GameObject _muzzleFlash, _muzzleFlashAttack;

    /// <summary>
    /// A game mode that the collector does not handle.
    /// </summary>
    class OtherGameModeEvents : IGameModeEvents
    {
        public void MatchStarted() { }
        public void MatchEnded() { }
    }

    internal BattleStart()
    {
        Engine.LoadScene();
        _entityQuery = new PlayersEntityQuery(_entityMap);
        // Building the connection creates its native handle at once, for the game's id.
        _database = new OWDatabaseConnection();
        // Every object is bound before the Inject calls. This includes Date_ServerShared, whose
        // battle start time is read from Time.time when it is built here.
        _container.Bind(_players);
        _container.Bind(_names);
        _container.Bind(_entityDataBase);
        _container.Bind(_damageObserver);
        _container.Bind(_cubes);
        _container.Bind(_server);
        _container.Bind(_baseShields);
        _container.Bind(_gameModeObserver);
        _container.Bind(_gameEndObserver);
        _container.Bind(_leftObserver);
        _container.Bind(_entityMap);
        _container.Bind(_bases);
        _container.Bind(_entityQuery);
        _container.Bind(new Date_ServerShared());
        _container.Bind(_database);
        _container.Bind(audioManager);
        // The collector is injected from the same instances that Execute later drives, so the
        // script's calls reach it.
        collector = _container.Inject(new OWRunTimeDataCollector());
        collector.SetBattleLeftObserver(new BattleLeftEventObserver());

        // The camera sits one unit up and three back from the origin.
        new GameObject("MainCamera").AddComponent<Camera>().transform.position = new Vector3(0f, 1f, -3f);
        eventManager = new GameObject("Fabric").AddComponent<EventManager>();
        weapon = new GameObject("NanoWeapon").AddComponent<NanoBeamGfxController>();
        // The beam transform is a child of the laser object, so activating or scaling the laser
        // carries the beam with it.
        weapon.NormalBeam = Loaded<NanoBeamLaserGfx>("NormalBeam", laser => laser.beam = Child("LaserBeam", laser.transform));
        weapon.AttackingBeam = Loaded<NanoBeamGfx>("AttackingBeam", attack =>
        {
            attack.beam = Child("AttackBeam", attack.transform);
            // This renderer's first material starts with a texture scale y of 0.5; Shown finds the
            // same renderer and reads its offset and scales back.
            attack.beam.gameObject.AddComponent<MeshRenderer>().materials[0].mainTextureScale = new Vector2(1f, 0.5f);
        });
        // Each effect starts inactive; Shown lists only those that have since become active, with
        // their positions.
        _impactEffects = new[] { "HealingEffect", "AttackingEffect", "ProtoniumEffect", "DustImpactEffect", "HitSelfEffect", "FusionShieldEffect" }.Select(Effect).ToArray();
        weapon.HealingEffect = _impactEffects[0];
        weapon.AttackingEffect = _impactEffects[1];
        weapon.ProtoniumEffect = _impactEffects[2];
        weapon.DustImpactEffect = _impactEffects[3];
        weapon.HitSelfEffect = _impactEffects[4];
        weapon.FusionShieldEffect = _impactEffects[5];
        // Also kept in fields so Shown can test whether each flash is active.
        weapon.MuzzleFlash = _muzzleFlash = Effect("MuzzleFlash");
        weapon.MuzzleFlashAttack = _muzzleFlashAttack = Effect("MuzzleFlashAttack");
        weapon.Effects = new BeamEffects();
        weapon.MaxRange = 100f;
        // The respawn effect is set and the data injected while the object is still inactive, so
        // both are in place before its scripts wake.
        nanoBeamData = Loaded<NanoBeamData>("NanoBeamData", data =>
        {
            data.RespawnEffectPrefab = Effect("RespawnEffect");
            _container.Inject(data);
        });
        Engine.RunFrame(0f);
    }

    /// <summary>
    /// A script on an object that is created inactive and activated once its fields are set.
    /// </summary>
    static T Loaded<T>(string name, Action<T> setFields) where T : MonoBehaviour, new()
    {
        GameObject gameObject = new GameObject(name);
        // Deactivating before AddComponent holds back the script's Awake and OnEnable until
        // SetActive(true), so setFields runs first.
        gameObject.SetActive(false);
        T script = gameObject.AddComponent<T>();
        setFields(script);
        gameObject.SetActive(true);
        return script;
    }

    static Transform Child(string name, Transform parent)
    {
        Transform child = new GameObject(name).transform;
        // Assigning parent keeps the child's world position, here the origin.
        child.parent = parent;
        return child;
    }

    static GameObject Effect(string name)
    {
        GameObject effect = new GameObject(name);
        effect.AddComponent<ParticleSystem>();
        effect.SetActive(false);
        return effect;
    }

    static int Main(string[] args)
    {
        // Exit codes: 2 for wrong usage, 1 if any script line could not be read, 0 otherwise.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run -- <battle script>");
            return 2;
        }
        return new BattleStart().Run(File.ReadAllLines(args[0])) ? 0 : 1;
    }

    /// <summary>
    /// Runs each line of the script, then tears the framework down. False if a line couldn't be read.
    /// </summary>
    internal bool Run(IEnumerable<string> lines)
    {
        bool allRead = true;
        int number = 0;
        foreach (string line in lines)
        {
            number++;
            // Text after the first '#' is ignored, so "frame 0.1 3 # wait" runs as "frame 0.1 3".
            // Blank lines are skipped but still counted, so a reported number is the file's line.
            string command = line.Split('#')[0].Trim();
            if (command.Length == 0) continue;
            try
            {
                // Null separators split on any whitespace, and RemoveEmptyEntries drops the gaps
                // that runs of spaces leave.
                Execute(command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            {
                Console.Error.WriteLine("line " + number + ": can't read \"" + command + "\"");
                allRead = false;
            }
        }
        // The container is destroyed after the last line, even when some lines failed.
        _container.Destroy();
        return allRead;
    }

    void Execute(string[] words)
    {
        switch (words[0])
        {
            case "join":
                // join <id> <team> <fullHealth> <name> [player|bot|neutral], with player as the
                // default. The kind is checked before anything is added, so a bad kind adds
                // nothing.
                string kind = words.Length > 5 ? words[5] : "player";
                if (kind != "player" && kind != "bot" && kind != "neutral") throw new FormatException();
                _players.AddPlayer(Int(words[1]), Int(words[2]), kind == "bot", kind == "neutral");
                _entityDataBase.AddPlayer(Int(words[1]), Int(words[3]));
                _names.AddPlayerName(Int(words[1]), words[4]);
                break;
            case "me":
                _players.SetPlayersControllerId(Int(words[1]));
                break;
            case "robot":
                // robot <id> <x> <y> <z> makes the robot on first use, then moves its base.
                Robot(Int(words[1])).transform.position = new Vector3(Float(words[2]), Float(words[3]), Float(words[4]));
                break;
            case "cube":
                _cubes.AddCube(Int(words[1]), Int(words[2]));
                break;
            case "mode":
                // Each mode command makes a fresh instance, replaces the current mode and notifies
                // subscribers.
                _gameMode = words[1] switch
                {
                    "team" => new TeamGameModeEvents(),
                    "ffa" => new FreeForAllGameModeEvents(),
                    "other" => new OtherGameModeEvents(),
                    _ => throw new FormatException()
                };
                _gameModeObserver.Notify(_gameMode);
                break;
            case "match":
                if (_gameMode == null) throw new FormatException();
                // match start|end goes to the current mode; ending a free-for-all does nothing.
                if (Word(words[1], "start", "end")) _gameMode.MatchStarted();
                else _gameMode.MatchEnded();
                break;
            case "health":
                // health <source> <target> <delta> [shield]; the target's health is clamped, and a
                // fifth word other than "shield" is rejected.
                _entityDataBase.ChangeHealth(Int(words[1]), Int(words[2]), Int(words[3]),
                    words.Length == 4 ? TargetType.Player : words[4] == "shield" ? TargetType.FusionShield : throw new FormatException());
                break;
            case "destroyed":
                // destroyed <attacker> <victim> <cube types...>; with no cube words the list is
                // empty. Killed is always false here and below.
                _damageObserver.EntityDamaged(Int(words[1]), Int(words[2]), Cubes(words, 3), false);
                break;
            case "destroyedme":
                _damageObserver.PlayerDamaged(Int(words[1]), Cubes(words, 2), false);
                break;
            case "death":
                _server.PlayerDied(Int(words[1]), Int(words[2]));
                break;
            case "shield":
                // shield destroyed|restored <player>: the state word comes before the id.
                _baseShields.ShieldChanged(Int(words[2]), Word(words[1], "destroyed", "restored"));
                break;
            case "left":
                _leftObserver.Notify(new PlayerBattleData { pid = Int(words[1]) });
                break;
            case "end":
                // end won|lost notifies true or false.
                _gameEndObserver.Notify(Word(words[1], "won", "lost"));
                break;
            case "close":
                _database.Close();
                break;
            case "frame":
                float seconds = Float(words[1]);
                // frame <seconds> [count] advances the engine and then the collector by the same
                // time for each frame, and prints once afterwards. A count of 0 or less runs no
                // frame but still prints.
                int count = words.Length > 2 ? Int(words[2]) : 1;
                for (int i = 0; i < count; i++)
                {
                    Engine.RunFrame(seconds);
                    collector.Tick(seconds);
                }
                Console.WriteLine(Shown());
                break;
            case "beam":
                Beam(words);
                Console.WriteLine(Shown());
                break;
            default:
                throw new FormatException();
        }
    }

    void Beam(string[] words)
    {
        switch (words[1])
        {
            case "start":
            case "update":
                // beam start|update <target> <x> <y> <z> <value>: forward points from the weapon
                // to the hit point.
                HitResult hit = Hit(words[2]);
                Vector3 point = new Vector3(Float(words[3]), Float(words[4]), Float(words[5]));
                Vector3 forward = point - weapon.transform.position;
                if (words[1] == "start") weapon.StartBeam(point, Float(words[6]), hit, forward);
                else weapon.UpdateBeam(point, Float(words[6]), hit, forward);
                break;
            case "stop":
                weapon.StopBeam();
                break;
            case "deactivate":
                weapon.Deactivate();
                break;
            default:
                throw new FormatException();
        }
    }

    static HitResult Hit(string target)
    {
        switch (target)
        {
            case "enemy": return new HitResult { IsEnemy = true };
            // Hitting an enemy's shield sets both the enemy and shield flags.
            case "enemyshield": return new HitResult { IsEnemy = true, IsFusionShield = true, TargetType = TargetType.FusionShield };
            case "ally": return new HitResult { IsAlly = true };
            case "self": return new HitResult { IsSelf = true };
            case "dust": return new HitResult { IsDust = true };
            // A plain shield counts as dust, not as an enemy.
            case "shield": return new HitResult { IsDust = true, IsFusionShield = true, TargetType = TargetType.FusionShield };
            case "base": return new HitResult { IsEnemy = true, TargetType = TargetType.TeamBase };
            case "tower": return new HitResult { IsAlly = true, TargetType = TargetType.FusionTower };
            // Every flag is false, and TargetType keeps its default, Player.
            case "none": return new HitResult();
            default: throw new FormatException();
        }
    }

    /// <summary>
    /// The player's robot: its entity and base rigidbody, made on first use.
    /// </summary>
    Rigidbody Robot(int playerId)
    {
        // Only a player without a robot gets a new entity id and a new base rigidbody.
        if (!_entityQuery.HasQueryingEntity(TargetType.Player, playerId))
        {
            _entityMap.AddPlayerEntity(playerId, ++_lastEntityId);
            _bases.AddBaseRigidbody(_lastEntityId, new GameObject("Robot" + playerId).AddComponent<Rigidbody>());
        }
        // The lookup follows creation, so the rigidbody is found even on first use.
        return _bases.BaseRigidbody(TargetType.Player, _entityMap.GetPlayerEntityID(TargetType.Player, playerId));
    }

    static List<InstantiatedCube> Cubes(string[] words, int first)
    {
        // Each remaining word is one cube type; "destroyed 1 2 5 5" gives two cubes of type 5.
        return words.Skip(first).Select(cubeType => new InstantiatedCube(Int(cubeType))).ToList();
    }

    /// <summary>
    /// What the engine would show of the beam: each beam on or off with its length, the attack
    /// beam's texture offset and scales (main, bump, highlights), the impact effect and the muzzle flash.
    /// </summary>
    string Shown()
    {
        // The first MeshRenderer under the attack beam is the one added in the constructor.
        Material material = weapon.AttackingBeam.beam.GetComponentInChildren<MeshRenderer>().materials[0];
        string effects = string.Join(",", _impactEffects.Where(e => e.activeSelf).Select(e => e.name + " " + e.transform.position));
        // With both flashes active this reads "laserattack".
        string flashes = (_muzzleFlash.activeSelf ? "laser" : "") + (_muzzleFlashAttack.activeSelf ? "attack" : "");
        // Invariant culture prints a dot as the decimal mark; "0.##" keeps at most two places, so
        // 2.456 shows as 2.46 and 3 as 3.
        return string.Format(CultureInfo.InvariantCulture,
            "engine laser {0} {1:0.##} | attack {2} {3:0.##} offset {4:0.##} scale {5:0.##} {6:0.##} {7:0.##} | effect {8} | flash {9}",
            OnOff(weapon.NormalBeam.gameObject), weapon.NormalBeam.transform.localScale.z,
            OnOff(weapon.AttackingBeam.gameObject), weapon.AttackingBeam.transform.localScale.z,
            material.mainTextureOffset.y, material.mainTextureScale.y,
            material.GetTextureScale("_BumpMap").y, material.GetTextureScale("_HighLights").y,
            effects.Length > 0 ? effects : "none", flashes.Length > 0 ? flashes : "none");
    }

    static string OnOff(GameObject gameObject)
    {
        return gameObject.activeSelf ? "on" : "off";
    }

    /// <summary>
    /// Comparison is exact and case-sensitive; any other word throws FormatException.
    /// </summary>
    static bool Word(string word, string yes, string no)
    {
        if (word == yes) return true;
        if (word == no) return false;
        throw new FormatException();
    }

    static int Int(string text)
    {
        // Invariant culture fixes the number format whatever the machine's locale.
        return int.Parse(text, CultureInfo.InvariantCulture);
    }

    static float Float(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
