using System.Collections.Generic;
using UnityEngine;

namespace Wavekeeper
{
    // Poses the riders on the board and billows its sail.  Pose keys are applied
    // relative to the rig's own rest rotations.
    internal class BoardView : MonoBehaviour
    {
        private Ship _ship;
        private Rigidbody _body;
        private Transform _rig, _attach, _gripL, _gripR, _footL, _footR, _sail;
        private readonly Dictionary<Player, RiderBones> _riders = new Dictionary<Player, RiderBones>();
        private readonly Dictionary<Player, Vector3> _moments = new Dictionary<Player, Vector3>();
        private static readonly List<Player> Seated = new List<Player>();
        private float _tilt, _wind;
        private Mesh _sailMesh;
        private Vector3[] _base;
        private Vector3[] _work;
        private float[] _w;
        private float[] _chord;
        private float[] _s;
        private Vector3 _scale;
        /// <summary>
        /// Shared by all boards, and three units from zero, so the first frame publishes even when
        /// every moment is zero.
        /// </summary>
        private static Vector3 _sent = new Vector3(-1, -1, -1);

        private Vector3 MomentsOf(Player p, float dt)
        {
            Vector3 target;
            // The local rider reads the moments straight from Surf; others read the keys their own
            // client writes in Update, or zero while their view is not valid.
            if (p == Player.m_localPlayer)
            {
                target = Surf.Moments();
            }
            else
            {
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                target = z != null
                    ? new Vector3(z.GetFloat(KeyCrouch, 0f), z.GetFloat(KeyAir, 0f), z.GetFloat(KeyWhip, 0f))
                    : Vector3.zero;
            }
            // A rider not seen before starts from zero. Air rises at 6.5 per second but eases out
            // at 3.3, so a full air pose takes about 0.15 s to reach and 0.3 s to leave; whip
            // swings fully in about 0.08 s.
            _moments.TryGetValue(p, out Vector3 cur);
            cur.x = Mathf.MoveTowards(cur.x, target.x, CrouchRate * dt);
            cur.y = Mathf.MoveTowards(cur.y, target.y, (target.y > cur.y ? AirRate : AirOutRate) * dt);
            cur.z = Mathf.MoveTowards(cur.z, target.z, WhipRate * dt);
            _moments[p] = cur;
            return cur;
        }

        private int _thin = -1;

        private static Quaternion KeyTurn(PoseKey k, string bone)
        {
            return k.Turns.TryGetValue(bone, out Vector3 v) ? Quaternion.Euler(v) : Quaternion.identity;
        }

        private const float MaxTilt = 5f;
        private const string KeyCrouch = "Wavekeeper_poseCrouch";
        private const string KeyAir = "Wavekeeper_poseAir";
        private const string KeyWhip = "Wavekeeper_poseWhip";
        private const float CrouchRate = 5f;
        private const float AirRate = 6.5f;
        private const float AirOutRate = 3.3f;
        private const float WhipRate = 12f;

        private void Awake()
        {
            _ship = GetComponent<Ship>();
            _body = GetComponent<Rigidbody>();
            Transform model = transform.Find("wk_model");
            // Without the model the component disables itself, so neither Update nor LateUpdate
            // runs.
            if (model == null) { enabled = false; return; }
            _rig = model.Find("wk_rig");
            if (_rig != null)
            {
                _gripL = _rig.Find("wk_gripL");
                _gripR = _rig.Find("wk_gripR");
                _sail = _rig.Find("wk_sail");
            }
            _footL = model.Find("wk_footL");
            _footR = model.Find("wk_footR");
            _attach = _ship != null && _ship.m_shipControlls != null ? _ship.m_shipControlls.m_attachPoint : null;
            if (_sail != null)
            {
                PrepBelly();
            }
            if (_body != null)
            {
                // Replaces the centre of mass Unity derives from the colliders with one under the
                // hull centre, 0.5 m below the body's origin.
                _body.centerOfMass = new Vector3(Board.HullCentre.x, Board.WeightY, Board.HullCentre.z);
            }
        }

        // The sail's copy is this board's own, so it goes with the board.
        private void OnDestroy()
        {
            if (_sailMesh != null) { Object.Destroy(_sailMesh); }
        }

        // Only the rider drives the board, and shares the pose moments with the
        // other players
        private void Update()
        {
            Player me = Player.m_localPlayer;
            // Only the player steering this board ticks it and publishes the moments.
            if (_ship == null || me == null || me.GetControlledShip() != _ship)
            {
                return;
            }
            Surf.Tick(_ship, _body, _ship.GetComponent<ZNetView>());
            Vector3 mom = Surf.Moments();
            // 0.0004 is a change of 0.02 squared, so smaller wobble is not written; a return to
            // exactly zero is always written, so other players never keep a small leftover pose.
            if ((mom - _sent).sqrMagnitude > 0.0004f || (mom == Vector3.zero && _sent != Vector3.zero))
            {
                ZNetView nv = me.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z != null)
                {
                    z.Set(KeyCrouch, mom.x);
                    z.Set(KeyAir, mom.y);
                    z.Set(KeyWhip, mom.z);
                    // Recorded only after a write, so a frame without a ZDO tries again on the
                    // next frame.
                    _sent = mom;
                }
            }
        }

        private void LateUpdate()
        {
            if (_rig == null || _ship == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            // The rig banks with the rudder
            _tilt = Mathf.MoveTowards(_tilt, -_ship.GetRudderValue() * MaxTilt, 25f * dt);
            _rig.localRotation = Quaternion.AngleAxis(_tilt, Vector3.right);

            // The billow follows sail setting and wind rather than snapping
            float pct = _ship.GetSpeedSetting() == Ship.Speed.Full ? 1f
                : _ship.GetSpeedSetting() == Ship.Speed.Half ? 0.65f
                : _ship.GetSpeedSetting() == Ship.Speed.Slow ? 0.3f : 0f;
            float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0.5f;
            // At full sail in wind of 0.4 the billow aims at 0.7, and a full billow builds over
            // 1.25 s. Without an EnvMan the wind counts as 0.5.
            _wind = Mathf.MoveTowards(_wind, pct * Mathf.Lerp(0.5f, 1f, wind), dt * 0.8f);
            Belly(Time.time, _wind);

            if (_attach == null) { return; }
            float speed = _body != null ? _body.linearVelocity.magnitude : 0f;
            // A shared list, refilled each frame with only the players sitting at this board's
            // attach point.
            Seated.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.IsAttached() && p.GetAttachPoint() == _attach)
                {
                    Seated.Add(p);
                }
            }
            foreach (Player p in Seated)
            {
                Pose(p, speed, MomentsOf(p, dt));
            }
        }

        private class RiderBones
        {
            internal Transform Hips;
            internal Dictionary<string, Transform> ByName = new Dictionary<string, Transform>();
        }

        private RiderBones BonesOf(Player p)
        {
            // A destroyed or missing Hips voids the cached entry, so the bones are searched again
            // on the next call.
            if (_riders.TryGetValue(p, out RiderBones cached) && cached.Hips != null)
            {
                return cached;
            }
            RiderBones b = new RiderBones();
            // Search the pelvis by its bone; Find would not see inside the model
            b.Hips = Utils.FindChild(p.transform, "Hips");
            if (b.Hips != null)
            {
                foreach (Transform bone in b.Hips.GetComponentsInChildren<Transform>(true))
                {
                    // The first bone of each name wins, in the order GetComponentsInChildren
                    // returns, which starts with Hips itself.
                    if (!b.ByName.ContainsKey(bone.name))
                    {
                        b.ByName[bone.name] = bone;
                    }
                }
            }
            _riders[p] = b;
            if (b.Hips == null)
            {
                Plugin.Log.LogWarning("[ride] no Hips bone on " + p.GetPlayerName());
            }
            return b;
        }

        // A missing key is just identity, so a bone without its own turn stays true
        // to the sculpt rather than inheriting somebody else's
        private static PoseKey Key(string k)
        {
            return Data.Keys.TryGetValue(k, out PoseKey v) ? v : new PoseKey();
        }

        private static Quaternion Turn(PoseKey a, PoseKey b, float w, string bone)
        {
            // A key without this bone counts as a zero turn, so blending toward it eases the bone
            // back to its rest rotation.
            bool ha = a.Turns.TryGetValue(bone, out Vector3 va);
            bool hb = b.Turns.TryGetValue(bone, out Vector3 vb);
            if (!ha && !hb)
            {
                return Quaternion.identity;
            }
            return Quaternion.Slerp(Quaternion.Euler(ha ? va : Vector3.zero),
                                    Quaternion.Euler(hb ? vb : Vector3.zero), w);
        }

        // Layers blend over whatever shape is at hand rather than replacing it, so
        // they can be graded in and out one at a time
        private static Quaternion Mix(PoseKey a, PoseKey b, float w, PoseKey kc, float wc,
                                      PoseKey ka, float wa, PoseKey kw, float ww, string bone)
        {
            Quaternion q = Turn(a, b, w, bone);
            // The layers go on in a fixed order, crouch, air, whip, so a later layer at full
            // weight hides the earlier ones entirely, and a zero weight skips its layer.
            if (wc > 0f) q = Quaternion.Slerp(q, KeyTurn(kc, bone), wc);
            if (wa > 0f) q = Quaternion.Slerp(q, KeyTurn(ka, bone), wa);
            if (ww > 0f) q = Quaternion.Slerp(q, KeyTurn(kw, bone), ww);
            return q;
        }

        // Ride when slow and hang at speed.  Applied each frame so nothing
        // restores the sculpted pose underneath.
        private void Pose(Player p, float speed, Vector3 m)
        {
            RiderBones rb = BonesOf(p);
            if (rb.Hips == null) { return; }
            Transform pt = p.transform;
            Transform hips = rb.Hips;
            PoseKey a = Key("ride");
            PoseKey b = Key("hang");
            // Pure ride below 3 m/s and pure hang above 9 m/s; at 6 m/s the blend is exactly half.
            float s = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 9f, speed));
            float lean = Mathf.Lerp(a.Lean, b.Lean, s);
            float drop = Mathf.Lerp(a.Drop, b.Drop, s);
            float side = Mathf.Lerp(a.Side, b.Side, s);
            // Crouch, air and whip layer over it
            PoseKey kc = Key("crouch");
            PoseKey ka = Key("air");
            PoseKey kw = Key("whip");
            float wc = Mathf.SmoothStep(0f, 1f, m.x);
            float wa = Mathf.SmoothStep(0f, 1f, m.y);
            float ww = Mathf.SmoothStep(0f, 1f, m.z);
            // Same order as Mix, so these offsets stay in step with the bone turns.
            lean = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(lean, kc.Lean, wc), ka.Lean, wa), kw.Lean, ww);
            drop = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(drop, kc.Drop, wc), ka.Drop, wa), kw.Drop, ww);
            side = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(side, kc.Side, wc), ka.Side, wa), kw.Side, ww);
            // Put the pelvis at its rest place under the body before anything
            // else is done to it.
            hips.position = pt.TransformPoint(Data.HipsPos);
            hips.rotation = pt.rotation * Data.HipsRot
                * Mix(a, b, s, kc, wc, ka, wa, kw, ww, "Hips");
            foreach (KeyValuePair<string, Quaternion> kv in Data.RestLocal)
            {
                if (kv.Key == "Hips") { continue; }
                if (rb.ByName.TryGetValue(kv.Key, out Transform bone))
                {
                    // The turn goes on top of the rest local rotation, so keys hold turns away
                    // from rest rather than absolute angles.
                    bone.localRotation = kv.Value * Mix(a, b, s, kc, wc, ka, wa, kw, ww, kv.Key);
                }
            }
            // Roll the body about the axis of the board before anything is put back
            // against the board, so the hands and the legs close to whatever is
            // actually below them.
            Quaternion roll = Quaternion.AngleAxis(-lean, Vector3.right)
                            * Quaternion.AngleAxis(-side, Vector3.forward);
            // The offset is taken in the player's frame, lowered by drop and then rolled about the
            // player's origin, so lean and side swing the pelvis about the board rather than about
            // itself.
            Vector3 offset = pt.InverseTransformPoint(hips.position);
            offset.y -= drop;
            hips.position = pt.TransformPoint(roll * offset);
            // Conjugating by the player's rotation turns the roll, built in the player's own
            // frame, into a world rotation so it can premultiply the world-space hips rotation.
            hips.rotation = pt.rotation * roll * Quaternion.Inverse(pt.rotation) * hips.rotation;
            // All six arm bones are needed; if any is missing, the legs and arms are both left as
            // keyed.
            if (!Get(rb, "LeftArm", out Transform la) || !Get(rb, "LeftForeArm", out Transform lf)
             || !Get(rb, "LeftHand", out Transform lh) || !Get(rb, "RightArm", out Transform ra)
             || !Get(rb, "RightForeArm", out Transform rf) || !Get(rb, "RightHand", out Transform rh))
            {
                return;
            }
            // Where the arms are too short for the grips, the body has to come in
            // toward what it is reaching for: push it in along its own reach, a
            // few times while the reach keeps decaying
            for (int pass = 0; pass < 3; pass++)
            {
                float over = 0f;
                Vector3 pull = Vector3.zero;
                Check(la, lf, lh, _gripL, ref over, ref pull);
                Check(ra, rf, rh, _gripR, ref over, ref pull);
                if (over <= 0.002f) { break; }
                hips.position += pull * over;
            }
            if (Get(rb, "LeftUpLeg", out Transform ll) && Get(rb, "LeftLeg", out Transform lk)
                && Get(rb, "LeftFoot", out Transform lfo) && _footL != null)
            {
                // Knees bend forward and a little up; the elbows below fold down, back and out to
                // their own side.
                Reach(ll, lk, lfo, _footL.position, pt.TransformDirection(new Vector3(0f, 0.3f, 1f)));
            }
            if (Get(rb, "RightUpLeg", out Transform rl) && Get(rb, "RightLeg", out Transform rk)
                && Get(rb, "RightFoot", out Transform rfo) && _footR != null)
            {
                Reach(rl, rk, rfo, _footR.position, pt.TransformDirection(new Vector3(0f, 0.3f, 1f)));
            }
            if (_gripL != null)
            {
                // Aim at the wrist, not the wood the fingers wrap
                Reach(la, lf, lh, Wrist(la, _gripL), pt.TransformDirection(new Vector3(-0.6f, -1f, -0.4f)));
            }
            if (_gripR != null)
            {
                Reach(ra, rf, rh, Wrist(ra, _gripR), pt.TransformDirection(new Vector3(0.6f, -1f, -0.4f)));
            }
        }

        private static bool Get(RiderBones rb, string n, out Transform t)
        {
            return rb.ByName.TryGetValue(n, out t) && t != null;
        }

        // Aim a little short of the grip, toward the shoulder, so the marker
        // reads as the wrist and the hand closes over the wood
        private static Vector3 Wrist(Transform shoulder, Transform grip)
        {
            const float Past = 0.07f; // metres back toward the shoulder
            Vector3 g = grip.position;
            return g + (shoulder.position - g).normalized * Past;
        }

        // How far a hand is from a marker that the arm's own length could not
        // reach, and which way to pull the body to close it
        private static void Check(Transform a, Transform b, Transform c, Transform grip,
                                  ref float worst, ref Vector3 pull)
        {
            if (grip == null) { return; }
            Vector3 g = Wrist(a, grip);
            // Only 97% of the arm counts as reach, leaving slack so the arm solve never has to
            // stretch it straight. With bones of 0.3 and 0.28 m the reach is 0.5626 m, so a wrist
            // target 0.6 m from the shoulder is 0.0374 m over.
            float over = Vector3.Distance(a.position, g)
                - (Vector3.Distance(a.position, b.position) + Vector3.Distance(b.position, c.position)) * 0.97f;
            if (over > worst)
            {
                worst = over;
                pull = (g - a.position).normalized;
            }
        }

        // Two-bone solve for a leg or an arm, bending the middle joint toward
        // the pole.
        private static void Reach(Transform a, Transform b, Transform c, Vector3 t, Vector3 pole)
        {
            Vector3 A = a.position, B = b.position, C = c.position;
            float L1 = Vector3.Distance(A, B), L2 = Vector3.Distance(B, C);
            Vector3 to = t - A;
            // The lower clamp keeps the division below finite; staying just under L1 + L2 keeps
            // the limb from locking straight. By the law of cosines, with L1 = L2 = dc = 0.3 the
            // cosine is 0.5, so the first bone leaves the target line at 60 degrees.
            float dc = Mathf.Clamp(to.magnitude, 0.001f, L1 + L2 - 0.0001f);
            Vector3 dir = to.normalized;
            float cos = Mathf.Clamp((L1 * L1 + dc * dc - L2 * L2) / (2f * L1 * dc), -1f, 1f);
            float h = Mathf.Sqrt(1f - cos * cos);
            // The bend plane holds the pole, so the joint folds toward it.
            Vector3 p = pole - dir * Vector3.Dot(pole, dir);
            // A pole lying along the reach line leaves no bend plane, so the joint then folds
            // downward.
            if (p.sqrMagnitude < 1e-8f) { p = Vector3.down; }
            p.Normalize();
            Vector3 joint = A + dir * (L1 * cos) + p * (L1 * h);
            // Swings the first bone so its end lands on the solved joint.
            a.rotation = Quaternion.FromToRotation(B - A, joint - A) * a.rotation;
            // Read again after the first rotation, since turning a carries b and c with it. The
            // second bone aims at the target pulled in to the reachable distance dc, and c keeps
            // its rotation relative to b.
            Vector3 b2 = b.position, c2 = c.position, t2 = A + dir * dc;
            b.rotation = Quaternion.FromToRotation(c2 - b2, t2 - b2) * b.rotation;
        }
        private static Vector3 Axis(int k)
        {
            return k == 0 ? Vector3.right : k == 1 ? Vector3.up : Vector3.forward;
        }

        // Work out which local axis is the sail's thickness and weight each
        // vertex for how far it billows.
        private void PrepBelly()
        {
            MeshFilter mf = _sail.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) { return; }
            // A copy, because editing the shared mesh would carry the billow to every board that
            // uses it.
            _sailMesh = Object.Instantiate(mf.sharedMesh);
            mf.sharedMesh = _sailMesh;
            _base = _sailMesh.vertices;
            _work = (Vector3[])_base.Clone();
            // Only the vertices that are actually indexed by a triangle mean
            // anything; the rest would smear the bounds.
            int[] tris = _sailMesh.triangles;
            // Vertices outside every triangle keep zero weight and are never moved.
            HashSet<int> used = new HashSet<int>(tris);
            Vector3 min = Vector3.one * 1e9f, max = -Vector3.one * 1e9f;
            foreach (int i in used)
            {
                min = Vector3.Min(min, _base[i]);
                max = Vector3.Max(max, _base[i]);
            }
            // The transform scales the sail, so the directions have to be
            // judged by the size they end up at rather than the mesh's own size
            _scale = new Vector3(Mathf.Abs(_sail.localScale.x),
                                 Mathf.Abs(_sail.localScale.y),
                                 Mathf.Abs(_sail.localScale.z));
            float[] extent = { (max.x - min.x) * _scale.x, (max.y - min.y) * _scale.y, (max.z - min.z) * _scale.z };
            // The thinnest scaled extent is the thickness; ties go to the lower axis.
            _thin = extent[0] <= extent[1] && extent[0] <= extent[2] ? 0 : extent[1] <= extent[2] ? 1 : 2;
            // Of the two in-plane axes, the one standing more upright in the rig
            // is taken as "across".
            int first = _thin != 0 ? 0 : 1;
            int second = _thin == 2 ? 1 : 2;
            // Only the sail's own local rotation is consulted here, not the rig's.
            int across = Mathf.Abs((_sail.localRotation * Axis(first)).y) > Mathf.Abs((_sail.localRotation * Axis(second)).y)
                ? first : second;
            // The other direction on the plane of the sheet is the one the belly
            // is measured along.
            int along = across == second ? first : second;
            _w = new float[_base.Length];
            _chord = new float[_base.Length];
            _s = new float[_base.Length];
            foreach (int i in used)
            {
                float across0 = _base[i][across];
                // Span of the sheet at this height, found by cutting every
                // triangle edge.
                float lo = 1e9f, hi = -1e9f;
                // Every triangle is cut for every used vertex; this runs once, at Awake.
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int a = tris[k + j], b = tris[k + (j + 1) % 3];
                        float pa = _base[a][across], pb = _base[b][across];
                        // Edges that don't reach this height are skipped, as are edges level in
                        // this axis, whose crossing would divide by zero.
                        if ((pa - across0) * (pb - across0) > 0f || pa == pb) { continue; }
                        float at = _base[a][along] + (_base[b][along] - _base[a][along]) * (across0 - pa) / (pb - pa);
                        lo = Mathf.Min(lo, at);
                        hi = Mathf.Max(hi, at);
                    }
                }
                // A vertex with no span keeps zero weight and stays where it is.
                if (hi <= lo) { continue; }
                float s = Mathf.Clamp01((_base[i][along] - lo) / (hi - lo));
                float across1 = Mathf.Clamp01((across0 - min[across]) / Mathf.Max(1e-6f, max[across] - min[across]));
                // A half sine in each direction stands still at both ends, so the
                // edges of the sail stay fixed.
                _w[i] = Mathf.Sin(Mathf.PI * s) * Mathf.Pow(Mathf.Sin(Mathf.PI * across1), 0.5f);
                // The chord is in scaled size, so the billow grows with the sail as drawn.
                _chord[i] = (hi - lo) * _scale[along];
                _s[i] = s;
            }
        }

        // Push the belly out along the sail's own normal, away from the hull.
        private void Belly(float time, float wind)
        {
            if (_sailMesh == null || _thin < 0) { return; }
            // Which side of the sail the hull is on
            Vector3 normal = _sail.TransformDirection(Axis(_thin));
            Vector3 toHull = _attach != null ? _attach.position - _sail.position : transform.right;
            // The bulge points away from the attach point; with no attach point, the board's right
            // side is taken as the direction of the hull.
            float sign = Vector3.Dot(normal, toHull) > 0f ? -1f : 1f;
            float scale = Mathf.Max(1e-6f, _scale[_thin]);
            for (int i = 0; i < _base.Length; i++)
            {
                Vector3 v = _base[i];
                if (_w[i] > 0f)
                {
                    // A slow sway on the billow, plus a ripple that grows as the
                    // wind drops.
                    float sway = 1f + 0.08f * Mathf.Sin(time * 2.3f + _s[i] * 2f);
                    float drift = wind * 0.09f * _chord[i] * _w[i] * sway;
                    float ripple = (1f - wind) * 0.05f * Mathf.Sin(time * 9f + _s[i] * 7f) * _s[i] * _s[i];
                    // Dividing by the thickness axis's scale turns a world-sized push back into
                    // mesh units. At full wind a 2 m chord at weight 1 bulges about 0.18 m; the
                    // ripple peaks at 0.05 m at s = 1 in still air.
                    v[_thin] += sign * (drift + ripple) / scale;
                }
                // Zero-weight vertices are reset to the base on every frame.
                _work[i] = v;
            }
            _sailMesh.vertices = _work;
            // Normals and bounds follow the moved vertices, for lighting and culling.
            _sailMesh.RecalculateNormals();
            _sailMesh.RecalculateBounds();
        }
    }
}
