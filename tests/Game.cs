// The tests' host: the plug-in loaded once through the example's path, the world started once, commands run as the
// example runs them, and the log they print.
using System;
using System.IO;
using Example;
using UnityEngine;
using Wavekeeper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Game
    {
        public static string LoadLog;
        private static bool _started;

        // Runs the commands and gives back what they printed; the plug-in and world start on the first call.
        public static string Run(params string[] commands)
        {
            if (!_started)
            {
                _started = true;
                LoadLog = Out(() => { Host.Load(); Host.StartWorld(); });
            }
            return Out(() => { foreach (string c in commands) Host.Run(c); });
        }

        // What the action printed to the console.
        public static string Out(Action a)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { a(); } finally { Console.SetOut(old); }
            return log.ToString();
        }

        // A fresh start for the next test: no board, the player back on the shore, calm weather, no rush or crest.
        public static void Reset()
        {
            Run();
            Player me = Player.m_localPlayer;
            me.StopDoodadControl();
            me.AttachStop();
            if (Host.Board != null) UnityEngine.Object.DestroyImmediate(Host.Board);
            foreach (Character c in Character.GetAllCharacters().ToArray()) if (!c.IsPlayer()) UnityEngine.Object.DestroyImmediate(c.gameObject);
            me.transform.SetPositionAndRotation(World.Shore, Quaternion.identity);
            me.m_carriedWeight = 0f;
            me.GetSEMan().GetStatusEffects().Clear();
            ZInput.Held.Clear();
            Chat.instance.m_hasFocus = false;
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Clear" };
            EnvMan.instance.m_wind = 0.5f;
            Surf.Pct = Surf.Until = 0f;
            Surf.Combo = 0;
            Crest.Clear();
            Plugin.DetailedLog.Value = false;
            Run("wait 1");
        }

        // Placed, ridden and sailing at the given stage (1 Slow, 2 Half, 3 Full), up to speed.
        public static Ship Sail(int stages, float seconds = 8f)
        {
            Reset();
            Run("place", "use");
            for (int i = 0; i < stages; i++) Run("hold Forward 0.1", "wait 0.2");
            Run("wait " + seconds);
            return Host.Board.GetComponent<Ship>();
        }

        public static float Forward(Ship s) => Vector3.Dot(s.GetComponent<Rigidbody>().linearVelocity, s.transform.forward);
    }
}
