/*
 * Feeds text commands through Script's Play and Events helpers and compares the game-event lines
 * the Overwolf stub writes, each an event name and its JSON data, for match, death, shield,
 * damage, heal, near-death and proximity events.
 */
using Xunit;
using static Script;

public class CollectorTests
{
    const string Ann = "join 1 1 100 Ann", Bob = "join 2 2 100 Bob";

    [Fact]
    public void EventsAreSentUntilOverwolfClosesTheDatabase()
    {
        BattleStart start = new BattleStart();
        // Only the first death is written: after "close" the death 2 1 sends nothing and the
        // collector shows its database closed; no frame ran, so the timestamp is 0.
        Assert.Equal(new[] { "player_death {\"killer\":\"Ann\",\"victim\":\"Bob\",\"timestamp\":0}" },
            Play(start, Ann, Bob, "death 1 2", "close", "death 2 1"));
        Assert.False(start.collector._databaseOpened);
    }

    [Fact]
    public void TeamModeReportsStartAndEndFreeForAllOnlyStartOtherModesNeither()
    {
        // Engine lines fold into "frame". Timestamps go from 0 to 2 across "frame 1 2"; mode other
        // sends nothing on match start or end, yet "end won" and "end lost" still give victory and
        // defeat.
        Assert.Equal(new[]
            {
                "team_match_started {\"timestamp\":0}", "frame", "team_match_ended {\"timestamp\":2}",
                "ffa_match_started {\"timestamp\":2}", "victory {\"timestamp\":2}", "defeat {\"timestamp\":2}"
            },
            Play("mode team", "match start", "frame 1 2", "match end", "mode ffa", "match start", "match end",
                "mode other", "match start", "match end", "end won", "end lost").ConvertAll(l => l.StartsWith("engine") ? "frame" : l));
    }

    [Fact]
    public void DeathsAndBaseShieldsNameThePlayers()
    {
        // Zoë arrives whole only because the name reached the stub as UTF-8 bytes, one per char; a
        // lone ë would decode as a replacement character.
        Assert.Equal(new[]
            {
                "player_death {\"killer\":\"Ann\",\"victim\":\"Zoë\"}",
                "shield_destroyed {\"destroyedShieldOwner\":\"Zoë\"}",
                "shield_restored {\"restoredShieldOwner\":\"Zoë\"}"
            },
            Events(Ann, "join 2 2 100 Zoë", "death 1 2", "shield destroyed 2", "shield restored 2"));
    }

    [Fact]
    public void DamageIsSummedAndSentOnceASecondBesideTheCpuDamage()
    {
        // The -30 and -20 arrive summed as -50; with cube 7 at 40, "destroyed 2 1 7 7" gives 80
        // and "destroyedme 1 7" gives 40.
        Assert.Equal(new[]
            {
                "frame", "give_damage {\"damage\":-50,\"victim\":\"Ann\"}", "give_cpu_damage {\"cpuDamage\":80,\"victim\":\"Ann\"}", "frame",
                "take_damage {\"damage\":-10,\"player\":\"Bot\"}", "take_cpu_damage {\"cpuDamage\":40,\"player\":\"Bot\"}", "frame"
            },
            Events(Ann, Bob, "join 3 2 100 Bot bot", "me 3", "cube 7 40",
                "health 1 2 -30", "health 1 2 -20", "destroyed 2 1 7 7", "frame 0.5", "frame 0.5",
                "health 1 3 -10", "destroyedme 1 7", "frame 1"));
    }

    [Fact]
    public void NearDeathIsReportedOnceUntilAHealLiftsItAboveAQuarterButNotForNeutrals()
    {
        // Bob out of 100: -80 leaves 20, reported; -1 leaves 19, silent; +10 lifts him to 29,
        // above a quarter, which rearms it; -9 brings back 20, reported anew. The neutral Crab at
        // 10 sends nothing.
        Assert.Equal(new[]
            {
                "enemy_near_death {\"healthPercentage\":20}", "healed_by_ally {\"health\":10,\"player\":\"Bob\"}",
                "enemy_near_death {\"healthPercentage\":20}", "player_near_death {\"nearDeathPlayer\":\"Bot\",\"healthPercentage\":10}"
            },
            Events(Ann, Bob, "join 3 2 100 Bot bot", "join 4 3 100 Crab neutral",
                "health 1 2 -80", "health 1 2 -1", "health 1 2 10", "health 1 2 -9",
                "health 1 3 -90", "health 3 4 -90"));
    }

    [Fact]
    public void AHealStreakIsReportedAtItsFirstHealAndHalfASecondAfterItsLast()
    {
        // The second heal, 0.3 s into the streak, adds no line; ally_no_heal comes by the frame
        // 0.6 s after it. The heal marked shield writes nothing itself.
        Assert.Equal(new[]
            {
                "healed_by_ally {\"health\":20,\"player\":\"Bob\"}", "frame", "frame", "ally_no_heal {\"victim\":\"Bob\"}", "frame",
                "heal_to_ally {\"health\":5,\"victim\":\"Bot\"}", "healed_by_ally {\"health\":5,\"player\":\"Bot\"}",
                "ally_no_heal {\"victim\":\"Ann\"}", "no_heal {\"player\":\"Bot\"}", "frame"
            },
            Events(Ann, "join 2 1 100 Bob", "join 3 1 100 Bot bot",
                "health 1 2 20", "frame 0.3", "health 1 2 10", "frame 0.3", "frame 0.3",
                "health 3 1 5", "health 2 3 5", "health 1 2 5 shield", "frame 0.5"));
    }

    [Fact]
    public void EnemiesNearATeammateAreReportedOnceAndHisAllyIsAssisted()
    {
        // Zoë at 55 is 45 from Bot at 10 and reported, at 100 or 200 not; staying near for two
        // frames gives one report, leaving and returning another.
        Assert.Equal(new[]
            {
                "frame", "enemies_near {\"nearPlayer\":\"Bot\",\"enemy\":\"Zoë\"}", "frame", "frame", "frame",
                "enemies_near {\"nearPlayer\":\"Bot\",\"enemy\":\"Zoë\"}", "frame",
                "assistance_to_ally {\"assistingPlayer\":\"Ann\",\"ally\":\"Bot\"}"
            },
            Events(Ann, "join 2 1 100 Bot bot", "join 3 2 100 Zoë", "me 1",
                "robot 1 0 0 0", "robot 2 10 0 0", "robot 3 100 0 0", "frame 0.1",
                "robot 3 55 0 0", "frame 0.1", "frame 0.1", "robot 3 200 0 0", "frame 0.1", "robot 3 55 0 0", "frame 0.1",
                "health 3 2 -10", "health 1 3 -10"));
    }

    [Fact]
    public void APlayerWhoLeavesIsForgottenAndAZeroChangeSendsNothing()
    {
        // After "left 2" the 19 is reported though 20 already was, so Bob's once-only state went
        // with him; a change of 0 writes nothing.
        Assert.Equal(new[] { "enemy_near_death {\"healthPercentage\":20}", "enemy_near_death {\"healthPercentage\":19}" },
            Events(Ann, Bob, "health 1 2 -80", "left 2", "health 1 2 -1", "health 1 2 0"));
    }

    [Fact]
    public void TeammatesAreNotEnemiesNearEachOther()
    {
        Assert.Equal(new[] { "frame" }, Events(Ann, "join 2 1 100 Bob", "me 1", "robot 1 0 0 0", "robot 2 1 0 0", "frame 0.1"));
    }

    [Fact]
    public void ADeathClearsTheNearDeathStateOfTheDeadNotOfTheKiller()
    {
        // After "death 2 3" Cid at 9 is reported again, but Bob, the killer, dropping to 19 is
        // not.
        Assert.Equal(new[]
            {
                "enemy_near_death {\"healthPercentage\":20}", "enemy_near_death {\"healthPercentage\":10}",
                "player_death {\"killer\":\"Bob\",\"victim\":\"Cid\"}", "enemy_near_death {\"healthPercentage\":9}"
            },
            Events(Ann, Bob, "join 3 2 100 Cid", "health 1 2 -80", "health 1 3 -90", "death 2 3", "health 1 2 -1", "health 1 3 -1"));
    }
}
