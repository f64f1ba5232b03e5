// Stand-in for the game's stock world (global namespace): the prefabs, items, player and managers that src/ works on,
// built in code. Meshes are small boxes and grids; textures are blank placeholders of one colour, each with a name.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class World
{
    // The stock prefabs live under this inactive root, so that, like assets, they never wake.
    public static GameObject Prefabs;
    public static readonly Vector3 Shore = new Vector3(0f, 30.5f, 0f);
    private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

    // As the game's world load: the scene's prefabs, the item database and its world copy, the managers, the player.
    public static void Start()
    {
        for (int i = 8; i < 30; i++) LayerMask.SetLayerName(i, "layer" + i);
        LayerMask.SetLayerName(10, "piece");
        LayerMask.SetLayerName(15, "vehicle");
        LayerMask.SetLayerName(9, "character");
        Prefabs = new GameObject("_Prefabs");
        Prefabs.SetActive(false);

        var effects = new[] { Empty("fx_crit"), Empty("sfx_dverger_heal_finish"), Empty("vfx_water_impact") };
        var items = new List<GameObject> { Item("Hammer"), Item("FineWood"), Item("WolfPelt"), Item("Silver"), Item("Needle") };
        var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        var prefabs = new List<GameObject>(effects)
        {
            Raft(effects[2]), Karve(), Pole("wood_pole", 0.08f, "pole_wood"), Pole("wood_pole2", 0.12f, "pole_wood"),
            Floor(), Banner(), Workbench(), Creature("Greyling", Faction.ForestMonsters), Creature("Deer", Faction.AnimalsVeg), PlayerPrefab()
        };
        prefabs.AddRange(items);
        var stock = Prefab("_ObjectDB").AddComponent<ObjectDB>();
        stock.m_items.AddRange(items);

        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        var db = main.AddComponent<ObjectDB>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Chat>();
        main.SetActive(true);
        db.CopyOtherDB(stock);
        MakeHud();

        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Shore, Quaternion.identity);
        Player.m_localPlayer = player.GetComponent<Player>();
    }

    private static GameObject Prefab(string name, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(Prefabs.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    private static Material Mat(string tex, Color color, int w = 64, int h = 64)
    {
        if (!Mats.TryGetValue(tex, out Material m))
            Mats[tex] = m = new Material(Shader.Find("Custom/Piece")) { name = tex + "_mat", color = color, mainTexture = Texture2D.Blank(tex, w, h, color) };
        return m;
    }

    private static MeshRenderer Show(GameObject go, Mesh mesh, params Material[] mats)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = mats;
        return r;
    }

    // A box of the given size about the origin: four corners a face, uv over each face.
    public static Mesh Box(string name, Vector3 size)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        Vector3 h = size * 0.5f;
        foreach (Vector3 n in new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
        {
            Vector3 a = n.y != 0f ? Vector3.right : Vector3.up, b = Vector3.Cross(n, a);
            int o = v.Count;
            for (int i = 0; i < 4; i++)
            {
                float s = i == 1 || i == 2 ? 1f : -1f, r = i >= 2 ? 1f : -1f;
                v.Add(Vector3.Scale(n + a * s + b * r, h));
                uv.Add(new Vector2((s + 1f) / 2f, (r + 1f) / 2f));
            }
            t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
        }
        var m = new Mesh { name = name, vertices = v.ToArray(), uv = uv.ToArray() };
        m.triangles = t.ToArray();
        return m;
    }

    // A flat sheet in the x-y plane, nx by ny vertices, centred on the origin.
    public static Mesh Grid(string name, int nx, int ny, float width, float height)
    {
        var v = new Vector3[nx * ny];
        var uv = new Vector2[v.Length];
        var t = new List<int>();
        for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                float u = x / (nx - 1f), w = y / (ny - 1f);
                v[y * nx + x] = new Vector3((u - 0.5f) * width, (w - 0.5f) * height, 0f);
                uv[y * nx + x] = new Vector2(u, w);
                if (x < nx - 1 && y < ny - 1)
                {
                    int q = y * nx + x;
                    t.AddRange(new[] { q, q + nx, q + 1, q + 1, q + nx, q + nx + 1 });
                }
            }
        var m = new Mesh { name = name, vertices = v, uv = uv };
        m.triangles = t.ToArray();
        return m;
    }

    private static GameObject Raft(GameObject splash)
    {
        var raft = Prefab("Raft", 15);
        var body = raft.AddComponent<Rigidbody>();
        body.mass = 300f;
        raft.AddComponent<ZNetView>();
        var ship = raft.AddComponent<Ship>();
        ship.m_waterImpactEffect.m_effectPrefabs = new[] { splash };
        raft.AddComponent<WearNTear>();
        var piece = raft.AddComponent<Piece>();
        piece.m_name = "Raft";
        piece.m_icon = Sprite.Create(Texture2D.Blank("raft_icon", 64, 64, Color.gray), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        raft.AddComponent<ImpactEffect>();
        var trigger = raft.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0f, 1.5f, 0f);
        trigger.size = new Vector3(3f, 3f, 4.5f);

        var visual = Child(Child(raft, "ship", Vector3.zero), "visual", Vector3.zero);
        Material wood = Mat("raft_wood", new Color(0.45f, 0.3f, 0.18f)), cloth = Mat("raft_sail", new Color(0.9f, 0.86f, 0.75f));
        var hull = Show(Child(visual, "hull", Vector3.zero), Box("raft_hull", new Vector3(2.6f, 0.4f, 4f)), wood);
        var low = Show(Child(visual, "hull_lod1", Vector3.zero), Box("raft_hull_lod1", new Vector3(2.6f, 0.4f, 4f)), wood);
        var mast = Show(Child(visual, "mast", new Vector3(0f, 1.7f, 0f)), Box("raft_mast", new Vector3(0.12f, 3f, 0.12f)), wood);
        var sail = Show(Child(visual, "Sail", new Vector3(0f, 2f, 0.1f)), Grid("raft_sail", 5, 6, 2f, 2.4f), cloth);
        visual.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { hull, mast, sail }), new LOD(0.1f, new Renderer[] { low }) });
        Show(Child(raft.transform.Find("ship").gameObject, "ladder", new Vector3(1.4f, 0f, -1.5f)), Box("raft_ladder", new Vector3(0.3f, 0.8f, 0.4f)), wood);

        var colliders = Child(raft, "colliders", Vector3.zero);
        Child(colliders, "hull_collider", Vector3.zero).AddComponent<BoxCollider>().size = new Vector3(2.6f, 0.4f, 4f);
        var floatBox = Child(colliders, "FloatCollider", Vector3.zero).AddComponent<BoxCollider>();
        floatBox.size = new Vector3(2.6f, 0.5f, 4f);
        ship.m_floatCollider = floatBox;
        Child(raft, "wake", new Vector3(0f, 0f, -2f)).AddComponent<ParticleSystemRenderer>();

        var helm = Child(raft, "ShipControlls", new Vector3(0f, 0.5f, -1.5f));
        var controls = helm.AddComponent<ShipControlls>();
        controls.m_hoverText = "Raft";
        controls.m_attachPoint = Child(helm, "attachpoint", new Vector3(0f, 0.2f, 0f)).transform;
        ship.m_shipControlls = controls;
        return raft;
    }

    // A longship hull whose mesh is locked for reading, in two submeshes, with two oars of one name.
    private static GameObject Karve()
    {
        var karve = Prefab("Karve", 15);
        var mesh = Box("karve_hull", new Vector3(3f, 1f, 8f));
        int[] all = mesh.triangles;
        mesh.subMeshCount = 2;
        mesh.SetTriangles(all[..18], 0);
        mesh.SetTriangles(all[18..], 1);
        mesh.UploadMeshData(true);
        var ship = Child(karve, "ship", Vector3.zero);
        Show(Child(ship, "hull", Vector3.zero), mesh, Mat("karve_hull", new Color(0.35f, 0.22f, 0.12f), 2048, 1024), Mat("karve_trim", new Color(0.7f, 0.6f, 0.2f)));
        Show(Child(ship, "oar", new Vector3(1.6f, 0.3f, 0f)), Box("karve_oar", new Vector3(0.08f, 0.08f, 3f)), Mat("pole_wood", new Color(0.55f, 0.4f, 0.25f)));
        Show(Child(ship, "oar", new Vector3(-1.6f, 0.3f, 0f)), Box("karve_oar", new Vector3(0.08f, 0.08f, 3f)), Mat("pole_wood", new Color(0.55f, 0.4f, 0.25f)));
        return karve;
    }

    private static GameObject Pole(string name, float thick, string tex)
    {
        var pole = Prefab(name, 10);
        pole.AddComponent<Piece>().m_name = name;
        Show(Child(pole, "model", new Vector3(0f, 1f, 0f)), Box(name, new Vector3(thick, 2f, thick)), Mat(tex, new Color(0.55f, 0.4f, 0.25f)));
        return pole;
    }

    private static GameObject Floor()
    {
        var floor = Prefab("wood_floor", 10);
        floor.AddComponent<Piece>().m_name = "wood_floor";
        Show(Child(floor, "model", new Vector3(0f, -0.05f, 0f)), Box("wood_floor", new Vector3(2f, 0.1f, 2f)), Mat("floor_planks", new Color(0.6f, 0.45f, 0.3f)));
        return floor;
    }

    // A cloth banner drawn by a skinned renderer.
    private static GameObject Banner()
    {
        var banner = Prefab("piece_banner01", 10);
        banner.AddComponent<Piece>().m_name = "piece_banner01";
        var skin = Child(banner, "cloth", new Vector3(0f, 1.5f, 0f)).AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Grid("banner_cloth", 3, 5, 1f, 2f);
        skin.sharedMaterials = new[] { Mat("banner_red", new Color(0.75f, 0.1f, 0.1f)) };
        return banner;
    }

    private static GameObject Workbench()
    {
        var bench = Prefab("piece_workbench", 10);
        bench.AddComponent<Piece>().m_name = "Workbench";
        bench.AddComponent<CraftingStation>().m_name = "Workbench";
        Show(Child(bench, "model", new Vector3(0f, 0.5f, 0f)), Box("workbench", new Vector3(2f, 1f, 1f)), Mat("floor_planks", Color.white));
        return bench;
    }

    private static GameObject Item(string name)
    {
        var item = Prefab(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        return item;
    }

    private static GameObject Empty(string name) => Prefab(name);

    private static GameObject Creature(string name, Faction faction)
    {
        var c = Prefab(name, 9);
        c.AddComponent<ZNetView>();
        var ch = c.AddComponent<Humanoid>();
        ch.m_name = name;
        ch.m_faction = faction;
        return c;
    }

    // The player with a grown person's skeleton, standing in a T pose with the arms hanging 60 degrees.
    private static GameObject PlayerPrefab()
    {
        var p = Prefab("Player", 9);
        p.AddComponent<ZNetView>();
        p.AddComponent<Player>();
        var hips = Child(Child(Child(p, "Visual", Vector3.zero), "Armature", Vector3.zero), "Hips", new Vector3(0f, 0.95f, 0f));
        var spine2 = Child(Child(Child(hips, "Spine", new Vector3(0f, 0.1f, 0f)), "Spine1", new Vector3(0f, 0.15f, 0f)), "Spine2", new Vector3(0f, 0.15f, 0f));
        Child(Child(spine2, "Neck", new Vector3(0f, 0.12f, 0f)), "Head", new Vector3(0f, 0.1f, 0f));
        foreach (int side in new[] { -1, 1 })
        {
            string s = side < 0 ? "Left" : "Right";
            var arm = Child(Child(spine2, s + "Shoulder", new Vector3(0.06f * side, 0.1f, 0f)), s + "Arm", new Vector3(0.12f * side, 0f, 0f));
            arm.transform.localRotation = Quaternion.Euler(0f, 0f, -60f * side);
            Child(Child(arm, s + "ForeArm", new Vector3(0.28f * side, 0f, 0f)), s + "Hand", new Vector3(0.26f * side, 0f, 0f));
            var foot = Child(Child(Child(hips, s + "UpLeg", new Vector3(0.1f * side, -0.05f, 0f)), s + "Leg", new Vector3(0f, -0.44f, 0f)), s + "Foot", new Vector3(0f, -0.42f, 0f));
            Child(foot, s + "ToeBase", new Vector3(0f, -0.04f, 0.12f));
        }
        return p;
    }

    // The status effect row: slots are copies of the template, each with an Icon and a TimeText.
    private static void MakeHud()
    {
        var hud = new GameObject("Hud", typeof(RectTransform));
        hud.SetActive(false);
        var h = hud.AddComponent<Hud>();
        h.m_statusEffectListRoot = (RectTransform)new GameObject("StatusEffects", typeof(RectTransform)).transform;
        h.m_statusEffectListRoot.SetParent(hud.transform, false);
        var slot = new GameObject("StatusEffectTemplate", typeof(RectTransform));
        slot.transform.SetParent(hud.transform, false);
        slot.SetActive(false);
        var icon = new GameObject("Icon", typeof(RectTransform));
        icon.transform.SetParent(slot.transform, false);
        icon.AddComponent<Image>();
        ((RectTransform)icon.transform).sizeDelta = new Vector2(32f, 32f);
        var time = new GameObject("TimeText", typeof(RectTransform));
        time.transform.SetParent(slot.transform, false);
        time.AddComponent<TextMeshProUGUI>().fontSize = 14f;
        h.m_statusEffectTemplate = (RectTransform)slot.transform;
        hud.SetActive(true);
    }
}
