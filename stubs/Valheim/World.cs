// A plain stand-in for Valheim: the small world the host and the tests play in. Its item and creature
// prefabs (kept under an inactive holder, so they never wake), the English words for their tokens,
// and the scene's singletons.
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using AnimationState = ItemDrop.ItemData.AnimationState;

public static class World
{
    static GameObject s_prefabs;

    static readonly string[,] Words =
    {
        { "KEY_Use", "E" }, { "msg_skillup", "Skill improved" }, { "item_weight", "Weight" }, { "item_value", "Value" },
        { "item_stack", "Stack" }, { "enemy_dverger", "Dverger" }, { "enemy_draugr", "Draugr" }, { "player", "Human" }
    };

    // The scene: its prefabs, ObjectDB, ZNetScene, ZNet (Awake), the console (InitTerminal), the Hud
    // parts and the store.
    public static void Build(bool server)
    {
        var loc = Localization.instance.m_translations;
        for (int i = 0; i < Words.GetLength(0); i++) loc[Words[i, 0]] = Words[i, 1];

        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        var main = new GameObject("_GameMain");
        var db = main.AddComponent<ObjectDB>();
        db.m_items.Add(Item("Coins", "item_coins", "Coins", ItemType.Material, 999, 1));
        string[] runes = { "Ochre", "Fehu", "Uruz", "Ansuz", "Tiwaz", "Sowilo" };
        int[] worth = { 4, 2, 8, 32, 128, 512 };
        for (int i = 0; i < runes.Length; i++)
            db.m_items.Add(Item("RM_" + runes[i], "item_rm_" + runes[i].ToLower(), runes[i], ItemType.Material, 100, worth[i]));
        db.m_items.Add(Item("Ruby", "item_ruby", "Ruby", ItemType.Material, 30, 20));
        foreach (var (prefab, english) in new[] { ("Wood", "Wood"), ("Stone", "Stone"), ("Flint", "Flint"), ("Coal", "Coal"), ("Resin", "Resin"), ("LeatherScraps", "Leather scraps"), ("Feathers", "Feathers") })
            db.m_items.Add(Item(prefab, "item_" + prefab.ToLower(), english, ItemType.Material, 50, 1));
        db.m_items.Add(Item("SwordBronze", "item_sword_bronze", "Bronze sword", ItemType.OneHandedWeapon, anim: AnimationState.OneHanded, blade: 0.9f));
        db.m_items.Add(Item("SwordIron", "item_sword_iron", "Iron sword", ItemType.OneHandedWeapon, anim: AnimationState.OneHanded, blade: 1f));
        db.m_items.Add(Item("ShieldWood", "item_shield_wood", "Wood shield", ItemType.Shield, skill: Skills.SkillType.Blocking, blade: 0.6f));
        db.m_items.Add(Item("ShieldBronzeBuckler", "item_shield_bronzebuckler", "Bronze buckler", ItemType.Shield, skill: Skills.SkillType.Blocking, blade: 0.5f));
        db.m_items.Add(Item("HelmetLeather", "item_helmet_leather", "Leather helmet", ItemType.Helmet));
        db.m_items.Add(Item("HelmetBronze", "item_helmet_bronze", "Bronze helmet", ItemType.Helmet));
        db.m_items.Add(Item("ArmorLeatherChest", "item_chest_leather", "Leather tunic", ItemType.Chest));
        db.m_items.Add(Item("ArmorBronzeChest", "item_chest_bronze", "Bronze plate cuirass", ItemType.Chest));
        foreach (var (prefab, english) in new[] { ("Hair1", "Short"), ("Hair2", "Braided"), ("Beard1", "Short beard"), ("Beard2", "Long beard") })
            db.m_items.Add(Item(prefab, "customization_" + prefab.ToLower(), english, ItemType.Customization));

        // The two effect donors: their attach carries a particle system (and the torch a light).
        GameObject dyrnwyn = Item("SwordDyrnwyn", "item_sword_dyrnwyn", "Dyrnwyn", ItemType.OneHandedWeapon, anim: AnimationState.OneHanded, blade: 1.1f);
        Child(dyrnwyn.transform.Find("attach").gameObject, "flames").AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = Sprite("Particles/Additive");
        GameObject torch = Item("Torch", "item_torch", "Torch", ItemType.Torch, skill: Skills.SkillType.Clubs, anim: AnimationState.Torch, blade: 0.6f);
        GameObject fire = Child(torch.transform.Find("attach").gameObject, "fire");
        fire.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = Sprite("Particles/Standard Unlit");
        fire.AddComponent<Light>();
        db.m_items.Add(dyrnwyn);
        db.m_items.Add(torch);

        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(Creature("Dverger", "enemy_dverger", false));
        scene.m_prefabs.Add(Creature("Draugr", "enemy_draugr", false));
        scene.m_prefabs.Add(Creature("Player", "player", true));
        scene.m_prefabs.AddRange(db.m_items);

        ZNet.m_isServer = server;
        main.AddComponent<ZNet>();
        main.AddComponent<Terminal>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<EnemyHud>();
        main.AddComponent<StoreGui>();

        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // A box-shaped mesh of that size, drawn by a renderer on a child of its own.
    static void Model(GameObject parent, string name, Vector3 size)
    {
        var model = Child(parent, name);
        var mesh = new Mesh();
        Vector3 h = size * 0.5f;
        mesh.vertices = new[]
        {
            new Vector3(-h.x, 0f, -h.z), new Vector3(h.x, 0f, -h.z), new Vector3(h.x, size.y, -h.z), new Vector3(-h.x, size.y, -h.z),
            new Vector3(-h.x, 0f, h.z), new Vector3(h.x, 0f, h.z), new Vector3(h.x, size.y, h.z), new Vector3(-h.x, size.y, h.z)
        };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
    }

    // A particle material with a blank sprite, as the donors' art is not here.
    static Material Sprite(string shader) => new Material(Shader.Find(shader)) { mainTexture = new Texture2D(8, 8, TextureFormat.RGBA32, false) };

    // An item prefab; a held one has an "attach" child with its model, as the game's do.
    static GameObject Item(string prefab, string word, string english, ItemType type, int stack = 1, int value = 0,
        Skills.SkillType skill = Skills.SkillType.Swords, AnimationState anim = AnimationState.Unarmed, float blade = 0f)
    {
        var go = Child(s_prefabs, prefab);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + word;
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_value = value;
        shared.m_skillType = skill;
        shared.m_animationState = anim;
        drop.m_itemData.m_dropPrefab = go;
        Localization.instance.m_translations[word] = english;
        if (blade > 0f) Model(Child(go, "attach"), "model", new Vector3(0.08f, blade, 0.02f));
        return go;
    }

    // A creature prefab: networked, a body with hands for VisEquipment; the Player body is dressed as
    // a person and has skills and controls, the others a mind.
    static GameObject Creature(string prefab, string word, bool player)
    {
        var go = Child(s_prefabs, prefab);
        go.AddComponent<ZNetView>().m_persistent = !player;
        go.AddComponent<Rigidbody>();
        Humanoid body = player ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        body.m_name = "$" + word;
        Model(go, "Visual", new Vector3(0.6f, 1.8f, 0.4f));
        var vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = Child(go, "RightHand").transform;
        vis.m_rightHand.localPosition = new Vector3(0.4f, 1.1f, 0.2f);
        vis.m_leftHand = Child(go, "LeftHand").transform;
        vis.m_leftHand.localPosition = new Vector3(-0.4f, 1.1f, 0.2f);
        if (!player)
        {
            // The game's Dverger and Draugr carry MonsterAI, which derives from BaseAI; these
            // creatures get only the base class.
            go.AddComponent<BaseAI>();
            return go;
        }
        vis.m_isPlayer = true;
        vis.m_models = new[] { new VisEquipment.PlayerModel(), new VisEquipment.PlayerModel() };
        var skills = go.AddComponent<Skills>();
        foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (type != Skills.SkillType.None) skills.m_skills.Add(new Skills.SkillDef { m_skill = type });
        go.AddComponent<PlayerController>();
        return go;
    }
}
