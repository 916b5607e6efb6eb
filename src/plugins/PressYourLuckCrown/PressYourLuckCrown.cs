/*
 * Turns a clown trap into a press-your-luck prize by patching the game's clown and valuable code
 * through Harmony. When a clown's value is first set it gets a small seeded starting value, and at
 * Start it gets a seeded number of presses that sets its warning count. Each accepted TrapActivate
 * call can add a bonus scaled by press number, play a louder squeak, and pull enemies to the spot.
 * A seeded jackpot roll can add a larger bonus, play a harmless blast and leave the clown fragile
 * or primed to blow on its next press. Per-clown progress lives in a shared static dictionary, and
 * every TrapStop call is replaced by a stronger explosion that also removes that clown's entry.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WelreRo
{
    /// <summary>
    /// BepInEx plugin that owns the config entries, the Harmony instance and the MonoBehaviour used
    /// to run investigate coroutines; nearly all other logic is static so Harmony patch classes can
    /// reach it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PressYourLuckCrownPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so UnpatchSelf in OnDestroy removes only the
        /// patches applied under this ID.
        /// </summary>
        public const string PluginGuid = "ZALDEDEX.PressYourLuckCrown";
        public const string PluginName = "PressYourLuckCrown";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Set in Awake; TryPlayMegaNoise needs it to start coroutines from static code and skips
        /// the extra pulses while it is null.
        /// </summary>
        internal static PressYourLuckCrownPlugin Instance;
        internal static ManualLogSource LogSource;

        private Harmony harmony;

        /// <summary>
        /// Config entries are static so the static helpers and nested patch classes can read them;
        /// they stay null until SetupConfig runs, which is why Awake binds them before patching.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> DebugLogEnabled;

        /// <summary>
        /// Min/max pairs below may be saved in either order; every reader passes them through
        /// NormalizeMinMax, which swaps them when max is below min.
        /// </summary>
        internal static ConfigEntry<int> InitialClownValueMin;
        internal static ConfigEntry<int> InitialClownValueMax;

        internal static ConfigEntry<int> ExplosionPressCountMin;
        internal static ConfigEntry<int> ExplosionPressCountMax;

        internal static ConfigEntry<bool> BonusEnabled;
        internal static ConfigEntry<int> BonusValueMin;
        internal static ConfigEntry<int> BonusValueMax;
        internal static ConfigEntry<bool> RoundBonusToHundreds;
        internal static ConfigEntry<bool> ApplyBonusOnFinalPress;

        /// <summary>
        /// Press1 covers the first valid press, Press2 the second and Press3 the third and every
        /// later one; see GetPressMultiplier.
        /// </summary>
        internal static ConfigEntry<bool> PressMultiplierEnabled;
        internal static ConfigEntry<float> Press1Multiplier;
        internal static ConfigEntry<float> Press2Multiplier;
        internal static ConfigEntry<float> Press3Multiplier;

        internal static ConfigEntry<bool> JackpotEnabled;
        internal static ConfigEntry<float> JackpotChancePercent;
        internal static ConfigEntry<int> JackpotValueMin;
        internal static ConfigEntry<int> JackpotValueMax;
        internal static ConfigEntry<bool> JackpotUsesMultiplier;
        internal static ConfigEntry<bool> JackpotRoundToHundreds;
        internal static ConfigEntry<bool> InstantExplodeAfterJackpotOnNextPress;
        internal static ConfigEntry<bool> JackpotUltraFragile;

        /// <summary>
        /// Settings for the extra squeak played on each accepted press and for the enemy
        /// investigate pulses sent from the same position.
        /// </summary>
        internal static ConfigEntry<bool> MegaNoiseEnabled;
        internal static ConfigEntry<float> PressSoundVolumeMultiplier;
        internal static ConfigEntry<float> PressSoundFalloffMultiplier;
        internal static ConfigEntry<float> PressSoundOffscreenVolumeMultiplier;
        internal static ConfigEntry<float> PressSoundOffscreenFalloffMultiplier;
        internal static ConfigEntry<float> PressInvestigateRange;
        internal static ConfigEntry<bool> PressInvestigatePathfindOnly;
        internal static ConfigEntry<int> ExtraInvestigatePulses;
        internal static ConfigEntry<float> ExtraInvestigatePulseInterval;

        /// <summary>
        /// Each is clamped to 0.01–10 again when the explosion is built, so a value outside that
        /// range never reaches the hurt collider.
        /// </summary>
        internal static ConfigEntry<float> ExplosionDamageMultiplier;
        internal static ConfigEntry<float> ExplosionKnockbackMultiplier;
        internal static ConfigEntry<float> ExplosionValuableDamageMultiplier;

        private void Awake()
        {
            // Any exception is logged rather than thrown, so a failure here leaves the game
            // running without some or all patches.
            try
            {
                Instance = this;
                LogSource = Logger;
                
                // Detaching the object, hiding it and marking it DontDestroyOnLoad keeps this
                // component alive across scene loads, so coroutines started on Instance are not
                // cut off by a level change.
                transform.parent = null;
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);

                // Config must be bound before PatchAll: the patches read the static ConfigEntry
                // fields, which are null until this call.
                SetupConfig();

                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();

                Logger.LogInfo("[PressYourLuckCrown] Loaded");
            }
            catch (Exception e)
            {
                Logger.LogError("[PressYourLuckCrown] Awake failure\n" + e);
            }
        }

        private void OnDestroy()
        {
            try
            {
                // harmony stays null if Awake threw before creating it, so there is nothing to
                // unpatch in that case.
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch (Exception e)
            {
                Logger.LogError("[PressYourLuckCrown] OnDestroy failure\n" + e);
            }
        }

        /// <summary>
        /// Binds every setting to the plugin's config file; numeric entries carry an
        /// AcceptableValueRange, which BepInEx uses to clamp values read from the file.
        /// </summary>
        private void SetupConfig()
        {
            ModEnabled = Config.Bind(
                "1. General",
                "ModEnabled",
                true,
                "MOD enabled");

            DebugLogEnabled = Config.Bind(
                "1. General",
                "DebugLogEnabled",
                false,
                "Enable debug logging");

            // With the defaults a clown starts worth between $1 and $100, rolled once per clown in
            // the DollarValueSetLogic postfix.
            InitialClownValueMin = Config.Bind(
                "2. Initial Value",
                "InitialClownValueMin",
                1,
                new ConfigDescription(
                    "Initial clown value minimum",
                    new AcceptableValueRange<int>(1, 1000000)));

            InitialClownValueMax = Config.Bind(
                "2. Initial Value",
                "InitialClownValueMax",
                100,
                new ConfigDescription(
                    "Initial clown value maximum",
                    new AcceptableValueRange<int>(1, 1000000)));

            // The rolled count becomes the clown's warning count minus one: a roll of 4 sets
            // WarningCount to 3 in EnsureRequiredPressCountAssigned.
            ExplosionPressCountMin = Config.Bind(
                "3. Explosion Press Count",
                "ExplosionPressCountMin",
                1,
                new ConfigDescription(
                    "Minimum required press count before the clown can explode",
                    new AcceptableValueRange<int>(1, 100)));

            ExplosionPressCountMax = Config.Bind(
                "3. Explosion Press Count",
                "ExplosionPressCountMax",
                10,
                new ConfigDescription(
                    "Maximum required press count before the clown can explode",
                    new AcceptableValueRange<int>(1, 100)));

            BonusEnabled = Config.Bind(
                "4. Bonus",
                "BonusEnabled",
                true,
                "Enable value bonus on valid clown nose press");

            BonusValueMin = Config.Bind(
                "4. Bonus",
                "BonusValueMin",
                100,
                new ConfigDescription(
                    "Minimum base bonus per press",
                    new AcceptableValueRange<int>(0, 1000000)));

            BonusValueMax = Config.Bind(
                "4. Bonus",
                "BonusValueMax",
                500,
                new ConfigDescription(
                    "Maximum base bonus per press",
                    new AcceptableValueRange<int>(0, 1000000)));

            RoundBonusToHundreds = Config.Bind(
                "4. Bonus",
                "RoundBonusToHundreds",
                true,
                "Round normal bonus to nearest 100");

            // When false, ApplyPlannedBonus skips the press whose warning count was already zero
            // or below before the original TrapActivate ran.
            ApplyBonusOnFinalPress = Config.Bind(
                "4. Bonus",
                "ApplyBonusOnFinalPress",
                true,
                "Apply bonus even on the final press that starts the countdown");

            PressMultiplierEnabled = Config.Bind(
                "5. Multiplier",
                "PressMultiplierEnabled",
                true,
                "Enable multiplier by valid press count");

            Press1Multiplier = Config.Bind(
                "5. Multiplier",
                "Press1Multiplier",
                1.0f,
                new ConfigDescription(
                    "Multiplier for first valid press",
                    new AcceptableValueRange<float>(0f, 100f)));

            Press2Multiplier = Config.Bind(
                "5. Multiplier",
                "Press2Multiplier",
                1.5f,
                new ConfigDescription(
                    "Multiplier for second valid press",
                    new AcceptableValueRange<float>(0f, 100f)));

            Press3Multiplier = Config.Bind(
                "5. Multiplier",
                "Press3Multiplier",
                2.25f,
                new ConfigDescription(
                    "Multiplier for third and later valid press",
                    new AcceptableValueRange<float>(0f, 100f)));

            // The chance is rolled per press number with a seed of its own, so a given clown's
            // result for its third press is the same whenever it is computed from the same view
            // ID, name and position.
            JackpotEnabled = Config.Bind(
                "6. Jackpot",
                "JackpotEnabled",
                true,
                "Enable jackpot roll on each valid press");

            JackpotChancePercent = Config.Bind(
                "6. Jackpot",
                "JackpotChancePercent",
                7.5f,
                new ConfigDescription(
                    "Jackpot chance percent",
                    new AcceptableValueRange<float>(0f, 100f)));

            JackpotValueMin = Config.Bind(
                "6. Jackpot",
                "JackpotValueMin",
                3000,
                new ConfigDescription(
                    "Minimum jackpot bonus",
                    new AcceptableValueRange<int>(0, 1000000)));

            JackpotValueMax = Config.Bind(
                "6. Jackpot",
                "JackpotValueMax",
                10000,
                new ConfigDescription(
                    "Maximum jackpot bonus",
                    new AcceptableValueRange<int>(0, 1000000)));

            JackpotUsesMultiplier = Config.Bind(
                "6. Jackpot",
                "JackpotUsesMultiplier",
                true,
                "Apply press multiplier to jackpot value");

            JackpotRoundToHundreds = Config.Bind(
                "6. Jackpot",
                "JackpotRoundToHundreds",
                true,
                "Round jackpot value to nearest 100");

            // When true, the next TrapActivate after a jackpot calls ExecuteRealExplosion directly
            // and skips the original method.
            InstantExplodeAfterJackpotOnNextPress = Config.Bind(
                "6. Jackpot",
                "InstantExplodeAfterJackpotOnNextPress",
                true,
                "After jackpot, the next press causes an immediate real explosion without windup");

            JackpotUltraFragile = Config.Bind(
                "6. Jackpot",
                "JackpotUltraFragile",
                true,
                "After jackpot, make that clown extremely fragile");

            MegaNoiseEnabled = Config.Bind(
                "7. Mega Noise",
                "MegaNoiseEnabled",
                true,
                "Enable mega loud extra clown nose sound and enemy investigate pulse");

            PressSoundVolumeMultiplier = Config.Bind(
                "7. Mega Noise",
                "PressSoundVolumeMultiplier",
                3.0f,
                new ConfigDescription(
                    "Extra press sound volume multiplier",
                    new AcceptableValueRange<float>(0f, 20f)));

            PressSoundFalloffMultiplier = Config.Bind(
                "7. Mega Noise",
                "PressSoundFalloffMultiplier",
                10.0f,
                new ConfigDescription(
                    "Extra press sound falloff multiplier",
                    new AcceptableValueRange<float>(0.1f, 100f)));

            PressSoundOffscreenVolumeMultiplier = Config.Bind(
                "7. Mega Noise",
                "PressSoundOffscreenVolumeMultiplier",
                1.0f,
                new ConfigDescription(
                    "Extra press sound offscreen volume multiplier",
                    new AcceptableValueRange<float>(0f, 20f)));

            PressSoundOffscreenFalloffMultiplier = Config.Bind(
                "7. Mega Noise",
                "PressSoundOffscreenFalloffMultiplier",
                10.0f,
                new ConfigDescription(
                    "Extra press sound offscreen falloff multiplier",
                    new AcceptableValueRange<float>(0.1f, 100f)));

            // A value of 0 turns off both the first investigate call and the extra pulses; the
            // squeak still plays.
            PressInvestigateRange = Config.Bind(
                "7. Mega Noise",
                "PressInvestigateRange",
                100f,
                new ConfigDescription(
                    "Enemy investigate range on valid press",
                    new AcceptableValueRange<float>(0f, 999f)));

            PressInvestigatePathfindOnly = Config.Bind(
                "7. Mega Noise",
                "PressInvestigatePathfindOnly",
                false,
                "Use pathfindOnly investigate mode");

            // Each extra pulse waits one interval before firing, so 2 pulses at 0.35 s fire at
            // 0.35 s and 0.70 s after the first.
            ExtraInvestigatePulses = Config.Bind(
                "7. Mega Noise",
                "ExtraInvestigatePulses",
                2,
                new ConfigDescription(
                    "Additional investigate pulses after the first one",
                    new AcceptableValueRange<int>(0, 20)));

            ExtraInvestigatePulseInterval = Config.Bind(
                "7. Mega Noise",
                "ExtraInvestigatePulseInterval",
                0.35f,
                new ConfigDescription(
                    "Interval between additional investigate pulses",
                    new AcceptableValueRange<float>(0.05f, 10f)));

            // Scales base values of 100 player damage and 300 enemy damage in
            // ExecuteRealExplosion: at the default 3 that gives 300 and 900.
            ExplosionDamageMultiplier = Config.Bind(
                "8. Explosion",
                "ExplosionDamageMultiplier",
                3.0f,
                new ConfigDescription(
                    "Explosion damage multiplier",
                    new AcceptableValueRange<float>(0.01f, 10f)));

            ExplosionKnockbackMultiplier = Config.Bind(
                "8. Explosion",
                "ExplosionKnockbackMultiplier",
                3.0f,
                new ConfigDescription(
                    "Explosion knockback multiplier",
                    new AcceptableValueRange<float>(0.01f, 10f)));

            ExplosionValuableDamageMultiplier = Config.Bind(
                "8. Explosion",
                "ExplosionValuableDamageMultiplier",
                3.0f,
                new ConfigDescription(
                    "Explosion valuable damage multiplier",
                    new AcceptableValueRange<float>(0.01f, 10f)));
        }

        /// <summary>
        /// Uses the Photon view ID when one is assigned so the key refers to the networked object;
        /// a missing view or an ID of 0 falls back to Unity's instance ID for this process.
        /// </summary>
        internal static int GetClownKey(ClownTrap clownTrap)
        {
            PhotonView photonView = clownTrap.GetComponent<PhotonView>();
            if (photonView != null && photonView.ViewID != 0)
            {
                return photonView.ViewID;
            }

            return clownTrap.GetInstanceID();
        }

        /// <summary>
        /// Creates the entry on first use, so callers never get null; entries are taken out only by
        /// RemoveState.
        /// </summary>
        internal static ClownState GetOrCreateState(ClownTrap clownTrap)
        {
            int key = GetClownKey(clownTrap);
            if (!ClownStates.TryGetValue(key, out ClownState state))
            {
                state = new ClownState();
                ClownStates[key] = state;
            }
            return state;
        }

        /// <summary>
        /// Called only from ExecuteRealExplosion, so a clown that never explodes keeps its entry
        /// for the life of the process.
        /// </summary>
        internal static void RemoveState(ClownTrap clownTrap)
        {
            ClownStates.Remove(GetClownKey(clownTrap));
        }

        /// <summary>
        /// Press numbers of 1 or less use Press1, exactly 2 uses Press2, and 3 or more use Press3;
        /// negative settings are raised to 0 so a bonus cannot turn negative here.
        /// </summary>
        internal static float GetPressMultiplier(int pressCount)
        {
            if (!PressMultiplierEnabled.Value)
            {
                return 1f;
            }

            if (pressCount <= 1)
            {
                return Mathf.Max(0f, Press1Multiplier.Value);
            }

            if (pressCount == 2)
            {
                return Mathf.Max(0f, Press2Multiplier.Value);
            }

            return Mathf.Max(0f, Press3Multiplier.Value);
        }

        /// <summary>
        /// Raises both bounds to clampMin, then swaps them if they are inverted: (500, 100, 0)
        /// becomes (100, 500), and (-5, -2, 1) becomes (1, 1).
        /// </summary>
        internal static void NormalizeMinMax(ref int minValue, ref int maxValue, int clampMin)
        {
            if (minValue < clampMin)
            {
                minValue = clampMin;
            }

            if (maxValue < clampMin)
            {
                maxValue = clampMin;
            }

            if (maxValue < minValue)
            {
                int tempValue = minValue;
                minValue = maxValue;
                maxValue = tempValue;
            }
        }

        /// <summary>
        /// Builds a seed from the view ID (0 without a view), the object name's hash, the position
        /// rounded to hundredths and a salt; unchecked lets the multiply-add wrap instead of
        /// throwing on overflow.
        /// </summary>
        internal static int GetStableSeed(ClownTrap clownTrap, int salt)
        {
            unchecked
            {
                int hash = 17;

                PhotonView photonView = clownTrap.GetComponent<PhotonView>();
                int viewId = photonView != null ? photonView.ViewID : 0;

                hash = hash * 31 + viewId;
                hash = hash * 31 + clownTrap.gameObject.name.GetHashCode();

                Vector3 position = clownTrap.transform.position;
                // Scaling by 100 before rounding means a move of about 0.005 units or more on any
                // axis changes the seed.
                hash = hash * 31 + Mathf.RoundToInt(position.x * 100f);
                hash = hash * 31 + Mathf.RoundToInt(position.y * 100f);
                hash = hash * 31 + Mathf.RoundToInt(position.z * 100f);

                hash = hash * 31 + salt;
                return hash;
            }
        }

        /// <summary>
        /// A fresh generator is built on every call, so two calls with the same clown state and
        /// salt yield the same first number.
        /// </summary>
        internal static System.Random CreateDeterministicRandom(ClownTrap clownTrap, int salt)
        {
            return new System.Random(GetStableSeed(clownTrap, salt));
        }

        /// <summary>
        /// The lower bound for clamping is 0 when minValue is 0 or negative and 1 otherwise; Next's
        /// upper bound is exclusive, hence maxValue + 1, so for (100, 500) any value from 100 to
        /// 500 inclusive can come back.
        /// </summary>
        internal static int RollDeterministicInt(ClownTrap clownTrap, int salt, int minValue, int maxValue)
        {
            NormalizeMinMax(ref minValue, ref maxValue, minValue <= 0 ? 0 : 1);

            // Equal bounds return without building a generator, e.g. a 1–1 press count range
            // always gives 1.
            if (minValue == maxValue)
            {
                return minValue;
            }

            System.Random random = CreateDeterministicRandom(clownTrap, salt);
            return random.Next(minValue, maxValue + 1);
        }

        /// <summary>
        /// Returns the first NextDouble of the salted generator, a value in [0, 1).
        /// </summary>
        internal static float RollDeterministicPercent01(ClownTrap clownTrap, int salt)
        {
            System.Random random = CreateDeterministicRandom(clownTrap, salt);
            return (float)random.NextDouble();
        }

        /// <summary>
        /// Reads the clown's WarningCount by reflection; 2 is returned when the field is not found
        /// or does not hold an int.
        /// </summary>
        internal static int GetWarningCount(ClownTrap clownTrap)
        {
            if (ClownWarningCountField == null)
            {
                return 2;
            }

            object value = ClownWarningCountField.GetValue(clownTrap);
            if (value is int intValue)
            {
                return intValue;
            }

            return 2;
        }

        /// <summary>
        /// Does nothing when the field is not found, so the required press count then has no effect
        /// on the clown's countdown.
        /// </summary>
        internal static void SetWarningCount(ClownTrap clownTrap, int value)
        {
            if (ClownWarningCountField != null)
            {
                ClownWarningCountField.SetValue(clownTrap, value);
            }
        }

        /// <summary>
        /// Reads CountDownActive by reflection and gives false when the field is missing or not a
        /// bool.
        /// </summary>
        internal static bool GetCountDownActive(ClownTrap clownTrap)
        {
            if (ClownCountDownActiveField == null)
            {
                return false;
            }

            object value = ClownCountDownActiveField.GetValue(clownTrap);
            if (value is bool boolValue)
            {
                return boolValue;
            }

            return false;
        }

        /// <summary>
        /// Runs from both the Start postfix and the TrapActivate prefix; the
        /// RequiredPressCountAssigned flag makes the roll and the WarningCount write happen once
        /// per state entry.
        /// </summary>
        internal static void EnsureRequiredPressCountAssigned(ClownTrap clownTrap)
        {
            try
            {
                ClownState state = GetOrCreateState(clownTrap);
                if (state.RequiredPressCountAssigned)
                {
                    return;
                }

                // Salt 1001 keeps this roll apart from the bonus (3000+), jackpot value (2000+),
                // jackpot chance (4000+) and initial value (5001) rolls.
                int minValue = ExplosionPressCountMin.Value;
                int maxValue = ExplosionPressCountMax.Value;
                NormalizeMinMax(ref minValue, ref maxValue, 1);

                int requiredPressCount = RollDeterministicInt(clownTrap, 1001, minValue, maxValue);
                state.RequiredPressCount = requiredPressCount;
                state.RequiredPressCountAssigned = true;

                // A required count of 1 gives WarningCount 0, which the TrapActivate prefix treats
                // as the final press on the very first press.
                SetWarningCount(clownTrap, Mathf.Max(0, requiredPressCount - 1));

                if (DebugLogEnabled.Value)
                {
                    LogSource.LogInfo("[PressYourLuckCrown] RequiredPressCount=" + requiredPressCount.ToString() + " Object=" + clownTrap.gameObject.name);
                }
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] EnsureRequiredPressCountAssigned failure\n" + e);
            }
        }

        /// <summary>
        /// Returns the dollar amount to add for this press, or 0 when bonuses are off; that switch
        /// also zeroes jackpot payouts, since it is checked before the jackpot branch.
        /// </summary>
        internal static float CalculatePlannedBonus(ClownTrap clownTrap, int pressCount, bool jackpot)
        {
            if (!BonusEnabled.Value)
            {
                return 0f;
            }

            int bonusMin = BonusValueMin.Value;
            int bonusMax = BonusValueMax.Value;
            NormalizeMinMax(ref bonusMin, ref bonusMax, 0);

            int jackpotMin = JackpotValueMin.Value;
            int jackpotMax = JackpotValueMax.Value;
            NormalizeMinMax(ref jackpotMin, ref jackpotMax, 0);

            float rawBonus;

            if (jackpot)
            {
                // Jackpot example: a roll of 7,651 rounds to 7,700, and on press 3 with
                // JackpotUsesMultiplier and the default 2.25 it becomes 17,325.
                rawBonus = RollDeterministicInt(clownTrap, 2000 + pressCount, jackpotMin, jackpotMax);
                if (JackpotRoundToHundreds.Value)
                {
                    // Mathf.Round sends halves to the even integer, so 250 rounds to 200 and 350
                    // to 400.
                    rawBonus = Mathf.Round(rawBonus / 100f) * 100f;
                }

                if (JackpotUsesMultiplier.Value)
                {
                    rawBonus *= GetPressMultiplier(pressCount);
                }
            }
            else
            {
                // Normal example: a roll of 347 rounds to 300, and on press 2 with the default 1.5
                // multiplier it becomes 450; the normal bonus is always multiplied.
                rawBonus = RollDeterministicInt(clownTrap, 3000 + pressCount, bonusMin, bonusMax);
                if (RoundBonusToHundreds.Value)
                {
                    rawBonus = Mathf.Round(rawBonus / 100f) * 100f;
                }

                rawBonus *= GetPressMultiplier(pressCount);
            }

            // The final round keeps the amount whole after a fractional multiplier, and Max keeps
            // it from going below 0.
            return Mathf.Max(0f, Mathf.Round(rawBonus));
        }

        /// <summary>
        /// Returns true when the seeded roll scaled to 0–100 is below the clamped chance: at 7.5, a
        /// roll of 6.2 hits and 7.5 misses.
        /// </summary>
        internal static bool RollJackpot(ClownTrap clownTrap, int pressCount)
        {
            if (!JackpotEnabled.Value)
            {
                return false;
            }

            float chance = Mathf.Clamp(JackpotChancePercent.Value, 0f, 100f);
            if (chance <= 0f)
            {
                return false;
            }

            float rolledValue = RollDeterministicPercent01(clownTrap, 4000 + pressCount) * 100f;
            return rolledValue < chance;
        }

        /// <summary>
        /// When dollarValueSet is false this runs the game's value setup, which for a clown also
        /// runs the postfix below and sets its seeded starting value.
        /// </summary>
        internal static void EnsureDollarValueInitialized(ValuableObject valuableObject)
        {
            if (!GetDollarValueSet(valuableObject))
            {
                valuableObject.DollarValueSetLogic();
            }
        }

        /// <summary>
        /// The dollar value readers give 0 (or false) when a field is not found or holds another
        /// type.
        /// </summary>
        internal static float GetDollarValueCurrent(ValuableObject valuableObject)
        {
            if (ValuableDollarValueCurrentField == null)
            {
                return 0f;
            }

            object value = ValuableDollarValueCurrentField.GetValue(valuableObject);
            if (value is float floatValue)
            {
                return floatValue;
            }

            return 0f;
        }

        internal static float GetDollarValueOriginal(ValuableObject valuableObject)
        {
            if (ValuableDollarValueOriginalField == null)
            {
                return 0f;
            }

            object value = ValuableDollarValueOriginalField.GetValue(valuableObject);
            if (value is float floatValue)
            {
                return floatValue;
            }

            return 0f;
        }

        internal static bool GetDollarValueSet(ValuableObject valuableObject)
        {
            if (ValuableDollarValueSetField == null)
            {
                return false;
            }

            object value = ValuableDollarValueSetField.GetValue(valuableObject);
            if (value is bool boolValue)
            {
                return boolValue;
            }

            return false;
        }

        /// <summary>
        /// Each field is written only if it was found; dollarValueSet is marked true so the game's
        /// set-up logic is not run again through EnsureDollarValueInitialized.
        /// </summary>
        internal static void SetDollarValues(ValuableObject valuableObject, float originalValue, float currentValue)
        {
            if (ValuableDollarValueOriginalField != null)
            {
                ValuableDollarValueOriginalField.SetValue(valuableObject, originalValue);
            }

            if (ValuableDollarValueCurrentField != null)
            {
                ValuableDollarValueCurrentField.SetValue(valuableObject, currentValue);
            }

            if (ValuableDollarValueSetField != null)
            {
                ValuableDollarValueSetField.SetValue(valuableObject, true);
            }
        }

        /// <summary>
        /// Sends the new current value to the other clients through the object's DollarValueSetRPC;
        /// in single player or without a PhotonView nothing is sent.
        /// </summary>
        internal static void SyncDollarValueToOthers(ValuableObject valuableObject, float newValue)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                return;
            }

            PhotonView photonView = valuableObject.GetComponent<PhotonView>();
            if (photonView == null)
            {
                return;
            }

            photonView.RPC("DollarValueSetRPC", RpcTarget.Others, new object[] { newValue });
        }

        /// <summary>
        /// Adds the bonus planned in the prefix to both the original and current dollar values;
        /// only the master client or single player writes, and the others get the value by RPC.
        /// </summary>
        internal static void ApplyPlannedBonus(ClownTrap clownTrap, PressContext context)
        {
            try
            {
                if (!ModEnabled.Value)
                {
                    return;
                }

                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }

                if (context == null || context.BonusAmount <= 0f)
                {
                    return;
                }

                // WouldHaveBeenFinalPress was captured before the original TrapActivate ran, so
                // this follows the warning count as it stood when the press began.
                if (context.WouldHaveBeenFinalPress && !ApplyBonusOnFinalPress.Value)
                {
                    return;
                }

                ValuableObject valuableObject = clownTrap.GetComponent<ValuableObject>();
                if (valuableObject == null)
                {
                    return;
                }

                EnsureDollarValueInitialized(valuableObject);

                float currentValue = GetDollarValueCurrent(valuableObject);
                float originalValue = GetDollarValueOriginal(valuableObject);

                // Both values get the same bonus and are floored at 0: a clown worth $60 with a
                // $450 bonus goes to $510.
                float newOriginalValue = Mathf.Max(0f, originalValue + context.BonusAmount);
                float newCurrentValue = Mathf.Max(0f, currentValue + context.BonusAmount);

                SetDollarValues(valuableObject, newOriginalValue, newCurrentValue);
                SyncDollarValueToOthers(valuableObject, newCurrentValue);

                if (DebugLogEnabled.Value)
                {
                    LogSource.LogInfo(
                        "[PressYourLuckCrown] Press=" + context.PressCount.ToString() +
                        " Jackpot=" + context.IsJackpot.ToString() +
                        " Bonus=$" + context.BonusAmount.ToString() +
                        " NewValue=$" + newCurrentValue.ToString() +
                        " WouldFinal=" + context.WouldHaveBeenFinalPress.ToString() +
                        " Object=" + clownTrap.gameObject.name);
                }
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] ApplyPlannedBonus failure\n" + e);
            }
        }

        /// <summary>
        /// The squeak plays on every client that runs the TrapActivate postfix, but enemy
        /// investigation is only started on the master client or in single player.
        /// </summary>
        internal static void TryPlayMegaNoise(ClownTrap clownTrap)
        {
            try
            {
                if (!ModEnabled.Value || !MegaNoiseEnabled.Value)
                {
                    return;
                }

                Vector3 position = GetBestSoundPosition(clownTrap);

                if (clownTrap.NoseSqeak != null)
                {
                    // Volume and offscreen volume are floored at 0 and both falloffs at 0.1,
                    // matching the lower bounds of their config ranges.
                    clownTrap.NoseSqeak.Play(
                        position,
                        Mathf.Max(0f, PressSoundVolumeMultiplier.Value),
                        Mathf.Max(0.1f, PressSoundFalloffMultiplier.Value),
                        Mathf.Max(0f, PressSoundOffscreenVolumeMultiplier.Value),
                        Mathf.Max(0.1f, PressSoundOffscreenFalloffMultiplier.Value));
                }

                if (SemiFunc.IsMasterClientOrSingleplayer() && EnemyDirector.instance != null && PressInvestigateRange.Value > 0f)
                {
                    EnemyDirector.instance.SetInvestigate(position, PressInvestigateRange.Value, PressInvestigatePathfindOnly.Value);

                    int pulses = Mathf.Max(0, ExtraInvestigatePulses.Value);
                    // The pulses run as a coroutine on the plugin object, which Awake kept alive
                    // across scene loads.
                    if (pulses > 0 && Instance != null)
                    {
                        Instance.StartCoroutine(InvestigatePulseCoroutine(
                            position,
                            pulses,
                            Mathf.Max(0.05f, ExtraInvestigatePulseInterval.Value),
                            PressInvestigateRange.Value,
                            PressInvestigatePathfindOnly.Value));
                    }
                }
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] TryPlayMegaNoise failure\n" + e);
            }
        }

        /// <summary>
        /// Waits before each pulse and stops early if this client is no longer master or the enemy
        /// director is gone, so no pulse is sent to a missing director.
        /// </summary>
        private static IEnumerator InvestigatePulseCoroutine(Vector3 position, int pulseCount, float interval, float range, bool pathfindOnly)
        {
            for (int i = 0; i < pulseCount; i++)
            {
                yield return new WaitForSeconds(interval);

                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    yield break;
                }

                if (EnemyDirector.instance == null)
                {
                    yield break;
                }

                EnemyDirector.instance.SetInvestigate(position, range, pathfindOnly);
            }
        }

        /// <summary>
        /// Spawns an explosion effect at the clown's center (or its transform when there is no
        /// center) with 0 player and 0 enemy damage, so it is only a show.
        /// </summary>
        internal static void PlayJackpotFakeExplosion(ClownTrap clownTrap)
        {
            try
            {
                ParticleScriptExplosion particleScriptExplosion = clownTrap.GetComponent<ParticleScriptExplosion>();
                if (particleScriptExplosion == null)
                {
                    return;
                }

                Vector3 spawnPosition = clownTrap.Center != null ? clownTrap.Center.position : clownTrap.transform.position;

                particleScriptExplosion.Spawn(
                    spawnPosition,
                    1.5f,
                    0,
                    0,
                    1f,
                    true,
                    false,
                    1f);
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] PlayJackpotFakeExplosion failure\n" + e);
            }
        }

        /// <summary>
        /// Sets minimal durability and high fragility on the clown's impact detector and zeroes its
        /// indestructibleSpawnTimer by reflection; does nothing when JackpotUltraFragile is off or
        /// no detector exists.
        /// </summary>
        internal static void MakeJackpotClownUltraFragile(ClownTrap clownTrap)
        {
            try
            {
                if (!JackpotUltraFragile.Value)
                {
                    return;
                }

                PhysGrabObjectImpactDetector detector = clownTrap.GetComponent<PhysGrabObjectImpactDetector>();
                if (detector == null)
                {
                    return;
                }

                detector.durability = 1f;
                detector.fragility = 100f;
                detector.fragilityMultiplier = 10f;
                detector.destroyDisable = false;
                detector.indestructibleBreakEffects = true;

                if (ImpactDetectorIndestructibleSpawnTimerField != null)
                {
                    ImpactDetectorIndestructibleSpawnTimerField.SetValue(detector, 0f);
                }
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] MakeJackpotClownUltraFragile failure\n" + e);
            }
        }

        /// <summary>
        /// Shared by the TrapStop replacement and the post-jackpot instant path; it turns the trap
        /// off, stops its sound, spawns a damaging explosion, marks the grab object dead and drops
        /// the clown's state.
        /// </summary>
        internal static void ExecuteRealExplosion(ClownTrap clownTrap)
        {
            try
            {
                // Cleared before anything else so the trap is already inactive if a later step
                // throws into the catch below.
                clownTrap.trapActive = false;

                AudioSource previousAudioSource = null;
                if (ClownPreviousAudioSourceField != null)
                {
                    previousAudioSource = ClownPreviousAudioSourceField.GetValue(clownTrap) as AudioSource;
                }

                if (previousAudioSource != null)
                {
                    previousAudioSource.Stop();
                }

                ParticleScriptExplosion particleExplosion = clownTrap.GetComponent<ParticleScriptExplosion>();
                PhysGrabObject physGrabObject = clownTrap.GetComponent<PhysGrabObject>();
                
                Vector3 spawnPosition = clownTrap.Center != null ? clownTrap.Center.position : clownTrap.transform.position;

                if (particleExplosion != null)
                {
                    // Both are clamped and kept at 1 or more: a 0.01 multiplier gives 1 player
                    // damage and 3 enemy damage.
                    int damage = Mathf.Max(1, Mathf.RoundToInt(100f * Mathf.Clamp(ExplosionDamageMultiplier.Value, 0.01f, 10f)));
                    int enemyDamage = Mathf.Max(1, Mathf.RoundToInt(300f * Mathf.Clamp(ExplosionDamageMultiplier.Value, 0.01f, 10f)));
                    
                    ParticlePrefabExplosion explosionInstance = particleExplosion.Spawn(
                        spawnPosition,
                        1.5f,
                        damage,
                        enemyDamage,
                        1f,
                        false,
                        false,
                        1f);

                    if (explosionInstance != null && explosionInstance.HurtCollider != null)
                    {
                        float knockbackMult = Mathf.Clamp(ExplosionKnockbackMultiplier.Value, 0.01f, 10f);
                        float valuableMult = Mathf.Clamp(ExplosionValuableDamageMultiplier.Value, 0.01f, 10f);

                        // Damage is written onto the spawned hurt collider as well as passed to
                        // Spawn, and knockback values are scaled from whatever the spawned prefab
                        // holds.
                        explosionInstance.HurtCollider.playerDamage = damage;
                        explosionInstance.HurtCollider.enemyDamage = enemyDamage;
                        
                        explosionInstance.HurtCollider.playerHitForce *= knockbackMult;
                        explosionInstance.HurtCollider.playerTumbleForce *= knockbackMult;
                        explosionInstance.HurtCollider.playerTumbleTorque *= knockbackMult;
                        explosionInstance.HurtCollider.enemyHitForce *= knockbackMult;
                        explosionInstance.HurtCollider.enemyHitTorque *= knockbackMult;
                        // Force on physics objects uses the valuable damage multiplier rather than
                        // the knockback one.
                        explosionInstance.HurtCollider.physHitForce *= valuableMult;
                    }
                }

                if (physGrabObject != null)
                {
                    physGrabObject.dead = true;
                }

                // Removing the entry means a later press on the same key starts over with a fresh
                // ClownState and rolls a new required count.
                RemoveState(clownTrap);
            }
            catch (Exception e)
            {
                LogSource.LogError("[PressYourLuckCrown] ExecuteRealExplosion failure\n" + e);
            }
        }

        /// <summary>
        /// Tries the clown's Center, then the grab object's center point, then the transform
        /// position.
        /// </summary>
        internal static Vector3 GetBestSoundPosition(ClownTrap clownTrap)
        {
            if (clownTrap.Center != null)
            {
                return clownTrap.Center.position;
            }

            PhysGrabObject physGrabObject = clownTrap.GetComponent<PhysGrabObject>();
            if (physGrabObject != null)
            {
                return physGrabObject.centerPoint;
            }

            return clownTrap.transform.position;
        }

        /// <summary>
        /// Progress kept per clown key in ClownStates across presses.
        /// </summary>
        internal sealed class ClownState
        {
            /// <summary>
            /// Count of presses handled through the full prefix and postfix path; updated only in
            /// the postfix, so a skipped or triggered press does not raise it.
            /// </summary>
            public int ValidPressCount;
            /// <summary>
            /// Set by the postfix after a jackpot; with InstantExplodeAfterJackpotOnNextPress on,
            /// the next press explodes.
            /// </summary>
            public bool JackpotTriggered;
            public bool RequiredPressCountAssigned;
            public int RequiredPressCount;
        }

        /// <summary>
        /// Carried from the TrapActivate prefix to its postfix through Harmony's __state parameter.
        /// </summary>
        internal sealed class PressContext
        {
            /// <summary>
            /// True only when the prefix planned a press; the postfix does nothing otherwise.
            /// </summary>
            public bool ShouldProcess;
            /// <summary>
            /// Set when the prefix exploded the clown itself and skipped the original; Harmony
            /// still runs the postfix, which checks this to bail out.
            /// </summary>
            public bool SkipOriginal;
            public int PressCount;
            public int OriginalWarningCount;
            public bool WouldHaveBeenFinalPress;
            public bool IsJackpot;
            public float BonusAmount;
            /// <summary>
            /// Marks that the prefix raised WarningCount to 1 because a jackpot landed on what
            /// would have been the final press.
            /// </summary>
            public bool FinalExplosionSuppressedForJackpot;
        }

        /// <summary>
        /// Private game fields resolved once by reflection; a null FieldInfo makes the matching
        /// helper fall back to a default or skip its write.
        /// </summary>
        internal static readonly FieldInfo ValuableDollarValueOriginalField = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        internal static readonly FieldInfo ValuableDollarValueCurrentField = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        internal static readonly FieldInfo ValuableDollarValueSetField = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");

        internal static readonly FieldInfo ClownWarningCountField = AccessTools.Field(typeof(ClownTrap), "WarningCount");
        internal static readonly FieldInfo ClownCountDownActiveField = AccessTools.Field(typeof(ClownTrap), "CountDownActive");
        internal static readonly FieldInfo ClownPreviousAudioSourceField = AccessTools.Field(typeof(ClownTrap), "previousAudioSource");
        internal static readonly FieldInfo ImpactDetectorIndestructibleSpawnTimerField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "indestructibleSpawnTimer");

        /// <summary>
        /// Keyed by GetClownKey and shared by every clown; reached only from the main thread
        /// through patches and helpers.
        /// </summary>
        internal static readonly Dictionary<int, ClownState> ClownStates = new Dictionary<int, ClownState>();

        /// <summary>
        /// Postfix on the game's value setup: for any valuable that carries a ClownTrap, it
        /// overwrites original and current value with a seeded roll.
        /// </summary>
        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
        private static class ValuableObject_DollarValueSetLogic_Patch
        {
            private static void Postfix(ValuableObject __instance)
            {
                try
                {
                    if (!ModEnabled.Value)
                    {
                        return;
                    }

                    ClownTrap clownTrap = __instance.GetComponent<ClownTrap>();
                    if (clownTrap == null)
                    {
                        return;
                    }

                    int minValue = InitialClownValueMin.Value;
                    int maxValue = InitialClownValueMax.Value;
                    NormalizeMinMax(ref minValue, ref maxValue, 1);

                    // Salt 5001 makes the starting value independent of the press-count and bonus
                    // rolls for the same clown.
                    int initialValue = RollDeterministicInt(clownTrap, 5001, minValue, maxValue);
                    SetDollarValues(__instance, initialValue, initialValue);

                    if (DebugLogEnabled.Value)
                    {
                        LogSource.LogInfo(
                            "[PressYourLuckCrown] InitialValue=$" + initialValue.ToString() +
                            " Object=" + clownTrap.gameObject.name);
                    }
                }
                catch (Exception e)
                {
                    LogSource.LogError("[PressYourLuckCrown] ValuableObject_DollarValueSetLogic_Patch failure\n" + e);
                }
            }
        }

        /// <summary>
        /// Assigns the required press count as soon as the clown starts, so WarningCount is set
        /// before any press.
        /// </summary>
        [HarmonyPatch(typeof(ClownTrap), "Start")]
        private static class ClownTrap_Start_Patch
        {
            private static void Postfix(ClownTrap __instance)
            {
                try
                {
                    if (!ModEnabled.Value)
                    {
                        return;
                    }

                    EnsureRequiredPressCountAssigned(__instance);
                }
                catch (Exception e)
                {
                    LogSource.LogError("[PressYourLuckCrown] ClownTrap_Start_Patch failure\n" + e);
                }
            }
        }

        /// <summary>
        /// The prefix plans the press before the original runs and the postfix applies it
        /// afterwards, using the same PressContext.
        /// </summary>
        [HarmonyPatch(typeof(ClownTrap), "TrapActivate")]
        private static class ClownTrap_TrapActivate_Patch
        {
            private static bool Prefix(ClownTrap __instance, out PressContext __state)
            {
                // __state must be assigned on every path since it is an out parameter; a blank
                // context has ShouldProcess false, so the postfix ignores it.
                __state = new PressContext();

                try
                {
                    if (!ModEnabled.Value)
                    {
                        return true;
                    }

                    // Run again here in case this press comes before the Start postfix assigned a
                    // count, or after an explosion removed the state.
                    EnsureRequiredPressCountAssigned(__instance);

                    // An already triggered trap runs the original unchanged and earns no bonus.
                    if (__instance.trapTriggered)
                    {
                        return true;
                    }

                    ClownState state = GetOrCreateState(__instance);

                    if (state.JackpotTriggered && InstantExplodeAfterJackpotOnNextPress.Value)
                    {
                        ExecuteRealExplosion(__instance);
                        __state.SkipOriginal = true;
                        return false;
                    }

                    __state.ShouldProcess = true;
                    // PressCount is the press being made now: after two handled presses this is 3,
                    // which picks Press3Multiplier and salts 2003, 3003 and 4003.
                    __state.PressCount = state.ValidPressCount + 1;
                    __state.OriginalWarningCount = GetWarningCount(__instance);
                    // Zero or less remaining warnings is treated as the final press, which is also
                    // the test for ApplyBonusOnFinalPress.
                    __state.WouldHaveBeenFinalPress = __state.OriginalWarningCount <= 0;
                    __state.IsJackpot = RollJackpot(__instance, __state.PressCount);
                    __state.BonusAmount = CalculatePlannedBonus(__instance, __state.PressCount, __state.IsJackpot);

                    // A jackpot on the final press raises WarningCount to 1 before the original
                    // runs, so the original sees a nonzero count instead of the zero that marked
                    // this press as final.
                    if (__state.IsJackpot && __state.WouldHaveBeenFinalPress)
                    {
                        SetWarningCount(__instance, 1);
                        __state.FinalExplosionSuppressedForJackpot = true;
                    }

                    return true;
                }
                catch (Exception e)
                {
                    LogSource.LogError("[PressYourLuckCrown] ClownTrap_TrapActivate_Patch Prefix failure\n" + e);
                    // On error the original still runs; the context may be half filled, and the
                    // postfix only uses it if ShouldProcess was already set.
                    return true;
                }
            }

            private static void Postfix(ClownTrap __instance, PressContext __state)
            {
                try
                {
                    if (!ModEnabled.Value)
                    {
                        return;
                    }

                    if (__state == null || !__state.ShouldProcess || __state.SkipOriginal)
                    {
                        return;
                    }

                    ClownState state = GetOrCreateState(__instance);
                    // The count is stored only after the original TrapActivate has returned
                    // without throwing.
                    state.ValidPressCount = __state.PressCount;

                    // Order matters: the bonus is applied before the jackpot flag and fragility
                    // are set, so the jackpot press itself still pays out.
                    ApplyPlannedBonus(__instance, __state);
                    TryPlayMegaNoise(__instance);

                    if (__state.IsJackpot)
                    {
                        state.JackpotTriggered = true;
                        PlayJackpotFakeExplosion(__instance);
                        MakeJackpotClownUltraFragile(__instance);
                    }
                }
                catch (Exception e)
                {
                    LogSource.LogError("[PressYourLuckCrown] ClownTrap_TrapActivate_Patch Postfix failure\n" + e);
                }
            }
        }

        [HarmonyPatch(typeof(ClownTrap), "TrapStop")]
        private static class ClownTrap_TrapStop_Patch
        {
            /// <summary>
            /// With the mod on, every TrapStop call is replaced by ExecuteRealExplosion and the
            /// original is skipped; if that setup throws, the original runs instead.
            /// </summary>
            private static bool Prefix(ClownTrap __instance)
            {
                try
                {
                    if (!ModEnabled.Value)
                    {
                        return true;
                    }

                    ExecuteRealExplosion(__instance);
                    return false;
                }
                catch (Exception e)
                {
                    LogSource.LogError("[PressYourLuckCrown] ClownTrap_TrapStop_Patch Prefix failure\n" + e);
                    return true;
                }
            }
        }
    }
}
