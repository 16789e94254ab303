/*
 * Draws a world-space panel with text and two line renderers. It shows the held gun's last shot
 * and the path its aim has taken since. The driver feeds it through three calls: Shot replaces the
 * header on each managed shot, Track appends the current yaw and pitch every frame for that same
 * gun, and Refresh shows, places and redraws the panel. Create must run first, since each static
 * call returns early while the single instance is missing.
 */
using System.Collections.Generic;
using FistVR;
using Kickback.Core;
using UnityEngine;

namespace Kickback
{
    /// <summary>
    /// Floating readout above the off hand, for testing: your own shots as numbers and
    /// as the shape you made. It follows the off hand, so it is never on the screen you aim
    /// down. Off by default.
    /// </summary>
    internal class Readout : MonoBehaviour
    {
        /// <summary>
        /// The path keeps only the latest 90 tracked frames; older points drop off the front of the
        /// queue.
        /// </summary>
        private const int PathPoints = 90;
        /// <summary>
        /// Converts degrees to panel metres: 10° of pitch plots 0.06 m up. The clamps in Refresh
        /// cap the plot at ±20° yaw and at about -6.7° to 50° pitch.
        /// </summary>
        private const float MetresPerDegree = 0.006f;

        private static Readout _instance;

        public static void Create()
        {
            var go = new GameObject("Kickback Readout");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<Readout>();
            _instance.Build();
            // Starts hidden; Refresh activates it only while the tracked gun is held and the other
            // hand is present.
            go.SetActive(false);
        }

        private TextMesh _text;
        private LineRenderer _path;
        private LineRenderer _axes;
        private readonly Queue<Vector2> _points = new Queue<Vector2>();
        private FVRFireArm _gun;
        private double _peakPitch;
        private string _header = "";

        private void Build()
        {
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(transform, false);
            textGo.transform.localPosition = new Vector3(-0.09f, 0.11f, 0f);
            _text = textGo.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            _text.font = font;
            textGo.GetComponent<MeshRenderer>().material = font.material;
            _text.fontSize = 48;
            _text.characterSize = 0.0035f;
            _text.anchor = TextAnchor.UpperLeft;
            _text.color = new Color(1f, 0.9f, 0.6f);

            var mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            _axes = Line("Axes", mat, new Color(1f, 1f, 1f, 0.35f), 0.0008f);
            _axes.positionCount = 5;
            // Drawn as one strip: a horizontal line at ±0.06 m (±10°), back to the origin, then a
            // vertical line from 0.02 m below to 0.1 m above. Returning to the origin keeps the
            // strip from drawing a diagonal.
            _axes.SetPositions(new[]
            {
                new Vector3(-0.06f, 0f, 0f), new Vector3(0.06f, 0f, 0f),
                new Vector3(0f, 0f, 0f), new Vector3(0f, -0.02f, 0f), new Vector3(0f, 0.1f, 0f),
            });

            _path = Line("Path", mat, new Color(1f, 0.35f, 0.25f), 0.0015f);
        }

        private LineRenderer Line(string name, Material mat, Color color, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.material = mat;
            lr.startColor = lr.endColor = color;
            lr.widthMultiplier = width;
            lr.positionCount = 0;
            return lr;
        }

        /// <summary>Called from the driver for every managed shot.</summary>
        public static void Shot(FVRFireArm gun, GunModel model, Loading load, RecoilCurve curve, float posture, string hold)
        {
            if (_instance == null || !Settings.ReadoutEnabled) return;
            var r = _instance;
            // A shot from a different gun starts a new path, while further shots from the same gun
            // extend the existing one.
            if (r._gun != gun) r._points.Clear();
            r._gun = gun;
            // The peak restarts at zero each shot, so it shows the highest pitch since the latest
            // shot and never a negative value.
            r._peakPitch = 0;
            var impulse = curve.TotalImpulse;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(model.Spec.Name + "  " + load.Name);
            // Free recoil energy is I²/2m, so 10 N·s from a 1 kg gun gives 50 J; pressure is shown
            // in megapascals.
            sb.AppendLine($"{impulse:0.0} N·s   free recoil {impulse * impulse / (2.0 * model.Spec.Mass):0.0} J   {curve.PeakPressure / 1e6:0} MPa");
            sb.AppendLine($"gun {model.Spec.Mass:0.0} kg   {hold}   posture {posture * 100:0}%");
            r._header = sb.ToString();
        }

        /// <summary>Called from the driver's every-frame hook.</summary>
        public static void Track(FVRFireArm gun, RecoilSim sim, List<RecoilSim.Impact> impacts)
        {
            if (_instance == null || !Settings.ReadoutEnabled || gun != _instance._gun) return;
            var r = _instance;
            r._peakPitch = System.Math.Max(r._peakPitch, sim.PitchDeg);
            r._points.Enqueue(new Vector2((float)sim.YawDeg, (float)sim.PitchDeg));
            while (r._points.Count > PathPoints) r._points.Dequeue();
        }

        /// <summary>Shows it only while the gun is in your hand with the off hand present.</summary>
        public static void Refresh()
        {
            if (_instance == null) return;
            var r = _instance;
            var show = Settings.ReadoutEnabled && r._gun != null && r._gun.IsHeld && r._gun.m_hand != null
                       && r._gun.m_hand.OtherHand != null;
            if (r.gameObject.activeSelf != show) r.gameObject.SetActive(show);
            if (!show) return;

            var off = r._gun.m_hand.OtherHand.transform;
            var head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            // Sits 0.12 m above the off hand, turned so its forward axis runs along the line from
            // the head through the panel; without a player head it keeps its last rotation.
            r.transform.position = off.position + Vector3.up * 0.12f;
            if (head != null)
                r.transform.rotation = Quaternion.LookRotation(r.transform.position - head.position, Vector3.up);

            r._text.text = r._header + $"peak flip {r._peakPitch:0.0}°";

            var pts = new Vector3[r._points.Count];
            int i = 0;
            foreach (var p in r._points)
                pts[i++] = new Vector3(Mathf.Clamp(p.x * MetresPerDegree, -0.12f, 0.12f),
                                       Mathf.Clamp(p.y * MetresPerDegree, -0.04f, 0.3f), 0f);
            r._path.positionCount = pts.Length;
            r._path.SetPositions(pts);
        }
    }
}
