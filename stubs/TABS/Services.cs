// Stand-in for the game's services: ServiceLocator, GameStateManager, the game mode (GameModeService, BaseGameMode,
// Brush), TeamSystem in the Unity.Entities world, ModalPanel, SoundPlayer and its bank, ScreenShake, MainCam,
// CampaignPlayerDataHolder and PlayerActions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.Audio;

// Finds the game's services by type; the services register themselves with AddService.
public class ServiceLocator : MonoBehaviour
{
    static readonly List<object> services = new List<object>();

    public static void AddService(object service)
    {
        services.Remove(service);
        services.Add(service);
    }

    public static T GetService<T>() where T : class
    {
        for (int i = services.Count - 1; i >= 0; i--)
        {
            if (services[i] is UnityEngine.Object o && !o) { services.RemoveAt(i); continue; }
            if (services[i] is T t) return t;
        }
        return null;
    }
}

// The game's choice card: a title, a text and up to three buttons.
public class ModalPanel : MonoBehaviour
{
    public bool IsPopupOpen;
    public string Title, Text;
    public string[] Buttons = new string[0];
    Action[] actions = new Action[0];

    public void Choice(string title, string text, Action yesAction, Action noAction, Action otherAction,
        string yesText, string noText, string otherText, bool hideOther, bool hideClose, string[] replacements)
    {
        var names = new List<string>();
        var acts = new List<Action>();
        void Add(string label, Action a, bool hidden) { if (label != null && !hidden) { names.Add(label); acts.Add(a); } }
        Add(yesText, yesAction, false);
        Add(noText, noAction, false);
        Add(otherText, otherAction, hideOther);
        Title = title;
        Text = text;
        Buttons = names.ToArray();
        actions = acts.ToArray();
        IsPopupOpen = true;
    }

    // Presses one of the buttons of the open card: it closes and runs that button's action.
    public void Press(int button)
    {
        if (!IsPopupOpen || button < 0 || button >= actions.Length) return;
        IsPopupOpen = false;
        actions[button]?.Invoke();
    }
}

public class SoundPlayer : MonoBehaviour
{
    public SoundBank soundBank;
}

public class SoundBank : ScriptableObject
{
    public SoundBankCategory[] Categories = new SoundBankCategory[0];

    // A reference reads "Category/Effect".
    public SoundEffectInstance GetSoundEffect(string soundRef)
    {
        if (string.IsNullOrEmpty(soundRef)) return null;
        int slash = soundRef.IndexOf('/');
        string cat = slash >= 0 ? soundRef.Substring(0, slash) : null, effect = slash >= 0 ? soundRef.Substring(slash + 1) : soundRef;
        foreach (SoundBankCategory c in Categories)
            if (c != null && (cat == null || c.categoryName == cat))
                foreach (SoundEffectInstance s in c.soundEffects ?? new SoundEffectInstance[0])
                    if (s != null && s.soundRef == effect) return s;
        return null;
    }
}

[Serializable]
public class SoundBankCategory
{
    public string categoryName;
    public AudioMixerGroup categoryMixerGroup;
    public SoundEffectInstance[] soundEffects = new SoundEffectInstance[0];
}

[Serializable]
public class SoundEffectInstance
{
    public string soundRef;
    public SoundEffectVariations[] clipTypes = new SoundEffectVariations[0];
}

[Serializable]
public class SoundEffectVariations
{
    public AudioClip[] clips = new AudioClip[0];
}

// Shakes the main camera: forces near the camera push it, a spring brings it back.
public class ScreenShake : MonoBehaviour
{
    public static ScreenShake Instance;
    Vector3 velocity, offset;

    void Awake() { Instance = this; }

    public void AddForce(Vector3 force, Vector3 point)
    {
        float dist = (point - transform.position).magnitude;
        velocity += force / (1f + dist * 0.1f);
    }

    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        velocity += (-offset * 60f - velocity * 8f) * dt;
        Vector3 step = velocity * dt;
        offset += step;
        transform.localPosition += step;
    }
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera m_camera;

    void Awake()
    {
        instance = this;
        if (!m_camera) m_camera = GetComponent<Camera>();
    }
}

public class CampaignPlayerDataHolder
{
    public static GameModeState CurrentGameModeState;
}

namespace Landfall.TABS
{
    public enum GameModeState { Default, Spectating }
}

namespace Landfall.TABS.Services
{
    public interface ITimeService { }
}

namespace Landfall.TABS_Input
{
    public enum InputType { MouseAndKeyboard, Controller }

    public class PlayerActions
    {
        public static PlayerActions Instance;
        public InputType InputType;
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState, EndState }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState;

        internal static bool InBattle
        {
            get { GameStateManager g = ServiceLocator.GetService<GameStateManager>(); return g && g.GameState == GameState.BattleState; }
        }
    }
}

namespace Landfall.TABS.GameMode
{
    public class Brush
    {
        public UnitBlueprint UnitToSpawn;
    }

    public class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode;
    }

    // A battle: once both sides have fielded units, the side left standing wins.
    public class BaseGameMode : MonoBehaviour
    {
        public Brush Brush = new Brush();
        public Team? Winner;
        public string WinnerText;

        void Update()
        {
            if (!GameStateManager.InBattle || Winner.HasValue) return;
            TeamSystem ts = Unity.Entities.World.Active?.GetExistingManager<TeamSystem>();
            if (ts == null) return;
            List<Unit> red = ts.GetTeamUnits(Team.Red), blue = ts.GetTeamUnits(Team.Blue);
            if (red.Count == 0 || blue.Count == 0) return;
            bool redUp = red.Any(u => u.data && !u.data.Dead), blueUp = blue.Any(u => u.data && !u.data.Dead);
            if (redUp != blueUp) DecideWinner(redUp ? Team.Red : Team.Blue, "");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DecideWinner(Team winningTeam, string subText)
        {
            Winner = winningTeam;
            WinnerText = subText;
            GameStateManager g = ServiceLocator.GetService<GameStateManager>();
            if (g) g.GameState = Landfall.TABS.GameState.GameState.EndState;
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    // The units on the field, by team.
    public class TeamSystem
    {
        readonly List<Unit> units = new List<Unit>();

        public void AddUnit(Unit unit) { if (unit && !units.Contains(unit)) units.Add(unit); }

        public List<Unit> GetAllUnits()
        {
            units.RemoveAll(u => !u);
            return new List<Unit>(units);
        }

        public List<Unit> GetTeamUnits(Team team) { return GetAllUnits().Where(u => u.Team == team).ToList(); }

        internal Unit NearestEnemy(Unit self, Vector3 from)
        {
            Unit best = null;
            float bestD = float.MaxValue;
            foreach (Unit u in GetAllUnits())
            {
                if (!self || u.Team == self.Team || !u.data || u.data.Dead || !u.data.mainRig) continue;
                float d = (u.data.mainRig.position - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = u; }
            }
            return best;
        }
    }
}

namespace Unity.Entities
{
    // The entity world of the game's systems; the game's systems live in it as managers.
    public class World
    {
        public static World Active;
        readonly List<object> managers = new List<object>();

        /// <summary>
        /// This CreateManager hands back a manager of that type already in the world instead of
        /// adding a second one, which is the job of GetOrCreateManager in Unity.Entities, where
        /// CreateManager always builds a new manager.
        /// </summary>
        public T CreateManager<T>() where T : class, new()
        {
            T m = GetExistingManager<T>();
            if (m == null) managers.Add(m = new T());
            return m;
        }

        public T GetExistingManager<T>() where T : class
        {
            foreach (object m in managers) if (m is T t) return t;
            return null;
        }
    }
}
