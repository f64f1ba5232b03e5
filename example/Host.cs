// The host's part: loads the plug-in as BepInEx does, starts the stand-in's world and plays the player's input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Host plays a scripted session: Load adds the plug-in components, StartWorld starts the
    /// world, then each Run call carries out one text command against the local player.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Holds the last placed board. Place sets it, and Use and Status read it, so both only
        /// report "nothing to use" or skip the board lines until a place command has run.
        /// </summary>
        public static GameObject Board;
        /// <summary>
        /// The invariant culture makes Num and F read and write numbers with a dot, whatever the
        /// machine's locale, so "0.5" always parses.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Like BepInEx: the plug-in's DLL from beside the host, one GameObject, each plug-in class added to it.
        public static void Load()
        {
            // The DLL must lie in the host's base directory; LoadFrom throws if it is not there.
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Wavekeeper.dll"));
            var manager = new GameObject("BepInEx_Manager");
            // Kept across scene loads so the plug-in components added to it stay alive.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // A type is added only when it derives from BaseUnityPlugin and carries [BepInPlugin],
            // because BaseUnityPlugin's constructor throws without that attribute.
            foreach (Type t in dll.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                    manager.AddComponent(t);
        }

        public static void StartWorld()
        {
            World.Start();
            Loop.Frame();
        }

        public static void Run(string line)
        {
            // Splitting drops empty entries, so extra spaces between words do no harm. A blank
            // line or one starting with # is skipped. A missing argument throws
            // IndexOutOfRangeException, and a bad number throws FormatException.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            Player me = Player.m_localPlayer;
            switch (a[0])
            {
                case "place": Place(me); break;
                case "use": Use(me); break;
                case "leave": me.StopDoodadControl(); break;
                case "hold":
                    // The button stays in ZInput.Held while Loop.Run runs for Num(a[2]).
                    // Player.FixedUpdate reads it through ZInput.GetButton, so "hold Forward 2"
                    // steers forward for that span and then releases.
                    ZInput.Held.Add(a[1]);
                    Loop.Run(Num(a[2]));
                    ZInput.Held.Remove(a[1]);
                    break;
                case "press":
                    // Key names match KeyCode members ignoring case, so "press e" works. An
                    // unknown name makes Enum.Parse throw.
                    Input.Press(Enum.Parse<KeyCode>(a[1], true));
                    Loop.Frame();
                    break;
                case "wait": Loop.Run(Num(a[1])); break;
                case "weather":
                    // The new EnvSetup carries only the name. The wind value is what
                    // Ship.CustomFixedUpdate multiplies into the sail force.
                    EnvMan.instance.m_currentEnv = new EnvSetup { m_name = a[1] };
                    EnvMan.instance.m_wind = Num(a[2]);
                    break;
                case "spawn":
                    GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
                    if (prefab == null) { Console.WriteLine("no prefab " + a[1]); break; }
                    // The prefab appears Num(a[2]) metres ahead along the player's level facing,
                    // at the player's height.
                    UnityEngine.Object.Instantiate(prefab, me.transform.position + Flat(me.transform.forward) * Num(a[2]), Quaternion.identity);
                    break;
                // Only the exact word "on" focuses chat; any other word unfocuses it.
                case "chat": Chat.instance.m_hasFocus = a[1] == "on"; break;
                case "status": Status(me); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }

        private static float Num(string s) => float.Parse(s, Inv);
        /// <summary>
        /// Dropping y before normalizing gives a level unit direction even when the facing tilts up
        /// or down. A straight vertical vector gives zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.normalized; }

        // As the game's build step: the board from the hammer's pieces, on the water in front of the player.
        private static void Place(Player me)
        {
            // Only the board lookup is checked. A missing Hammer item, ItemDrop or m_buildPieces
            // throws NullReferenceException here.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject piece = table.m_pieces.FirstOrDefault(p => p.name == "Wavekeeper_Board");
            if (piece == null) { Console.WriteLine("the hammer has no board"); return; }
            Vector3 at = me.transform.position + Flat(me.transform.forward) * 3f;
            // The board starts at the water level under that spot, which is the stub's still level
            // of 30 unless Floating.s_waterLevel was changed.
            at.y = Floating.GetLiquidLevel(at);
            Board = UnityEngine.Object.Instantiate(piece, at, Quaternion.LookRotation(Flat(me.transform.forward)));
            Console.WriteLine("placed " + piece.GetComponent<Piece>().m_name + " at " + at);
        }

        // The player points at the wishbone: its hover text, then Use.
        private static void Use(Player me)
        {
            // FindChild searches depth first under the board, the board itself included.
            Transform spot = Board != null ? Utils.FindChild(Board.transform, "wk_use") : null;
            if (spot == null) { Console.WriteLine("nothing to use"); return; }
            Console.WriteLine("hover: " + spot.GetComponent<Hoverable>().GetHoverText());
            // Interact is called with repeat and alt both false, and its bool is printed as ok or
            // refused.
            Console.WriteLine("use: " + (spot.GetComponent<Interactable>().Interact(me, false, false) ? "ok" : "refused"));
            Loop.Frame();
        }

        private static void Status(Player me)
        {
            Ship ship = Board != null ? Board.GetComponent<Ship>() : null;
            if (ship != null)
            {
                Transform t = ship.transform;
                // Height is the pivot's height over the water, so it is negative when the pivot is
                // under water. Forward speed is the velocity along the board's forward: velocity
                // (0,0,2) with forward (0,0,1) prints 2.00.
                Console.WriteLine("board: height " + F(t.position.y - Floating.GetLiquidLevel(t.position)) + " m, forward speed "
                    + F(Vector3.Dot(ship.GetComponent<Rigidbody>().linearVelocity, t.forward)) + " m/s, stage " + ship.GetSpeedSetting()
                    + ", rudder " + F(ship.GetRudderValue()) + ", aboard " + ship.IsPlayerInBoat(me));
            }
            // The word "steering" appears only while GetControlledShip finds a ship, which is
            // after StartShipControl and before StopDoodadControl.
            Console.WriteLine("player: attached " + me.IsAttached() + (me.GetControlledShip() != null ? ", steering" : ""));
            // Remaining time is m_ttl minus elapsed time. An effect with m_ttl 0 is never removed
            // and shows a growing negative value.
            foreach (StatusEffect se in me.GetSEMan().GetStatusEffects())
                Console.WriteLine("effect: " + se.m_name + " " + se.GetIconText() + ", " + F(se.GetRemaningTime()) + " s left");
            // Each slot prints every TMP_Text under it, joined with " | ". This shows the icon
            // text, or the rounded-up seconds that Hud.UpdateStatusEffects wrote.
            foreach (RectTransform slot in Hud.instance.GetSlots())
                Console.WriteLine("hud slot: " + string.Join(" | ", slot.GetComponentsInChildren<TMP_Text>().Select(x => x.text)));
            // GameObject.Find only finds an active object with this name. The crest's offset is
            // the mesh bounds centre, as stored, minus the ship's position, projected on the
            // ship's level forward.
            GameObject crest = GameObject.Find("wk_crest");
            if (crest != null && ship != null)
                Console.WriteLine("crest: " + F(Vector3.Dot(crest.GetComponent<MeshFilter>().sharedMesh.bounds.center - ship.transform.position, Flat(ship.transform.forward))) + " m ahead");
            foreach (GUI.DrawnRect r in GUI.Drawn) Console.WriteLine("drawn: " + r);
            // Rider figures print only while the player is attached to a board.
            if (ship != null && me.IsAttached()) Rider(me, ship);
        }

        // How close the posed rider's hands and feet are to their marks, the rig's lean and the sail's billow.
        private static void Rider(Player me, Ship ship)
        {
            // The board must hold wk_model with wk_rig under it, plus wk_gripL/R and wk_footL/R.
            // If any is missing, a NullReferenceException follows.
            Transform model = ship.transform.Find("wk_model"), rig = model.Find("wk_rig");
            Transform B(string n) => Utils.FindChild(me.transform, n);
            foreach (string s in new[] { "Left", "Right" })
            {
                // s[0] turns Left or Right into L or R for the mark names, while the bones use the
                // full word, as in LeftArm.
                Transform grip = rig.Find("wk_grip" + s[0]), shoulder = B(s + "Arm");
                // The wrist target lies 0.07 m from the grip toward the shoulder, so a hand placed
                // exactly on the grip reads 0.07.
                Vector3 wrist = grip.position + (shoulder.position - grip.position).normalized * 0.07f;
                Console.WriteLine("rider: " + s.ToLowerInvariant() + " hand " + F(Vector3.Distance(B(s + "Hand").position, wrist))
                    + " m from its grip, foot " + F(Vector3.Distance(B(s + "Foot").position, model.Find("wk_foot" + s[0]).position)) + " m from its spot");
            }
            // localEulerAngles lies in 0..360, so it is folded below: 350 prints as -10.00.
            float lean = rig.localEulerAngles.x;
            Transform sail = rig.Find("wk_sail");
            // Billow is the largest |z| among the sail's vertices times its world z scale: 0.2 at
            // scale 1.5 gives 0.30.
            float billow = sail.GetComponent<MeshFilter>().sharedMesh.vertices.Max(v => Mathf.Abs(v.z)) * sail.lossyScale.z;
            Console.WriteLine("rig: lean " + F(lean > 180f ? lean - 360f : lean) + " deg, sail billow " + F(billow) + " m");
        }

        /// <summary>
        /// Always two decimals with a dot: 2.5 prints as 2.50.
        /// </summary>
        private static string F(float v) => v.ToString("0.00", Inv);
    }
}
