using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using TMPro;

namespace Wavekeeper;

// Tiny JSON reader. Arrays come back as List<object>,
// objects as Dictionary<string,object>, numbers as double, strings as string.
internal static class MiniJson
{
  /// <summary>
  /// Anything after the first value is not read.
  /// </summary>
  internal static object Parse(string s) { int i = 0; return Value(s, ref i); }
  private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

  private static object Value(string s, ref int i)
  {
    Skip(s, ref i);
    if (i >= s.Length) throw new FormatException("unexpected end");
    char c = s[i];
    if (c == '{') // object
    {
      var o = new Dictionary<string, object>();
      i++; Skip(s, ref i);
      if (s[i] == '}') { i++; return o; }
      while (true)
      {
        Skip(s, ref i); string k = Text(s, ref i);
        Skip(s, ref i); if (s[i] != ':') throw new FormatException("expected ':' at " + i);
        i++; o[k] = Value(s, ref i);
        Skip(s, ref i);
        if (s[i] == ',') { i++; continue; }
        if (s[i] == '}') { i++; return o; }
        throw new FormatException("expected ',' or '}' at " + i);
      }
    }
    if (c == '[') // array
    {
      var a = new List<object>();
      i++; Skip(s, ref i);
      if (s[i] == ']') { i++; return a; }
      while (true)
      {
        a.Add(Value(s, ref i));
        Skip(s, ref i);
        if (s[i] == ',') { i++; continue; }
        if (s[i] == ']') { i++; return a; }
        throw new FormatException("expected ',' or ']' at " + i);
      }
    }
    if (c == '"') return Text(s, ref i);
    // Near the end of the input these compare fewer characters and do not match.
    if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
    if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
    if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }

    int start = i;
    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
    if (i == start) throw new FormatException("unexpected '" + c + "' at " + i);
    // A scan that matches the character set but not a number makes double.Parse throw
    // FormatException.
    return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
  }

  private static string Text(string s, ref int i)
  {
    if (s[i] != '"') throw new FormatException("expected text at " + i);
    i++;
    var b = new System.Text.StringBuilder();
    while (i < s.Length && s[i] != '"')
    {
      char c = s[i++];
      if (c == '\\' && i < s.Length)
      {
        char e = s[i++];
        switch (e)
        {
          case 'n': b.Append('\n'); break;
          case 't': b.Append('\t'); break;
          case 'r': b.Append('\r'); break;
          case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
          // Other escapes keep the escaped character, which covers \", \\ and \/.
          default: b.Append(e); break;
        }
      }
      else b.Append(c);
    }
    i++; // closing quote
    return b.ToString();
  }

  // Typed accessors.
  internal static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
  internal static List<object> Arr(object o) { return o as List<object>; }
  internal static string Str(object o) { return o as string; }
  /// <summary>
  /// Null, strings, booleans and containers all give the fallback.
  /// </summary>
  internal static float Num(object o, float fallback = 0f) { return o is double d ? (float)d : fallback; }

  internal static object Get(Dictionary<string, object> d, string key)
  {
    object v;
    // A null dictionary gives null, the same as a missing key.
    return d != null && d.TryGetValue(key, out v) ? v : null;
  }

  internal static float[] Floats(object o)
  {
    var a = Arr(o);
    if (a == null) return new float[0];
    var r = new float[a.Count];
    // Non-numeric elements become 0.
    for (int i = 0; i < r.Length; i++) r[i] = Num(a[i]);
    return r;
  }

  internal static string[] Strings(object o)
  {
    var a = Arr(o);
    if (a == null) return new string[0];
    var r = new string[a.Count];
    // Non-string elements become empty strings.
    for (int i = 0; i < r.Length; i++) r[i] = Str(a[i]) ?? "";
    return r;
  }
}

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
  public const string GUID = "dalvolin.Wavekeeper";
  public const string NAME = "Wavekeeper";
  public const string VERSION = "0.1.0";

  internal static ManualLogSource Log;
  internal static ConfigEntry<bool> DetailedLog;

  void Awake()
  {
    Log = Logger;

    // Section "9 " sorts last in the Configuration Manager.
    DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false,
        "Writes board details to the BepInEx log. With it on, F8 in a world saves the game's model parts for the board editor.");

    // Info.Location is the plugin assembly's path, so data is read from beside it.
    Data.Load(Path.GetDirectoryName(Info.Location));

    var harmony = new Harmony(GUID);
    harmony.PatchAll(typeof(Plugin).Assembly);

    int n = 0;
    foreach (var _ in harmony.GetPatchedMethods()) n++;
    Log.LogInfo(NAME + " " + VERSION + " loaded (" + n + " patched methods)");
  }

  void Update() => Exporter.Update();

  // The charge bar is drawn in immediate mode.
  void OnGUI() => Surf.DrawBar();

  internal static void Debug(string s) { if (DetailedLog.Value) Log.LogInfo(s); }
}

// Charge, jump, and land.
//
// While Jump is held on a boat, a bar beside the screen centre fills. Letting
// go while afloat launches the boat upward at 3 to 6 m/s depending on the load.
// Landing after a high enough jump grants a speed rush.
//
// Height is measured as the hull's height above the water level.
internal static class Surf
{
  private const float MaxCharge   = 1.2f;
  private const float UpMin       = 3f;
  private const float UpMax       = 6f;
  private const float Gravity     = 9.81f;
  private const float CrestHeight = 2f;
  private const float HoldFull    = 2.0f;  // Holding at the top this long calls the jump off.
  private const float MinHeight   = 1.2f;  // Only a jump this high pays.
  private const float AfloatHeight= 0.5f;  // Below this height above the water the boat counts as afloat.
  private const float TickGap     = 0.25f; // Tick counts as stopped once it has not run this long.

  // The bonus.
  private const float BasePct      = 10f;
  private const float PctPerMeter  = 8f;
  private const float MaxMeters    = 4f;
  private const float EnemyPct     = 15f;
  private const float EnemyRange   = 40f;
  private const float ComboStep    = 0.25f;
  private const int   MaxCombo     = 8;
  private const float MaxPct       = 200f;
  private const float BaseSeconds  = 4f;
  private const float SecondsPerMeter = 1f;
  private const float EnemySeconds = 2f;
  private const float ComboSeconds = 0.5f;
  private const float MaxSeconds   = 15f;

  private const float LandKick     = 4f;
  private const float Buffer       = 0.5f;
  private const float BigJump      = 2.5f;  // Effects play above this much height.

  private static Ship _ship;
  private static float _charge;
  private static bool _charging;
  private static bool _jumping;
  private static bool _enemy;
  private static bool _crest;
  private static float _jumpAt;
  private static float _maxHeight;
  private static float _nextEnemyCheck;
  private static float _fullFor;

  // The jump's upward speed is applied by hand while the flag is set.
  private static float _vy;
  private static float _pendingLoad;
  private static float _pendingUntil;
  private static bool _flying;

  // After a load holds at the top: hold and release have to start fresh, so
  // holding through a cancel cannot chain into another jump.
  private static bool _waitRelease;

  // The drawn bar.
  private static Texture2D _px;

  private static float _tickAt = -10f;   // When Tick last ran.

  internal static int Combo;      // Shown on the rush icon while the chain runs
  internal static float LeapAt = -10f;   // When the last jump started, so the body can bend into it.
  internal static float LandAt = -10f;

  internal static float Pct;      // The size of the rush now running
  internal static float Until;    // When it runs out

  internal static float Charge01 => _charging ? Mathf.Clamp01(_charge / MaxCharge) : 0f;
  internal static bool InAir => _jumping;
  internal static bool Charging => _charging;

  // Flags for the body to read. x: crouch from the load or a fresh landing, 0 to 1. y: in the air now, 0 or 1. z: how fresh the jump is, rising over 0.15 s and then fading over 0.6 s.
  internal static Vector3 Moments()
  {
    float t = Time.time;
    // Crouch starts at 0.35 as soon as charging begins and reaches 1 at full load.
    float c = _charging ? Mathf.Lerp(0.35f, 1f, Charge01) : 0f;
    // A short dip right after landing.
    float sinceLand = t - LandAt;
    // The dip starts at 0.8 and falls to 0 over 0.30 s.
    if (sinceLand >= 0 && sinceLand < 0.30f) c = Mathf.Max(c, 0.8f * (1f - sinceLand / 0.30f));
    // The airborne flag waits 0.12 s after the leap.
    float a = (_jumping && t - LeapAt > 0.12f) ? 1f : 0f;
    float sinceLeap = t - LeapAt;
    // Example: 0.075 s after the leap j is 0.5, and at 0.45 s it is 0.5 again on the way down.
    // From 0.75 s on it is 0.
    float j = 0f; if (sinceLeap >= 0 && sinceLeap < 0.15f) j = sinceLeap / 0.15f; else if (sinceLeap >= 0.15f) j = Mathf.Max(0f, 1f - (sinceLeap - 0.15f) / 0.6f);
    return new Vector3(c, a, j);
  }

  // Speed bonus for this ship while the rush runs.
  internal static float BonusFor(Ship ship)
  {
    // Returns a fraction: Pct 57 gives 0.57.
    if (ship == null || ship != _ship || Time.time > Until) return 0f;
    return Pct / 100f;
  }

  // Called once per ship update. Tracks the height while in the air, lands the
  // jump when the hull is back on the water, and turns a held and released Jump
  // into a leap once the boat is afloat.
  internal static void Tick(Ship ship, Rigidbody body, ZNetView nview)
  {
    // Switching ships, or coming back after Tick stopped running (the rider let go), drops any charge or jump held
    // before.
    if (ship != _ship || Time.time - _tickAt > TickGap) { _ship = ship; _charging = false; _charge = 0f; _jumping = false; }

    _tickAt = Time.time;
    float now = Time.time;
    float dt = Time.deltaTime;

    Crest.Tick(ship);
    float waterLevel = Floating.GetLiquidLevel(ship.transform.position, 1f, LiquidType.Water);
    float heightAboveWater = ship.transform.position.y - waterLevel;
    bool floating = heightAboveWater < AfloatHeight;
    // Keyboard and gamepad jump both count.
    bool held = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
    // Held for chat, not for the jump.
    if (Chat.instance != null && Chat.instance.HasFocus()) held = false;

    if (_jumping)
    {
      _maxHeight = Mathf.Max(_maxHeight, heightAboveWater);
      // Checked every 0.25 s while in the air. Once an enemy is found, it counts for the rest of
      // the jump.
      if (!_enemy && now >= _nextEnemyCheck)
      {
        _nextEnemyCheck = now + 0.25f;
        _enemy = EnemyNear(ship.transform.position);
      }
      // Past the first moments of the rise, coming back onto the water is a landing.
      if (now - _jumpAt > 0.30f && floating) { Land(ship, body, nview); }
    }

    if (_waitRelease)
    {
      if (!held) _waitRelease = false;
      _charging = false; _charge = 0f;
      return;
    }

    if (held)
    {
      _charging = true;
      _charge = Mathf.Min(MaxCharge, _charge + dt);
      // Only time spent at full counts. Full load comes after 1.2 s of holding, so a hold is
      // called off after 3.2 s in total.
      _fullFor = _charge >= MaxCharge ? _fullFor + dt : 0f;
      // Holding at full too long simply calls the charge off.
      if (_fullFor > HoldFull)
      {
        _charging = false; _charge = 0f; _fullFor = 0f; _waitRelease = true;
        Plugin.Debug("[jump] held full too long: called off");
      }
      return;
    }
    else if (_charging)
    {
      // The load is 0 to 1. A release after 0.6 s gives 0.5, which is 4.5 m/s upward.
      _pendingLoad = Mathf.Clamp01(_charge / MaxCharge);
      _pendingUntil = now + Buffer;
      _charging = false; _charge = 0f; _fullFor = 0f;
    }

    // A release off the water waits a short while for the hull to be afloat.
    if (_pendingUntil > 0f)
    {
      // The landing check above runs first in the same tick. A release shortly before touchdown
      // therefore fires once the hull is back on the water, never while _jumping is still set.
      if (!_jumping && floating)
      {
        _pendingUntil = 0f;
        Leap(ship, body, nview, _pendingLoad);
      }
      else if (now > _pendingUntil)
      {
        _pendingUntil = 0f;
        Plugin.Debug("[jump] let go off the water (" + heightAboveWater.ToString("0.0") + " m up): no jump");
      }
    }
  }

  // The meter: a small bar right of the screen centre, fill rising from the
  // bottom with load. Yellow, pulsing toward cyan near the top.
  // Drawn only while charging.
  internal static void DrawBar()
  {
    // _charging is only cleared inside Tick, so when Tick has not run for 0.25 s (no longer on the
    // ship) the bar is hidden instead of freezing on screen.
    if (!_charging || Time.time - _tickAt > TickGap || Hud.instance == null) return;
    var cur = Event.current;
    // OnGUI runs for several events per frame, and drawing happens only on Repaint.
    if (cur == null || cur.type != EventType.Repaint) return;
    // One white pixel, tinted by GUI.color for every rectangle. It is kept across scene loads.
    if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.white); _px.Apply(); UnityEngine.Object.DontDestroyOnLoad(_px); }

    // Scaled against a 1080-pixel-high screen. At 1440 the bar is about 9 × 113 px, 147 px right
    // of centre.
    float s = Screen.height / 1080f;
    float w = 7f * s, h = 85f * s;
    var r = new Rect(Screen.width * 0.5f + 110f * s, Screen.height * 0.5f - h * 0.5f, w, h);
    float f = Charge01;

    // Dark frame, then the empty background.
    Color prev = GUI.color;
    GUI.color = new Color(0f, 0f, 0f, 0.7f);
    GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), _px);
    GUI.color = new Color(0.2f, 0.22f, 0.25f, 0.85f);
    GUI.DrawTexture(r, _px);
    if (f > 0f)
    {
      Color c = new Color(1f, 0.83f, 0.25f);
      // Past 80% the fill pulses toward cyan, faster as it fills.
      if (f >= 0.8f)
      {
        // The pulse rate rises from 10 to 22 rad/s as the fill goes from 80% to full.
        float p = 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.Lerp(10f, 22f, (f - 0.8f) / 0.2f));
        c = Color.Lerp(c, new Color(0.35f, 0.75f, 1f), Mathf.Lerp(0.4f, 1f, p));
      }
      GUI.color = c;
      float bottom = r.height * f;
      GUI.DrawTexture(new Rect(r.x, r.yMax - bottom, r.width, bottom), _px);
    }
    GUI.color = prev;
  }

  private static void Leap(Ship ship, Rigidbody body, ZNetView nview, float load)
  {
    // Only the body's owner moves it.
    if (body == null || nview == null || !nview.IsValid() || !nview.IsOwner())
    {
      Plugin.Debug("[jump] not the board's owner: no jump");
      return;
    }
    float up = Mathf.Lerp(UpMin, UpMax, load);
    _crest = Crest.Over(ship.transform.position);
    // Launch height is v²/2g, so √2 times the speed doubles it: 6 m/s reaches about 1.8 m, 8.5 m/s
    // about 3.7 m.
    if (_crest) up *= Mathf.Sqrt(CrestHeight); // Over a crest the jump goes twice as high.

    Vector3 v = body.linearVelocity;
    // A falling hull has its downward speed cleared first, so the launch speed is never eaten by
    // the fall.
    if (v.y < 0f) v.y = 0f;
    v.y += up;
    body.linearVelocity = v;
    _vy = up; _flying = true;

    LeapAt = Time.time;
    _jumping = true;
    _jumpAt = Time.time;
    _maxHeight = 0f;
    _nextEnemyCheck = 0f;
    // _nextEnemyCheck of 0 lets the first airborne tick check again straight away.
    _enemy = EnemyNear(ship.transform.position);
    Plugin.Debug("[jump] leap, load " + load.ToString("0.00") + ", up " + up.ToString("0.0") + " m/s, crest " + _crest + ", enemy " + _enemy);
  }

  // Carries the body's upward speed while airborne, under gravity.
  internal static void Fly(Ship ship, Rigidbody body, float dt)
  {
    if (!_flying || ship != _ship || body == null) return;
    // Gravity is integrated by hand, and the body's vertical speed is overwritten with _vy on
    // every call while _flying is set.
    _vy -= Gravity * dt;
    // Back onto the surface on the way down ends it.
    float level = Floating.GetLiquidLevel(ship.transform.position, 1f, LiquidType.Water);
    // This only ends on the way down, because the hull starts below AfloatHeight when the jump
    // begins.
    if (_vy < 0f && ship.transform.position.y - level < AfloatHeight) { _flying = false; return; }
    Vector3 v = body.linearVelocity;
    v.y = _vy;
    body.linearVelocity = v;
  }

  private static void Land(Ship ship, Rigidbody body, ZNetView nview)
  {
    _jumping = false;
    _flying = false;
    LandAt = Time.time;
    float now = Time.time;

    // A jump too small to be one earns nothing.
    if (_maxHeight < MinHeight)
    {
      Plugin.Debug("[jump] landed: only " + _maxHeight.ToString("0.0") + " m high, no bonus");
      return;
    }

    // Heights above 4 m pay as 4 m.
    float meters = Mathf.Clamp(_maxHeight, 0f, MaxMeters);

    // A landing while the rush still runs extends the chain.
    bool inChain = now <= Until;
    float carried = inChain ? Pct : 0f;
    // Outside a running rush the chain restarts at 1.
    Combo = inChain ? Mathf.Min(MaxCombo, Combo + 1) : 1;

    // The rush added now: a flat part for landing at all, the height on top,
    // the enemy bonus, and the chain multiplier. Added to what is carried, capped.
    float add = BasePct + PctPerMeter * meters + (_enemy ? EnemyPct : 0f);
    // Chain multiplier: combo 1 gives ×1, combo 3 gives ×1.5, the cap of 8 gives ×2.75.
    add *= 1f + ComboStep * (Combo - 1);
    // Example: 4 m high with an enemy near, first in a chain: 10 + 32 + 15 = 57%. A chained
    // landing adds onto the running Pct, so the rush keeps growing up to 200%.
    Pct = Mathf.Min(MaxPct, carried + add);

    // How long the rush lasts, capped.
    float span = BaseSeconds + SecondsPerMeter * meters + (_enemy ? EnemySeconds : 0f) + ComboSeconds * (Combo - 1);
    span = Mathf.Min(MaxSeconds, span);
    Until = now + span;

    // A forward push that grows with the rush.
    if (body != null && nview != null && nview.IsValid() && nview.IsOwner())
    {
      var fwd = ship.transform.forward; fwd.y = 0;
      // VelocityChange ignores mass. Pct 57 gives 4 × 0.285 + 1 ≈ 2.1 m/s, and the 200% cap gives
      // 5 m/s. The flattened forward direction keeps the push level.
      body.AddForce(fwd.normalized * (LandKick * Pct / MaxPct + 1f), ForceMode.VelocityChange);
    }

    Rush.Show(span);

    if (_maxHeight >= BigJump || _crest) Cheer(ship);

    Plugin.Debug("[jump] landed: height " + _maxHeight.ToString("0.0") + " m, crest " + _crest + ", enemy " + _enemy + ", combo " + Combo + " -> +" + add.ToString("0") + "% = +" + Pct.ToString("0") + "% for " + span.ToString("0.0") + " s");
  }
  private static void Cheer(Ship ship)
  {
    Vector3 pos = ship.transform.position;
    if (ship.m_waterImpactEffect != null)
      ship.m_waterImpactEffect.Create(pos, Quaternion.identity, null, 1f, -1, default(ZDOID));

    var me = Player.m_localPlayer;
    Vector3 at = me != null ? me.transform.position + Vector3.up * 1.2f : pos;
    Spawn("fx_crit", at);
    Spawn("sfx_dverger_heal_finish", at);
  }

  private static void Spawn(string prefab, Vector3 at)
  {
    var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
    if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
    else Plugin.Debug("[jump] effect not found: " + prefab);
  }

  // Whether a storm or high wind is on.
  internal static bool Stormy()
  {
    var env = EnvMan.instance;
    if (env == null) return false;
    var cur = env.GetCurrentEnvironment();
    string n = cur != null && cur.m_name != null ? cur.m_name.ToLowerInvariant() : "";
    // The environment name is matched case-insensitively. High wind alone also counts.
    return n.Contains("storm") || env.GetWindIntensity() >= 0.85f;
  }

  // Any living, untamed non-player within range that is hostile to the local
  // player. `== null` on a dying object catches destroyed ones.
  private static bool EnemyNear(Vector3 at)
  {
    var me = Player.m_localPlayer;
    if (me == null) return false;
    foreach (var c in Character.GetAllCharacters())
    {
      if (c == null || c == me || c.IsPlayer() || c.IsDead() || c.IsTamed()) continue;
      // Squared distances skip the square root: 40 m compares against 1600.
      if ((c.transform.position - at).sqrMagnitude > EnemyRange * EnemyRange) continue;
      if (BaseAI.IsEnemy(me, c)) return true;
    }
    return false;
  }
}

// A real status effect carrying the rush, shown by the game's own icon row with
// the bonus percentage as its icon text. One instance, refreshed while the rush runs.
internal class Rush : StatusEffect
{
  private static Rush _template;
  internal static Sprite Icon; // set once the icon is loaded

  public override string GetIconText()
  {
    // Reads the live Pct, so the icon follows a growing chain.
    return "+" + Surf.Pct.ToString("0") + "%";
  }

  internal static void Show(float seconds)
  {
    var me = Player.m_localPlayer;
    if (me == null) return;

    if (_template == null)
    {
      _template = ScriptableObject.CreateInstance<Rush>();
      _template.name = "Wavekeeper_Rush";
      _template.m_name = "Wave rush";
      _template.m_tooltip = "Faster on the water after a jump. Higher jumps, enemies nearby and chained jumps make it bigger and longer. Jump while over a yellow wave band to jump twice as high.";
      _template.m_icon = Icon;
    }
    // A template made before the sprite arrived gets it filled in afterwards.
    if (_template.m_icon == null) _template.m_icon = Icon;
    // The template's duration applies when a new instance is added from it.
    _template.m_ttl = seconds;

    var sem = me.GetSEMan();
    // Looked up by name hash, so repeated landings refresh a single instance instead of stacking.
    var se = sem.GetStatusEffect(_template.NameHash());
    if (se == null) se = sem.AddStatusEffect(_template, true, 0, 0f, 0);
    if (se != null)
    {
      se.m_ttl = seconds;
      se.ResetTime(); // how far the bar has run, not how long it lasts
    }
  }
}

// Stamps the combo count onto the rush icon while the chain is above one:
// a copy of the slot's timer text, larger, bold and tilted, over the icon.
[HarmonyPatch]
internal static class RushHud
{
  private const string Name = "wk_combo";

  [HarmonyPostfix, HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
  static void Stamp(Hud __instance, List<StatusEffect> statusEffects, List<RectTransform> ___m_statusEffects)
  {
    if (statusEffects == null || ___m_statusEffects == null) return;
    // Slots and effects pair up by index, and the loop stops at the shorter list.
    for (int i = 0; i < statusEffects.Count && i < ___m_statusEffects.Count; i++)
    {
      var slot = ___m_statusEffects[i];
      if (slot == null) continue;

      var mark = slot.Find(Name);
      // Slots are reused for other effects, so a mark left from an earlier rush is hidden here.
      bool showMark = statusEffects[i] is Rush && Surf.Combo > 1;
      if (!showMark)
      {
        if (mark != null) mark.gameObject.SetActive(false);
        continue;
      }

      // The mark is made once per slot and found by its name after that.
      var text = mark != null ? mark.GetComponent<TMP_Text>() : Make(slot);
      if (text == null) continue;
      text.gameObject.SetActive(true);
      text.text = Surf.Combo + "X";
    }
  }

  private static TMP_Text Make(RectTransform slot)
  {
    var time = slot.Find("TimeText");
    var icon = slot.Find("Icon");
    if (time == null || icon == null) return null;
    // Cloned from the timer text so it carries the game's font and material.
    var go = UnityEngine.Object.Instantiate(time.gameObject, slot, false);
    go.name = Name;
    var t = go.GetComponent<TMP_Text>();
    if (t == null) { UnityEngine.Object.Destroy(go); return null; }
    var rt = (RectTransform)go.transform;
    var ic = (RectTransform)icon;
    // Centred on the icon, a bit larger, nudged up and right and tilted.
    rt.anchorMin = ic.anchorMin; rt.anchorMax = ic.anchorMax; rt.pivot = new Vector2(0.5f, 0.5f);
    rt.anchoredPosition = ic.anchoredPosition + new Vector2(6f, 8f); rt.sizeDelta = ic.sizeDelta * 1.4f;
    rt.localRotation = Quaternion.Euler(0f, 0f, 14f);
    t.alignment = TextAlignmentOptions.Center;
    t.textWrappingMode = TextWrappingModes.NoWrap;
    t.fontSize = t.fontSize * 2.2f;
    t.fontStyle = FontStyles.Bold;
    t.color = new Color(1f, 0.86f, 0.15f);
    // Dark outline so the mark reads against the icon.
    t.outlineWidth = 0.28f;
    t.outlineColor = new Color32(40, 18, 0, 255);
    // Clicks pass through to the slot below.
    t.raycastTarget = false;
    // Last sibling draws above the icon and the timer.
    go.transform.SetAsLastSibling();
    return t;
  }
}
