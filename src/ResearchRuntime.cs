/*
 * Tracks how many times each research item has been completed, and turns those levels into scaled
 * prices, research times, stacked effects and UI states that are written into the game's research
 * container and state maps. OnNewGame or OnLoadGame builds a ResearchSession from the completed
 * list, and Install makes it the current session. OnUpdatePrefix then polls the container on each
 * call: Poll and Reconcile raise levels, and Apply rewrites prices, mastery bonuses and stacked
 * effects whenever levels change or a config change has settled. Mastery experience is rebuilt
 * from all levels and sets three static bonuses, which Compute and the stack planner read. Saves
 * keep levels as repeated ids in the completed list, and a watcher coroutine sets Faulted when
 * errors come in bursts, which turns Active off so the game's own numbers are written back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using UI.Research;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Systems;
using Systems.GameStateSystems;
using Systems.GameStateSystems.GameState;
using UngodlyDNOResearch.Leveling;
using UngodlyResearchMEC;
using Utility;
using Utility.NativeContainers;

namespace UngodlyDNOResearch
{
    /// <summary>
    /// All state is static, so one session is live at a time, and every entry point reads the same
    /// Session, dirty flags and planner.
    /// </summary>
    public static class ResearchRuntime
    {
        public const string WatcherTag = "UngodlyResearchWatcher";

        /// <summary>
        /// Stays null until Install runs, and most entry points return early while it is null.
        /// </summary>
        public static ResearchSession Session;
        /// <summary>
        /// Set by OnEffectMapsBuilt and OnUpdatePrefix, and cleared by Install and OnStopRunning.
        /// </summary>
        public static ResearchSystem CurrentSystem;
        /// <summary>
        /// Set only by WatchTick after an error burst and cleared only by ClearFaults, and while it
        /// is true Active is false.
        /// </summary>
        public static bool Faulted;

        /// <summary>
        /// Fractions set only in SetMasteryBonuses, and all three are zero when mastery is off or
        /// Active is false. For example, a speed bonus of 0.2 divides research times by 1.2.
        /// </summary>
        public static double MasterySpeedBonus;
        public static double MasteryDiscount;
        public static double MasteryPotency;

        /// <summary>
        /// OnUpdatePrefix consumes both flags: level changes apply on the next call, and config
        /// changes apply once they have settled.
        /// </summary>
        private static bool _levelsDirty;
        private static bool _configDirty;
        /// <summary>
        /// One-shot flag that Apply raises after writing stacked entries, read and cleared by
        /// ConsumeForceRecompute.
        /// </summary>
        private static bool _forceRecompute;
        private static bool _uiRefreshPending;
        /// <summary>
        /// Unscaled time of the last config change, used to wait 0.35 s so a run of quick edits
        /// causes a single Apply.
        /// </summary>
        private static float _configChangedAt;
        /// <summary>
        /// Counts OnUpdatePrefix calls that get past the null check, so Reconcile can run on every
        /// 64th one.
        /// </summary>
        private static int _frameCounter;
        /// <summary>
        /// Error count at the last health check, so WatchTick can measure how many errors arrived
        /// in each 0.5 s window.
        /// </summary>
        private static int _lastErrorCount;
        private static float _nextHealthCheck;
        private static bool _watchErrorReported;
        /// <summary>
        /// Reflection handle to the simulation system's change command buffer, looked up once and
        /// then reused.
        /// </summary>
        private static FieldInfo _changeBufferField;
        private static readonly StackPlanner Planner = new StackPlanner();
        /// <summary>
        /// Holds where+exception-type keys, so Fail logs each combination only once while still
        /// counting every error.
        /// </summary>
        private static readonly HashSet<string> ReportedErrors = new HashSet<string>();

        public static bool Active
        {
            // Both the config switch and the absence of a fault are needed, and most maths and
            // overrides below return the game's base values when this is false.
            get { return RConfig.ModEnabled.Value && !Faulted; }
        }

        internal static StackPlanner PlannerForStatus
        {
            get { return Planner; }
        }

        /// <summary>
        /// If an exception is thrown before Install, the previous Session stays current.
        /// </summary>
        public static void OnNewGame(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings)
        {
            try
            {
                ResearchSession session = ResearchSession.Create(gameSettings.missionDifficultyConfiguration.researchConfig, system.EntityManager, prefabMap, "new mission");
                ResearchContainer container = ContainerOf(system).Container;
                // Researches that are already complete when the mission starts are seeded at level
                // 1, so they count as done but not yet repeated.
                NativeArray<int> preDone = container.CompleteResearches.ToNativeArray(Allocator.Temp);
                for (int i = 0; i < preDone.Length; i++)
                {
                    session.Levels[preDone[i]] = 1;
                }
                preDone.Dispose();
                Install(session, container);
            }
            catch (Exception e)
            {
                Fail("OnNewGame", e);
            }
        }

        public static void OnLoadGame(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings, Components.RawComponents.LoadData loadData)
        {
            try
            {
                int saveVersion = loadData.LoadedData.saveVersion;
                // The origin text is only used in Install's summary log line.
                ResearchSession session = ResearchSession.Create(gameSettings.missionDifficultyConfiguration.researchConfig, system.EntityManager, prefabMap, "loaded save (version " + saveVersion + ")");
                session.SaveVersion = saveVersion;

                // For example, in a version 16 save an id listed three times decodes to level 3
                // and adds 2 to extraLevels.
                Dictionary<int, int> saved = DecodeLevels(loadData.LoadedData.research.completeResearches, saveVersion);
                int extraLevels = 0;
                foreach (KeyValuePair<int, int> pair in saved)
                {
                    session.Levels[pair.Key] = pair.Value;
                    extraLevels += Math.Max(0, pair.Value - 1);
                }

                ResearchContainer container = ContainerOf(system).Container;
                NativeArray<int> done = container.CompleteResearches.ToNativeArray(Allocator.Temp);
                for (int i = 0; i < done.Length; i++)
                {
                    // Only ids that the decoded save did not cover get level 1, so higher decoded
                    // levels are never lowered.
                    if (!session.Levels.ContainsKey(done[i]))
                    {
                        session.Levels[done[i]] = 1;
                    }
                }
                done.Dispose();

                RStats.LoadsDecoded++;
                Install(session, container);
                if (extraLevels > 0)
                {
                    ResearchPlugin.Log.LogInfo("[Save] Restored " + extraLevels + " extra research level(s) from the save.");
                }
            }
            catch (Exception e)
            {
                Fail("OnLoadGame", e);
            }
        }

        /// <summary>
        /// Session must be assigned first, because RecomputeMastery and WritePrices both read it.
        /// </summary>
        private static void Install(ResearchSession session, ResearchContainer container)
        {
            Session = session;
            CurrentSystem = null;
            // Clears the planner's record of written entries, because they belonged to the
            // previous session.
            Planner.ResetWritten();
            // Tracking the research that is already running lets Poll judge it on the first call,
            // as a completion or as a cancel.
            session.TrackedId = container.CurrentResearchId.Value > 0 ? container.CurrentResearchId.Value : -1;

            // The handlers are attached to this session's own Mastery object, so a new session
            // does not inherit handlers from the old one.
            session.Mastery.OnLevelUp += delegate(int level)
            {
                ResearchPlugin.Log.LogInfo("[Mastery] Research Mastery reached level " + level + ".");
                SetMasteryBonuses(level);
                RGui.PushToast("Research Mastery " + level, MasteryBonusText(), true);
            };
            session.Mastery.OnMaxLevel += delegate
            {
                ResearchPlugin.Log.LogInfo("[Mastery] Research Mastery reached its maximum level.");
                RGui.PushToast("Research Mastery MAXED", "Every mastery bonus is at its peak.", true);
            };

            RecomputeMastery();
            // A skip id of -1 rewrites every item, including any research already running, because
            // no progress has been measured against the new prices yet.
            WritePrices(container, -1);
            _levelsDirty = false;
            _configDirty = false;
            // The UI refresh is queued for the next OnUpdatePrefix, which holds the command buffer
            // it needs.
            _uiRefreshPending = true;

            // Counts items with any stack category, for the summary log only.
            int stackable = 0;
            foreach (ResearchEntry e in session.Ordered)
            {
                if (e.Categories != StackCategory.None) stackable++;
            }
            ResearchPlugin.Log.LogInfo("[Session] " + session.Origin + ": " + session.Ordered.Count + " research items, " + stackable + " with stackable unit/structure effects, " + session.Levels.Count + " completed, mastery level " + session.Mastery.CurrentLevel + ".");
        }

        // ------------------------------------------------------------------ Effect stacking

        public static void OnEffectMapsBuilt(ResearchSystem system)
        {
            try
            {
                // CurrentSystem is stored even when there is no session, so later calls can still
                // reach the live system.
                CurrentSystem = system;
                if (Session == null) return;
                // MapsReady lets Apply write stacked effects from now on, until OnStopRunning
                // clears it.
                Session.MapsReady = true;
                Planner.ResetWritten();
                // When Active is false, potency is passed as zero and the planner is told the
                // engine is inactive.
                Planner.Build(Session, Active, StackSettings.FromConfig(Active ? MasteryPotency : 0d));
                Planner.Write(system);
                RStats.EntriesWritten += Planner.LastWritten;
                if (Planner.LastWritten > 0)
                {
                    ResearchPlugin.Log.LogInfo("[Stacking] " + Planner.LastWritten + " effect entries stacked before the start-up recompute (" + Planner.LastClamped + " capped by safety limits).");
                }
            }
            catch (Exception e)
            {
                Fail("OnEffectMapsBuilt", e);
            }
        }

        public static void OnStopRunning()
        {
            // Clearing MapsReady stops Apply from writing into effect maps that are no longer
            // running.
            if (Session != null) Session.MapsReady = false;
            Planner.ResetWritten();
            CurrentSystem = null;
        }

        // ------------------------------------------------------------------ The per-frame bracket

        public static void OnUpdatePrefix(ResearchSystem system)
        {
            if (Session == null) return;
            try
            {
                CurrentSystem = system;
                ResearchContainerSingleton handle = ContainerOf(system);
                // Pending jobs on the research container are completed before its native
                // containers are read or written.
                SharedNativeContainersUtility.CompleteDependencies<ResearchContainerSingleton>(system);
                ResearchContainer container = handle.Container;

                Poll(container);

                _frameCounter++;
                // A mask of 63 is true on every 64th call, so the full scan in Reconcile runs
                // rarely.
                if ((_frameCounter & 63) == 0)
                {
                    Reconcile(container);
                }

                // For example, with a change at unscaled time 10.0, the apply happens on the first
                // call at or after 10.35, and each new change restarts the wait.
                bool configSettled = _configDirty && (Time.unscaledTime - _configChangedAt) >= 0.35f;
                if (_levelsDirty || configSettled)
                {
                    Apply(system, container);
                }

                // When QueueUiRefresh cannot reach the game-state storage yet, the flag stays set
                // and the refresh is retried on the next call.
                if (_uiRefreshPending)
                {
                    QueueUiRefresh(system);
                }
            }
            catch (Exception e)
            {
                Fail("OnUpdatePrefix", e);
            }
        }

        /// <summary>
        /// Returns true at most once per Apply that wrote stacked entries, and counts each
        /// recompute that is handed out.
        /// </summary>
        public static bool ConsumeForceRecompute()
        {
            if (!_forceRecompute) return false;
            _forceRecompute = false;
            RStats.Recomputes++;
            return true;
        }

        private static void Poll(ResearchContainer container)
        {
            int current = container.CurrentResearchId.Value;
            float progress = container.ResearchProgress.Value;
            int tracked = Session.TrackedId;

            if (tracked > 0 && current != tracked)
            {
                // A tracked research only counts as finished when its progress has been reset and it
                // appears in the completed list; anything else is a cancel.
                if (progress < 0f && container.CompleteResearches.Contains(tracked))
                {
                    Commit(tracked);
                }
                else
                {
                    RStats.Cancels++;
                }
            }
            // Updated after the check on every poll, so each switch away from a research is judged
            // once, and -1 means nothing is running.
            Session.TrackedId = current > 0 ? current : -1;
        }

        private static void Commit(int id)
        {
            // The new level is the stored level plus one, so a first completion gives level 1 and
            // only repeats get a toast.
            int level = Session.LevelOf(id) + 1;
            Session.Levels[id] = level;
            RStats.Completions++;

            ResearchEntry entry;
            Session.Entries.TryGetValue(id, out entry);
            string name = entry != null ? entry.DisplayName : "research " + id;

            if (level >= 2)
            {
                RStats.RepeatCompletions++;
                ResearchPlugin.Log.LogInfo("[Research] " + name + " reached level " + level + ".");
                // The effect line shows the factor at the new level and at the next one.
                RGui.PushToast(name + " - Level " + level, entry != null ? EffectLine(entry) : "", false);
            }

            if (RConfig.MasteryEnabled.Value && Active)
            {
                // Experience uses the level just reached, so later repeats are worth more when the
                // level bonus is positive.
                Session.Mastery.AddExperience(XpFor(entry, level), true);
            }

            // Prices and stacked effects are rebuilt by Apply on the next OnUpdatePrefix, not
            // here.
            _levelsDirty = true;
        }

        /// <summary>
        /// Catches completions that Poll did not commit, such as a research finished while it was
        /// not tracked. Those items get level 1 and trigger an Apply.
        /// </summary>
        private static void Reconcile(ResearchContainer container)
        {
            NativeArray<int> done = container.CompleteResearches.ToNativeArray(Allocator.Temp);
            for (int i = 0; i < done.Length; i++)
            {
                if (Session.LevelOf(done[i]) == 0)
                {
                    Session.Levels[done[i]] = 1;
                    RStats.Reconciled++;
                    _levelsDirty = true;
                }
            }
            done.Dispose();
        }

        // ------------------------------------------------------------------ Applying the session

        private static void Apply(ResearchSystem system, ResearchContainer container)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // All jobs are completed first, because the price map and effect maps written below
            // may be in use by scheduled jobs.
            system.EntityManager.CompleteAllJobs();

            // Mastery runs before prices and effects, because Compute reads the discount and speed
            // bonus and the planner reads potency.
            RecomputeMastery();
            // Never rewrite the item being researched mid-flight: its progress bar would be measured
            // against a moving target. The next completion applies the new price.
            WritePrices(container, container.CurrentResearchId.Value);

            if (Session.MapsReady)
            {
                Planner.Build(Session, Active, StackSettings.FromConfig(Active ? MasteryPotency : 0d));
                Planner.Write(system);
                RStats.EntriesWritten += Planner.LastWritten;
                // Raises the one-shot recompute flag only when entries were written, and
                // ConsumeForceRecompute hands it out.
                if (Planner.LastWritten > 0) _forceRecompute = true;
            }

            _uiRefreshPending = true;
            _levelsDirty = false;
            _configDirty = false;
            RStats.Applies++;
            RStats.LastApplyMs = watch.Elapsed.TotalMilliseconds;
        }

        private static void QueueUiRefresh(ResearchSystem system)
        {
            if (_changeBufferField == null)
            {
                _changeBufferField = AccessTools.Field(typeof(SystemBaseSimulation), "_changeEntityCommandBuffer");
                // If the field does not exist, the refresh is dropped and the pending flag is
                // cleared, so the lookup is not retried on every call.
                if (_changeBufferField == null)
                {
                    _uiRefreshPending = false;
                    return;
                }
            }

            GameStateArchetypesStorage storage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            // The pending flag is left set here, so the refresh runs once the storage exists.
            if (!storage.IsCreated) return;

            EntityCommandBuffer buffer = (EntityCommandBuffer)_changeBufferField.GetValue(system);
            // Five game-state update tasks are queued, covering resources, research categories,
            // researches, research owners and buildings, so all the UI panels read the new prices
            // and states.
            storage.UpdateGameState(buffer, GameStateUpdateTaskType.Resources);
            storage.UpdateGameState(buffer, GameStateUpdateTaskType.ResearchCategory);
            storage.UpdateGameState(buffer, GameStateUpdateTaskType.Researches);
            storage.UpdateGameState(buffer, GameStateUpdateTaskType.ResearchOwners);
            storage.UpdateGameState(buffer, GameStateUpdateTaskType.Buildings);
            _uiRefreshPending = false;
            RStats.UiRefreshes++;
        }

        // ------------------------------------------------------------------ The maths

        public static bool CanRepeat(ResearchEntry entry, int level)
        {
            // Repeat scaling needs at least one completion, at least one resolved channel and an
            // enabled category on the item.
            return Active && level >= 1 && Channels.ResolvedCount > 0 && entry.HasEnabledCategory;
        }

        private static double Curve(ScalingCurve curve, int repeats, double growth, double exponent,
            LevelingDifficulty formula, double alsMultiplier, double cap)
        {
            // For example, with growth 0.1 and repeats 3: Linear gives 1.3, Exponential gives
            // 1.331, and Polynomial with exponent 2 gives 1.9.
            double m;
            switch (curve)
            {
                case ScalingCurve.Linear:
                    m = 1d + growth * repeats;
                    break;
                case ScalingCurve.Exponential:
                    m = Math.Pow(1d + growth, repeats);
                    break;
                case ScalingCurve.Polynomial:
                    m = 1d + growth * Math.Pow(repeats, exponent);
                    break;
                default:
                    // The leveling-formula curve is evaluated at repeats + 1 and gets the cap
                    // itself.
                    m = LevelCurve.RatioCapped(repeats + 1, formula, alsMultiplier,
                        RConfig.CustomFormulaGrowth.Value, RConfig.CustomFormulaExponent.Value, cap);
                    break;
            }
            // Results that are NaN or below 1 become 1, and results above the cap are cut to the
            // cap, so the value always lies between 1 and cap.
            if (double.IsNaN(m) || m < 1d) m = 1d;
            return m > cap ? cap : m;
        }

        public static void Compute(ResearchEntry entry, int level, out PriceBaseData price, out float time)
        {
            // The base values are returned unchanged when Active is false.
            price = entry.Base.price;
            time = entry.Base.researchTime;
            if (!Active) return;

            double costMul = RConfig.BaseCostMultiplier.Value;
            double timeMul = RConfig.BaseTimeMultiplier.Value;

            // Level 0 never qualifies, so a first research uses only the base multipliers, and
            // level 1 scales as one repeat.
            if (CanRepeat(entry, level))
            {
                costMul *= Curve(RConfig.CostCurve.Value, level, RConfig.CostGrowth.Value, RConfig.CostExponent.Value,
                    RConfig.CostLevelingFormula.Value, RConfig.CostLevelingMultiplier.Value, RConfig.MaxCostMultiplier.Value);
                // The mastery discount applies only to repeat costs, while the speed bonus below
                // applies to every research.
                costMul *= (1d - MasteryDiscount);
                timeMul *= Curve(RConfig.TimeCurve.Value, level, RConfig.TimeGrowth.Value, RConfig.TimeExponent.Value,
                    RConfig.TimeLevelingFormula.Value, RConfig.TimeLevelingMultiplier.Value, RConfig.MaxTimeMultiplier.Value);
            }

            // For example, base time 60 with a curve of 1.2 and a speed bonus of 0.2 gives 60 *
            // 1.2 / 1.2 = 60.
            timeMul /= (1d + MasterySpeedBonus);

            price = ScalePrice(entry.Base.price, costMul, Math.Max(1, RConfig.PriceRoundingStep.Value), RConfig.ScalePopulationCost.Value);
            // A zero or negative base time is left as it is, and positive times never drop below
            // 1.
            if (entry.Base.researchTime > 0f)
            {
                time = (float)Math.Max(1d, entry.Base.researchTime * timeMul);
            }
        }

        private static int ScaleAmount(int value, double multiplier, int step)
        {
            // Non-positive amounts, and multipliers within 1e-9 of 1, return the amount unchanged,
            // even when it is not a multiple of the step.
            if (value <= 0 || Math.Abs(multiplier - 1d) < 1e-9) return value;
            // Rounds up to the step. For example, 45 * 1.5 = 67.5 with step 10 gives ceil(6.75) *
            // 10 = 70. The small subtraction stops an exact multiple such as 6.0000000001 from
            // rounding up to 7.
            double scaled = Math.Ceiling(value * multiplier / step - 1e-9) * step;
            // The result is capped at 1073741823 before the int cast, and never falls below 1.
            if (scaled > 1073741823d) scaled = 1073741823d;
            return Math.Max(1, (int)scaled);
        }

        public static PriceBaseData ScalePrice(PriceBaseData p, double m, int step, bool people)
        {
            // Copying the whole struct first carries over every field that is not scaled,
            // including the people price when people is false.
            PriceBaseData r = p;
            r.foodPrice = ScaleAmount(p.foodPrice, m, step);
            r.woodPrice = ScaleAmount(p.woodPrice, m, step);
            r.stonePrice = ScaleAmount(p.stonePrice, m, step);
            r.ironPrice = ScaleAmount(p.ironPrice, m, step);
            r.moneyPrice = ScaleAmount(p.moneyPrice, m, step);
            r.soulsPrice = ScaleAmount(p.soulsPrice, m, step);
            r.bonesPrice = ScaleAmount(p.bonesPrice, m, step);
            r.spiritPrice = ScaleAmount(p.spiritPrice, m, step);
            r.allowancePrice = ScaleAmount(p.allowancePrice, m, step);
            r.spreaderPrice = ScaleAmount(p.spreaderPrice, m, step);
            r.deathMetalPrice = ScaleAmount(p.deathMetalPrice, m, step);
            if (people) r.peoplePrice = ScaleAmount(p.peoplePrice, m, step);
            // Work amounts are left unscaled.
            return r;
        }

        private static bool SamePrice(PriceBaseData a, PriceBaseData b)
        {
            // The work amounts are compared too, so any difference in them also counts as a
            // change.
            return a.foodPrice == b.foodPrice && a.woodPrice == b.woodPrice && a.stonePrice == b.stonePrice
                && a.ironPrice == b.ironPrice && a.moneyPrice == b.moneyPrice && a.peoplePrice == b.peoplePrice
                && a.soulsPrice == b.soulsPrice && a.bonesPrice == b.bonesPrice && a.spiritPrice == b.spiritPrice
                && a.allowancePrice == b.allowancePrice && a.spreaderPrice == b.spreaderPrice
                && a.deathMetalPrice == b.deathMetalPrice && a.workAmountPrice == b.workAmountPrice
                && a.workAmountPriceRepair == b.workAmountPriceRepair;
        }

        private static void WritePrices(ResearchContainer container, int skipId)
        {
            NativeParallelHashMap<int, ResearchSetting> map = container.ResearchSettingMap;
            if (!map.IsCreated) return;

            foreach (ResearchEntry entry in Session.Ordered)
            {
                ResearchSetting setting;
                // Items missing from the game's setting map are skipped entirely, and their cached
                // price and time are left as they were.
                if (!map.TryGetValue(entry.Id, out setting)) continue;

                if (entry.Id != skipId)
                {
                    PriceBaseData price;
                    float time;
                    Compute(entry, Session.LevelOf(entry.Id), out price, out time);
                    // The map is only written when the price or time really changed, and times
                    // within 0.0001 count as equal.
                    if (!SamePrice(setting.price, price) || Math.Abs(setting.researchTime - time) > 0.0001f)
                    {
                        setting.price = price;
                        setting.researchTime = time;
                        map[entry.Id] = setting;
                        RStats.PriceWrites++;
                    }
                }

                // The cache is filled from the map even for the skipped id, so PriceFor and
                // TimeFor report what the game will actually charge.
                entry.CurrentPrice = setting.price;
                entry.CurrentTime = setting.researchTime;
            }
        }

        // ------------------------------------------------------------------ Mastery

        public static double XpFor(ResearchEntry entry, int level)
        {
            // A null entry counts as tier 0. For example, with a base of 10, tier bonus 0.5, tier
            // 2, level bonus 0.2 and level 3, the result is 10 * 2 * 1.4 = 28.
            int tier = entry != null ? entry.TierIndex : 0;
            return RConfig.MasteryXpPerResearch.Value
                * (1d + RConfig.MasteryXpTierBonus.Value * tier)
                * (1d + RConfig.MasteryXpLevelBonus.Value * (level - 1));
        }

        /// <summary>
        /// Total experience a research is worth once it has been completed <paramref name="level"/> times.
        /// Level 1 is the ordinary reward; repeat levels add the same bonus scaled by the level number,
        /// which keeps the arithmetic sum closed-form.
        /// </summary>
        public static double XpThrough(ResearchEntry entry, int level)
        {
            if (level <= 0) return 0d;
            int tier = entry != null ? entry.TierIndex : 0;
            double perLevel = RConfig.MasteryXpPerResearch.Value * (1d + RConfig.MasteryXpTierBonus.Value * tier);
            double n = level;
            // With the XpFor example, levels 1 to 3 give 20 + 24 + 28 = 72, and here 20 * (3 + 0.2
            // * 3 * 2 / 2) = 72 as well.
            return perLevel * (n + RConfig.MasteryXpLevelBonus.Value * n * (n - 1d) / 2d);
        }

        public static void RecomputeMastery()
        {
            if (Session == null) return;
            ResearchMastery mastery = Session.Mastery;
            mastery.Configure(
                RConfig.MasteryMaxLevel.Value,
                RConfig.MasteryBaseRequiredXp.Value,
                RConfig.MasteryFormula.Value,
                RConfig.MasteryLevelUpMultiplier.Value,
                RConfig.CustomFormulaGrowth.Value,
                RConfig.CustomFormulaExponent.Value);
            // Mastery is rebuilt from zero on every call, so config changes and level edits give
            // the same result as if they had always been in place.
            mastery.Reset();

            if (RConfig.MasteryEnabled.Value && Active)
            {
                double xp = 0d;
                foreach (KeyValuePair<int, int> pair in Session.Levels)
                {
                    ResearchEntry entry;
                    Session.Entries.TryGetValue(pair.Key, out entry);
                    xp += XpThrough(entry, pair.Value);
                }
                mastery.AddExperience(xp, false);
            }

            // Bonuses are always set, and SetMasteryBonuses zeroes them when mastery is off or the
            // engine is inactive.
            SetMasteryBonuses(mastery.CurrentLevel);
        }

        private static void SetMasteryBonuses(int masteryLevel)
        {
            // Mastery level 1 gives no bonus. For example, at level 4 with 0.05 per level and a
            // cap of 0.25, the speed bonus is min(0.15, 0.25) = 0.15.
            int bonusLevels = masteryLevel - 1;
            bool enabled = RConfig.MasteryEnabled.Value && Active;
            MasterySpeedBonus = enabled ? Math.Min(RConfig.MasterySpeedPerLevel.Value * bonusLevels, RConfig.MasteryMaxSpeedBonus.Value) : 0d;
            MasteryDiscount = enabled ? Math.Min(RConfig.MasteryDiscountPerLevel.Value * bonusLevels, RConfig.MasteryMaxDiscount.Value) : 0d;
            MasteryPotency = enabled ? Math.Min(RConfig.MasteryPotencyPerLevel.Value * bonusLevels, RConfig.MasteryMaxPotency.Value) : 0d;
        }

        public static string MasteryBonusText()
        {
            return "Research speed +" + Pct(MasterySpeedBonus) + " | repeat discount -" + Pct(MasteryDiscount)
                + " | stacking potency +" + Pct(MasteryPotency);
        }

        private static string Pct(double v)
        {
            // For example, 0.15 becomes "15%" and 0.125 becomes "12.5%", with the invariant
            // culture so the decimal separator is always a dot.
            return (v * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        // ------------------------------------------------------------------ Save / load bridge

        public static void OnSaveData(SystemBase system, ref ResearchSaveData data)
        {
            if (Session == null || data.completeResearches == null) return;
            try
            {
                // Polling first commits a completion that OnUpdatePrefix has not yet seen, so it
                // is included in the save.
                Poll(ContainerOf(system).Container);
                ResearchSession session = Session;
                // The session is captured in a local so the delegate reads the session that
                // existed at save time.
                data.completeResearches = EncodeLevels(data.completeResearches, delegate(int id) { return session.LevelOf(id); });
                RStats.SavesEncoded++;
            }
            catch (Exception e)
            {
                Fail("OnSaveData", e);
            }
        }

        public static Dictionary<int, int> DecodeLevels(int[] saved, int saveVersion)
        {
            Dictionary<int, int> levels = new Dictionary<int, int>();
            if (saved == null) return levels;
            foreach (int id in saved)
            {
                int previous;
                levels.TryGetValue(id, out previous);
                // Only saves newer than version 15 record repeats as duplicate ids; in older ones every
                // listed research counts as level 1.
                levels[id] = saveVersion > 15 ? previous + 1 : 1;
            }
            return levels;
        }

        /// <summary>
        /// Expands the per-item levels back into the repeated ids the game writes for every completion.
        /// </summary>
        public static int[] EncodeLevels(int[] completed, Func<int, int> levelOf)
        {
            // Each id is kept once in the output and followed by level - 1 extra copies. For
            // example, [5, 7] with levels 3 and 1 becomes [5, 7, 5, 5]. A level of 0 or 1 adds
            // nothing.
            List<int> list = new List<int>(completed);
            foreach (int id in completed)
            {
                int level = levelOf(id);
                for (int i = 1; i < level; i++) list.Add(id);
            }
            return list.ToArray();
        }

        // ------------------------------------------------------------------ Greying out (read side only)

        public static void PostResearchStates(SystemBase system)
        {
            if (Session == null || !Active) return;
            try
            {
                NativeParallelHashMap<int, ResearchState> map = ResearchesState.ResearchStateMap;
                if (!map.IsCreated) return;

                ResearchContainer c = ContainerOf(system).Container;
                int current = c.CurrentResearchId.Value;
                float progress = c.ResearchProgress.Value;

                ResourcesContainer resources = ResourceState.AsResourcesContainer;
                // When a research is selected but its progress is not above zero, its price is
                // added back to the resource snapshot before the affordability checks.
                if (current >= 0 && progress <= 0f)
                {
                    ResearchSetting running;
                    if (c.ResearchSettingMap.TryGetValue(current, out running))
                    {
                        resources = resources.Increment(running.price);
                    }
                }

                foreach (ResearchEntry entry in Session.Ordered)
                {
                    int level = Session.LevelOf(entry.Id);
                    if (!CanRepeat(entry, level)) continue;

                    ResearchState existing;
                    if (!map.TryGetValue(entry.Id, out existing)) continue;
                    // Only items that the game has just marked Completed are derived again, and
                    // every other state is left as the game set it.
                    if (existing != ResearchState.Completed) continue;

                    // This is the game's own derivation with the repeat carve-out applied. The game's
                    // first check refuses anything already in complete_researches, which is what kept a
                    // repeatable research permanently greyed.
                    ResearchSetting s;
                    if (!c.ResearchSettingMap.TryGetValue(entry.Id, out s)) continue;

                    ResearchState state;
                    // The checks run in order, and the first match wins: owner building, parent
                    // exists, parent complete, currently running, then affordability.
                    if (!c.CompleteBuildings.Contains(s.ownerObjectId)) state = ResearchState.Locked;
                    else if (s.parentId >= 0 && !c.ResearchSettingMap.ContainsKey(s.parentId)) state = ResearchState.NoParentAvailable;
                    else if (s.parentId >= 0 && !c.CompleteResearches.Contains(s.parentId)) state = ResearchState.LockedNoParent;
                    else if (current == entry.Id) state = ResearchState.Researching;
                    else state = resources.Enough(s.price) ? ResearchState.Appropriate : ResearchState.ResourcesNotAppropriate;

                    map[entry.Id] = state;
                    RStats.StateOverrides++;
                }
            }
            catch (Exception e)
            {
                Fail("PostResearchStates", e);
            }
        }

        public static void PostOwnerStates(SystemBase system)
        {
            if (Session == null || !Active) return;
            try
            {
                NativeParallelHashMap<int, ResearchOwnerStateType> map = ResearchesState.OwnerStateMap;
                if (!map.IsCreated) return;

                ResearchContainer c = ContainerOf(system).Container;
                foreach (ResearchEntry entry in Session.Ordered)
                {
                    // Owner states are only touched for items that are repeatable at their current
                    // level.
                    if (!CanRepeat(entry, Session.LevelOf(entry.Id))) continue;

                    int owner = entry.Base.ownerObjectId;
                    ResearchOwnerStateType state;
                    if (!map.TryGetValue(owner, out state)) continue;

                    // Only the owner-locked answer is wrong for a repeat; a building whose parent is not
                    // complete is exactly as locked as the game says it is.
                    if (state == ResearchOwnerStateType.Locked
                        && c.CompleteBuildings.Contains(owner)
                        && (entry.Base.parentId < 0 || c.CompleteResearches.Contains(entry.Base.parentId)))
                    {
                        // Only a Locked state is changed, and only to AvailableResearch.
                        map[owner] = ResearchOwnerStateType.AvailableResearch;
                        RStats.OwnerOverrides++;
                    }
                }
            }
            catch (Exception e)
            {
                Fail("PostOwnerStates", e);
            }
        }

        // ------------------------------------------------------------------ Read side: price / time / display

        /// <summary>
        /// What the game should see as the item's price right now.
        /// </summary>
        public static PriceBaseData PriceFor(int id, PriceBaseData fallback)
        {
            ResearchEntry entry;
            // Returns the value cached by the last WritePrices, and falls back to the caller's
            // value when there is no session or the id is unknown.
            if (Session == null || !Session.Entries.TryGetValue(id, out entry)) return fallback;
            return entry.CurrentPrice;
        }

        public static float TimeFor(int id, float fallback)
        {
            ResearchEntry entry;
            if (Session == null || !Session.Entries.TryGetValue(id, out entry)) return fallback;
            return entry.CurrentTime;
        }

        public static double FactorAt(int level)
        {
            StackSettings s = StackSettings.FromConfig(MasteryPotency);
            // Compounding mode is shown as Linear here, so the factor for a single item reads as a
            // per-level figure.
            return StackPlanner.LevelFactor(level, s.Mode == StackingMode.Compounding ? StackingMode.Linear : s.Mode, s.Strength, s.Diminishing);
        }

        public static string LevelTag(int id, bool researchingNow)
        {
            if (Session == null || !Active || !RConfig.ShowLevelTags.Value) return "";
            ResearchEntry entry;
            if (!Session.Entries.TryGetValue(id, out entry) || !entry.HasEnabledCategory) return "";

            int level = Session.LevelOf(id);
            // While an item is running, the tag shows the level it will reach. Otherwise it shows
            // "[Lv 0]" before the first completion and "[Lv 2 -> 3]" at level 2.
            if (researchingNow) return "  [Lv " + (level + 1) + "]";
            if (level <= 0) return "  [Lv 0]";
            return "  [Lv " + level + " -> " + (level + 1) + "]";
        }

        public static string EffectLine(ResearchEntry entry)
        {
            int level = Session != null ? Session.LevelOf(entry.Id) : 0;
            string modeSuffix = RConfig.StackMode.Value == StackingMode.Compounding ? " (compounding)" : "";
            // Two decimals in the invariant culture, with the factors taken at the current level
            // and at the next one.
            return "Effects x" + FactorAt(level).ToString("0.00", CultureInfo.InvariantCulture)
                + " now, x" + FactorAt(level + 1).ToString("0.00", CultureInfo.InvariantCulture)
                + " next" + modeSuffix + (entry.Capped ? " - safety caps active" : "");
        }

        public static string HintLine(int id)
        {
            // Returns null instead of an empty string when there is nothing to show.
            if (Session == null || !Active || !RConfig.ShowLevelTags.Value) return null;
            ResearchEntry entry;
            if (!Session.Entries.TryGetValue(id, out entry) || !entry.HasEnabledCategory) return null;

            int level = Session.LevelOf(id);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Ungodly Research: ");
            if (level <= 0)
            {
                sb.Append("repeatable after the first research (no level limit)");
            }
            else
            {
                sb.Append("level ").Append(level).Append(" (no level limit) - ").Append(EffectLine(entry));
            }
            // The mastery suffix appears only above level 1, since that is where bonuses begin.
            if (RConfig.MasteryEnabled.Value && Session.Mastery.CurrentLevel > 1)
            {
                sb.Append(" | Mastery ").Append(Session.Mastery.CurrentLevel);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ The watcher coroutine

        public static IEnumerator<float> WatchLoop()
        {
            while (true)
            {
                try
                {
                    // Exceptions are swallowed so the loop keeps running, and only the first one
                    // is ever logged.
                    WatchTick();
                }
                catch (Exception e)
                {
                    if (!_watchErrorReported)
                    {
                        _watchErrorReported = true;
                        ResearchPlugin.Log.LogError("[Watcher] " + e);
                    }
                }
                // The interval is clamped to between 0.1 and 2 seconds, whatever the config value
                // is.
                yield return Timing.WaitForSeconds(Mathf.Clamp(RConfig.WatcherInterval.Value, 0.1f, 2f));
            }
        }

        private static void WatchTick()
        {
            FrontEnd.Watchdog();

            // When AiBridge.Poll returns true and the no-teleport option is on, settings are
            // marked dirty so the next settled Apply runs.
            if (AiBridge.Poll() && RConfig.RespectAiNoTeleport.Value) MarkConfigDirty();

            float now = Time.realtimeSinceStartup;
            if (now >= _nextHealthCheck)
            {
                // Errors are counted in 0.5 s real-time windows. For example, with a threshold of
                // 5, going from 12 to 18 errors in one window gives 6 and sets the fault.
                _nextHealthCheck = now + 0.5f;
                int errors = RStats.Errors;
                int delta = errors - _lastErrorCount;
                _lastErrorCount = errors;
                if (!Faulted && delta >= RConfig.ErrorFallbackThreshold.Value)
                {
                    Faulted = true;
                    ResearchPlugin.Log.LogWarning("[Health] The research engine hit " + delta + " errors in 0.5 s; the game's original research rules have taken over. Last error: " + RStats.LastError);
                    // Once Active is false, Compute returns base values, so the next Apply writes
                    // the game's own prices and times back.
                    MarkConfigDirty();
                }
            }
        }

        public static void ClearFaults()
        {
            Faulted = false;
            // The baseline moves to the current error count, so errors from before the clear
            // cannot trip the fault again at once.
            _lastErrorCount = RStats.Errors;
            MarkConfigDirty();
        }

        // ------------------------------------------------------------------ Small plumbing

        public static void OnConfigChanged()
        {
            MarkConfigDirty();
            // Marks the GUI for a redraw as well as scheduling a settled Apply.
            RGui.Dirty = true;
        }

        public static void MarkConfigDirty()
        {
            _configDirty = true;
            // Every new change restarts the 0.35 s settle wait that OnUpdatePrefix checks.
            _configChangedAt = Time.unscaledTime;
        }

        public static void MarkLevelsDirty()
        {
            _levelsDirty = true;
        }

        internal static ResearchContainerSingleton ContainerOf(SystemBase system)
        {
            return system.GetSingleton<ResearchContainerSingleton>();
        }

        internal static void Fail(string where, Exception e)
        {
            // Every error is counted, even when it is not logged, so WatchTick's burst check sees
            // repeated errors of the same kind.
            RStats.Fail(ref RStats.Errors, e);
            string key = where + ":" + e.GetType().Name;
            if (ReportedErrors.Add(key))
            {
                ResearchPlugin.Log.LogError("[" + where + "] " + e);
            }
        }
    }
}
