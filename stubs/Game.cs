// Stand-in for the game's own classes (global namespace): written for this project from what src/ calls, plainly,
// not the game's code. One machine, one peer: every view is valid once awake and owned here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same text gives the same number in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different formula, so these numbers differ
            // from the game's hashes for the same text and only match hashes made within this
            // stub.
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public static class Utils
{
    // Depth first, the transform itself included.
    public static Transform FindChild(Transform aParent, string aName)
    {
        if (aParent.name == aName) return aParent;
        foreach (Transform c in aParent)
        {
            Transform t = FindChild(c, aName);
            if (t != null) return t;
        }
        return null;
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    // The bound keys, by the name after $KEY_.
    public readonly Dictionary<string, string> m_keys = new Dictionary<string, string> { { "Use", "E" } };

    /// <summary>
    /// This stub replaces only the $KEY_ tokens in m_keys and leaves every other $ token as
    /// written, whereas the game translates those tokens too.
    /// </summary>
    public string Localize(string text)
    {
        foreach (var k in m_keys) text = text.Replace("$KEY_" + k.Key, k.Value);
        return text;
    }
}

// The held buttons: the host sets them, the game reads them.
public static class ZInput
{
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static bool GetButton(string name) => Held.Contains(name);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() { instance = this; }
    public bool HasFocus() => m_hasFocus;
}

public class EnvSetup
{
    public string m_name;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    public float m_wind = 0.5f;
    private void Awake() { instance = this; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public float GetWindIntensity() => m_wind;
}

public enum LiquidType { Water }

public static class Floating
{
    // The world's still water.
    public static float s_waterLevel = 30f;
    /// <summary>
    /// This stub ignores position, waveFactor and type and always returns one level; the game's
    /// water has waves, so its level varies with place and time.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) => s_waterLevel;
}

public struct ZDOID
{
}

public class ZDO
{
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    public void Set(string name, float value) { m_floats[name] = value; }
    public float GetFloat(string name, float defaultValue = 0f) => m_floats.TryGetValue(name, out float v) ? v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long LocalPeer = 1;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// This stub answers true for every valid view; the game answers by whether this peer owns the
    /// object's ZDO.
    /// </summary>
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }

    // Calls the handler registered under that name, from this peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        // This stub runs the handler at once on this machine with LocalPeer as sender, whereas the
        // game routes the call over the network to the object's owner.
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = LocalPeer;
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;

    public int NameHash() => name.GetStableHashCode();
    public void ResetTime() { m_time = 0f; }
    public virtual string GetIconText() => "";
    public float GetRemaningTime() => m_ttl - m_time;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    // Adds a copy of the template, or refreshes the one already running.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long attacker = 0)
    {
        StatusEffect se = GetStatusEffect(statusEffect.NameHash());
        if (se != null)
        {
            if (resetTime) se.ResetTime();
            return se;
        }
        se = UnityEngine.Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        return se;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public enum Faction { Players, AnimalsVeg, ForestMonsters }

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed;
    protected readonly SEMan m_seman = new SEMan();

    protected virtual void Awake() { s_characters.Add(this); }
    public static List<Character> GetAllCharacters() { s_characters.RemoveAll(c => c == null); return s_characters; }
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public SEMan GetSEMan() => m_seman;
    public Faction GetFaction() => m_faction;
}

public class Humanoid : Character
{
}

public static class BaseAI
{
    // Creatures of one faction never fight; the passive animals fight nobody.
    public static bool IsEnemy(Character a, Character b)
    {
        Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb || fa == Faction.AnimalsVeg || fb == Faction.AnimalsVeg) return false;
        return !(a.IsTamed() && fb == Faction.Players) && !(b.IsTamed() && fa == Faction.Players);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextId = 1000;

    public string m_playerName = "Rider";
    public float m_maxCarryWeight = 300f;
    public float m_carriedWeight;
    private long m_playerID;
    private bool m_attached;
    private Transform m_attachPoint;
    private ShipControlls m_shipControl;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_playerID = ++s_nextId;
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() { s_players.RemoveAll(p => p == null); return s_players; }
    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.m_playerID == playerID);
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsEncumbered() => m_carriedWeight > m_maxCarryWeight;

    public bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public void AttachStart(Transform attachPoint)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        FollowAttach();
    }
    public void AttachStop() { m_attached = false; m_attachPoint = null; }

    public void StartShipControl(ShipControlls shipControl)
    {
        m_shipControl = shipControl;
        AttachStart(shipControl.m_attachPoint);
    }
    public Ship GetControlledShip() => m_shipControl != null ? m_shipControl.GetShip() : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_shipControl == null) return;
        m_shipControl = null;
        AttachStop();
    }

    // The player's input for this step. Steering goes to the ship; jumping or dodging lets go of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool block, bool jump, bool crouch, bool run, bool dodge)
    {
        // This stub uses only movedir, jump and dodge, and only while steering; the game's player
        // also moves, attacks, blocks, crouches and runs from these arguments.
        Ship ship = GetControlledShip();
        if (ship == null) return;
        if (jump || dodge) { StopDoodadControl(); return; }
        ship.ApplyControlls(movedir);
    }

    private void FixedUpdate()
    {
        if (this != m_localPlayer) return;
        var move = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f,
            (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        SetControls(move, false, false, ZInput.GetButton("Jump"), false, false, ZInput.GetButton("Dodge"));
    }

    private void Update()
    {
        m_seman.Update(Time.deltaTime);
        FollowAttach();
    }

    private void FollowAttach()
    {
        if (m_attached && m_attachPoint != null) transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public GameObject[] m_fragmentRoots;
}

public class ImpactEffect : MonoBehaviour
{
    public bool m_damageToSelf = true;
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    // One copy of each effect prefab at the spot.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default)
    {
        // This stub ignores baseParent, scale, variant and source; the game's effect list applies
        // the parent and scale to what it spawns.
        var made = new List<GameObject>();
        foreach (GameObject p in m_effectPrefabs)
            if (p != null) made.Add(UnityEngine.Object.Instantiate(p, basePos, baseRot));
        return made.ToArray();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    // The world's database takes the items of the one loaded before it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject item in other.m_items) if (!m_items.Contains(item)) m_items.Add(item);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$KEY_Use";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    private Ship m_ship;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_ship = GetComponentInParent<Ship>();
        if (m_nview != null) m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    public Ship GetShip() => m_ship;
    public string GetHoverText() => Localization.instance.Localize("[$KEY_Use] " + m_hoverText);

    // Asks the owner for control; from further than m_maxUseRange, nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid()) return false;
        Player p = character as Player;
        if (p == null || Vector3.Distance(p.transform.position, m_attachPoint.position) > m_maxUseRange) return false;
        m_nview.InvokeRPC("RequestControl", p.GetPlayerID());
        return true;
    }

    private void RPC_RequestControl(long sender, long playerID)
    {
        Player p = Player.GetPlayer(playerID);
        if (p != null) p.StartShipControl(this);
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    // The stages in the order Forward and Backward step through them.
    private static readonly Speed[] Stages = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };

    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public float m_sailForceFactor = 0.3f;
    public float m_stearForce = 0.5f;
    public float m_rudderSpeed = 0.5f;
    public float m_backwardForce = 0.2f;
    public float m_dampingForward = 0.003f;
    public float m_dampingSideway = 0.05f;
    public float m_waterImpactDamage = 10f;
    public EffectList m_waterImpactEffect = new EffectList();

    private Rigidbody m_body;
    private ZNetView m_nview;
    private Speed m_speed = Speed.Stop;
    private float m_rudderValue;
    private float m_sendRudderTime;
    private bool m_pressedForward, m_pressedBackward;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("Stop", sender => m_speed = Speed.Stop);
        m_nview.Register("Forward", sender => Step(1));
        m_nview.Register("Backward", sender => Step(-1));
        m_nview.Register<float>("Rudder", (sender, value) => m_rudderValue = value);
    }

    private void Step(int by)
    {
        int i = Array.IndexOf(Stages, m_speed) + by;
        m_speed = Stages[Mathf.Clamp(i, 0, Stages.Length - 1)];
    }

    public Speed GetSpeedSetting() => m_speed;
    public float GetRudderValue() => m_rudderValue;

    // One stage a press; the rudder turns toward the input at m_rudderSpeed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir)
    {
        bool fwd = dir.z > 0.5f, back = dir.z < -0.5f;
        if (fwd && !m_pressedForward) m_nview.InvokeRPC("Forward");
        if (back && !m_pressedBackward) m_nview.InvokeRPC("Backward");
        m_pressedForward = fwd;
        m_pressedBackward = back;
        float rudder = Mathf.MoveTowards(m_rudderValue, dir.x, m_rudderSpeed * Time.fixedDeltaTime);
        if (rudder != m_rudderValue && Time.time - m_sendRudderTime > 0.2f)
        {
            m_sendRudderTime = Time.time;
            m_nview.InvokeRPC("Rudder", rudder);
        }
        else m_rudderValue = rudder;
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    // Floats on the water, sails with the wind by the speed stage, steers by the rudder and damps the speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // This stub uses one spring toward the water level at the pivot, plus damping, and never
        // reads m_floatCollider or the impact fields; the game's ship samples the waves at points
        // taken from its float collider.
        if (m_body == null || !m_nview.IsOwner()) return;
        Transform t = transform;
        float depth = Floating.GetLiquidLevel(t.position) - t.position.y;
        if (depth <= 0f) return;
        Vector3 v = m_body.linearVelocity;
        m_body.AddForce(Vector3.up * (-Physics.gravity.y + 40f * depth - 6f * v.y), ForceMode.Acceleration);

        Vector3 fwd = t.forward, side = t.right;
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
        float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : m_speed == Speed.Slow ? 0.25f : 0f;
        m_body.AddForce(fwd * (m_sailForceFactor * sail * wind), ForceMode.Acceleration);
        if (m_speed == Speed.Back) m_body.AddForce(-fwd * m_backwardForce, ForceMode.Acceleration);

        float along = Vector3.Dot(v, fwd);
        Vector3 spin = m_body.angularVelocity;
        spin.y = m_rudderValue * m_stearForce * along * 0.1f;
        m_body.angularVelocity = spin;
        m_body.AddForce(-fwd * (along * m_dampingForward) - side * (Vector3.Dot(v, side) * m_dampingSideway), ForceMode.VelocityChange);
    }

    // Whether the player stands in the ship's trigger box.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPlayerInBoat(long playerID) => IsPlayerInBoat(Player.GetPlayer(playerID));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPlayerInBoat(Player player)
    {
        if (player == null) return false;
        foreach (BoxCollider box in GetComponents<BoxCollider>())
            if (box.isTrigger && box.enabled && box.Holds(player.transform.position)) return true;
        return false;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot;
    public RectTransform m_statusEffectTemplate;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake() { instance = this; }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects());
    }

    // One slot a shown effect: its icon and its icon text, or the seconds left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            UnityEngine.Object.Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            var slot = UnityEngine.Object.Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            slot.gameObject.SetActive(true);
            m_statusEffects.Add(slot);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect se = statusEffects[i];
            m_statusEffects[i].Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            string text = se.GetIconText();
            if (string.IsNullOrEmpty(text)) text = Mathf.CeilToInt(se.GetRemaningTime()) + "s";
            m_statusEffects[i].Find("TimeText").GetComponent<TMP_Text>().text = text;
        }
    }

    public List<RectTransform> GetSlots() => m_statusEffects;
}
