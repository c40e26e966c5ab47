/*
 * Drives the nano beam with "beam" commands and frames and checks what it writes: "fabric" lines
 * for sounds played and stopped, and "engine" lines giving the laser and attack beams (on or off,
 * length, texture offset and scale), the impact effect with its position, and the flash.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Script;

public class NanoBeamTests
{
    [Fact]
    public void AStartedBeamGrowsWithItsSoundsAndMuzzleFlashThenShowsTheImpact()
    {
        // The attack beam grows from 1 toward 50 over frames, its scale half its length (35.65
        // gives 17.82), and the attacking effect shows only once it is full; 50 is 2.5 times the
        // effect's z of 20.
        Assert.Equal(new[]
            {
                "fabric PlaySound Play_nano_disruptor_start on NanoWeapon",
                "fabric PlaySound Play_nano_disruptor_loop on NanoWeapon",
                "engine laser off 1 | attack on 1 offset 0 scale 0.5 1 1 | effect none | flash attack",
                "engine laser off 1 | attack on 35.65 offset 0 scale 17.82 17.82 17.82 | effect none | flash attack",
                "engine laser off 1 | attack on 50 offset 0.02 scale 25 25 25 | effect AttackingEffect (0, 0, 20) | flash attack"
            },
            Play("beam start enemy 0 0 20 20", "frame 0.01", "frame 0.05"));
        // Against a shielded enemy the second sound is the electroplate loop in place of the
        // disruptor loop.
        Assert.Equal("fabric PlaySound Play_nano_hit_electroplate_loop on NanoWeapon", Play("beam start enemyshield 0 0 20 20")[1]);
        // The laser is on from the start and reaches 25, 2.5 times the effect's z of 10, after one
        // frame; its loop sound comes before its start sound, and the ground hit sound plays on
        // the dust effect as it appears.
        Assert.Equal(new[]
            {
                "fabric PlaySound Play_nano_laser_loop on NanoWeapon",
                "fabric PlaySound Play_nano_laser_start on NanoWeapon",
                "engine laser on 1 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash laser",
                "fabric PlaySound Play_nano_hit_ground on DustImpactEffect",
                "engine laser on 25 | attack off 1 offset 0 scale 0.5 1 1 | effect DustImpactEffect (0, 0, 10) | flash laser"
            },
            Play("beam start dust 0 0 10 10", "frame 0.05"));
    }

    [Fact]
    public void UpdatesFollowTheRangeSwapTheBeamsOnAndOffAnEnemyAndMoveTheImpactEffect()
    {
        List<string> shown = Play("beam start dust 0 0 10 10", "frame 0.05", "beam update self 0 0 8 8", "beam update shield 0 0 8 8",
            "beam update none 0 0 8 8", "beam update dust 0 0 20 20", "beam update enemy 0 0 20 20", "frame 0.05",
            "beam update base 0 0 20 20", "beam update none 0 0 20 20");
        // Skip(2) drops the start and first frame lines. Each update writes at once: the laser
        // follows the range (8 gives 20, 20 gives 50) and the effect swaps; an enemy starts the
        // attack beam at 1 and turns the laser off only after the next frame; going back to no
        // target brings the laser on and leaves the attack at 50.
        Assert.Equal(new[]
            {
                "engine laser on 20 | attack off 1 offset 0 scale 0.5 1 1 | effect HitSelfEffect (0, 0, 8) | flash laser",
                "engine laser on 20 | attack off 1 offset 0 scale 0.5 1 1 | effect FusionShieldEffect (0, 0, 8) | flash laser",
                "engine laser on 20 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash laser",
                "engine laser on 50 | attack off 1 offset 0 scale 0.5 1 1 | effect DustImpactEffect (0, 0, 20) | flash laser",
                "engine laser on 50 | attack on 1 offset 0 scale 0.5 1 1 | effect DustImpactEffect (0, 0, 20) | flash attack",
                "engine laser off 50 | attack on 50 offset 0.02 scale 25 25 25 | effect AttackingEffect (0, 0, 20) | flash attack",
                "engine laser off 50 | attack on 50 offset 0.02 scale 25 25 25 | effect ProtoniumEffect (0, 0, 20) | flash attack",
                "engine laser on 50 | attack on 50 offset 0.02 scale 25 25 25 | effect none | flash laser"
            },
            shown.Where(line => line.StartsWith("engine")).Skip(2));
        // Past the three start sounds, each effect swap stops the old effect's hit sound before
        // playing the new one's, and none plays nothing. Leaving the enemy plays the disruptor
        // end, stops both disruptor loops, then starts the laser loop without its start sound;
        // "(not playing)" marks a stop of a sound that was off.
        Assert.Equal(new[]
            {
                "StopSound Play_nano_hit_ground on DustImpactEffect", "PlaySound Play_nano_hit_ground on HitSelfEffect",
                "StopSound Play_nano_hit_ground on HitSelfEffect", "PlaySound Play_nano_hit_fusion_shield on FusionShieldEffect",
                "StopSound Play_nano_hit_fusion_shield on FusionShieldEffect", "PlaySound Play_nano_hit_ground on DustImpactEffect",
                "PlaySound Play_nano_disruptor_start on NanoWeapon", "PlaySound Play_nano_disruptor_loop on NanoWeapon",
                "StopSound Play_nano_laser_loop on NanoWeapon", "StopSound Play_nano_hit_ground on DustImpactEffect",
                "PlaySound Play_nano_disruptor_end on NanoWeapon", "StopSound Play_nano_hit_electroplate_loop on NanoWeapon (not playing)",
                "StopSound Play_nano_disruptor_loop on NanoWeapon", "PlaySound Play_nano_laser_loop on NanoWeapon"
            },
            shown.Where(line => line.StartsWith("fabric")).Skip(3).Select(line => line.Substring("fabric ".Length)));
        // Swapping back to the laser while it still shrinks from a stop keeps it on.
        Assert.Equal("engine laser on 25 | attack off 0 offset 0.05 scale 0 0 0 | effect DustImpactEffect (0, 0, 10) | flash laser",
            Play("beam start dust 0 0 10 10", "frame 0.05", "beam update enemy 0 0 10 10", "beam stop", "beam start enemy 0 0 10 10",
                "beam update dust 0 0 10 10", "frame 0.15").Last());
    }

    [Fact]
    public void TheAttackBeamTextureScrollsWithTimeAndScalesWithItsLength()
    {
        // Skip(3) drops the start lines. The offsets 0.17, 0.83 and 0.17 fit a third of the
        // seconds since the attack began, wrapped at 1: 0.5 s, 2.5 s and 3.5 s. The update to z 8
        // doubles length to 20 and scale to 10 at once.
        Assert.Equal(new[]
            {
                "engine laser off 1 | attack on 10 offset 0.17 scale 5 5 5 | effect AttackingEffect (0, 0, 4) | flash attack",
                "engine laser off 1 | attack on 10 offset 0.83 scale 5 5 5 | effect AttackingEffect (0, 0, 4) | flash attack",
                "engine laser off 1 | attack on 10 offset 0.17 scale 5 5 5 | effect AttackingEffect (0, 0, 4) | flash attack",
                "engine laser off 1 | attack on 20 offset 0.17 scale 10 10 10 | effect AttackingEffect (0, 0, 8) | flash attack"
            },
            Play("beam start enemy 0 0 4 4", "frame 0.5", "frame 1 2", "frame 1", "beam update enemy 0 0 8 8").Skip(3));
    }

    [Fact]
    public void StoppingShrinksTheBeamsEndsTheirSoundsAndTurnsTheEffectsOff()
    {
        // The attack stop plays its end sound before stopping the loops, keeps the beam at 50 with
        // the flash off, then shrinks it to 0 by the next frame.
        Assert.Equal(new[]
            {
                "fabric PlaySound Play_nano_disruptor_end on NanoWeapon",
                "fabric StopSound Play_nano_disruptor_loop on NanoWeapon",
                "fabric StopSound Play_nano_hit_electroplate_loop on NanoWeapon (not playing)",
                "engine laser off 1 | attack on 50 offset 0.02 scale 25 25 25 | effect none | flash none",
                "engine laser off 1 | attack off 0 offset 0.08 scale 0 0 0 | effect none | flash none"
            },
            Play("beam start enemy 0 0 20 20", "frame 0.05", "beam stop", "frame 0.2").Skip(4));
        // The laser stop reverses that order, stopping the hit and loop sounds before its end
        // sound, and drops to length 0 by the next frame.
        Assert.Equal(new[]
            {
                "fabric StopSound Play_nano_hit_ground on DustImpactEffect",
                "fabric StopSound Play_nano_laser_loop on NanoWeapon",
                "fabric PlaySound Play_nano_laser_end on NanoWeapon",
                "engine laser on 25 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash none",
                "engine laser off 0 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash none"
            },
            Play("beam start dust 0 0 10 10", "frame 0.05", "beam stop", "frame 0.2").Skip(5));
    }

    [Fact]
    public void DeactivatingTurnsEverythingOffAtOnceEvenWithNoEventManager()
    {
        // Deactivation plays no end sound: it stops every loop and turns laser, attack, effect and
        // flash off in one line, leaving the laser's length at 50.
        Assert.Equal(new[]
            {
                "fabric StopSound Play_nano_hit_ground on HitSelfEffect",
                "fabric StopSound Play_nano_disruptor_loop on NanoWeapon (not playing)",
                "fabric StopSound Play_nano_hit_electroplate_loop on NanoWeapon (not playing)",
                "fabric StopSound Play_nano_laser_loop on NanoWeapon",
                "engine laser off 50 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash none"
            },
            Play("beam start self 0 0 20 20", "frame 0.05", "beam deactivate").Skip(5));

        BattleStart start = new BattleStart();
        Play(start, "beam start enemy 0 0 20 20", "frame 0.05");
        start.eventManager.gameObject.SetActive(false);
        // With the event manager's object inactive, deactivate writes no sound line, only the
        // engine line, where the attack turns off keeping its length of 50.
        Assert.Equal(new[] { "engine laser off 1 | attack off 50 offset 0.02 scale 25 25 25 | effect AttackingEffect (0, 0, 20) | flash none" },
            Play(start, "beam deactivate"));
    }

    [Fact]
    public void NanoBeamDataPreallocatesItsSoundsAndRespawnPrefabAtStart()
    {
        BattleStart start = new BattleStart();
        // Assert.Equal on the keys checks both names in this order, and Assert.Same checks each
        // value is the very RespawnEffectPrefab object.
        Assert.Equal(new[] { "Play_white_cube_destroy", "Play_white_cube_heal" }, start.audioManager.preAllocatedEvents.Keys);
        Assert.All(start.audioManager.preAllocatedEvents.Values, prefab => Assert.Same(start.nanoBeamData.RespawnEffectPrefab, prefab));
    }

    [Fact]
    public void AlliesGetTheHealingEffectAndAlliedTowersTheProtoniumEffect()
    {
        // Skip(3) leaves only engine lines, so neither effect plays a hit sound; the tower at z 12
        // gives a 30-long laser.
        Assert.Equal(new[]
            {
                "engine laser on 25 | attack off 1 offset 0 scale 0.5 1 1 | effect HealingEffect (0, 0, 10) | flash laser",
                "engine laser on 30 | attack off 1 offset 0 scale 0.5 1 1 | effect ProtoniumEffect (0, 0, 12) | flash laser"
            },
            Play("beam start ally 0 0 10 10", "frame 0.05", "beam update tower 0 0 12 12").Skip(3));
    }

    [Fact]
    public void DeactivatingAGrowingBeamKillsItsTween()
    {
        foreach (string target in new[] { "enemy", "dust" })
        {
            // Deactivating before any frame leaves both beams at length 1 and the effect off; the
            // following frame does not resume their growth.
            Assert.Equal("engine laser off 1 | attack off 1 offset 0 scale 0.5 1 1 | effect none | flash none",
                Play("beam start " + target + " 0 0 20 20", "beam deactivate", "frame 0.05").Last());
        }
    }
}
