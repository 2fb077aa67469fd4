/*
 * Builds a per-run model of the game's research and hooks the game's research system and UI
 * through Harmony. ResearchSession.Create groups the available research items by id, resolves
 * display names, and classifies every object id named by an effect channel from its prefab entity,
 * OR-ing each channel's category into the entry. RPatches.Apply installs the hooks. They forward
 * lifecycle, map-build, simulation and state events to ResearchRuntime, and reroute the game's
 * reads of a setting's price and research time through ResearchRuntime.PriceFor/TimeFor. They also
 * add level tags to hints and titles, and hide cursor and mouse-wheel input from the game while
 * RGui's window is open and hovered. Patch zeroes the shared _passSites counter before each
 * harmony.Patch call, the transpilers increment it during that call, and callers read it right
 * after, so that order must hold.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ScriptableObjectDefinitions;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Systems;
using Systems.GameStateSystems;
using Systems.InputSystems;
using UI;
using UI.HelpersStorage;
using UI.Research;
using Utility;
using UngodlyDNOResearch.Leveling;

namespace UngodlyDNOResearch
{
    /// <summary>
    /// Cached classification of one object id, filled by ResearchSession.Classify; every field
    /// keeps its default until Classify finds an existing prefab entity for the id.
    /// </summary>
    public sealed class ObjectInfo
    {
        /// <summary>
        /// Set only when the prefab lookup succeeds, so an id with no prefab stays false and is
        /// looked up again each time Create meets it.
        /// </summary>
        public bool Known;
        public bool IsUnit;
        public bool IsBuilding;
        /// <summary>
        /// Stays 0 for non-units and for units whose UnitBase blob is not created.
        /// </summary>
        public float BaseAttackRate;
    }

    // `Id` is the game's research id, `Base` the research's own setting.
    // `Items` are the research items sharing that id; `Item` is the first of them.
    public sealed class ResearchEntry
    {
        public int Id;
        public ResearchSetting Base;
        /// <summary>
        /// Indexes Items directly, so it throws on an empty list; Create adds an item right after
        /// making each entry, so its entries always have at least one.
        /// </summary>
        public ResearchItem Item => Items[0];
        public readonly List<ResearchItem> Items = new List<ResearchItem>();
        /// <summary>
        /// Falls back to "Research &lt;id&gt;" when the item has no research name.
        /// </summary>
        public string NameKey;
        public string DisplayName;
        public int TierIndex;
        /// <summary>
        /// Flag set built by OR-ing every channel's category for every object id across all items
        /// of the entry.
        /// </summary>
        public StackCategory Categories;
        /// <summary>
        /// Price and time start from the first item's setting; later items with the same id do not
        /// change them.
        /// </summary>
        public PriceBaseData CurrentPrice;
        public float CurrentTime;
        public bool Capped;
        public bool StackingNow;

        /// <summary>
        /// True when any bit is shared with the enabled set, e.g. Categories A|B with enabled B
        /// gives a non-zero mask; an entry with no categories is never enabled.
        /// </summary>
        public bool HasEnabledCategory => (Categories & RConfig.EnabledCategories) != 0;
    }

    // A game run's research state.
    public sealed class ResearchSession
    {
        /// <summary>
        /// Keyed by research id; Ordered holds the same entries in the order ids were first met.
        /// </summary>
        public readonly Dictionary<int, ResearchEntry> Entries = new Dictionary<int, ResearchEntry>();
        public readonly List<ResearchEntry> Ordered = new List<ResearchEntry>();
        /// <summary>
        /// Only ids with a recorded level appear here; LevelOf reads a missing id as level 0.
        /// </summary>
        public readonly Dictionary<int, int> Levels = new Dictionary<int, int>();
        /// <summary>
        /// Shared cache across all entries, so an object named by several researches is classified
        /// once.
        /// </summary>
        public readonly Dictionary<int, ObjectInfo> Objects = new Dictionary<int, ObjectInfo>();
        public readonly ResearchMastery Mastery = new ResearchMastery();
        public int TrackedId = -1;
        public bool MapsReady;
        public string Origin = "";
        public int SaveVersion;
        public DateTime Started = DateTime.Now;

        public int LevelOf(int id) { return Levels.TryGetValue(id, out int level) ? level : 0; }

        /// <summary>
        /// Get-or-create: always returns an instance and stores a blank one on the first request,
        /// so every caller for the same id shares the same object.
        /// </summary>
        public ObjectInfo ObjectOf(int objectId)
        {
            if (!Objects.TryGetValue(objectId, out ObjectInfo info))
            {
                info = new ObjectInfo();
                Objects[objectId] = info;
            }
            return info;
        }

        /// <summary>
        /// Runs in two passes: all items are grouped first, so the classification pass sees every
        /// item of an entry before its categories are built.
        /// </summary>
        public static ResearchSession Create(ResearchSettingsDefinition config, EntityManager entityManager,
            NativeParallelHashMap<int, Entity> prefabs, string origin)
        {
            var session = new ResearchSession { Origin = origin };
            var items = config != null ? config.GetAvailableResearches() : null;
            // A null config or null item list yields a session with no entries but with Origin
            // set.
            if (items == null) return session;

            foreach (ResearchItem item in items)
            {
                // Null items and ids of zero or below are dropped.
                if (item == null || item.researchSetting.id <= 0) continue;
                // Duplicate ids share one entry: with ids 5, 7, 5 Ordered is [5, 7] and entry 5
                // holds two items, its Base taken from the first.
                if (!session.Entries.TryGetValue(item.researchSetting.id, out ResearchEntry entry))
                {
                    entry = new ResearchEntry
                    {
                        Id = item.researchSetting.id,
                        Base = item.researchSetting,
                        NameKey = item.researchName ?? ("Research " + item.researchSetting.id),
                        TierIndex = (int)item.researchSetting.tier,
                        CurrentPrice = item.researchSetting.price,
                        CurrentTime = item.researchSetting.researchTime
                    };
                    session.Entries[entry.Id] = entry;
                    session.Ordered.Add(entry);
                }
                entry.Items.Add(item);
            }

            // Each entry's category is whatever the object ids of its effects say.
            foreach (ResearchEntry entry in session.Ordered)
            {
                // The localized name is used only when non-empty; an empty result or an exception
                // leaves the raw key as the display name.
                try { string n = LocalizationStrings.GetResearchesString(entry.NameKey); entry.DisplayName = string.IsNullOrEmpty(n) ? entry.NameKey : n; }
                catch (Exception) { entry.DisplayName = entry.NameKey; }

                foreach (ResearchItem item in entry.Items)
                {
                    foreach (EffectChannel channel in Channels.All)
                    {
                        int count = channel.Length(item);
                        for (int i = 0; i < count; i++)
                        {
                            int id = channel.ObjectIdAt(item, i);
                            ObjectInfo info = session.ObjectOf(id);
                            // Only unknown objects are classified, so a missing prefab is retried
                            // on each later occurrence.
                            if (!info.Known) Classify(entityManager, prefabs, id, info);
                            // The channel decides the category from the info, even when the info
                            // is still unclassified.
                            entry.Categories |= channel.CategoryOf(info);
                        }
                    }
                }
            }
            return session;
        }

        /// <summary>
        /// Leaves info untouched when the map is not created, has no entry for the id, or the
        /// entity no longer exists.
        /// </summary>
        private static void Classify(EntityManager entityManager, NativeParallelHashMap<int, Entity> prefabs, int objectId, ObjectInfo info)
        {
            if (!prefabs.IsCreated || !prefabs.TryGetValue(objectId, out Entity prefab) || !entityManager.Exists(prefab)) return;
            info.Known = true;
            info.IsUnit = entityManager.HasComponent<UnitBase>(prefab);
            // Unit and building flags are read independently, so a prefab can carry both or
            // neither.
            info.IsBuilding = entityManager.HasComponent<BuildingBase>(prefab);
            if (!info.IsUnit) return;
            UnitBase unitBase = entityManager.GetComponentData<UnitBase>(prefab);
            // The blob is read only when created; otherwise the attack rate stays 0.
            if (unitBase.value.IsCreated) info.BaseAttackRate = unitBase.value.Value.attackRate;
        }
    }

    // Health counters.
    public static class RStats
    {
        /// <summary>
        /// Process-wide counters; Fail increments atomically, while other writers are not shown.
        /// </summary>
        public static int Completions, RepeatCompletions, Cancels;
        public static int Applies;
        public static int EntriesWritten, PriceWrites;
        public static int Recomputes;
        public static int UiRefreshes;
        public static int StateOverrides, OwnerOverrides;
        public static int SavesEncoded, LoadsDecoded, Reconciled;
        public static int Errors;
        public static int CrRedirected, CrErrors;
        public static double LastApplyMs;
        public static string LastError = "none";

        /// <summary>
        /// Increments the given counter atomically and overwrites LastError with the exception type
        /// and message, so only the latest failure is kept.
        /// </summary>
        public static void Fail(ref int counter, Exception e)
        {
            System.Threading.Interlocked.Increment(ref counter);
            LastError = e.GetType().Name + ": " + e.Message;
        }

        /// <summary>
        /// Zeroes every counter and puts LastError back to "none".
        /// </summary>
        public static void Reset()
        {
            Completions = RepeatCompletions = Cancels = 0;
            Applies = 0;
            EntriesWritten = PriceWrites = 0;
            Recomputes = 0;
            UiRefreshes = 0;
            StateOverrides = OwnerOverrides = 0;
            SavesEncoded = LoadsDecoded = Reconciled = 0;
            Errors = 0;
            CrRedirected = CrErrors = 0;
            LastApplyMs = 0;
            LastError = "none";
        }
    }

    internal static class RPatches
    {
        /// <summary>
        /// One line per patch attempt plus INFO lines; TranspileSettingReads edits the last line,
        /// so it relies on Patch adding exactly one line per call.
        /// </summary>
        public static readonly List<string> Report = new List<string>();
        public static int Applied, Failed;
        public static int MapHookSites, SettingReadSites, ScrollSites;
        public static bool MapHookFallback;

        private static MethodInfo _scrollGetter;
        private static MethodInfo _scrollFilter;
        private static MethodInfo _mapHook, _mapBuilder;
        private static MethodInfo _priceRef, _priceVal, _timeRef, _timeVal;
        /// <summary>
        /// Harmony runs a transpiler inside harmony.Patch, so the count is valid only right after
        /// the Patch call that reset it.
        /// </summary>
        private static int _passSites;                           // call sites in the current transpiler pass

        /// <summary>
        /// Order matters: each MethodInfo a transpiler or selector compares against (_mapBuilder,
        /// the price/time helpers, _scrollGetter) is resolved before the patch that uses it.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            int resolved = Channels.ResolveAll();
            Report.Add($"INFO     {resolved}/{Channels.All.Count} effect maps resolved on ResearchSystem");

            // Session lifecycle.
            Patch(harmony, AccessTools.Method(typeof(ResearchContainerSingleton), nameof(ResearchContainerSingleton.NewGameInitialize)),
                postfix: H(nameof(NewGamePostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchContainerSingleton), nameof(ResearchContainerSingleton.LoadGameInitialize)),
                postfix: H(nameof(LoadGamePostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchContainerSingleton), nameof(ResearchContainerSingleton.GetSaveData)),
                postfix: H(nameof(SaveDataPostfix)));

            // The effect maps are built in OnStartRunning; hook right after the build call.
            _mapHook = AccessTools.Method(typeof(ResearchRuntime), nameof(ResearchRuntime.OnEffectMapsBuilt));
            _mapBuilder = AccessTools.Method(typeof(ResearchSystem), "UpdateObjectResearchMap");
            MethodInfo startRunning = AccessTools.Method(typeof(ResearchSystem), "OnStartRunning");
            Patch(harmony, startRunning, transpiler: H(nameof(StartRunningTranspiler)));
            // Read straight after the transpiler pass; a missing target skips the reset, but the
            // earlier patches here leave the counter at zero.
            MapHookSites = _passSites;
            // Zero sites means the transpiler inserted nothing; two or more would fire the hook
            // repeatedly. Either way the builder gets a postfix instead, e.g. 2 sites leads to
            // unpatching and then the postfix.
            if (MapHookSites != 1)
            {
                // No unique call site: take the inserted hooks out and hook the builder itself instead.
                if (MapHookSites > 1) harmony.Unpatch(startRunning, HarmonyPatchType.Transpiler, harmony.Id);
                MapHookFallback = true;
                Report.Add($"INFO     OnStartRunning call site not unique ({MapHookSites}): using a postfix on UpdateObjectResearchMap instead");
                Patch(harmony, _mapBuilder, postfix: H(nameof(ObjectResearchMapPostfix)));
            }
            Patch(harmony, AccessTools.Method(typeof(ResearchSystem), "OnStopRunning"), prefix: H(nameof(StopRunningPrefix)));

            // The simulation update and the recompute trigger.
            Patch(harmony, AccessTools.Method(typeof(ResearchSystem), "OnUpdateSimulation"), prefix: H(nameof(UpdateSimulationPrefix)));
            // If the nested job type is absent the target is null and Patch records it as MISSING.
            Type cleanType = AccessTools.Inner(typeof(ResearchSystem), "CleanAffectsDataJob");
            Patch(harmony, cleanType != null ? AccessTools.Method(cleanType, "GetJob") : null,
                prefix: H(nameof(CleanAffectsPrefix)));

            // Research states and the per-player state.
            Patch(harmony, AccessTools.Method(typeof(UpdateResearchStateJob), "Run"), postfix: H(nameof(ResearchStatesPostfix)));
            Patch(harmony, AccessTools.Method(typeof(UpdateResearchOwnerStateJob), "Run"), postfix: H(nameof(OwnerStatesPostfix)));

            // Every surface DNO itself writes from a research setting.
            _priceRef = AccessTools.Method(typeof(RPatches), nameof(ScaledPriceRef));
            _priceVal = AccessTools.Method(typeof(RPatches), nameof(ScaledPriceVal));
            _timeRef = AccessTools.Method(typeof(RPatches), nameof(ScaledTimeRef));
            _timeVal = AccessTools.Method(typeof(RPatches), nameof(ScaledTimeVal));
            // Each listed UI or system method gets its price and research-time field reads
            // redirected to the scaled helpers.
            TranspileSettingReads(harmony, typeof(ResearchHint), "UpdatePrice");
            TranspileSettingReads(harmony, typeof(ResearchPanel), "UpdateCurrentResearch");
            TranspileSettingReads(harmony, typeof(ResearchItemBehaviour), "StartInit");
            TranspileSettingReads(harmony, typeof(ResearchItemBehaviour), "UpdateFullHint");
            TranspileSettingReads(harmony, typeof(ResearchInfoPanel), "Show");
            TranspileSettingReads(harmony, typeof(ResearchIndicator), "GameStateUpdateConsume");
            TranspileSettingReads(harmony, typeof(ResearchCloseButton), "UpdateView");

            // Our own hint lines and level suffix.
            Patch(harmony, AccessTools.Method(typeof(ResearchItemBehaviour), "UpdateFullHint"), postfix: H(nameof(ItemHintPostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchItemBehaviour), "UpdateShortHint"), postfix: H(nameof(ItemHintPostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchItemBehaviour), "OnLocalizationUpdate"), postfix: H(nameof(ItemHintPostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchPanel), "UpdateCurrentResearch"), postfix: H(nameof(PanelTitlePostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchInfoPanel), "Show"), postfix: H(nameof(InfoPanelPostfix)));
            Patch(harmony, AccessTools.Method(typeof(ResearchCurrentItem), "UpdateHint"), postfix: H(nameof(CurrentItemHintPostfix)));

            // Keep our sliders out of the game cursor's way.
            Patch(harmony, AccessTools.Method(typeof(GameCursorSystem), "OnUpdate"), prefix: H(nameof(GameCursorPrefix)));
            // Targets the parameterless overload only.
            Patch(harmony, AccessTools.Method(typeof(EventSystem), "IsPointerOverGameObject", Type.EmptyTypes), postfix: H(nameof(PointerOverPostfix)));

            // Keep the mouse wheel away from the game while it is over our windows; the filter is applied after
            // the AI mod's transpilers on the same methods.
            _scrollGetter = AccessTools.PropertyGetter(typeof(Input), nameof(Input.mouseScrollDelta));
            _scrollFilter = AccessTools.Method(typeof(RPatches), nameof(FilterScroll));
            // Only methods whose body directly calls the mouseScrollDelta getter are selected;
            // abstract methods have no body to read.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(PlayerInputSystem)))
            {
                if (method.IsAbstract || !CallsScrollGetter(method)) continue;
                HarmonyMethod transpiler = H(nameof(ScrollTranspiler));
                // Orders this transpiler after the AI mod's, so the filter also sees any scroll
                // calls that mod inserts.
                transpiler.after = new[] { AiBridge.AiGuid };
                // Sites are added only for patches that succeeded.
                if (Patch(harmony, method, transpiler: transpiler)) ScrollSites += _passSites;
            }

            // Coroutine hooks, ordered after the AI mod's.
            Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), new[] { typeof(System.Collections.IEnumerator) }),
                prefix: AfterAi(typeof(MecBridge), nameof(MecBridge.StartCoroutinePrefix)));
            Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StopCoroutine), new[] { typeof(System.Collections.IEnumerator) }),
                prefix: AfterAi(typeof(MecBridge), nameof(MecBridge.StopRoutinePrefix)));
            Patch(harmony, AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StopCoroutine), new[] { typeof(Coroutine) }),
                prefix: AfterAi(typeof(MecBridge), nameof(MecBridge.StopCoroutinePrefix)));

            ResearchPlugin.Log.LogInfo($"[Harmony] {Applied} patches applied, {Failed} failed; stacking hook sites: {MapHookSites}{(MapHookFallback ? " (fallback postfix)" : "")}, scaled price/time read sites: {SettingReadSites}, mouse-wheel sites: {ScrollSites}.");
        }

        private static HarmonyMethod H(string name) { return new HarmonyMethod(typeof(RPatches), name); }

        // Runs after the AI mod's patches, with the lowest priority.
        private static HarmonyMethod AfterAi(Type owner, string name)
        {
            HarmonyMethod method = new HarmonyMethod(owner, name);
            method.after = new[] { AiBridge.AiGuid };
            method.priority = Priority.Last;
            return method;
        }

        // Reports per patch; a failure is counted but does not stop the rest of the install.
        private static bool Patch(Harmony harmony, MethodBase target, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            // Names the hook after the first of prefix, postfix, transpiler that is set.
            string hookName = prefix != null ? prefix.method.Name : postfix != null ? postfix.method.Name : transpiler != null ? transpiler.method.Name : "?";
            // A missing target counts as failed and returns before _passSites is reset.
            if (target == null)
            {
                Failed++;
                Report.Add($"MISSING  target for {hookName}");
                ResearchPlugin.Log.LogWarning($"[Harmony] Patch target not found for {hookName}.");
                return false;
            }
            _passSites = 0;
            try
            {
                harmony.Patch(target, prefix, postfix, transpiler);
                Applied++;
                Report.Add($"OK       {target.DeclaringType.Name}.{target.Name} <- {hookName}");
                return true;
            }
            catch (Exception e)
            {
                // A failed patch is logged and counted, and the install continues with the next
                // patch.
                Failed++;
                Report.Add($"FAILED   {target.DeclaringType.Name}.{target.Name} <- {hookName}: {e.Message}");
                ResearchPlugin.Log.LogError("[Harmony] Failed to patch " + target.DeclaringType + "." + target.Name + ": " + e);
                return false;
            }
        }

        private static void TranspileSettingReads(Harmony harmony, Type type, string method)
        {
            MethodInfo target = AccessTools.Method(type, method);
            if (Patch(harmony, target, null, null, H(nameof(SettingReadTranspiler))))
            {
                SettingReadSites += _passSites;
                // Appends the count to the OK line Patch just added, e.g. "OK
                // ResearchHint.UpdatePrice <- SettingReadTranspiler (2 price/time read(s)
                // redirected)".
                Report[Report.Count - 1] += $" ({_passSites} price/time read(s) redirected)";
            }
        }

        // ----- session lifecycle ----------------------------------------------------------------

        private static void NewGamePostfix(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings)
        {
            // Harmony binds hook parameters by name to the original's arguments, so these names
            // must match the game's parameter names.
            ResearchRuntime.OnNewGame(system, prefabMap, gameSettings);
        }

        private static void LoadGamePostfix(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings, ref LoadData loadData)
        {
            ResearchRuntime.OnLoadGame(system, prefabMap, gameSettings, loadData);
        }

        private static void SaveDataPostfix(SystemBase system, ref ResearchSaveData __result)
        {
            // __result is passed by ref, so OnSaveData can change the save data the game returns.
            ResearchRuntime.OnSaveData(system, ref __result);
        }

        // ----- map build --------------------------------------------------------------------------

        private static IEnumerable<CodeInstruction> StartRunningTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copies every instruction unchanged and, after each call to the map builder, emits a
            // call to OnEffectMapsBuilt, so the hook runs once per build call after it returns.
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) continue;
                if (!(instruction.operand is MethodInfo method) || method != _mapBuilder) continue;
                _passSites++;
                // Argument 0 of the instance method OnStartRunning is the ResearchSystem itself,
                // passed as the hook's argument.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, _mapHook);
            }
        }

        private static void ObjectResearchMapPostfix(ResearchSystem __instance)
        {
            ResearchRuntime.OnEffectMapsBuilt(__instance);
        }

        private static void StopRunningPrefix()
        {
            ResearchRuntime.OnStopRunning();
        }

        // ----- simulation update ------------------------------------------------------------------

        private static void UpdateSimulationPrefix(ResearchSystem __instance)
        {
            ResearchRuntime.OnUpdatePrefix(__instance);
        }

        // Forces the game's full recompute when one is pending.
        private static void CleanAffectsPrefix(ref bool forceUpdate)
        {
            // Only ever raises the flag; when nothing is pending, the game's own forceUpdate value
            // is kept.
            if (ResearchRuntime.ConsumeForceRecompute()) forceUpdate = true;
        }

        private static void ResearchStatesPostfix(SystemBase system)
        {
            ResearchRuntime.PostResearchStates(system);
        }

        private static void OwnerStatesPostfix(SystemBase system)
        {
            ResearchRuntime.PostOwnerStates(system);
        }

        // ----- scaled price/time reads -------------------------------------------------------------

        // An address load right before the field read means the setting is read by reference.
        private static bool IsAddress(OpCode op)
        {
            // Only the instruction directly before the field load is inspected.
            return op == OpCodes.Ldflda || op == OpCodes.Ldloca || op == OpCodes.Ldloca_S ||
                   op == OpCodes.Ldarga || op == OpCodes.Ldarga_S || op == OpCodes.Ldelema || op == OpCodes.Ldsflda;
        }

        private static IEnumerable<CodeInstruction> SettingReadTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each ldfld of price or researchTime on a ResearchSetting becomes a call to a static
            // helper that takes the setting and returns the same type, so the stack shape is
            // unchanged. Reusing the instruction object keeps any labels pointing at it.
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                if (instruction.opcode != OpCodes.Ldfld) continue;
                if (!(instruction.operand is FieldInfo field) || field.DeclaringType != typeof(ResearchSetting)) continue;

                // An address on the stack needs the ref overload; a loaded struct value needs the
                // by-value one.
                bool byRef = i > 0 && IsAddress(code[i - 1].opcode);
                if (field.Name == nameof(ResearchSetting.price))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = byRef ? _priceRef : _priceVal;
                    _passSites++;
                }
                else if (field.Name == nameof(ResearchSetting.researchTime))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = byRef ? _timeRef : _timeVal;
                    _passSites++;
                }
            }
            return code;
        }

        /// <summary>
        /// The helpers pass the setting's id and unscaled field value to ResearchRuntime, which
        /// returns the value the game sees.
        /// </summary>
        public static PriceBaseData ScaledPriceRef(ref ResearchSetting setting) { return ResearchRuntime.PriceFor(setting.id, setting.price); }
        public static PriceBaseData ScaledPriceVal(ResearchSetting setting) { return ResearchRuntime.PriceFor(setting.id, setting.price); }
        public static float ScaledTimeRef(ref ResearchSetting setting) { return ResearchRuntime.TimeFor(setting.id, setting.researchTime); }
        public static float ScaledTimeVal(ResearchSetting setting) { return ResearchRuntime.TimeFor(setting.id, setting.researchTime); }

        // ----- level suffix in the research names -----------------------------------------------

        private static void ItemHintPostfix(ResearchItemBehaviour __instance, ref HintData ____hintData, string ____researchName)
        {
            // Harmony injects private fields through parameters named three underscores plus the
            // field name, so ____hintData is the instance's _hintData field, by reference.
            try
            {
                int id = __instance.researchId;
                // Items outside the current session are left as the game built them.
                if (id < 0 || ResearchRuntime.Session == null || !ResearchRuntime.Session.Entries.ContainsKey(id)) return;

                bool current = GameState.ResearchesState.currentResearchId == id;
                string tag = ResearchRuntime.LevelTag(id, current);

                // The title is rebuilt from the localized name plus the tag on every call, so the
                // tag never stacks up.
                ____hintData.Tittle = LocalizationStrings.GetResearchesString(____researchName) + tag;
                ____hintData.Restrictions = ResearchRuntime.HintLine(id);
                // The price is optional; it is scaled only when present.
                if (____hintData.price != null)
                    ____hintData.price = ResearchRuntime.PriceFor(id, ____hintData.price.Value);

                ((HintableElement)__instance).Init(____hintData);
            }
            catch (Exception e) { ResearchRuntime.Fail("ItemHint", e); }
        }

        private static void PanelTitlePostfix(TMP_Text ___currentResearchTitle)
        {
            // ___currentResearchTitle is the panel's currentResearchTitle field injected by
            // Harmony.
            AppendTag(___currentResearchTitle);
        }

        private static void InfoPanelPostfix(TMP_Text ____researchText)
        {
            AppendTag(____researchText);
        }

        /// <summary>
        /// Appends the current research's tag only if the tag is non-empty, the text is non-empty,
        /// and the text does not already end with it. With tag T, "Name" becomes "NameT", and a
        /// second call leaves it unchanged.
        /// </summary>
        private static void AppendTag(TMP_Text text)
        {
            try
            {
                int id = GameState.ResearchesState.currentResearchId;
                // An id of zero or below is treated as no current research.
                if (text == null || id <= 0) return;
                string tag = ResearchRuntime.LevelTag(id, true);
                if (tag.Length > 0 && !string.IsNullOrEmpty(text.text) && !text.text.EndsWith(tag, StringComparison.Ordinal))
                    text.text += tag;
            }
            catch (Exception e) { ResearchRuntime.Fail("TitleTag", e); }
        }

        private static void CurrentItemHintPostfix(ResearchCurrentItem __instance, ref HintData ____hintData, int ____currentResearchId)
        {
            try
            {
                // Skips when there is no current research or the title is still empty.
                if (____currentResearchId <= 0 || string.IsNullOrEmpty(____hintData.Tittle)) return;
                string tag = ResearchRuntime.LevelTag(____currentResearchId, true);
                // The EndsWith check makes repeated hint updates add the tag only once.
                if (tag.Length == 0 || ____hintData.Tittle.EndsWith(tag, StringComparison.Ordinal)) return;
                ____hintData.Tittle += tag;
                ((HintableElement)__instance).Init(____hintData);
            }
            catch (Exception e) { ResearchRuntime.Fail("CurrentItemHint", e); }
        }

        // ----- keep the game's build cursor off our windows --------------------------------------

        private static bool GameCursorPrefix()
        {
            // A false return makes Harmony skip the game's cursor update entirely while the window
            // is open; RGui sets the cursor instead.
            if (!RGui.Open) return true;
            RGui.EnforceCursor();
            return false;
        }

        private static void PointerOverPostfix(ref bool __result)
        {
            // Only forces true while the pointer is over the window; it never turns a true result
            // into false.
            if (RGui.Open && RGui.MouseOverWindow) __result = true;
        }

        // ----- keep the mouse wheel away from the game while it is over our windows --------------

        // A body that cannot be read counts as not reading the wheel.
        private static bool CallsScrollGetter(MethodInfo method)
        {
            // Unreadable bodies are swallowed and reported as not reading the wheel, so such
            // methods stay unpatched.
            try
            {
                foreach (KeyValuePair<OpCode, object> pair in PatchProcessor.ReadMethodBody(method))
                {
                    if (pair.Value is MethodInfo called && called == _scrollGetter) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        // The wheel getter itself, or UngodlyPatches' filtered delta.
        private static bool IsScrollSource(MethodInfo m)
        {
            // The other mod's filtered delta is matched by full type name, name, return type and
            // arity, so no compile-time reference to it is needed.
            if (m == null) return false;
            if (m == _scrollGetter) return true;
            return m.Name == "FilteredScrollDelta" && m.ReturnType == typeof(Vector2) && m.GetParameters().Length == 0 &&
                   m.DeclaringType != null && m.DeclaringType.FullName == "UngodlyDNO.UngodlyPatches";
        }

        private static IEnumerable<CodeInstruction> ScrollTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Inserts a FilterScroll call after each scroll source; it takes and returns a
            // Vector2, so the stack shape is unchanged. For example [call get_mouseScrollDelta,
            // stloc] becomes [call get_mouseScrollDelta, call FilterScroll, stloc].
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                if (instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) continue;
                if (!IsScrollSource(instruction.operand as MethodInfo)) continue;
                // Skips sources already followed by the filter, so running the pass twice does not
                // filter twice.
                if (i + 1 < code.Count && (code[i + 1].operand as MethodInfo) == _scrollFilter) continue;   // already filtered
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, _scrollFilter));
                _passSites++;
                i++;                                                                         // skip the inserted call
            }
            return code;
        }

        public static Vector2 FilterScroll(Vector2 delta)
        {
            // Returns a zero delta while the window is open and under the mouse; otherwise the
            // delta passes through unchanged.
            return RGui.Open && RGui.MouseOverWindow ? Vector2.zero : delta;
        }
    }
}
