/*
 * Holds what Overwolf event reports are built from, plus a text conversion for the native library.
 * Event names identify each kind of report. The bracket, quote and comma pieces and the key
 * prefixes are concatenated with values to give each report's data. ToNative turns a .NET string
 * into one whose chars are the text's UTF-8 bytes, so a non-ASCII character becomes several chars.
 */
using System.Text;

namespace Wrappers
{
    /// <summary>
    /// The game's id and event names for Overwolf, and the pieces that make each event's data one
    /// JSON object, for example {"killer":"Ann","victim":"Bob","timestamp":3}.
    /// </summary>
    public static class OWConstants
    {
        /// <summary>
        /// Passed to owgame_events_create when a database connection is built.
        /// </summary>
        public const int GAME_ID = 7710;

        public const string EVENT_PLAYER_DEATH = "player_death";
        public const string EVENT_SHIELD_DESTROYED = "shield_destroyed";
        public const string EVENT_SHIELD_RESTORED = "shield_restored";
        public const string EVENT_VICTORY = "victory";
        public const string EVENT_DEFEAT = "defeat";
        public const string EVENT_GIVE_DAMAGE = "give_damage";
        public const string EVENT_TAKE_DAMAGE = "take_damage";
        public const string EVENT_GIVE_CPU_DAMAGE = "give_cpu_damage";
        public const string EVENT_TAKE_CPU_DAMAGE = "take_cpu_damage";
        public const string EVENT_ENEMIES_NEAR = "enemies_near";
        public const string EVENT_NO_HEAL = "no_heal";
        public const string EVENT_ALLY_NO_HEAL = "ally_no_heal";
        public const string EVENT_ENEMY_NEAR_DEATH = "enemy_near_death";
        public const string EVENT_PLAYER_NEAR_DEATH = "player_near_death";
        public const string EVENT_ACTIVE_BASE_ATTACK = "active_base_attack";
        public const string EVENT_ASSISTANCE_TO_ALLIED = "assistance_to_ally";
        public const string EVENT_HEALED_BY_ALLY = "healed_by_ally";
        public const string EVENT_HEAL_TO_ALLY = "heal_to_ally";
        public const string EVENT_TEAM_MATCH_STARTED = "team_match_started";
        public const string EVENT_TEAM_MATCH_ENDED = "team_match_ended";
        public const string EVENT_FFA_MATCH_STARTED = "ffa_match_started";

        /// <summary>
        /// Together these frame the object: OPEN_BRACKET, then key-value pairs separated by COMMA,
        /// then CLOSE_BRACKET.
        /// </summary>
        public const string OPEN_BRACKET = "{";
        public const string CLOSE_BRACKET = "}";
        public const string QUOTE = "\"";
        public const string COMMA = ",";

        /// <summary>
        /// Each key already holds its quotes and its colon, so the value follows directly; a string
        /// value still needs QUOTE on both sides, as the names in the summary's example have.
        /// </summary>
        public const string KILLER_ID = "\"killer\":";
        public const string VICTIM_ID = "\"victim\":";
        public const string PLAYER_ID = "\"player\":";
        public const string TIMESTAMP = "\"timestamp\":";
        public const string DAMAGE = "\"damage\":";
        public const string CPU_DAMAGE = "\"cpuDamage\":";
        public const string HEALTH = "\"health\":";
        public const string PLAYER_HEALTH_PERCENTAGE = "\"healthPercentage\":";
        public const string NEAR_DEATH_PLAYER_ID = "\"nearDeathPlayer\":";
        public const string NEAR_PLAYER_ID = "\"nearPlayer\":";
        public const string ENEMY_ID = "\"enemy\":";
        public const string ALLY_ID = "\"ally\":";
        public const string ASSISTING_PLAYER_ID = "\"assistingPlayer\":";
        public const string BASE_DEFENDER_ID = "\"baseDefender\":";
        public const string DESTROYED_SHIELD_ID = "\"destroyedShieldOwner\":";
        public const string RESTORED_SHIELD_ID = "\"restoredShieldOwner\":";
    }
}

public static class OWStringUtility
{
    /// <summary>
    /// The text as the native DLL reads it: one char for each of its UTF-8 bytes.
    /// </summary>
    public static string ToNative(string text)
    {
        StringBuilder native = new StringBuilder();
        // For example "é" is the two UTF-8 bytes 0xC3 0xA9, which become the chars U+00C3 and
        // U+00A9; ASCII text comes back unchanged.
        foreach (byte b in Encoding.UTF8.GetBytes(text))
        {
            // A byte cast to char keeps its numeric value, so every char produced here is below
            // 256.
            native.Append((char)b);
        }
        return native.ToString();
    }
}
