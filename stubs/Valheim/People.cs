// A plain stand-in for Valheim: characters (Character, Humanoid, Player), what they wear
// (VisEquipment), what they know (Skills), their minds and controls (BaseAI, PlayerController) and
// the interfaces the player's Use key and crosshair go through.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public bool m_aiSkipTarget;
    public bool m_hideHud;
    protected ZNetView m_nview;
    Vector3 m_lookDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_lookDir = transform.forward;
    }

    // The body turns to where the character looks.
    protected virtual void Update()
    {
        var flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(flat);
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_lookDir = dir.normalized;
    public bool IsDead() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => "";
}

// A character with an inventory and equipment.
public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public ItemDrop.ItemData m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => m_visEquipment;

    /// <summary>
    /// In Valheim, equipping into a slot first unequips what was there; here the old item is simply
    /// replaced and keeps m_equipped set to true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: m_utilityItem = item; break;
            default: m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null && (m_nview == null || m_nview.GetZDO() == null || m_nview.IsOwner()))
            SetupVisEquipment(m_visEquipment, false);
    }

    // Tells the body's VisEquipment what is worn, by the hash of each item's prefab.
    public virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(Hash(m_leftItem), m_leftItem?.m_variant ?? 0, m_leftItem?.m_quality ?? 1);
            visEq.SetRightItem(Hash(m_rightItem), m_rightItem?.m_quality ?? 1);
            visEq.SetLeftBackItem(Hash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0, m_hiddenLeftItem?.m_quality ?? 1);
            visEq.SetRightBackItem(Hash(m_hiddenRightItem), m_hiddenRightItem?.m_quality ?? 1);
        }
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 1);
        visEq.SetUtilityItem(Hash(m_utilityItem));
    }

    static int Hash(ItemDrop.ItemData item) => item == null || item.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public string m_playerName = "";
    public float m_maxInteractDistance = 5f;
    Skills m_skills;
    float m_lastHoldInteract;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }

    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public void SetLocalPlayer() => m_localPlayer = this;
    public static List<Player> GetAllPlayers() => new List<Player>(FindObjectsByType<Player>(FindObjectsSortMode.None));
    public Skills GetSkills() => m_skills;
    public string GetPlayerName() => m_playerName;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_localPlayer == this && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The nearest other character in front of the player within reach.
    public GameObject GetHoverObject()
    {
        GameObject best = null;
        float bestDistance = m_maxInteractDistance;
        foreach (Character character in FindObjectsByType<Character>(FindObjectsSortMode.None))
        {
            if (character == this) continue;
            Vector3 to = character.transform.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            if (distance > bestDistance || (distance > 0.01f && Vector3.Dot(transform.forward, to / distance) < 0.8f)) continue;
            best = character.gameObject;
            bestDistance = distance;
        }
        return best;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go == null ? null : go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Use on what the player looks at: pressed, or held (repeated every 0.2 s).
    protected override void Update()
    {
        base.Update();
        if (m_localPlayer != this || !TakeInput()) return;
        if (ZInput.GetButtonDown("Use"))
        {
            Interact(GetHoverObject(), false, false);
            m_lastHoldInteract = Time.time;
        }
        else if (ZInput.GetButton("Use") && Time.time - m_lastHoldInteract > 0.2f)
        {
            Interact(GetHoverObject(), true, false);
            m_lastHoldInteract = Time.time;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !StoreGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) => base.SetupVisEquipment(visEq, isRagdoll);
}

// Walks the local player with the keyboard while the game has the input.
public class PlayerController : MonoBehaviour
{
    Player m_character;

    void Awake() => m_character = GetComponent<Player>();

    void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer || !TakeInput()) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetKey(KeyCode.W)) move += transform.forward;
        if (ZInput.GetKey(KeyCode.S)) move -= transform.forward;
        if (ZInput.GetKey(KeyCode.D)) move += transform.right;
        if (ZInput.GetKey(KeyCode.A)) move -= transform.right;
        transform.position += move * (4f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look = false) => !look || !InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc() => StoreGui.IsVisible();
}

// A creature's mind: it keeps its eyes on the player.
public class BaseAI : MonoBehaviour
{
    void Update()
    {
        var character = GetComponent<Character>();
        if (character != null && Player.m_localPlayer != null) character.SetLookDir(Player.m_localPlayer.transform.position - transform.position);
    }
}

public class Growup : MonoBehaviour { }

public class Procreation : MonoBehaviour { }

// The character creator's palette.
public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton m_barberInstance;
    public Color m_skinColor0, m_skinColor1, m_hairColor0, m_hairColor1;
    public float m_hairMinLevel, m_hairMaxLevel;
}

// What a body shows: the hash of each worn item (and the hand items built from the item prefabs),
// its model, hair, beard and colours.
public class VisEquipment : MonoBehaviour
{
    public class PlayerModel { }

    public bool m_isPlayer;
    public PlayerModel[] m_models = new PlayerModel[0];
    public ZNetView m_nViewOverride;
    public Transform m_rightHand, m_leftHand;
    public GameObject m_rightItemInstance, m_leftItemInstance;
    public int m_currentRightItemHash, m_currentLeftItemHash, m_currentLeftItemVariant, m_currentRightBackItemHash, m_currentLeftBackItemHash;
    public int m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    public int m_currentHairItemHash, m_currentBeardItemHash, m_currentModelIndex;
    public Vector3 m_skinColor, m_hairColor;

    public void SetRightItem(int hash, int quality)
    {
        if (hash == m_currentRightItemHash && (hash == 0 || m_rightItemInstance != null)) return;
        m_currentRightItemHash = hash;
        m_rightItemInstance = Attach(m_rightItemInstance, hash, m_rightHand);
    }

    public void SetLeftItem(int hash, int variant, int quality)
    {
        m_currentLeftItemVariant = variant;
        if (hash == m_currentLeftItemHash && (hash == 0 || m_leftItemInstance != null)) return;
        m_currentLeftItemHash = hash;
        m_leftItemInstance = Attach(m_leftItemInstance, hash, m_leftHand);
    }

    public void SetRightBackItem(int hash, int quality) => m_currentRightBackItemHash = hash;
    public void SetLeftBackItem(int hash, int variant, int quality) => m_currentLeftBackItemHash = hash;
    public void SetChestItem(int hash) => m_currentChestItemHash = hash;
    public void SetLegItem(int hash) => m_currentLegItemHash = hash;
    public void SetHelmetItem(int hash) => m_currentHelmetItemHash = hash;
    public void SetShoulderItem(int hash, int variant, int quality) => m_currentShoulderItemHash = hash;
    public void SetUtilityItem(int hash) => m_currentUtilityItemHash = hash;
    public void SetHairItem(int hash) => m_currentHairItemHash = hash;
    public void SetBeardItem(int hash) => m_currentBeardItemHash = hash;
    public void SetModel(int index) => m_currentModelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;

    // The item prefab's "attach" child, copied into the hand in place of what was there.
    static GameObject Attach(GameObject old, int hash, Transform hand)
    {
        if (old != null) Destroy(old);
        GameObject prefab = hash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = prefab == null ? null : prefab.transform.Find("attach");
        if (attach == null || hand == null) return null;
        GameObject instance = Instantiate(attach.gameObject, hand, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        return instance;
    }
}

// What a character has learnt: a level per skill, raised by use.
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        // True when the skill went up a level.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_player = GetComponent<Player>();

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    // Levels from a saved profile; a skill this game does not know is dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.Raise(factor) && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)skill.m_level);
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill(m_skills.Find(def => def.m_skill == skillType));
            m_skillData.Add(skillType, skill);
        }
        return skill;
    }
}
