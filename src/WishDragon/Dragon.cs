using ModShared;
using UnityEngine;

namespace WishDragon
{
    /// <summary>
    /// The dragon the altar wakes: a long body that coils down behind its head, horns and spines in the
    /// accent colour, glowing eyes, a light and a roar. It opens the wish page, and once the wish is made
    /// it rises away and is gone.
    /// </summary>
    public class Dragon : MonoBehaviour
    {
        private const int Segments = 9;
        private const float RiseTime = 3f;
        private static Mesh _cone;

        private readonly Transform[] _body = new Transform[Segments];
        private Vector3 _home;
        private float _age;
        private float _risen;

        internal bool Leaving { get; private set; }

        internal static Dragon Create(Transform altar)
        {
            float scale = Plugin.DragonScale.Value;
            // It hovers in front of the plate, farther out the larger it is, and looks out at the players.
            var go = new GameObject($"Dragon {Plugin.DragonName.Value}");
            go.transform.SetPositionAndRotation(altar.position + altar.forward * (1.2f + 0.6f * scale) + Vector3.down * 0.9f,
                Quaternion.LookRotation(altar.forward, Vector3.up));
            go.transform.localScale = Vector3.one * scale;
            var dragon = go.AddComponent<Dragon>();
            dragon._home = go.transform.position;
            dragon.Build();
            WishMenu.Open();
            return dragon;
        }

        private void Build()
        {
            var body = MaterialTools.Make(Plugin.Template, "Dragon Body", Plugin.DragonColor.Value, 0.3f, 0.7f, null, Color.black);
            var accent = MaterialTools.Make(Plugin.Template, "Dragon Accent", Plugin.DragonAccent.Value, 0.6f, 0.6f,
                null, Plugin.DragonAccent.Value * 0.3f);
            var eyes = MaterialTools.Make(Plugin.Template, "Dragon Eyes", Plugin.DragonEyes.Value, 0f, 0.9f,
                null, Plugin.DragonEyes.Value * 3f);
            var cone = Cone();

            // The body runs down and back from the neck, thinning to the tail, with a spine on each part.
            for (int i = 0; i < Segments; i++)
            {
                float t = i / (float)(Segments - 1);
                var segment = MeshTools.AddPart(transform, $"Body {i + 1}", Plugin.UnitSphere, body).transform;
                segment.localPosition = new Vector3(Wave(i), 0.9f - 0.7f * t, 0.1f - 0.22f * i);
                segment.localScale = Vector3.one * Mathf.Lerp(0.5f, 0.14f, t);
                _body[i] = segment;

                var spine = MeshTools.AddPart(segment, "Spine", cone, accent).transform;
                spine.localPosition = Vector3.up * 0.45f;
                // The cone points along +z; turned -90 degrees about x it points up.
                spine.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                spine.localScale = new Vector3(0.25f, 0.25f, 0.45f);
            }

            Part("Head", body, new Vector3(0f, 1.15f, 0.35f), new Vector3(0.5f, 0.42f, 0.6f));
            Part("Snout", body, new Vector3(0f, 1.08f, 0.7f), new Vector3(0.3f, 0.24f, 0.34f));
            foreach (float side in new[] { -1f, 1f })
            {
                Part("Eye", eyes, new Vector3(0.15f * side, 1.25f, 0.58f), Vector3.one * 0.1f);
                var horn = MeshTools.AddPart(transform, "Horn", cone, accent).transform;
                horn.localPosition = new Vector3(0.14f * side, 1.35f, 0.25f);
                // Up and back, spread a little to each side.
                horn.localRotation = Quaternion.Euler(-135f, 15f * side, 0f);
                horn.localScale = new Vector3(0.08f, 0.08f, 0.35f);
            }

            var light = Abilities.AddLight(transform, Plugin.DragonEyes.Value, 8f, 3f);
            light.transform.localPosition = new Vector3(0f, 1.2f, 0.9f);
            Sfx.Attach(gameObject, Sfx.Blast, 0.9f, 40f);
        }

        private void Part(string name, Material material, Vector3 position, Vector3 scale)
        {
            var part = MeshTools.AddPart(transform, name, Plugin.UnitSphere, material).transform;
            part.localPosition = position;
            part.localScale = scale;
        }

        // A slow wave that runs down the body.
        private float Wave(int segment) => 0.3f * Mathf.Sin(segment * 0.9f + _age * 2f);

        private static Mesh Cone()
        {
            if (_cone != null) return _cone;
            var builder = new MeshBuilder(1f);
            var foot = MeshBuilder.Circle(Vector2.zero, 0.5f, 0f, 8);
            builder.Loft(foot, MeshBuilder.Circle(Vector2.zero, 0.001f, 1f, 8));
            builder.Cap(foot, Vector3.back);
            return _cone = builder.ToMesh("Dragon Cone");
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (Leaving)
            {
                // It rises faster and faster, and is gone after RiseTime.
                _risen += Time.deltaTime;
                _home += Vector3.up * (_risen * 4f * Time.deltaTime);
                if (_risen >= RiseTime)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            transform.position = _home + Vector3.up * (Mathf.Sin(_age * 1.6f) * 0.08f);
            for (int i = 0; i < Segments; i++)
            {
                var p = _body[i].localPosition;
                p.x = Wave(i);
                _body[i].localPosition = p;
            }
        }

        internal void Leave()
        {
            if (Leaving) return;
            Leaving = true;
            WishMenu.Close();
            Plugin.Log.LogInfo($"{Plugin.DragonName.Value} rises away.");
        }
    }
}
