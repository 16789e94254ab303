/*
 * Draws a debug overlay each frame while enabled: for every firearm held in a hand it places
 * world-space lines, wire boxes and a text label on the magazine mount, eject direction, belt box
 * and secondary mounts, reload trigger colliders and tube ports. Line renderers and text meshes
 * are pooled; LateUpdate resets the use counters, Line and Label hand out pooled objects in call
 * order, and whatever was not reused that frame is hidden. When the other hand holds a matching
 * magazine, its mesh bounds and the guided-insert preview are drawn too. Each new pairing of gun
 * and held magazine becomes one CSV row in the gun's frame plus a log summary.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using FistVR;
using UnityEngine;
using Kickback.Core.Reload;

namespace Kickback.Reload
{
    /// Draws the magazine mounts, eject directions and reload triggers of every
    /// gun in hand, labels them, and logs what it measures to rails.csv.
    internal class RailOverlay : MonoBehaviour
    {
        private static RailOverlay _instance;

        /// <summary>
        /// Read at the start of each LateUpdate; while false no gun is drawn and every pooled
        /// object still active is hidden that frame.
        /// </summary>
        public static bool Enabled;

        /// <summary>
        /// Lengths in world units: RailLength for each mount rail and the eject-direction line,
        /// StubLength for the mount axis stubs, TubeHalfLength for half the line drawn through each
        /// tube port.
        /// </summary>
        private const float RailLength = 0.15f;
        private const float StubLength = 0.03f;
        private const float TubeHalfLength = 0.08f;

        /// <summary>
        /// Pools kept across frames; _usedLines and _usedLabels count how many were handed out this
        /// frame, and entries past those counts are deactivated at the end of LateUpdate.
        /// </summary>
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<TextMesh> _labels = new List<TextMesh>();
        /// <summary>
        /// Keys of gun name plus held-magazine item ID already written by Log; it lives as long as
        /// the component, which survives scene loads, so each pairing is written once.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();
        private int _usedLines, _usedLabels;
        private Material _mat;
        private Font _font;
        private string _logPath;

        /// <summary>
        /// The object is kept across scene loads, so the pools and the logged set persist between
        /// levels.
        /// </summary>
        public static void Create()
        {
            GameObject go = new GameObject("H3VR+ Rail Overlay");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RailOverlay>();
        }

        private void Awake()
        {
            // Builds an alpha-blended material with the depth test set to Always and depth writes
            // and culling off, so lines show through the gun's own geometry from any side.
            Shader sh = Shader.Find("Hidden/Internal-Colored");
            if (sh != null)
            {
                _mat = new Material(sh);
                _mat.hideFlags = HideFlags.HideAndDontSave;
                _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                _mat.SetInt("_ZWrite", 0);
                _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            else
            {
                // Used only when the internal coloured shader is not found; none of the depth or
                // blend settings above are applied to it.
                _mat = new Material(Shader.Find("Sprites/Default"));
            }
            _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // One row per gun and held magazine, first seen this session.
            _logPath = Path.Combine(Plugin.DataDir, "rails.csv");
            // The header goes in only when the file does not exist yet, so later sessions append
            // rows under the header already there.
            if (Plugin.DevTools && !File.Exists(_logPath))
                File.WriteAllText(_logPath,
                    "item_id,class,mag_type,mount_pos,mount_up,mount_fwd,eject_pos,"
                    + "up_vs_eject_deg,well_triggers,well_center,well_size,"
                    + "tube_triggers,tube_center,tube_size,tube_fwd,belt_mount,"
                    + "secondary_slots,held_mag,held_mag_bounds_center,held_mag_bounds_size,"
                    + "held_mag_lips\n");
        }

        private void LateUpdate()
        {
            // Resetting the counters first makes every Line and Label call this frame reuse pooled
            // objects starting from index zero.
            _usedLines = _usedLabels = 0;
            if (Enabled && GM.CurrentMovementManager != null && GM.CurrentMovementManager.Hands != null)
            {
                foreach (FVRViveHand hand in GM.CurrentMovementManager.Hands)
                {
                    // Only a firearm that is the hand's current interactable is drawn; the
                    // magazine passed along is whatever the opposite hand holds, or null.
                    FVRFireArm gun = hand != null ? hand.CurrentInteractable as FVRFireArm : null;
                    if (gun != null)
                        DrawGun(gun, hand.OtherHand != null
                            ? hand.OtherHand.CurrentInteractable as FVRFireArmMagazine : null);
                }
            }
            // Hides pooled objects this frame did not use, such as lines left over from a gun no
            // longer held.
            for (int i = _usedLines; i < _lines.Count; i++)
                if (_lines[i].gameObject.activeSelf) _lines[i].gameObject.SetActive(false);
            for (int i = _usedLabels; i < _labels.Count; i++)
                if (_labels[i].gameObject.activeSelf) _labels[i].gameObject.SetActive(false);
        }

        private void DrawGun(FVRFireArm gun, FVRFireArmMagazine heldMag)
        {
            // A gun with an integrated tube magazine has no mount to draw.
            bool tubeGun = gun.Magazine != null && gun.Magazine.IsIntegrated;
            Transform mount = gun.MagazineMountPos;
            // NaN stands for no angle measured; the label and the log both leave the angle out in
            // that case.
            float eject = float.NaN;
            bool guiding = false;

            if (mount != null && !tubeGun)
            {
                // Mount axes, the rail down from the mount and the direction to
                // the eject point.
                Vector3 p = mount.position;
                Stub(mount);
                Line(new Color(0.2f, 1f, 0.2f), 0.002f, p, p - mount.up * RailLength);
                if (gun.MagazineEjectPos != null)
                {
                    Vector3 ej = gun.MagazineEjectPos.position - p;
                    // Skips an eject point within 1 mm of the mount (a squared length of 1e-6 is
                    // 0.001 squared), which would make normalizing a near-zero vector meaningless.
                    if (ej.sqrMagnitude > 1e-6f)
                    {
                        Line(new Color(0.2f, 0.9f, 1f), 0.001f, p, p + ej.normalized * RailLength);
                        // Angle between the rail direction (down from the mount) and the eject
                        // direction; an eject point straight below the mount gives 0°, one
                        // straight ahead of it gives 90°.
                        eject = Vector3.Angle(-mount.up, ej);
                    }
                }
                // The held magazine's outline at the mount, and the mouth and
                // range of the guided insert for it.
                if (heldMag != null && heldMag.MagazineType == gun.MagazineType && !heldMag.IsBeltBox)
                {
                    // The magazine's mesh bounds, measured in its own space, are placed at the
                    // mount's position and rotation.
                    Box(Color.white, 0.001f, mount.position, mount.rotation,
                        MagBounds(heldMag));
                    RailFunnel f = GuidedInsert.Preview(gun, heldMag,
                        out Vector3 seat, out Quaternion want);
                    // Ticks mark points below the seat along the wanted up axis, one at Mouth and
                    // one at Mouth plus Range; with Mouth 0.05 and Range 0.1 they sit 0.05 and
                    // 0.15 below the seat.
                    if (f != null)
                    {
                        Vector3 up = want * Vector3.up;
                        Tick(Color.white, seat - up * (float)f.Mouth, mount);
                        Tick(new Color(0.6f, 0.6f, 0.6f), seat - up * (float)(f.Mouth + f.Range), mount);
                    }
                    // Adds a GUIDING line to the label for this gun.
                    guiding = GuidedInsert.IsGuided(heldMag);
                }
            }
            // Belt box and secondary magazine mounts.
            if (gun.BeltBoxMountPos != null && gun.HasBelt)
            {
                Transform bb = gun.BeltBoxMountPos;
                Line(new Color(0.6f, 0.3f, 1f), 0.002f,
                    bb.position, bb.position - bb.up * RailLength);
            }
            if (gun.SecondaryMagazineSlots != null)
                foreach (FVRFireArm.SecondaryMagazineSlot slot in gun.SecondaryMagazineSlots)
                    if (slot != null && slot.MagazineMountPos != null)
                        Line(new Color(1f, 0.3f, 0.9f), 0.002f,
                            slot.MagazineMountPos.position,
                            slot.MagazineMountPos.position - slot.MagazineMountPos.up * RailLength);

            List<Collider> wells = new List<Collider>();
            foreach (FVRFireArmReloadTriggerWell well in
                     gun.GetComponentsInChildren<FVRFireArmReloadTriggerWell>(true))
            {
                // Wells with no FireArm set are kept; only wells assigned to a different gun are
                // skipped.
                if (well.FireArm != gun && well.FireArm != null) continue;
                foreach (Collider c in well.GetComponents<Collider>())
                {
                    wells.Add(c);
                    ColliderBox(new Color(1f, 0.9f, 0.1f), c);
                }
            }
            List<Collider> tubes = new List<Collider>();
            foreach (FVRFireArmMagazineReloadTrigger port in
                     gun.GetComponentsInChildren<FVRFireArmMagazineReloadTrigger>(true))
            {
                // Only reload triggers whose magazine is integrated count as tube ports; every
                // collider on such a trigger is counted as one port.
                if (port.Magazine == null || !port.Magazine.IsIntegrated) continue;
                foreach (Collider c in port.GetComponents<Collider>())
                {
                    tubes.Add(c);
                    ColliderBox(new Color(1f, 0.55f, 0.1f), c);
                    // A line through the port along the gun's forward axis.
                    Vector3 ctr = c.bounds.center;
                    Line(new Color(1f, 0.55f, 0.1f), 0.0015f,
                         ctr - gun.transform.forward * TubeHalfLength,
                         ctr + gun.transform.forward * TubeHalfLength);
                }
            }

            // The same string names the label and forms the first part of the log key, so a gun
            // without an object wrapper is keyed by its GameObject name.
            string itemID = gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name;
            string label = itemID
                + (float.IsNaN(eject) ? "" : string.Format("\ngreen vs cyan {0:0}°", eject))
                + (tubeGun ? string.Format("\ntube ports {0}", tubes.Count)
                           : string.Format("\nwell triggers {0}", wells.Count))
                + (guiding ? "\nGUIDING" : "");
            // The label floats 0.18 units above the gun's pivot, whatever the gun's orientation.
            Label(gun.transform.position + Vector3.up * 0.18f, label);

            // Runs after drawing each frame, but returns at once for pairings already written.
            Log(gun, itemID, tubeGun, eject, wells, tubes, heldMag);
        }

        /// Bounds of every mesh under the magazine, in the magazine's own space.
        private static Bounds MagBounds(FVRFireArmMagazine mag)
        {
            // Moves all eight corners of each mesh's local bounds into the magazine root's space
            // and grows one box around them; seeding from the first corner keeps the root's origin
            // out of the box unless a mesh reaches it.
            Transform root = mag.transform;
            bool seeded = false;
            Bounds outer = default(Bounds);
            foreach (MeshRenderer r in mag.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Matrix4x4 toRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Bounds m = f.sharedMesh.bounds;
                // Bits of i pick each corner's signs: bit 0 for x, bit 1 for y, bit 2 for z, so i
                // = 5 (binary 101) is (+x, -y, +z).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = m.center + Vector3.Scale(m.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toRoot.MultiplyPoint3x4(corner);
                    if (!seeded) { outer = new Bounds(p, Vector3.zero); seeded = true; }
                    else outer.Encapsulate(p);
                }
            }
            // With no usable mesh a 2 cm cube at the origin is returned, so the caller always gets
            // a box to draw.
            return seeded ? outer : new Bounds(Vector3.zero, Vector3.one * 0.02f);
        }

        private void Log(FVRFireArm gun, string name, bool tubeGun,
                         float upVsEject, List<Collider> wells, List<Collider> tubes,
                         FVRFireArmMagazine heldMag)
        {
            // Once per gun per held mag, so a gun shown with different mags
            // lists each fit and one held a while does not grow the file.
            string tag = name + "|" + (heldMag != null && heldMag.ObjectWrapper != null
                ? heldMag.ObjectWrapper.ItemID : "");
            if (_logged.Contains(tag)) return;
            _logged.Add(tag);

            // Writes each vector as one quoted field with four decimals and spaces between parts,
            // so it never splits the CSV row.
            string V(Vector3 v) { return string.Format("\"{0:0.0000} {1:0.0000} {2:0.0000}\"", v.x, v.y, v.z); }

            // Everything in the gun's own frame.
            Transform frame = gun.transform;
            // Local transforms positions into the gun's frame, including translation; Dir
            // transforms directions and ignores translation.
            string Local(Vector3 world) { return V(frame.InverseTransformPoint(world)); }
            string Dir(Vector3 world) { return V(frame.InverseTransformDirection(world)); }

            Transform mount = gun.MagazineMountPos;
            StringBuilder sb = new StringBuilder();
            // Fields are appended in the header's column order; each empty value still gets its
            // comma, so the columns stay aligned.
            sb.Append(name).Append(',').Append(gun.GetType().Name).Append(',')
              .Append(gun.MagazineType).Append(',');
            sb.Append(mount != null ? Local(mount.position) : "").Append(',');
            sb.Append(mount != null ? Dir(mount.up) : "").Append(',');
            sb.Append(mount != null ? Dir(mount.forward) : "").Append(',');
            sb.Append(gun.MagazineEjectPos != null
                ? Local(gun.MagazineEjectPos.position) : "").Append(',');
            sb.Append(float.IsNaN(upVsEject) ? "" : upVsEject.ToString("0.0")).Append(',');
            sb.Append(wells.Count).Append(',');
            sb.Append(wells.Count > 0 ? Local(wells[0].bounds.center) : "").Append(',');
            sb.Append(wells.Count > 0 ? V(wells[0].bounds.size) : "").Append(',');
            sb.Append(tubes.Count).Append(',');
            sb.Append(tubes.Count > 0 ? Local(tubes[0].bounds.center) : "").Append(',');
            sb.Append(tubes.Count > 0 ? V(tubes[0].bounds.size) : "").Append(',');
            sb.Append(tubes.Count > 0 ? Dir(tubes[0].transform.forward) : "").Append(',');
            sb.Append(gun.BeltBoxMountPos != null && gun.HasBelt
                ? Local(gun.BeltBoxMountPos.position) : "").Append(',');
            sb.Append(gun.SecondaryMagazineSlots != null ? gun.SecondaryMagazineSlots.Length : 0)
              .Append(',');
            // The held magazine, if any.
            sb.Append(tag.Substring(name.Length + 1)).Append(',');
            // With no held magazine, the two commas leave the bounds center, bounds size and lips
            // columns empty, so the row still has all 21 columns.
            if (heldMag != null)
            {
                // Bounds of every mesh of the magazine, and its round ejection
                // point, both in the magazine's own space.
                Bounds outer = MagBounds(heldMag);
                sb.Append(V(outer.center)).Append(',').Append(V(outer.size)).Append(',');
                sb.Append(heldMag.RoundEjectionPos != null
                    ? V(heldMag.transform.InverseTransformPoint(heldMag.RoundEjectionPos.position)) : "");
            }
            else sb.Append(",,");
            // A failed write only warns; the tag is already in _logged, so that row is not tried
            // again this session.
            try { File.AppendAllText(_logPath, sb.Append('\n').ToString()); }
            catch (IOException e) { Plugin.Log.LogWarning("rails.csv: " + e.Message); }

            Plugin.Log.LogInfo("[Reload] " + name + " (" + gun.GetType().Name + "): "
                + (tubeGun
                    ? string.Format("tube, {0} port trigger(s)", tubes.Count)
                    : string.Format("mount {0}, green vs cyan {1}, {2} well trigger(s)",
                        mount != null ? "yes" : "NONE",
                        float.IsNaN(upVsEject) ? "n/a" : upVsEject.ToString("0") + "°",
                        wells.Count)));
        }

        // ---- drawing ----

        private void Tick(Color color, Vector3 at, Transform frame)
        {
            // A cross of two 4 cm lines in the frame's right and forward plane, so it lies across
            // a rail running along the frame's up axis.
            Line(color, 0.0015f, at - frame.right * 0.02f, at + frame.right * 0.02f);
            Line(color, 0.0015f, at - frame.forward * 0.02f, at + frame.forward * 0.02f);
        }

        private void Stub(Transform t)
        {
            Vector3 o = t.position;
            // Red, green and blue lines along the transform's right, up and forward axes.
            Line(new Color(1f, 0.2f, 0.2f), 0.0012f, o, o + t.right * StubLength);
            Line(new Color(0.2f, 1f, 0.2f), 0.0012f, o, o + t.up * StubLength);
            Line(new Color(0.3f, 0.4f, 1f), 0.0012f, o, o + t.forward * StubLength);
        }

        // Corner order for a wireframe box drawn as one polyline.
        private static readonly int[] WirePath =
            { 0, 1, 3, 2, 0, 4, 5, 7, 6, 4, 6, 2, 3, 7, 5, 1 };

        /// <summary>
        /// Box colliders get their exact oriented corners from center and size through the
        /// transform, so scale and rotation show; other colliders fall back to world-space bounds.
        /// </summary>
        private void ColliderBox(Color color, Collider c)
        {
            BoxCollider bc = c as BoxCollider;
            if (bc != null)
            {
                Transform t = bc.transform;
                Vector3[] w = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    w[i] = t.TransformPoint(bc.center + Vector3.Scale(bc.size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                Wire(color, 0.001f, w);
            }
            else
            {
                Bounds b = c.bounds; // non-box triggers: axis-aligned is honest enough here
                Box(color, 0.001f, b.center, Quaternion.identity, new Bounds(Vector3.zero, b.size));
            }
        }

        /// <summary>
        /// Corners are local.center plus or minus the extents, rotated and then offset by origin;
        /// ColliderBox passes a zero center and world size for an axis-aligned box.
        /// </summary>
        private void Box(Color color, float width, Vector3 origin, Quaternion rotation, Bounds local)
        {
            Vector3[] w = new Vector3[8];
            for (int i = 0; i < 8; i++)
                w[i] = origin + rotation * (local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            Wire(color, width, w);
        }

        /// <summary>
        /// WirePath visits 16 corner indexes, so one connected polyline covers all 12 edges of the
        /// box, with three edges traced twice.
        /// </summary>
        private void Wire(Color color, float width, Vector3[] corners)
        {
            Vector3[] pts = new Vector3[WirePath.Length];
            for (int i = 0; i < pts.Length; i++) pts[i] = corners[WirePath[i]];
            Line(color, width, pts);
        }

        private void Line(Color color, float width, params Vector3[] points)
        {
            LineRenderer lr;
            // Reuses the next pooled renderer, or makes one parented to the overlay, with
            // world-space positions and no shadows.
            if (_usedLines < _lines.Count)
            {
                lr = _lines[_usedLines];
            }
            else
            {
                GameObject go = new GameObject("rail line");
                go.transform.SetParent(transform, false);
                lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true;
                lr.material = _mat;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                _lines.Add(lr);
            }
            _usedLines++;
            // The pooled object may have been hidden at the end of an earlier frame, so it is
            // switched back on before use.
            if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
            lr.startColor = lr.endColor = color;
            lr.widthMultiplier = width;
            lr.positionCount = points.Length;
            lr.SetPositions(points);
        }

        private void Label(Vector3 position, string text)
        {
            TextMesh tm;
            if (_usedLabels < _labels.Count)
            {
                tm = _labels[_usedLabels];
            }
            else
            {
                GameObject go = new GameObject("rail label");
                go.transform.SetParent(transform, false);
                tm = go.AddComponent<TextMesh>();
                tm.font = _font;
                go.GetComponent<MeshRenderer>().material = _font.material;
                tm.fontSize = 48;
                tm.characterSize = 0.003f;
                tm.anchor = TextAnchor.LowerCenter;
                tm.color = new Color(0.8f, 1f, 0.8f);
                _labels.Add(tm);
            }
            _usedLabels++;
            if (!tm.gameObject.activeSelf) tm.gameObject.SetActive(true);
            tm.text = text;
            tm.transform.position = position;
            // The label's forward axis points from the head toward the label, which makes the text
            // face the viewer the right way round; with no head, the rotation left from earlier
            // use stays.
            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head != null)
                tm.transform.rotation = Quaternion.LookRotation(position - head.position, Vector3.up);
        }
    }
}
