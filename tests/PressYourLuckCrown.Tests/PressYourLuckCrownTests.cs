/*
 * Each test builds a fresh plug-in and a stub game around it, then checks the plug-in from
 * outside: what the game's objects hold and what lines reach the console. The constructor deletes
 * the config file, resets the static game mode and ClownStates, and captures the console before
 * Load, so every test starts from the default settings. SpawnClown fixes the press count by
 * setting the min and max to the same value, and lets one short frame pass so Start rolls the
 * clown's value. Press, Value and Count read the results, and Dispose tears the objects down and
 * gives the console back.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelreRo.Tests
{
    // Each test loads the plug-in as BepInEx does (Awake binds and patches), plays clowns through the stand-in
    // game and its game time, reads what the game's objects hold and print, and unloads it (OnDestroy unpatches).
    public sealed class PressYourLuckCrownTests : IDisposable
    {
        /// <summary>
        /// BepInEx writes the config under the working directory, in a file named by the plug-in's
        /// GUID.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", PressYourLuckCrownPlugin.PluginGuid + ".cfg");

        /// <summary>
        /// The real console is kept here so that Dispose can give it back after output has captured
        /// a test's lines.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly List<GameObject> spawned = new List<GameObject>();
        private GameObject manager;

        /// <summary>
        /// The order matters. The old file is deleted first, so Awake writes the defaults again,
        /// and the console is captured before Load, so the "Loaded" line lands in output.
        /// </summary>
        public PressYourLuckCrownTests()
        {
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }
            Console.SetOut(output);
            SemiFunc.multiplayer = false;
            SemiFunc.masterClient = false;
            PressYourLuckCrownPlugin.ClownStates.Clear();

            // The EnemyDirector's Awake sets EnemyDirector.instance, which must be in place before
            // any nose press calls enemies.
            GameObject enemyDirector = new GameObject("EnemyDirector");
            enemyDirector.AddComponent<EnemyDirector>();
            spawned.Add(enemyDirector);
            Load();

            // Rolls that a test does not look at are kept out of its way.
            PressYourLuckCrownPlugin.JackpotEnabled.Value = false;
            PressYourLuckCrownPlugin.BonusValueMin.Value = 100;
            PressYourLuckCrownPlugin.BonusValueMax.Value = 100;
        }

        public void Dispose()
        {
            // The clowns are destroyed and a frame passes while the plug-in is still loaded;
            // destroying the manager then unpatches it.
            spawned.ForEach(UnityEngine.Object.Destroy);
            MonoBehaviour.PassTime(0.02f);
            UnityEngine.Object.Destroy(manager);
            Console.SetOut(console);
        }

        private void Load()
        {
            manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<PressYourLuckCrownPlugin>();
        }

        /// <summary>
        /// Setting the min and max to the same count makes the rolled press count exact. The 0.02 s
        /// frame runs the new components' Start, so DollarValueSetLogic has set the value by the
        /// time this returns.
        /// </summary>
        private ClownTrap SpawnClown(int viewId, int requiredPresses)
        {
            PressYourLuckCrownPlugin.ExplosionPressCountMin.Value = requiredPresses;
            PressYourLuckCrownPlugin.ExplosionPressCountMax.Value = requiredPresses;

            GameObject clown = new GameObject("Valuable Clown");
            ClownTrap clownTrap = clown.AddComponent<ClownTrap>();
            clown.AddComponent<ValuableObject>();
            clown.AddComponent<PhotonView>().ViewID = viewId;
            clown.AddComponent<PhysGrabObject>();
            clown.AddComponent<PhysGrabObjectImpactDetector>();
            clown.AddComponent<ParticleScriptExplosion>();
            spawned.Add(clown);
            MonoBehaviour.PassTime(0.02f);
            return clownTrap;
        }

        private static float Value(ClownTrap clownTrap)
        {
            return clownTrap.GetComponent<ValuableObject>().dollarValueCurrent;
        }

        // Presses the nose once and returns what it added to the clown's value.
        private static float Press(ClownTrap clownTrap)
        {
            float before = Value(clownTrap);
            clownTrap.TrapActivate();
            return Value(clownTrap) - before;
        }

        private int Count(string text)
        {
            // Regex.Escape makes the text match literally, so brackets such as "(0, 0, 0)" count
            // as plain text.
            return Regex.Matches(output.ToString(), Regex.Escape(text)).Count;
        }

        [Fact]
        public void Load_BindsEverySettingToTheFile_ReadsEdits_PatchesAndUnpatches()
        {
            string config = File.ReadAllText(ConfigPath);
            // Eight lines that begin with "[" mean eight config sections. The next check expects
            // the "##" description right above its key.
            Assert.Equal(8, Regex.Matches(config, @"^\[", RegexOptions.Multiline).Count);
            Assert.Contains("## Jackpot chance percent\nJackpotChancePercent = 7.5", config);
            Assert.Contains("[PressYourLuckCrown] Loaded", output.ToString());
            Assert.True(Harmony.HasAnyPatches(PressYourLuckCrownPlugin.PluginGuid));

            UnityEngine.Object.Destroy(manager);
            Assert.False(Harmony.HasAnyPatches(PressYourLuckCrownPlugin.PluginGuid));

            // Once the plug-in is unloaded, the edited file is read again by a second Load, so
            // 42.5 must come from the file and not from memory.
            File.WriteAllText(ConfigPath, config.Replace("JackpotChancePercent = 7.5", "JackpotChancePercent = 42.5"));
            Load();
            Assert.Equal(42.5f, PressYourLuckCrownPlugin.JackpotChancePercent.Value);
        }

        [Fact]
        public void InitialValue_IsRolledInRange_SameForTheSameClown_AndOtherValuablesKeepTheGamesValue()
        {
            // The wide maximum keeps the rolls of different clowns apart. The test expects the
            // same ViewID to give the same value again and another ViewID to give a different one.
            PressYourLuckCrownPlugin.InitialClownValueMax.Value = 1000000;
            float value = Value(SpawnClown(7, 5));
            Assert.InRange(value, 1f, 1000000f);
            Assert.Equal(value, Value(SpawnClown(7, 5)));
            Assert.NotEqual(value, Value(SpawnClown(8, 5)));

            // A valuable without a ClownTrap keeps the stub game's $1000.
            GameObject vase = new GameObject("Valuable Vase");
            ValuableObject valuableObject = vase.AddComponent<ValuableObject>();
            spawned.Add(vase);
            MonoBehaviour.PassTime(0.02f);
            Assert.Equal(1000f, valuableObject.dollarValueCurrent);
        }

        [Fact]
        public void PressCount_CountdownStartsOnTheRolledPress()
        {
            ClownTrap clownTrap = SpawnClown(1, 3);
            clownTrap.TrapActivate();
            clownTrap.TrapActivate();
            Assert.False(clownTrap.trapTriggered);
            clownTrap.TrapActivate();
            Assert.True(clownTrap.trapTriggered);
        }

        [Fact]
        public void PressBonus_AsMasterClient_IsAddedAndSentToTheOthers()
        {
            SemiFunc.multiplayer = true;
            SemiFunc.masterClient = true;
            ClownTrap clownTrap = SpawnClown(3, 5);
            Assert.Equal(100f, Press(clownTrap));
            // The RPC line carries the clown's value after the bonus, as the host sends it.
            Assert.Contains("[PhotonView 3] RPC DollarValueSetRPC to Others: " + Value(clownTrap), output.ToString());
        }

        [Fact]
        public void Jackpot_PaysHarmlesslyMakesTheClownFragile_AndTheNextPressExplodesIt()
        {
            PressYourLuckCrownPlugin.JackpotEnabled.Value = true;
            // A 100 percent chance makes the first press a jackpot. The following PassTime runs
            // the new explosion's Start, which prints "particles only" because it has no hurt
            // collider.
            PressYourLuckCrownPlugin.JackpotChancePercent.Value = 100f;
            PressYourLuckCrownPlugin.JackpotValueMin.Value = 5000;
            PressYourLuckCrownPlugin.JackpotValueMax.Value = 5000;
            ClownTrap clownTrap = SpawnClown(1, 5);

            Assert.Equal(5000f, Press(clownTrap));
            MonoBehaviour.PassTime(0.02f);
            Assert.Contains("[Explosion] at (0, 0, 0): particles only, no damage", output.ToString());
            Assert.Equal(1f, clownTrap.GetComponent<PhysGrabObjectImpactDetector>().durability);
            Assert.Equal(100f, clownTrap.GetComponent<PhysGrabObjectImpactDetector>().fragility);

            // The press after the jackpot kills the clown, but trapTriggered stays false, because
            // the game's countdown never started.
            clownTrap.TrapActivate();
            Assert.True(clownTrap.GetComponent<PhysGrabObject>().dead);
            Assert.False(clownTrap.trapTriggered);
        }

        [Fact]
        public void MegaNoise_SqueaksLoudly_AndCallsEnemiesThenExtraPulses()
        {
            SpawnClown(1, 5).TrapActivate();
            // These are the nose squeak's four multipliers. One SetInvestigate call comes at once
            // and two more come within the next second.
            Assert.Contains("volume x3 falloff x10 offscreen volume x1 offscreen falloff x10", output.ToString());
            Assert.Equal(1, Count("SetInvestigate at (0, 0, 0) radius 100"));
            MonoBehaviour.PassTime(1f);
            Assert.Equal(3, Count("SetInvestigate at (0, 0, 0) radius 100"));
        }

        [Fact]
        public void Explosion_AtTheCountdownsEnd_IsThePluginsWithDamageAndKnockbackMultiplied()
        {
            PressYourLuckCrownPlugin.ExplosionValuableDamageMultiplier.Value = 2f;
            ClownTrap clownTrap = SpawnClown(1, 1);
            clownTrap.TrapActivate();
            // Four seconds cover the stub's 3 s countdown and the frame in which the explosion
            // goes off. The game's own blast is 100/300 with force 10 × 1.5 = 15. Here the
            // expected values are three times that, 300/900/45, and physHitForce 30 is 15 × the
            // multiplier of 2 set above.
            MonoBehaviour.PassTime(4f);
            Assert.Contains("playerDamage 300 enemyDamage 900 playerHitForce 45 playerTumbleForce 45 playerTumbleTorque 45 " +
                "enemyHitForce 45 enemyHitTorque 45 physHitForce 30", output.ToString());
            Assert.True(clownTrap.GetComponent<PhysGrabObject>().dead);
            Assert.Empty(PressYourLuckCrownPlugin.ClownStates);
        }

        [Fact]
        public void ModEnabledFalse_LeavesTheGamesOwnClown()
        {
            PressYourLuckCrownPlugin.ModEnabled.Value = false;
            ClownTrap clownTrap = SpawnClown(1, 1);
            // With the mod off the stub's WarningCount of 2 is at work: the first two presses only
            // squeak and the third starts the countdown. The default 100/300/15 explosion and the
            // untouched $1000 show the game's own clown.
            Assert.Equal(0f, Press(clownTrap) + Press(clownTrap));
            Assert.False(clownTrap.trapTriggered);
            clownTrap.TrapActivate();
            MonoBehaviour.PassTime(4f);
            Assert.Equal(1000f, Value(clownTrap));
            Assert.Contains("playerDamage 100 enemyDamage 300 playerHitForce 15", output.ToString());
            Assert.Equal(0, Count("SetInvestigate"));
        }

        [Fact]
        public void DebugLogEnabled_LogsEachRollAndPress()
        {
            PressYourLuckCrownPlugin.DebugLogEnabled.Value = true;
            SpawnClown(1, 4).TrapActivate();
            // RequiredPressCount is written when the clown is spawned, and the Press line is
            // written on the first nose press.
            Assert.Contains("[PressYourLuckCrown] RequiredPressCount=4 Object=Valuable Clown", output.ToString());
            Assert.Contains("[PressYourLuckCrown] InitialValue=$", output.ToString());
            Assert.Contains("[PressYourLuckCrown] Press=1 Jackpot=False Bonus=$100", output.ToString());
        }

        [Fact]
        public void Settings_WithMinAboveMax_AreSwapped()
        {
            PressYourLuckCrownPlugin.InitialClownValueMin.Value = 50;
            PressYourLuckCrownPlugin.InitialClownValueMax.Value = 40;
            ClownTrap clownTrap = SpawnClown(1, 1);
            // Min 50 and max 40 must still give a value between 40 and 50.
            Assert.InRange(Value(clownTrap), 40f, 50f);

            PressYourLuckCrownPlugin.ExplosionPressCountMin.Value = 4;
            PressYourLuckCrownPlugin.ExplosionPressCountMax.Value = 2;
            // Clearing ClownStates lets the next press go by the swapped 2 to 4 range rather than
            // SpawnClown's count of 1. One press must not trigger the trap, and four must always
            // do so.
            PressYourLuckCrownPlugin.ClownStates.Clear();
            clownTrap.TrapActivate();
            Assert.False(clownTrap.trapTriggered);
            for (int press = 2; press <= 4; press++)
            {
                clownTrap.TrapActivate();
            }
            Assert.True(clownTrap.trapTriggered);
        }

        [Fact]
        public void PressMultiplier_GrowsWithThePressCount_AndIsOneWhenDisabled()
        {
            ClownTrap clownTrap = SpawnClown(1, 10);
            // With a $100 bonus the test expects 100, 150 and 225 from the first three presses,
            // growing by 1.5 each time, and 225 again on the fourth press.
            Assert.Equal(new[] { 100f, 150f, 225f, 225f }, new[] { Press(clownTrap), Press(clownTrap), Press(clownTrap), Press(clownTrap) });

            PressYourLuckCrownPlugin.PressMultiplierEnabled.Value = false;
            Assert.Equal(100f, Press(clownTrap));
        }

        [Fact]
        public void Bonus_RoundsToHundredsWhenSet_AndSkipsTheFinalPressWhenSet()
        {
            PressYourLuckCrownPlugin.BonusValueMin.Value = 149;
            PressYourLuckCrownPlugin.BonusValueMax.Value = 149;
            ClownTrap clownTrap = SpawnClown(1, 3);
            // 149 rounded to hundreds gives 100. Without rounding, the second press is expected to
            // give 224 from 149 at the 1.5 step.
            Assert.Equal(100f, Press(clownTrap));
            PressYourLuckCrownPlugin.RoundBonusToHundreds.Value = false;
            Assert.Equal(224f, Press(clownTrap));

            PressYourLuckCrownPlugin.ApplyBonusOnFinalPress.Value = false;
            // The third press is the final one for a count of 3. With its bonus switched off it
            // adds nothing but still starts the countdown.
            Assert.Equal(0f, Press(clownTrap));
            Assert.True(clownTrap.trapTriggered);
        }

        [Fact]
        public void Jackpot_OnTheFinalPress_HoldsTheCountdown_AndItsSwitchesTurnOffInstantExplosionAndFragility()
        {
            PressYourLuckCrownPlugin.JackpotEnabled.Value = true;
            PressYourLuckCrownPlugin.JackpotChancePercent.Value = 100f;
            PressYourLuckCrownPlugin.InstantExplodeAfterJackpotOnNextPress.Value = false;
            PressYourLuckCrownPlugin.JackpotUltraFragile.Value = false;
            ClownTrap clownTrap = SpawnClown(1, 1);

            // A jackpot on the only required press holds the countdown back. With
            // JackpotUltraFragile off, durability stays at 100.
            clownTrap.TrapActivate();
            Assert.False(clownTrap.trapTriggered);
            Assert.Equal(100f, clownTrap.GetComponent<PhysGrabObjectImpactDetector>().durability);

            PressYourLuckCrownPlugin.JackpotEnabled.Value = false;
            // With instant explosion off, the next press starts the countdown instead of killing
            // the clown.
            clownTrap.TrapActivate();
            Assert.False(clownTrap.GetComponent<PhysGrabObject>().dead);
            Assert.True(clownTrap.trapTriggered);
        }

        [Fact]
        public void Client_AddsNoBonus_AndCallsNoEnemies()
        {
            // Multiplayer without master client makes this process a client. It adds no bonus, and
            // no enemies are called even after a full second.
            SemiFunc.multiplayer = true;
            ClownTrap clownTrap = SpawnClown(1, 5);
            Assert.Equal(0f, Press(clownTrap));
            MonoBehaviour.PassTime(1f);
            Assert.Equal(0, Count("SetInvestigate"));
        }
    }
}
