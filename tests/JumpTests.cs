// The charge jump, the rush, crests and the combo mark, through the host's commands, and their rules.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class JumpTests
    {
        static Player Me => Player.m_localPlayer;
        /// <summary>
        /// Reflection on private static fields of Crest and Surf, read and written with a null
        /// target.
        /// </summary>
        static FieldInfo C(string n) => AccessTools.Field(typeof(Crest), n);
        static FieldInfo S(string n) => AccessTools.Field(typeof(Surf), n);
        static bool CrestOn => GameObject.Find("wk_crest") != null;
        /// <summary>
        /// The time at which Crest's current band was laid.
        /// </summary>
        static float Born => (float)C("_born").GetValue(null);
        /// <summary>
        /// Runs the given commands, holds Jump for 1.2 s, then waits 2 s for the landing.
        /// </summary>
        static string Leap(params string[] before) => Game.Run(before.Append("hold Jump 1.2").Append("wait 2").ToArray());

        // The height of the last landing as logged, and the rush it must have given.
        static float H(string log) => float.Parse(Regex.Matches(log, @"landed: height ([\d.]+) m").Last().Groups[1].Value, CultureInfo.InvariantCulture);
        /// <summary>
        /// The expected rush is 10 + 8 × height + the enemy part, within ±0.5. For example, a 1.5 m
        /// landing with no enemy gives 22%.
        /// </summary>
        static void PctFor(string log, float enemy) => Assert.InRange(Surf.Pct, 10f + 8f * H(log) + enemy - 0.5f, 10f + 8f * H(log) + enemy + 0.5f);
        /// <summary>
        /// Clears the crests and zeroes _next so a new band is laid on the next update.
        /// </summary>
        static void Lay() { Crest.Clear(); C("_next").SetValue(null, 0f); }

        static Ship Ride(int stages, float seconds)
        {
            Ship s = Game.Sail(stages, seconds);
            // Detailed logging is turned on after sailing, because the log checks in these tests
            // rely on it.
            Plugin.DetailedLog.Value = true;
            return s;
        }

        [Fact]
        public void FullChargeLeapsAndLandsIntoARushThatChainsWithItsMark()
        {
            Ship s = Ride(3, 5f);
            Game.Run("hold Jump 1.2");
            Assert.NotEmpty(GUI.Drawn); // the bar while charging
            string o = Game.Run("wait 0.4");
            Assert.Empty(GUI.Drawn);
            Assert.Contains("leap, load 1.00", o);
            // Steps 0.02 s at a time until the landing, for at most 99 steps.
            for (int i = 0; i < 99 && Surf.InAir; i++) o += Game.Run("wait 0.02");
            Assert.True(Game.Forward(s) > 12f); // the landing's kick
            PctFor(o, 0f);
            StatusEffect se = Me.GetSEMan().GetStatusEffects().Single();
            Assert.Equal("Wave rush", se.m_name);
            // The icon rounds half away from zero, so 22.5 shows as "+23%".
            Assert.Equal("+" + Math.Round(Surf.Pct, MidpointRounding.AwayFromZero) + "%", se.GetIconText());
            Assert.Contains("hud slot: " + se.GetIconText() + "\n", Game.Run("wait 2", "status")); // no mark at 1
            Assert.True(Game.Forward(s) > 11.3f); // the rush's own speed
            Leap();
            Assert.Equal(2, Surf.Combo);
            Assert.Contains("hud slot: " + se.GetIconText() + " | 2X", Game.Run("status"));
        }

        [Fact]
        public void CrestIsLaidAheadAndALeapOverItGoesTwiceAsHigh()
        {
            Ride(3, 5f);
            Lay();
            Assert.Contains("[crest] band 24 m ahead", Game.Run("wait 0.02"));
            // The band is laid 24 m ahead and has come a little closer by the time of the status
            // call.
            Assert.Matches(@"crest: 2[34]\.\d+ m ahead", Game.Run("status"));
            string o = Leap("wait 0.28");
            Assert.Contains("crest True", o);
            float high = H(o);
            o = Leap();
            Assert.Contains("crest False", o);
            // The leap over the crest is 1.7 to 2.3 times as high as the plain one.
            Assert.InRange(high / H(o), 1.7f, 2.3f);
        }

        [Fact]
        public void ShortJumpsPayNothingAirReleasesWaitOrLapseHeldFullCallsOffChatHoldsNoCharge()
        {
            Ride(0, 0f);
            string o = Game.Run("hold Jump 0.1", "wait 2");
            Assert.Contains("no bonus", o);
            Assert.Empty(Me.GetSEMan().GetStatusEffects());
            // one release high up lapses, one just before touchdown leaps on the water
            o = Game.Run("hold Jump 1.2", "wait 0.1", "hold Jump 0.1", "wait 0.6", "hold Jump 0.1", "wait 2");
            Assert.Contains("let go off the water", o);
            Assert.Equal(2, Regex.Matches(o, "leap, load").Count);
            // Holding a full charge for 3.5 s cancels it, and no leap follows. A fresh short hold
            // does leap.
            o = Game.Run("hold Jump 3.5");
            Assert.Contains("held full too long", o);
            Assert.False(Surf.Charging);
            Assert.DoesNotContain("leap", Game.Run("wait 0.1"));
            Assert.Contains("leap, load", Game.Run("hold Jump 0.1", "wait 0.1"));
            // With chat open, holding Jump starts no charge and draws no bar. Closing chat does
            // not trigger a leap either.
            Game.Run("wait 1.5", "chat on", "hold Jump 0.5");
            Assert.False(Surf.Charging);
            Assert.Empty(GUI.Drawn);
            Assert.DoesNotContain("leap", Game.Run("chat off", "wait 0.1"));
        }

        [Fact]
        public void LettingGoDropsTheChargeAndTheJumpForTheNextRide()
        {
            Ride(0, 0f);
            // Leaving the ship during the leap means no landing is logged and no rush is given,
            // even after using the ship again.
            string o = Game.Run("hold Jump 1.2", "wait 0.5", "leave", "wait 3", "use", "wait 0.5");
            Assert.DoesNotContain("landed", o);
            Assert.Empty(Me.GetSEMan().GetStatusEffects());
            Assert.DoesNotContain("leap", Game.Run("hold Jump 1.0", "leave", "wait 3", "use", "wait 0.5"));
        }

        [Fact]
        public void HostileWithin40mAddsItsPartPassiveOrFarDoesNot()
        {
            Ride(0, 0f);
            // A deer at 20 m and a greyling at 45 m count as no enemy. A greyling at 20 m adds 15.
            string o = Leap("spawn Deer 20", "spawn Greyling 45");
            Assert.Contains("enemy False", o);
            PctFor(o, 0f);
            // Ends the current rush so the next landing starts from nothing.
            Surf.Until = 0f;
            o = Leap("spawn Greyling 20");
            Assert.Contains("enemy True", o);
            PctFor(o, 15f);
        }

        // How long after a band is laid the next one comes, when that one is used up at once.
        static float Gap(string weather)
        {
            // Sets the weather and forces a fresh band. Crest.Over at its position must report
            // true, then the helper waits up to 400 × 0.02 s for a new band.
            Game.Run("weather " + weather);
            Lay();
            Game.Run("wait 0.02");
            float b = Born;
            Assert.True(Crest.Over((Vector3)C("_p").GetValue(null)));
            for (int i = 0; i < 400 && Born == b; i++) Game.Run("wait 0.02");
            return Born - b;
        }

        [Fact]
        public void CrestsNeedSailAndSpeedAndComeTwiceAsOftenInAStorm()
        {
            Ship s = Ride(0, 0f);
            Game.Run("hold Forward 0.1");
            Lay();
            Game.Run("wait 0.4");
            // Forward speed between 0.5 and 2.9 lays no crest after 0.4 s, but one is there after
            // a further 1.2 s.
            Assert.InRange(Game.Forward(s), 0.5f, 2.9f);
            Assert.False(CrestOn);
            Game.Run("wait 1.2");
            Assert.True(CrestOn);
            Game.Run("hold Backward 0.1");
            Lay();
            Game.Run("wait 0.2");
            // Going backwards faster than 3 still lays no crest.
            Assert.True(Game.Forward(s) > 3f);
            Assert.False(CrestOn);
            Game.Run("hold Forward 0.1");
            // The gap is 6 s in clear weather at 0.5, and halves to 3 s in a storm or at 0.9.
            Assert.InRange(Gap("Clear 0.5"), 5.95f, 6.05f);
            Assert.InRange(Gap("ThunderStorm 0.5"), 2.95f, 3.05f);
            Assert.InRange(Gap("Clear 0.9"), 2.95f, 3.05f);
        }

        [Fact]
        public void BonusAndComboStopAtTheirCaps()
        {
            Ship s = Ride(0, 0f);
            MethodInfo land = AccessTools.Method(typeof(Surf), "Land");
            S("_enemy").SetValue(null, true);
            for (int i = 0; i < 9; i++)
            {
                S("_maxHeight").SetValue(null, i == 0 ? 10f : 2f);
                // Calls the private Land directly with the ship, its Rigidbody and its ZNetView,
                // nine times in a row.
                land.Invoke(null, new object[] { s, s.GetComponent<Rigidbody>(), s.GetComponent<ZNetView>() });
                if (i == 0) Assert.Equal(57f, Surf.Pct); // 10 + 8 x 4 m (the height's cap) + 15
            }
            // Nine landings stop the combo at 8 and the rush at 200%.
            Assert.Equal(8, Surf.Combo);
            Assert.Equal(200f, Surf.Pct);
            // Resets the enemy flag so later tests start without it.
            S("_enemy").SetValue(null, false);
        }
    }
}
