using System;
using UnityEngine;
using UnityEngine.Rendering;
using BRATAVIK.Shared;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// Shows a body in the panel without putting it anywhere in the world.
    ///
    /// The body lives as a child of a throwaway root parked far outside the world, stripped of
    /// everything that would move, collide, sound or sync. A disabled camera renders that root
    /// into a RenderTexture which the window then draws; nothing is drawn to the screen behind
    /// the window.
    /// </summary>
    internal static class Preview
    {
        // Far below the world, where nothing else is.
        private static readonly Vector3 Parking = new Vector3(0f, -6000f, 0f);

        private const int TextureWidth = 560;
        private const int TextureHeight = 720;

        private static GameObject _root;
        private static GameObject _nursery;
        private static Camera _camera;
        private static RenderTexture _texture;
        private static GameObject _subject;
        private static VisEquipment _subjectVis;

        /// <summary>
        /// The view the previewed body's VisEquipment is pointed at instead of its own. It is
        /// created as a ghost and is never passed to a network call.
        /// </summary>
        private static ZNetView _ghostView;

        private static Light _key;
        private static Light _fill;
        private static float _yaw = 150f;
        private static float _radius = 2f;
        private static string _subjectPrefab;
        private static Vector3 _centre;
        private static bool _dragging;

        internal static string Showing { get { return _subjectPrefab; } }

        internal static VisEquipment Subject { get { return _subjectVis; } }

        /// <summary>Turns the camera back to where it started and frames the body again.</summary>
        internal static void Recenter()
        {
            _yaw = 150f;
            Frame();
        }

        internal static void Show(string prefabName)
        {
            try
            {
                if (!Client.HasUi) return;

                // Asking again for the body already shown keeps the existing clone and its
                // dressing instead of rebuilding it.
                if (string.Equals(prefabName, _subjectPrefab, StringComparison.Ordinal)) return;

                ClearSubject();
                // Cleared before the lookups, so any early return below leaves neither a body nor
                // a name. The name is set again only once a body has been built.
                _subjectPrefab = null;

                if (string.IsNullOrEmpty(prefabName)) return;
                if (ZNetScene.instance == null) return;

                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null) return;

                EnsureRig();
                if (_root == null) return;

                _subject = Build(prefab);
                if (_subject == null) return;

                _subjectPrefab = prefabName;
                Frame();
            }
            catch (Exception ex)
            {
                Safety.Failed("Preview.Show", ex);
                ClearSubject();
            }
        }

        internal static void Draw(Rect r)
        {
            Theme.Fill(r, Theme.Carve);
            try
            {
                // Handled before the empty check, so a press inside the rect is consumed even when
                // no body is shown.
                HandleDrag(r);

                if (_subject == null || _camera == null || _texture == null)
                {
                    GUI.Label(new Rect(r.x, r.center.y - 10f, r.width, 20f),
                        _subjectPrefab == null ? "Pick a body" : "This body has nothing to show",
                        new GUIStyle(Theme.Dim) { alignment = TextAnchor.MiddleCenter });
                }
                else
                {
                    // One render per drawn frame: the camera is disabled and this is its only caller.
                    if (Event.current == null || Event.current.type == EventType.Repaint) Render();
                    // ScaleToFit keeps the 560x720 aspect. With alpha blending off, the texture
                    // covers the panel opaquely.
                    GUI.DrawTexture(r, _texture, ScaleMode.ScaleToFit, false);
                }
            }
            catch (Exception ex)
            {
                Safety.Failed("Preview.Draw", ex);
            }

            Theme.Outline(r, new Color(Theme.Brass.r, Theme.Brass.g, Theme.Brass.b, 0.18f), 1f);
            if (_subject != null)
                GUI.Label(new Rect(r.x, r.yMax - 24f, r.width, 20f), "drag to turn",
                    new GUIStyle(Theme.Small) { alignment = TextAnchor.MiddleCenter });
        }

        private static void HandleDrag(Rect r)
        {
            Event ev = Event.current;
            if (ev == null) return;

            // A drag can only start inside the rect, but it keeps turning and ends anywhere.
            // Leaving the rect mid-drag neither sticks nor drops it.
            if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition))
            {
                _dragging = true;
                ev.Use();
            }
            else if (ev.type == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                ev.Use();
            }
            else if (ev.type == EventType.MouseDrag && _dragging)
            {
                // 0.6 degrees per pixel, so dragging 100 px to the right turns yaw by -60. Yaw is
                // never wrapped, and Quaternion.Euler takes any angle.
                _yaw -= ev.delta.x * 0.6f;
                ev.Use();
            }
        }

        /// <summary>Built once, and rebuilt only if Unity has destroyed it.</summary>
        private static void EnsureRig()
        {
            // Unity's == makes a destroyed root read as null, which is what triggers the rebuild.
            if (_root != null) return;

            _root = new GameObject("HuskarlPreview");
            _root.transform.position = Parking;
            // Keeps the rig alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            // Everything cloned from the scene's prefabs lands in here first, under an inactive
            // parent, so nothing on it wakes up before it has been stripped.
            _nursery = new GameObject("Nursery");
            _nursery.transform.SetParent(_root.transform, false);
            _nursery.SetActive(false);

            GameObject camGo = new GameObject("Camera");
            camGo.transform.SetParent(_root.transform, false);

            _camera = camGo.AddComponent<Camera>();
            // Disabled so Unity never renders it on its own; Render is its only caller.
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(Theme.Carve.r, Theme.Carve.g, Theme.Carve.b, 1f);
            _camera.fieldOfView = 32f;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 60f;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;

            _key = MakeLight(camGo, "Key", 1.15f, new Color(1.00f, 0.97f, 0.92f),
                Quaternion.Euler(28f, 18f, 0f));
            _fill = MakeLight(camGo, "Fill", 0.45f, new Color(0.78f, 0.84f, 1.00f),
                Quaternion.Euler(12f, -140f, 0f));

            // A 24-bit depth buffer and 2x MSAA on the target, even though the camera's own MSAA
            // flag is off.
            _texture = new RenderTexture(TextureWidth, TextureHeight, 24)
            {
                name = "HuskarlPreview",
                antiAliasing = 2
            };
            _camera.targetTexture = _texture;

            // Built only here, so a ghost view missing because ZDOMan was absent stays missing
            // until Release and a fresh rig.
            BuildGhostView();
        }

        private static Light MakeLight(GameObject parent, string name, float intensity, Color colour,
            Quaternion rotation)
        {
            GameObject lightGo = new GameObject(name);
            lightGo.transform.SetParent(parent.transform, false);
            lightGo.transform.localRotation = rotation;

            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = colour;
            light.shadows = LightShadows.None;
            // Switched on only for the preview's own render.
            light.enabled = false;
            return light;
        }

        /// <summary>
        /// Created once, and left out if ZDOMan is not there yet.
        /// </summary>
        private static void BuildGhostView()
        {
            if (_ghostView != null) return;
            if (ZDOMan.instance == null) return;

            GameObject viewGo = new GameObject("GhostView");
            viewGo.transform.SetParent(_root.transform, false);

            // The finally pairs every StartGhostInit with FinishGhostInit, so ghost mode never
            // outlives this one AddComponent, even when it throws.
            ZNetView.StartGhostInit();
            try
            {
                _ghostView = viewGo.AddComponent<ZNetView>();
            }
            finally
            {
                ZNetView.FinishGhostInit();
            }
        }

        private static GameObject Build(GameObject prefab)
        {
            // Cloned under the inactive nursery, so none of its scripts' Awake or OnEnable runs
            // before Strip.
            GameObject go = UnityEngine.Object.Instantiate(prefab, _nursery.transform, false);
            go.name = prefab.name + " (preview)";

            if (!Strip(go))
            {
                HuskarlPlugin.Log?.LogWarning(
                    "Huskarl: could not fully strip " + prefab.name + " for the preview, so it will not be shown. " +
                    "Nothing else is affected.");
                // DestroyImmediate, so the refused clone is gone before this returns rather than
                // at the end of the frame.
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            _subjectVis = go.GetComponentInChildren<VisEquipment>(true);
            // When no ghost view could be built, this assigns null.
            if (_subjectVis != null) _subjectVis.m_nViewOverride = _ghostView;

            // Back to the prefab's own pose, under the parked root.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // Reparented with its local pose kept, so the body stands exactly at Parking.
            go.transform.SetParent(_root.transform, false);
            // Activated only after stripping. Of its scripts, only VisEquipment is left to wake
            // up.
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Everything that would move, collide, make a sound or glow is removed outright, and then
        /// every script but VisEquipment, in repeated passes because removing one can take others
        /// with it. A pass budget bounds the sweep.
        ///
        /// Returns true only when there is no Character left in it.
        /// </summary>
        private static bool Strip(GameObject go)
        {
            // Joints go before Rigidbodies because Unity refuses to remove a Rigidbody that a
            // Joint still depends on.
            KillAll<Joint>(go);
            KillAll<Rigidbody>(go);
            KillAll<Collider>(go);
            KillAll<AudioSource>(go);
            KillAll<ParticleSystem>(go);
            KillAll<Light>(go);

            // At most 8 sweeps. Stops early as soon as a sweep removes nothing.
            for (int pass = 0; pass < 8; pass++)
            {
                if (!StripOnce(go)) break;
            }

            // A Character that Unity would not remove, for example one another component requires,
            // makes the whole body refused.
            return go.GetComponentInChildren<Character>(true) == null;
        }

        /// <summary>
        /// One sweep over the scripts. True if anything was removed, so another pass is worth it.
        /// </summary>
        private static bool StripOnce(GameObject go)
        {
            bool removed = false;
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Entries destroyed earlier in this same sweep read as null here.
                if (c == null) continue;
                if (c is VisEquipment) continue;

                UnityEngine.Object.DestroyImmediate(c);
                // A component Unity refused to destroy still reads as non-null and does not count
                // as removed.
                if (c == null) removed = true;
            }
            return removed;
        }

        private static void KillAll<T>(GameObject go) where T : Component
        {
            foreach (var c in go.GetComponentsInChildren<T>(true))
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }

        private static void Frame()
        {
            if (_subject == null) return;

            // False means only active renderers are considered.
            var renderers = _subject.GetComponentsInChildren<Renderer>(false);
            bool any = false;
            // The bounds are seeded from the first renderer, so the body's pivot is not folded
            // into the box.
            Bounds bounds = new Bounds(_subject.transform.position, Vector3.zero);
            foreach (var r in renderers)
            {
                if (r == null || !r.enabled) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }

            if (!any)
            {
                // With nothing to measure, the camera aims 1 m above the pivot at radius 1.5.
                _centre = _subject.transform.position + Vector3.up;
                _radius = 1.5f;
                return;
            }

            _centre = bounds.center;
            // Radius is the largest half-extent, at least 0.4. Extents (0.4, 0.9, 0.3) give 0.9.
            _radius = Mathf.Max(0.4f, Mathf.Max(bounds.extents.x,
                Mathf.Max(bounds.extents.y, bounds.extents.z)));
        }

        private static void Render()
        {
            // Fits the radius into the field of view with 1.5x margin. With FOV 32, tan 16° is
            // about 0.287, so radius 0.9 gives about 4.7 m. Clamped to 1..36 m (60 × 0.6).
            float distance = _radius / Mathf.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.5f;
            distance = Mathf.Clamp(distance, 1f, _camera.farClipPlane * 0.6f);

            Quaternion turn = Quaternion.Euler(0f, _yaw, 0f);
            // A little above the centre: a figure seen dead-on from below its own middle reads as
            // a puppet rather than a model.
            Vector3 eye = _centre + turn * new Vector3(0f, _radius * 0.35f, -distance);

            _camera.transform.position = eye;
            _camera.transform.LookAt(_centre);

            // Rendered lit by the two directionals and a flat ambient, with fog off; the game's
            // own settings are put back at once.
            bool savedFog = RenderSettings.fog;
            AmbientMode savedMode = RenderSettings.ambientMode;
            Color savedAmbient = RenderSettings.ambientLight;

            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.43f, 0.47f);

            if (_key != null)  _key.enabled = true;
            if (_fill != null) _fill.enabled = true;

            // The finally restores the lights and settings even if the render throws.
            try
            {
                _camera.Render();
            }
            finally
            {
                if (_key != null)  _key.enabled = false;
                if (_fill != null) _fill.enabled = false;

                RenderSettings.fog = savedFog;
                RenderSettings.ambientMode = savedMode;
                RenderSettings.ambientLight = savedAmbient;
            }
        }

        /// <summary>
        /// Dresses the previewed body, and only that.
        /// </summary>
        internal static void SetLook(Look look)
        {
            if (_subjectVis == null) return;

            try
            {
                Appearance.Apply(_subjectVis, look);
            }
            catch (Exception ex)
            {
                Safety.Failed("Preview.SetLook", ex);
            }
        }

        internal static bool SubjectIsPerson
        {
            // A person needs the player flag and at least one model.
            get { return _subjectVis != null && _subjectVis.m_isPlayer && _subjectVis.m_models != null && _subjectVis.m_models.Length > 0; }
        }

        internal static int SubjectModelCount
        {
            get { return _subjectVis == null || _subjectVis.m_models == null ? 0 : _subjectVis.m_models.Length; }
        }

        private static void ClearSubject()
        {
            // The destroy is deferred to frame end, but the reference is dropped now, so nothing
            // here touches it again.
            if (_subject != null) UnityEngine.Object.Destroy(_subject);
            _subject = null;
            _subjectVis = null;
        }

        /// <summary>
        /// Destroys the rig and the render target and drops every reference, so the next
        /// <see cref="Show"/> builds afresh.
        /// </summary>
        internal static void Release()
        {
            try
            {
                ClearSubject();
                _subjectPrefab = null;
                _dragging = false;

                // Detached first, so the camera never points at a released texture.
                if (_camera != null) _camera.targetTexture = null;
                if (_texture != null)
                {
                    _texture.Release();
                    UnityEngine.Object.Destroy(_texture);
                    _texture = null;
                }
                // Destroying the root also takes the camera, lights, nursery and ghost view, all
                // of which are its children.
                if (_root != null) UnityEngine.Object.Destroy(_root);

                _root = null;
                _nursery = null;
                _camera = null;
                _ghostView = null;
                _key = null;
                _fill = null;
            }
            catch (Exception ex)
            {
                Safety.Failed("Preview.Release", ex);
            }
        }
    }
}
