// Stand-in for the game's screens: the placement bar (PlacementUI, UnitButton, UILayoutGroup, UIPointerOver), the
// unit creator's list of unit bases (UnitEditorManager) and what the game's scenes hold when loaded (GameScenes).
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Landfall.TABS
{
    public interface IPlacementUI { }

    // The faction's unit bar: one button per unit, laid out in a row.
    public class PlacementUI : MonoBehaviour, IPlacementUI
    {
        [SerializeField] UIPointerOver m_pointerOverUnits;
        [SerializeField] UILayoutGroup unitLayoutGroup;

        void Awake()
        {
            if (!unitLayoutGroup)
            {
                var go = new GameObject("Units", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                unitLayoutGroup = go.AddComponent<UILayoutGroup>();
                m_pointerOverUnits = go.AddComponent<UIPointerOver>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RedrawFactionUnits(Faction faction)
        {
            Transform bar = unitLayoutGroup.transform;
            for (int i = bar.childCount - 1; i >= 0; i--) DestroyImmediate(bar.GetChild(i).gameObject);
            if (!faction) return;
            foreach (UnitBlueprint unit in faction.GetRearrangedUnits())
            {
                var go = new GameObject("UnitButton", typeof(RectTransform));
                go.transform.SetParent(bar, false);
                ((RectTransform)go.transform).sizeDelta = unitLayoutGroup.m_Element ? unitLayoutGroup.m_Element.sizeDelta : new Vector2(100f, 100f);
                var button = go.AddComponent<UnitButton>();
                button.SetupUnit(new UnitButton.UnitButtonData { unit = unit, placementUI = this });
                button.ShowCost(true);
            }
            unitLayoutGroup.Layout();
        }
    }

    public class UnitButton : MonoBehaviour
    {
        public class UnitButtonData
        {
            public UnitBlueprint unit;
            public IPlacementUI placementUI;
        }

        public DatabaseID UnitID;
        [SerializeField] Image m_icon;
        [SerializeField] TextMeshProUGUI m_cost;
        [SerializeField] TextMeshProUGUI m_customUnitCost;
        [SerializeField] LocalizeText m_unitName;
        UnitBlueprint unit;

        public string NameText => m_unitName && m_unitName.Text ? m_unitName.Text.text : "";
        public string CostText => m_cost && m_cost.enabled ? m_cost.text : "";

        void Awake()
        {
            if (!m_icon) m_icon = Child("Icon").gameObject.AddComponent<Image>();
            if (!m_cost) m_cost = Child("Cost").gameObject.AddComponent<TextMeshProUGUI>();
            if (!m_customUnitCost) m_customUnitCost = Child("CustomCost").gameObject.AddComponent<TextMeshProUGUI>();
            if (!m_unitName)
            {
                RectTransform n = Child("Name");
                n.gameObject.AddComponent<TextMeshProUGUI>();
                m_unitName = n.gameObject.AddComponent<LocalizeText>();
            }
        }

        RectTransform Child(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            return (RectTransform)go.transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupUnit(UnitButtonData unitButtonData)
        {
            unit = unitButtonData.unit;
            UnitID = unit.Entity.GUID;
            m_icon.sprite = unit.Entity.SpriteIcon;
            m_unitName.Localized = true;
            m_unitName.LocaleID = unit.Entity.Name;
            m_unitName.Refresh();
            m_customUnitCost.text = "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowCost(bool show)
        {
            m_cost.enabled = show;
            m_cost.text = show && unit ? unit.GetUnitCost(true).ToString() : "";
        }
    }

    // Lays its children out in a row, each as wide as the element, spacing apart, centred on the group.
    public class UILayoutGroup : MonoBehaviour
    {
        public RectTransform m_Element;
        public float spacing = 15f;

        public void Layout()
        {
            int n = transform.childCount;
            float w = m_Element ? m_Element.rect.width : 100f, pitch = w + spacing;
            for (int i = 0; i < n; i++)
            {
                Transform c = transform.GetChild(i);
                c.localPosition = new Vector3((i - (n - 1) * 0.5f) * pitch, 0f, 0f);
            }
        }
    }

    // Whether the pointer is over this part of the screen, told by the event system.
    public class UIPointerOver : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool PointerOver;

        public void OnPointerEnter(PointerEventData eventData) { PointerOver = true; }
        public void OnPointerExit(PointerEventData eventData) { PointerOver = false; }
    }

    // The contents of the game's scenes: a scene is filled as it loads, before anyone else hears of the load (the
    // world registers this first). The unit creator holds its UnitEditorManager with the game's unit bases.
    public static class GameScenes
    {
        public static void Register()
        {
            SceneManager.sceneLoaded -= Fill;
            SceneManager.sceneLoaded += Fill;
        }

        static void Fill(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != null && scene.name.Contains("UnitCreator"))
            {
                var editor = new GameObject("UnitEditor");
                editor.AddComponent<UnitEditorManager>().UnitBases = (GameWorld.EditorBases ?? new UnitEditorManager.UnitBaseWrapper[0]).ToArray();
            }
        }
    }
}

namespace Landfall.TABS.UnitEditor
{
    // The unit creator: the unit bases it offers.
    public class UnitEditorManager : MonoBehaviour
    {
        public class UnitBaseWrapper
        {
            public string BaseDisplayName;
            public Sprite BaseIcon;
            public UnitBlueprint UnitBaseBlueprint;
            public CharacterItem.UnitBaseRestrictions UnitBaseRestriction;
        }

        public UnitBaseWrapper[] UnitBases = new UnitBaseWrapper[0];
    }
}
