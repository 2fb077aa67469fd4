// Stand-in for the game's research UI: the research tree items with their hints, the price hint,
// the current-research panel, banner, indicator and info panel, and the research button. Each
// reads the research setting (price, time) from the container's settings map to build its text.
using System.Globalization;
using System.Runtime.CompilerServices;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using GameStandIn;
using Systems.GameStateSystems.GameState;
using TMPro;
using UI;
using UI.HelpersStorage;
using Unity.Collections;
using UnityEngine;
using Utility;

namespace UI.HelpersStorage
{
    public struct HintData
    {
        public string Tittle;
        public string Description;
        public string Restrictions;
        public PriceBaseData? price;
    }
}

namespace UI
{
    // A UI element showing a hint when hovered; Init sets the hint it shows.
    public class HintableElement : MonoBehaviour
    {
        public HintData ShownHint { get; private set; }

        public void Init(HintData hintData) { ShownHint = hintData; }
    }
}

namespace UI.Research
{
    internal static class ResearchUi
    {
        public static ResearchContainer Container => GameWorld.Research.GetSingleton<ResearchContainerSingleton>().Container;
        public static int CurrentId => Container.CurrentResearchId.Value;

        public static ResearchSetting Setting(int id)
        {
            ResearchSetting setting;
            Container.ResearchSettingMap.TryGetValue(id, out setting);
            return setting;
        }

        public static string NameOf(int id)
        {
            string key;
            return LocalizationStrings.GetResearchesString(GameWorld.NameKeys.TryGetValue(id, out key) ? key : "research " + id);
        }

        public static string PriceText(PriceBaseData price) { return new ResourcesContainer(ResourcesContainer.Amounts(price)).ToString(); }
        public static string Seconds(float seconds) { return seconds.ToString("0.#", CultureInfo.InvariantCulture) + " s"; }
    }

    public class ResearchItemBehaviour : HintableElement
    {
        public int researchId;
        private HintData _hintData;
        private string _researchName;

        // The tile's caption, set once at creation.
        public string Label { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartInit(int id, string researchName)
        {
            researchId = id;
            _researchName = researchName;
            ResearchSetting setting = ResearchUi.Setting(id);
            Label = LocalizationStrings.GetResearchesString(researchName) + " (" + ResearchUi.Seconds(setting.researchTime) + ")";
            UpdateShortHint();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateFullHint()
        {
            ResearchSetting setting = ResearchUi.Setting(researchId);
            ResearchState state;
            ResearchesState.ResearchStateMap.TryGetValue(researchId, out state);
            _hintData = new HintData
            {
                Tittle = LocalizationStrings.GetResearchesString(_researchName),
                Description = "time " + ResearchUi.Seconds(setting.researchTime),
                Restrictions = state == ResearchState.Locked ? "Needs its building"
                    : state == ResearchState.LockedNoParent || state == ResearchState.NoParentAvailable ? "Needs the previous research"
                    : state == ResearchState.ResourcesNotAppropriate ? "Not enough resources" : null,
                price = setting.price
            };
            Init(_hintData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateShortHint()
        {
            _hintData = new HintData { Tittle = LocalizationStrings.GetResearchesString(_researchName) };
            Init(_hintData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLocalizationUpdate()
        {
            _hintData.Tittle = LocalizationStrings.GetResearchesString(_researchName);
            Init(_hintData);
        }
    }

    public class ResearchHint : MonoBehaviour
    {
        public string PriceText { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePrice(int researchId)
        {
            ResearchSetting setting = ResearchUi.Setting(researchId);
            PriceText = ResearchUi.PriceText(setting.price);
        }
    }

    public class ResearchPanel : MonoBehaviour
    {
        public TMP_Text currentResearchTitle;

        private void Awake() { currentResearchTitle = gameObject.AddComponent<TMP_Text>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCurrentResearch()
        {
            int id = ResearchUi.CurrentId;
            ResearchSetting setting = ResearchUi.Setting(id);
            currentResearchTitle.text = id > 0 ? ResearchUi.NameOf(id) + " (" + ResearchUi.Seconds(setting.researchTime) + ")" : "";
        }
    }

    public class ResearchInfoPanel : MonoBehaviour
    {
        private TMP_Text _researchText;

        public string Text => _researchText.text;

        private void Awake() { _researchText = gameObject.AddComponent<TMP_Text>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            int id = ResearchUi.CurrentId;
            ResearchSetting setting = ResearchUi.Setting(id);
            _researchText.text = id > 0 ? ResearchUi.NameOf(id) + ": " + ResearchUi.PriceText(setting.price) + ", " + ResearchUi.Seconds(setting.researchTime) : "";
        }
    }

    public class ResearchIndicator : MonoBehaviour
    {
        public string Text { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GameStateUpdateConsume()
        {
            int id = ResearchUi.CurrentId;
            ResearchSetting setting = ResearchUi.Setting(id);
            Text = id > 0 ? "researching, " + ResearchUi.Seconds(setting.researchTime) + " in all" : "idle";
        }
    }

    // The button that opens and closes the research window; it counts the research the stock
    // can pay for right now.
    public class ResearchCloseButton : MonoBehaviour
    {
        public string Label { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateView()
        {
            ResearchContainer c = ResearchUi.Container;
            ResourcesContainer stock = ResourceState.AsResourcesContainer;
            int affordable = 0;
            NativeArray<int> ids = c.ResearchSettingMap.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < ids.Length; i++)
            {
                ResearchSetting setting = c.ResearchSettingMap[ids[i]];
                ResearchState state;
                if (ResearchesState.ResearchStateMap.TryGetValue(ids[i], out state) && (state == ResearchState.Appropriate || state == ResearchState.ResourcesNotAppropriate)
                    && stock.Enough(setting.price)) affordable++;
            }
            ids.Dispose();
            Label = "Research (" + affordable + " affordable)";
        }
    }

    public class ResearchCurrentItem : HintableElement
    {
        private HintData _hintData;
        private int _currentResearchId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHint()
        {
            _currentResearchId = ResearchUi.CurrentId;
            ResearchSetting setting = ResearchUi.Setting(_currentResearchId);
            _hintData = _currentResearchId > 0
                ? new HintData { Tittle = ResearchUi.NameOf(_currentResearchId), Description = "time " + ResearchUi.Seconds(setting.researchTime), price = setting.price }
                : new HintData();
            Init(_hintData);
        }
    }
}
