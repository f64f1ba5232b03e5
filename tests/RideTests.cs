// Riding and sailing the board, through the host's commands, and the rules the patches keep.
using Example;
using UnityEngine;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class RideTests
    {
        /// <summary>
        /// Shorthands: the local player, the host's board as a Ship, and moving the player to an
        /// offset from a component.
        /// </summary>
        static Player Me => Player.m_localPlayer;
        static Ship Board => Host.Board.GetComponent<Ship>();
        static void Put(Component c, Vector3 off) => Me.transform.position = c.transform.position + off;

        [Fact]
        public void RidesFromTheWishboneSailsToStageSpeedSteersAndLetsGo()
        {
            Game.Reset();
            // The hover prompt and the outcome of use both come back in the host's output.
            string o = Game.Run("place", "use");
            Assert.Contains("hover: [<color=yellow><b>E</b></color>] Let's surf!", o);
            Assert.Contains("use: ok", o);
            Ship s = Board;
            Assert.Equal(s, Me.GetControlledShip());
            Assert.True(Me.IsAttached());
            // The rider must stand within 1 cm of the Data.Stand point on the board model.
            Assert.True(Vector3.Distance(s.transform.Find("wk_model").TransformPoint(Data.Stand), Me.transform.position) < 0.01f);
            // One short Forward tap sets Slow; after four seconds the forward speed settles near
            // 5.
            Game.Run("hold Forward 0.1", "wait 4");
            Assert.Equal(Ship.Speed.Slow, s.GetSpeedSetting());
            Assert.InRange(Game.Forward(s), 4.9f, 5.1f);
            // Two more taps, 0.2 s apart, step the setting on up to Full.
            Game.Run("hold Forward 0.1", "wait 0.2", "hold Forward 0.1");
            Assert.Equal(0f, s.m_dampingForward); // off below the target
            Game.Run("wait 5");
            Assert.Equal(Ship.Speed.Full, s.GetSpeedSetting());
            // At Full the board holds near 11, and must still be there three seconds later.
            Assert.InRange(Game.Forward(s), 10.9f, 11.1f);
            Game.Run("wait 3"); // and stays there
            Assert.InRange(Game.Forward(s), 10.9f, 11.1f);
            Game.Run("hold Left 0.1");
            // Holding Left turns the rudder fully, to exactly -1.
            Assert.Equal(-1f, s.GetRudderValue());
            Game.Run("leave");
            Assert.False(Me.IsAttached());
            // Letting go also resets the board: speed to Stop and rudder to 0.
            Assert.Equal(Ship.Speed.Stop, s.GetSpeedSetting());
            Assert.Equal(0f, s.GetRudderValue());
        }

        [Fact]
        public void UseRefusedFarEncumberedOrRepeatedAndJumpOrDodgeKeepsTheRiderOn()
        {
            Game.Reset();
            Game.Run("place");
            // Refused at 4.7 m but accepted at 4.3 m once the load is lifted, so the use range
            // lies between them.
            Put(Board, Vector3.right * 4.7f);
            Assert.Contains("use: refused", Game.Run("use"));
            Put(Board, Vector3.right * 4.3f);
            // One unit over the carry limit is enough to refuse.
            Me.m_carriedWeight = Me.m_maxCarryWeight + 1f;
            Assert.Contains("use: refused", Game.Run("use"));
            Me.m_carriedWeight = 0f;
            // Called directly with the second argument true, Interact returns false and does not
            // attach the player.
            Assert.False(Utils.FindChild(Host.Board.transform, "wk_use").GetComponent<Interactable>().Interact(Me, true, false));
            Assert.False(Me.IsAttached());
            Assert.Contains("use: ok", Game.Run("use"));
            // Unlike a dismount, held Jump and Dodge leave the rider on the board and in control.
            Game.Run("hold Jump 0.3", "hold Dodge 0.3");
            Assert.Equal(Board, Me.GetControlledShip());
            Assert.True(Me.IsAttached());
        }

        // Aboard within 6 m of the board; a stock raft keeps the game's own ways in every patched method.
        [Fact]
        public void AboardWithin6mAndARaftKeepsTheGamesOwnWays()
        {
            Game.Reset();
            Game.Run("place");
            GameObject raft = Object.Instantiate(ZNetScene.instance.GetPrefab("Raft"), new Vector3(20f, 30f, 0f), Quaternion.identity);
            try
            {
                Ship r = raft.GetComponent<Ship>(), b = Board;
                long id = Me.GetPlayerID();
                // The Player and the player-ID overloads must agree: 5 m counts as aboard, 7 m
                // does not.
                Put(b, Vector3.right * 5f);
                Assert.True(b.IsPlayerInBoat(Me) && b.IsPlayerInBoat(id));
                Put(b, Vector3.right * 7f);
                Assert.False(b.IsPlayerInBoat(Me) || b.IsPlayerInBoat(id));
                // The raft keeps its own rule: 1 m above it is aboard, 5 m to the side is not.
                Put(r, Vector3.up);
                Assert.True(r.IsPlayerInBoat(Me) && r.IsPlayerInBoat(id));
                Put(r, Vector3.right * 5f);
                Assert.False(r.IsPlayerInBoat(Me) || r.IsPlayerInBoat(id));

                // 6 m from the raft's attach point, Interact still attaches, so the board's use
                // range does not apply here.
                Put(r.m_shipControlls.m_attachPoint, Vector3.right * 6f);
                Assert.True(r.m_shipControlls.Interact(Me, false, false));
                Assert.Equal(r, Me.GetControlledShip());
                float damp = r.m_dampingForward;
                Game.Run("hold Forward 0.1", "wait 1");
                // The raft's damping must stay unchanged after a Forward tap.
                Assert.Equal(damp, r.m_dampingForward);
                Assert.InRange(Game.Forward(r), 0f, 0.5f); // no wave push
                Game.Run("hold Left 0.1");
                float rudder = r.GetRudderValue();
                // The raft's rudder moves only part way, not to the board's full -1.
                Assert.InRange(rudder, -0.5f, -0.01f);
                // Jump does dismount a raft rider, and the raft keeps its Slow setting and rudder,
                // where leaving the board resets both.
                Game.Run("hold Jump 0.1");
                Assert.False(Me.IsAttached());
                Assert.Equal(Ship.Speed.Slow, r.GetSpeedSetting());
                Assert.Equal(rudder, r.GetRudderValue());
            }
            finally { Object.DestroyImmediate(raft); }
        }
    }
}
