/*
 * Checks that a rider is posed on the board and that the rig leans with steering and billows when
 * under way, reading the numbers from the host's status lines. It also checks that another player
 * is posed from the crouch value in its own ZDO, that the local player's crouch is written to its
 * ZDO, and that the sail's mesh is destroyed along with the board. The last two tests call
 * BoardView's private Reach and Turn by reflection on hand-built transforms and PoseKeys.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class RiderTests
    {
        // The numbers on the host's status lines that begin with `what`.
        static float[] Nums(string log, string what) => Regex.Matches(log, what + @"[^\n]*").SelectMany(m =>
            Regex.Matches(m.Value, @"-?\d+\.\d+").Select(n => float.Parse(n.Value, System.Globalization.CultureInfo.InvariantCulture))).ToArray();

        [Fact]
        public void RiderIsPosedOnTheRigWhichLeansAndBillowsAndMomentsGoThroughZdo()
        {
            Ship ship = Game.Sail(3);
            Game.Run("weather Clear 1", "wait 2");
            string st = Game.Run("status");
            float[] marks = Nums(st, "rider:");
            // The rider line must carry four numbers, each between 0 and 0.1.
            Assert.Equal(4, marks.Length);
            Assert.All(marks, d => Assert.InRange(d, 0f, 0.1f));
            float[] rig = Nums(st, "rig:");
            Assert.Equal(0f, rig[0], 2);
            // The first rig number is 0 on a straight course and 5 after three seconds of Left.
            Assert.Equal(5f, Nums(Game.Run("hold Left 3", "status"), "rig:")[0], 2);

            // Another rider at the spot, posed from its own ZDO: a crouch of 1 drops its hips.
            Player me = Player.m_localPlayer;
            Player other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            try
            {
                other.AttachStart(ship.m_shipControlls.m_attachPoint);
                ZDO z = other.GetComponent<ZNetView>().GetZDO();
                // Sets the other player's crouch in its ZDO, waits a second and returns its hips
                // height in that player's own space.
                float Hips(float c)
                {
                    z.Set("Wavekeeper_poseCrouch", c);
                    Game.Run("wait 1");
                    return other.transform.InverseTransformPoint(Utils.FindChild(other.transform, "Hips").position).y;
                }
                // A crouch of 1 must put the hips at least 0.1 m lower than a crouch of 0.
                Assert.True(Hips(1f) < Hips(0f) - 0.1f);
            }
            finally { Object.DestroyImmediate(other.gameObject); }

            Game.Run("hold Jump 0.3");
            // Holding Jump must raise the local player's own crouch value above 0.3.
            Assert.True(me.GetComponent<ZNetView>().GetZDO().GetFloat("Wavekeeper_poseCrouch") > 0.3f);

            // At Stop only the ripple, at most 0.05 m, moves the sail.
            float stop = Nums(Game.Run("wait 3", "hold Backward 0.1", "wait 0.2", "hold Backward 0.1", "wait 0.2",
                "hold Backward 0.1", "wait 4", "status"), "rig:")[1];
            // The three Backward taps must end on Stop, so the sail reading above is taken at
            // Stop.
            Assert.Equal(Ship.Speed.Stop, ship.GetSpeedSetting());
            Assert.InRange(stop, 0.001f, 0.05f);
            // The second rig number taken while sailing in clear weather must exceed both three
            // times the Stop value and 0.15.
            Assert.True(rig[1] > 3 * stop && rig[1] > 0.15f, rig[1] + " vs " + stop);

            // The sail's own copy of its mesh goes with the board.
            Mesh sail = Utils.FindChild(ship.transform, "wk_sail").GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(ship.gameObject);
            // Destroy is deferred in Unity, so the short wait lets it run; a destroyed mesh then
            // compares equal to null.
            Game.Run("wait 0.1");
            Assert.True(sail == null);
        }

        /// <summary>
        /// Builds a chain of a, b and c: bones of 0.3 m and 0.28 m, 0.58 m in all, with b bent 50°
        /// about z.
        /// </summary>
        static Transform Chain()
        {
            Transform a = new GameObject("a").transform, b = new GameObject("b").transform, c = new GameObject("c").transform;
            b.SetParent(a, false); b.localPosition = new Vector3(0.3f, 0, 0); b.localRotation = Quaternion.Euler(0, 0, 50);
            c.SetParent(b, false); c.localPosition = new Vector3(0.28f, 0, 0);
            return a;
        }

        /// <summary>
        /// Passes the root, middle and end of the chain, then the target and the pole.
        /// </summary>
        static void Reach(Transform a, Vector3 t, Vector3 pole) => AccessTools.Method(typeof(BoardView), "Reach")
            .Invoke(null, new object[] { a, a.GetChild(0), a.GetChild(0).GetChild(0), t, pole });

        [Fact]
        public void TwoBoneSolvePointsAtAFarTargetAndBendsDownWithAPoleAlongTheReach()
        {
            Game.Reset();
            Transform a = Chain(), b = a.GetChild(0), c = b.GetChild(0);
            try
            {
                // Out of reach: nearly straight, toward the target, its end 0.58 m out.
                Vector3 t = new Vector3(0, 0, 1);
                // The target is 1 m away, beyond the chain's 0.58 m, so the end stops 0.58 m along
                // the target's direction.
                Reach(a, t, Vector3.down);
                Assert.True(Vector3.Distance(c.position, t * 0.58f) < 0.005f, c.position.ToString());
                Assert.True(Vector3.Angle(b.position - a.position, c.position - b.position) < 3f);
                // The downward pole sets the side the joint bends toward, so b ends up below the
                // root.
                Assert.True(b.position.y < 0f);

                // Pole along the reach: no bend plane, so the joint folds downward; the end is on the target.
                t = new Vector3(0.4f, 0, 0);
                // A target 0.4 m away is within reach, but the pole points the same way as the
                // target.
                Reach(a, t, Vector3.right * 2);
                Assert.True(Vector3.Distance(c.position, t) < 0.001f, c.position.ToString());
                Assert.True(b.position.y < -0.15f && Mathf.Abs(b.position.z) < 0.001f, b.position.ToString());
            }
            finally { Object.DestroyImmediate(a.gameObject); }
        }

        [Fact]
        public void AKeyWithoutTheBoneEasesItToRest()
        {
            Game.Reset();
            var a = new PoseKey();
            a.Turns["Spine"] = new Vector3(40, 0, 0);
            // Turn takes two keys, a weight and a bone name; the second key has no Spine entry.
            Quaternion Turn(float w) => (Quaternion)AccessTools.Method(typeof(BoardView), "Turn").Invoke(null, new object[] { a, new PoseKey(), w, "Spine" });
            Assert.True(Quaternion.Angle(Turn(1f), Quaternion.identity) < 0.01f);
            // At weight 1 Spine goes to rest, and at 0.5 it sits halfway between 40° and 0, so 20°
            // about x.
            Assert.True(Quaternion.Angle(Turn(0.5f), Quaternion.Euler(20, 0, 0)) < 0.01f);
        }
    }
}
