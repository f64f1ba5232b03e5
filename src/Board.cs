/*
 * Builds a one-rider windsurf board by cloning the game's raft prefab, registers it as a buildable
 * piece, and changes how ships carrying a BoardView component ride, steer and are boarded.
 * RegisterPrefab builds the clone once and registers it with the scene. AddToHammer then puts it
 * in the hammer's piece table, whichever of the scene or the item database wakes first. Build also
 * stores HullCentre and BaseDampForward, which later patches read. At runtime the fixed-update
 * patches act only on boards. The prefix clears forward damping while the board is below its wave
 * target, and the owner-only postfix steadies roll and pushes the board toward that target.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wavekeeper
{
	[HarmonyPatch]
	internal static class Board
	{
		internal const string PrefabName = "Wavekeeper_Board";
		/// <summary>
		/// Indexed by the ship's speed setting cast to int and compared against forward velocity,
		/// so entries are target speeds; stages 0 and 1 give no wave push, and stages 2 to 4 give
		/// 5, 8 and 11.
		/// </summary>
		internal static readonly float[] WaveSpeed = new float[] { 0f, 0f, 5f, 8f, 11f };
		private const float SailForce = 2.2f;
		private const float Steer = 1.6f;
		private const float RudderSpeed = 1.6f;
		private const float ForwardDamping = 0.6f;
		private const float WaveAccel = 3f;
		/// <summary>
		/// Scales the surf bonus into the target speed: at stage 3 with a bonus of 0.5 the target
		/// is 8 * (1 + 0.5 / 5.5), about 8.73.
		/// </summary>
		private const float RushToSpeed = 1f / 5.5f;
		private const float RollHold = 12f;
		private const float RollCalm = 4f;
		private const float AirLevel = 3f;
		internal const float ModelY = 0.4f;
		/// <summary>
		/// Overwritten by Build with the raft's damping times ForwardDamping; WaveDrag restores the
		/// ship to this value whenever it is not clearing it.
		/// </summary>
		internal static float BaseDampForward = 0.003f;
		internal const float FloatWidth = 2.2f;
		internal const float WeightY = -0.5f;
		private static GameObject _prefab;
		internal static Vector3 HullCentre;
		/// <summary>
		/// Next Time.time at which the detailed speed line may be logged, so it prints at most
		/// every 2 seconds.
		/// </summary>
		private static float _nextSpeedLog;

		[HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
		private static void RegisterPrefab(ZNetScene __instance)
		{
			// A failed build leaves _prefab null, so it is tried again on the next scene Awake,
			// and everything below is skipped until then.
			if (_prefab == null)
			{
				try { _prefab = Build(__instance); }
				catch (Exception e) { Plugin.Log.LogError("[board] could not build the board: " + e); }
			}
			if (_prefab == null)
				return;

			if (Rush.Icon == null)
			{
				// The icon is rendered from the generated model once and then reused for every
				// later scene Awake.
				Rush.Icon = BoardIcon.Make(_prefab.transform.Find("wk_model"));
				Piece pc = _prefab.GetComponent<Piece>();
				if (Rush.Icon != null && pc != null)
					pc.m_icon = Rush.Icon;
			}
			if (!__instance.m_prefabs.Contains(_prefab))
				__instance.m_prefabs.Add(_prefab);
			// GetPrefab looks prefabs up by stable name hash, so the clone must also go into this
			// private dictionary, read through reflection, not only into the list.
			Dictionary<int, GameObject> named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
				.GetValue(__instance) as Dictionary<int, GameObject>;
			if (named != null)
				named[StringExtensionMethods.GetStableHashCode(PrefabName)] = _prefab;
			// The item database may already be awake here, and it may also wake later; both orders
			// end in AddToHammer, which does nothing until the prefab exists.
			if (ObjectDB.instance != null)
				AddToHammer(ObjectDB.instance);
		}

		[HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
		private static void DBAwake(ObjectDB __instance)
		{
			AddToHammer(__instance);
		}

		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
		private static void DBCopy(ObjectDB __instance)
		{
			AddToHammer(__instance);
		}

		private static void AddToHammer(ObjectDB db)
		{
			// An empty item list means the database is not filled yet, so the recipe items could
			// not be resolved.
			if (_prefab == null || db == null || db.m_items == null || db.m_items.Count == 0)
				return;
			GameObject hammer = db.GetItemPrefab("Hammer");
			PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
			if (table == null)
				return;
			Piece p = _prefab.GetComponent<Piece>();
			// The recipe is rebuilt on every call; an item that cannot be found is skipped with a
			// warning, so the cost can have fewer than four entries.
			List<Piece.Requirement> reqs = new List<Piece.Requirement>();
			AddReq(db, reqs, "FineWood", 10);
			AddReq(db, reqs, "WolfPelt", 4);
			AddReq(db, reqs, "Silver", 2);
			AddReq(db, reqs, "Needle", 5);
			p.m_resources = reqs.ToArray();
			// With no scene yet the piece gets no crafting station requirement.
			GameObject bench = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
			p.m_craftingStation = bench != null ? bench.GetComponent<CraftingStation>() : null;
			// The Contains check keeps repeated Awake and CopyOtherDB calls from adding the board
			// twice.
			if (!table.m_pieces.Contains(_prefab))
				table.m_pieces.Add(_prefab);
		}

		private static void AddReq(ObjectDB db, List<Piece.Requirement> reqs, string item, int amount)
		{
			GameObject go = db.GetItemPrefab(item);
			if (go != null)
				reqs.Add(new Piece.Requirement { m_resItem = go.GetComponent<ItemDrop>(), m_amount = amount, m_recover = true });
			else
				Plugin.Log.LogWarning("[board] recipe item not found: " + item);
		}

		/// <summary>
		/// A ship counts as a board only through the BoardView component that Build adds last, so
		/// raft clones of other kinds are unaffected.
		/// </summary>
		internal static bool IsBoard(Ship s)
		{
			return s != null && s.GetComponent<BoardView>() != null;
		}

		private static GameObject Build(ZNetScene scene)
		{
			if (!Data.Loaded)
			{
				Plugin.Log.LogWarning("[board] no board data: the board is not added.");
				return null;
			}
			GameObject raft = scene.GetPrefab("Raft");
			if (raft == null)
			{
				Plugin.Log.LogWarning("[board] the game's raft was not found: no board.");
				return null;
			}
			// The clone lives under an inactive holder so its components do not run as a live
			// object; DontDestroyOnLoad keeps it across scene changes.
			GameObject holder = new GameObject("Wavekeeper_Holder");
			holder.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(holder);
			GameObject go = UnityEngine.Object.Instantiate(raft, holder.transform, false);
			go.name = PrefabName;
			Ship ship = go.GetComponent<Ship>();

			if (Plugin.DetailedLog.Value)
				Dump(go.transform, "");

			// The first mesh renderer's layer is kept for the new model, falling back to the
			// root's layer if none is found.
			int deckLayer = -1;
			foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
			{
				if (r is ParticleSystemRenderer)
					continue;
				if (deckLayer < 0 && r is MeshRenderer)
					deckLayer = r.gameObject.layer;
				r.enabled = false;
			}
			foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true))
				lod.enabled = false;
			// Every solid collider except the float collider is switched off; triggers stay so the
			// raft's trigger volumes can be resized below.
			foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
			{
				if (col != ship.m_floatCollider && !col.isTrigger)
					col.enabled = false;
			}
			foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
			{
				if (t.name.ToLowerInvariant().Contains("ladder"))
					t.gameObject.SetActive(false);
			}

			Transform model = new GameObject("wk_model").transform;
			model.SetParent(go.transform, false);
			model.localPosition = new Vector3(0f, ModelY, 0f);
			Bounds bounds;
			// BoardModel.Build reports bounds in model space, and the model sits ModelY above the
			// root, so the hull centre is shifted by the same amount.
			BoardModel.Build(model, deckLayer < 0 ? go.layer : deckLayer, out bounds);

			GameObject hullGo = new GameObject("wk_hull");
			hullGo.layer = go.layer;
			hullGo.transform.SetParent(go.transform, false);
			BoxCollider hull = hullGo.AddComponent<BoxCollider>();
			hull.center = bounds.center + new Vector3(0f, ModelY, 0f);
			hull.size = bounds.size;
			HullCentre = hull.center;
			// Only x and z of the float collider follow the hull; its height is kept and its width
			// is at least FloatWidth, so a 0.8 wide hull floats on a 2.2 wide box.
			if (ship.m_floatCollider != null)
			{
				BoxCollider f = ship.m_floatCollider;
				Vector3 c = f.transform.InverseTransformPoint(go.transform.TransformPoint(hull.center));
				f.center = new Vector3(c.x, f.center.y, c.z);
				f.size = new Vector3(Mathf.Max(FloatWidth, bounds.size.x), f.size.y, bounds.size.z);
			}
			// Root trigger boxes are fitted around the hull: for bounds 0.8 by 3.0 they become 1.6
			// wide, 3 high and 3.6 long, centred 1.7 up.
			foreach (Collider c in go.GetComponents<Collider>())
			{
				BoxCollider b = c as BoxCollider;
				if (b == null || !b.isTrigger || b == ship.m_floatCollider)
					continue;
				b.center = new Vector3(bounds.center.x, 1.7f, bounds.center.z);
				b.size = new Vector3(Mathf.Max(1.6f, bounds.size.x + 0.8f), 3f, bounds.size.z + 0.6f);
			}

			ShipControlls ctl = ship.m_shipControlls != null ? ship.m_shipControlls : go.GetComponentInChildren<ShipControlls>(true);
			if (ctl != null)
			{
				// The helm moves to the hull centre, and the attach point is parented to the model
				// so the rider stands at Data.Stand facing Data.Yaw.
				ctl.transform.position = go.transform.TransformPoint(hull.center);
				Transform attach = ctl.m_attachPoint != null ? ctl.m_attachPoint : new GameObject("wk_attach").transform;
				attach.SetParent(model, false);
				attach.localPosition = Data.Stand;
				attach.localRotation = Quaternion.Euler(0f, Data.Yaw, 0f);
				ctl.m_attachPoint = attach;
				ctl.m_hoverText = "Windsurf Board";
				ctl.m_maxUseRange = Mathf.Max(ctl.m_maxUseRange, 4f);
				Transform rig = model.Find("wk_rig");
				if (rig != null)
				{
					// The use box sits midway between the two grips in rig space, spans them and
					// is padded by 0.35 and 0.6.
					Vector3 lo = Data.GripL - rig.localPosition;
					Vector3 ro = Data.GripR - rig.localPosition;
					GameObject use = new GameObject("wk_use");
					use.layer = ctl.gameObject.layer;
					use.transform.SetParent(rig, false);
					use.transform.localPosition = (lo + ro) * 0.5f;
					BoxCollider col = use.AddComponent<BoxCollider>();
					Vector3 span = ro - lo;
					col.size = new Vector3(Mathf.Abs(span.x) + 0.35f, Mathf.Abs(span.y) + 0.35f, Mathf.Abs(span.z) + 0.6f);
					use.AddComponent<BoardUse>();
					Plugin.Debug("[board] use spot on the wishbone at " + use.transform.localPosition + " size " + col.size + ", layer " + LayerMask.LayerToName(use.layer));
				}
				Plugin.Debug("[board] rider spot " + Data.Stand + " facing " + Data.Yaw);
			}
			else
				Plugin.Log.LogWarning("[board] the raft has no helm: nobody can ride the board.");

			// The raft's tuning is scaled, not replaced; BaseDampForward is read only after the
			// damping has been scaled.
			ship.m_sailForceFactor *= SailForce;
			ship.m_stearForce *= Steer;
			ship.m_rudderSpeed *= RudderSpeed;
			ship.m_dampingForward *= ForwardDamping;
			BaseDampForward = ship.m_dampingForward;
			Plugin.Debug("[board] sail force " + ship.m_sailForceFactor + ", steer " + ship.m_stearForce +
				", rudder speed " + ship.m_rudderSpeed + ", damping fwd " + ship.m_dampingForward +
				" side " + ship.m_dampingSideway + ", hull " + bounds.size.ToString("0.00"));

			// Self impact and water impact damage are turned off, and every wear state points at
			// the model, so wear never swaps the board's visuals.
			WearNTear wear = go.GetComponent<WearNTear>();
			foreach (ImpactEffect fx in go.GetComponentsInChildren<ImpactEffect>(true))
				fx.m_damageToSelf = false;
			ship.m_waterImpactDamage = 0f;
			if (wear != null)
			{
				wear.m_new = model.gameObject;
				wear.m_worn = model.gameObject;
				wear.m_broken = model.gameObject;
				wear.m_wet = null;
				wear.m_fragmentRoots = new GameObject[] { model.gameObject };
			}

			Piece piece = go.GetComponent<Piece>();
			if (piece != null)
			{
				piece.m_canBeRemoved = true;
				piece.m_name = "Windsurf Board";
				piece.m_description = "A board with a sail, for one. Faster than a raft, carries nothing. Stand on it and hold the wishbone.";
			}

			// Added last, so IsBoard stays false for the clone until the build has finished.
			go.AddComponent<BoardView>();
			return go;
		}

		/// <summary>
		/// Recursively logs each transform with its layer, local position and components, plus
		/// trigger, centre and size for box colliders, indenting by depth.
		/// </summary>
		private static void Dump(Transform t, string pad)
		{
			List<string> part = new List<string>();
			foreach (Component c in t.GetComponents<Component>())
			{
				if (c == null || c is Transform)
					continue;
				string s = c.GetType().Name;
				BoxCollider b = c as BoxCollider;
				if (b != null)
					s += "(" + (b.isTrigger ? "trigger " : "") + "c" + b.center.ToString("0.00") + " s" + b.size.ToString("0.00") + ")";
				part.Add(s);
			}
			Plugin.Log.LogInfo("[raft] " + pad + t.name + " [" + LayerMask.LayerToName(t.gameObject.layer) + "] p" +
				t.localPosition.ToString("0.00") + " " + string.Join(", ", part.ToArray()));
			foreach (Transform c in t)
				Dump(c, pad + "  ");
		}

		/// <summary>
		/// For boards the original Interact never runs. A repeat, an invalid view, a non-player,
		/// distance over 4.5 or an encumbered player return false. Otherwise control is asked of
		/// the owner by RPC and true is returned.
		/// </summary>
		[HarmonyPatch(typeof(ShipControlls), "Interact"), HarmonyPrefix]
		private static bool Interact(ShipControlls __instance, Humanoid character, bool repeat, ref bool __result,
			Ship ___m_ship, ZNetView ___m_nview)
		{
			if (!IsBoard(___m_ship))
				return true;
			__result = false;
			if (repeat || ___m_nview == null || !___m_nview.IsValid())
				return false;
			Player p = character as Player;
			if (p == null || Vector3.Distance(p.transform.position, ___m_ship.transform.position) > 4.5f || p.IsEncumbered())
				return false;
			___m_nview.InvokeRPC("RequestControl", new object[] { p.GetPlayerID() });
			Plugin.Debug("[ride] asked the board's owner to ride (" +
				Vector3.Distance(p.transform.position, ___m_ship.transform.position).ToString("0.0") + " m away)");
			__result = true;
			return false;
		}

		/// <summary>
		/// Only the local player's release is handled; the board is told to stop and centre its
		/// rudder before Crest is cleared.
		/// </summary>
		[HarmonyPatch(typeof(Player), "StopDoodadControl"), HarmonyPrefix]
		private static void LetGo(Player __instance)
		{
			Ship ship = __instance == Player.m_localPlayer ? __instance.GetControlledShip() : null;
			if (ship == null || !IsBoard(ship))
				return;
			ZNetView nv = ship.GetComponent<ZNetView>();
			if (nv != null && nv.IsValid())
			{
				nv.InvokeRPC("Stop", new object[0]);
				nv.InvokeRPC("Rudder", new object[] { 0f });
			}
			Crest.Clear();
			Plugin.Debug("[ride] let go of the board");
		}

		/// <summary>
		/// Jump and dodge are dropped while the player controls a board, so those inputs do not
		/// reach the rest of SetControls.
		/// </summary>
		[HarmonyPatch(typeof(Player), "SetControls"), HarmonyPrefix]
		private static void KeepOnJump(Player __instance, ref bool jump, ref bool dodge)
		{
			if (!jump && !dodge)
				return;
			Ship ship = __instance.GetControlledShip();
			if (ship != null && IsBoard(ship))
			{
				jump = false;
				dodge = false;
			}
		}

		/// <summary>
		/// Runs before the ship's physics step. While forward speed is under a positive wave
		/// target, forward damping is zero so it does not work against the push in RideWaves.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
		private static void WaveDrag(Ship __instance, Rigidbody ___m_body, ZNetView ___m_nview)
		{
			if (___m_body == null || !IsBoard(__instance))
				return;
			float target = WaveTarget(__instance);
			Vector3 fwd = __instance.transform.forward;
			fwd.y = 0f;
			fwd.Normalize();
			float forwardSpeed = Vector3.Dot(___m_body.linearVelocity, fwd);
			__instance.m_dampingForward = target > 0f && forwardSpeed < target ? 0f : BaseDampForward;
		}

		/// <summary>
		/// Returns 0 for stages outside 2 to 4, which both patches read as no wave push.
		/// </summary>
		internal static float WaveTarget(Ship ship)
		{
			int speed = (int)ship.GetSpeedSetting();
			if (speed < 2 || speed >= WaveSpeed.Length)
				return 0f;
			return WaveSpeed[speed] * (1f + Surf.BonusFor(ship) * RushToSpeed);
		}

		/// <summary>
		/// Only the network owner applies forces. Steadying and Surf.Fly run every step, but the
		/// wave push needs stage 2 or more and the board no more than 1 above the water level.
		/// </summary>
		[HarmonyPostfix, HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
		private static void RideWaves(Ship __instance, float fixedDeltaTime, Rigidbody ___m_body, ZNetView ___m_nview)
		{
			if (___m_body == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || !IsBoard(__instance))
				return;
			Steady(__instance, ___m_body);
			Surf.Fly(__instance, ___m_body, fixedDeltaTime);
			int speed = (int)__instance.GetSpeedSetting();
			if (speed < 2 || speed >= WaveSpeed.Length)
				return;
			float level = Floating.GetLiquidLevel(__instance.transform.position, 1f, LiquidType.Water);
			if (__instance.transform.position.y > level + 1f)
				return;
			Vector3 fwd = __instance.transform.forward;
			fwd.y = 0f;
			fwd.Normalize();
			float forwardSpeed = Vector3.Dot(___m_body.linearVelocity, fwd);

			float target = WaveTarget(__instance);
			if (Plugin.DetailedLog.Value && Time.time >= _nextSpeedLog && Surf.BonusFor(__instance) >= 0f &&
				Player.m_localPlayer != null && Player.m_localPlayer.GetControlledShip() == __instance)
			{
				_nextSpeedLog = Time.time + 2f;
				Vector3 v = ___m_body.linearVelocity;
				v.y = 0f;
				Plugin.Debug("[speed] " + v.magnitude.ToString("0.0") + " m/s (forward " +
					Vector3.Dot(___m_body.linearVelocity, __instance.transform.forward).ToString("0.0") +
					"), wave target " + target.ToString("0.0") + ", stage " + speed + ", bonus +" +
					(Surf.BonusFor(__instance) * 100f).ToString("0") + "%, wind " +
					(EnvMan.instance != null ? EnvMan.instance.GetWindIntensity().ToString("0.00") : "?"));
			}
			// The push closes the gap at most accel * dt per step: with accel 3 and dt 0.02 that
			// is 0.06 per step, and never more than the remaining gap.
			if (forwardSpeed >= target)
				return;
			float accel = WaveAccel * (1f + Surf.BonusFor(__instance));
			float push = Mathf.Min(target - forwardSpeed, accel * fixedDeltaTime);
			___m_body.AddForce(fwd * push, ForceMode.VelocityChange);
		}

		/// <summary>
		/// The cross of the board's up and world up is the axis that would level it. Its part along
		/// forward is roll, held by RollHold and damped by RollCalm. In the air the remaining pitch
		/// part is also levelled, scaled by AirLevel.
		/// </summary>
		private static void Steady(Ship ship, Rigidbody body)
		{
			Transform t = ship.transform;
			Vector3 righting = Vector3.Cross(t.up, Vector3.up);
			Vector3 fwd = t.forward;
			Vector3 lean = fwd * Vector3.Dot(righting, fwd);
			Vector3 spin = fwd * Vector3.Dot(body.angularVelocity, fwd);
			Vector3 hold = lean * RollHold - spin * RollCalm;
			if (Surf.InAir)
				hold += (righting - lean) * AirLevel;
			body.AddTorque(hold, ForceMode.Acceleration);
		}

		/// <summary>
		/// The rudder jumps straight to the clamped steering input, and the RPC is sent only when
		/// the value changes.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Ship), "ApplyControlls")]
		private static void DirectSteer(Ship __instance, Vector3 dir, ref float ___m_rudderValue, ref float ___m_sendRudderTime,
			ZNetView ___m_nview)
		{
			if (!IsBoard(__instance))
				return;
			float wanted = Mathf.Clamp(dir.x, -1f, 1f);
			if (Mathf.Approximately(wanted, ___m_rudderValue))
				return;
			___m_rudderValue = wanted;
			if (___m_nview != null && ___m_nview.IsValid())
			{
				___m_sendRudderTime = Time.time;
				___m_nview.InvokeRPC("Rudder", new object[] { wanted });
			}
		}

		/// <summary>
		/// A board counts the player as aboard within 6 of its origin, even when the original check
		/// says no.
		/// </summary>
		[HarmonyPatch(typeof(Ship), "IsPlayerInBoat", new Type[] { typeof(long) }), HarmonyPostfix]
		private static void InBoatId(Ship __instance, long playerID, ref bool __result)
		{
			if (__result || !IsBoard(__instance))
				return;
			Player p = Player.GetPlayer(playerID);
			if (p != null && Vector3.Distance(p.transform.position, __instance.transform.position) < 6f)
				__result = true;
		}

		/// <summary>
		/// Same 6 distance rule as above, for the overload that takes a player instead of an ID.
		/// </summary>
		[HarmonyPatch(typeof(Ship), "IsPlayerInBoat", new Type[] { typeof(Player) }), HarmonyPostfix]
		private static void InBoatPlayer(Ship __instance, Player player, ref bool __result)
		{
			if (__result || player == null || !IsBoard(__instance))
				return;
			if (Vector3.Distance(player.transform.position, __instance.transform.position) < 6f)
				__result = true;
		}
	}
}
