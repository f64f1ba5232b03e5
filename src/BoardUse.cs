/*
 * Lets a player use the board. Hovering shows a use prompt, and pressing use hands the interaction
 * to a ship helm found once in Awake, from the parent ship or else anywhere under the root object.
 * Interact returns false when no helm was found or the helm refuses.
 */
namespace Wavekeeper;

using UnityEngine;

internal class BoardUse : MonoBehaviour, Hoverable, Interactable
{
    private ShipControlls _helm;
    private float _lastLog;
    private void Awake()
    {
        var ship = GetComponentInParent<Ship>();
        _helm = ship != null ? ship.m_shipControlls : null;
        // Without a ship's own helm, use any helm found under the root.
        if (_helm == null) _helm = transform.root.GetComponentInChildren<ShipControlls>(true);
    }

    public string GetHoverText()
    {
        // When detailed logging is on, the hover message is logged at most once every two seconds,
        // because hover text is asked for repeatedly.
        if (Plugin.DetailedLog.Value && Time.time - _lastLog > 2f)
        {
            _lastLog = Time.time;
            Plugin.Debug("[use] pointing at the wishbone");
        }
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] Let's surf!");
    }

    public string GetHoverName() => "Windsurf Board";
    public float GetHoverOffset() => 0f;
    /// <summary>
    /// Always false, so items cannot be used on the board.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var ok = _helm != null && _helm.Interact(user, hold, alt);
        Plugin.Debug($"[use] E on the wishbone (hold {hold}): {(ok ? "asked to ride" : "refused")}");
        return ok;
    }
}
