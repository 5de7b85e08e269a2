using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // A skill of its own. It builds by wagering, and at higher levels it can turn
    // a losing bet into a win.
    internal static class Gambling
    {
        /// <summary>
        /// Masking clears the sign bit, so the id is never negative, and the stable hash gives the
        /// same id on every run.
        /// </summary>
        internal static readonly Skills.SkillType Skill =
            (Skills.SkillType)("bratavik.huskarl.gambling".GetStableHashCode() & int.MaxValue);

        /// <summary>
        /// At full skill a losing bet is rescued with chance 0.1, the one in ten that the
        /// description promises.
        /// </summary>
        internal const float MaxBonus = 0.1f;
        private const string SkillName = "Gambling";
        private const string NameKeyPrefix = "skill_";

        // The configured stake, never below one.
        private static int ReferenceWager
        {
            // A stake of zero or less counts as one.
            get { return Mathf.Max(1, ConfigSync.Stake); }
        }

        // Zero to one with the skill level, clamped. Fail safe to zero if there is
        // no player, and fail safe to zero on any exception.
        internal static float Factor
        {
            get
            {
                try
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return 0f;
                    return Mathf.Clamp01(player.GetSkills().GetSkillFactor(Skill));
                }
                catch { return 0f; }
            }
        }

        internal static float WinBonus
        {
            // Factor 0.5 gives 0.5 * 0.1 = 0.05, a five percent rescue chance.
            get { return Factor * MaxBonus; }
        }

        // Decides one losing bet: true, with a chance of WinBonus, when the skill
        // turns it into a win.
        internal static bool Rescues()
        {
            float bonus = WinBonus;
            // A bonus of zero never rescues, and then no random value is drawn.
            return bonus > 0f && UnityEngine.Random.value < bonus;
        }

        // Record a wager of this much gold. Nothing for zero or less.
        internal static void Raise(int wagerGold)
        {
            try
            {
                if (wagerGold <= 0) return;
                var player = Player.m_localPlayer;
                if (player == null) return;
                // Register first so the def is in the skill list before it is raised. A repeat
                // call adds nothing.
                Register(player.GetSkills());
                player.GetSkills().RaiseSkill(Skill, SkillCurve.Raise(wagerGold, ReferenceWager));
            }
            catch (Exception e) { Safety.Failed("Gambling.Raise", e); }
        }

        // What the skill bar shows. Floor it: a skill at 37.5 is level 37.
        internal static int Level
        {
            get
            {
                try
                {
                    var player = Player.m_localPlayer;
                    return player == null ? 0 : Mathf.FloorToInt(player.GetSkills().GetSkillLevel(Skill));
                }
                catch { return 0; }
            }
        }

        internal static void Register(Skills skills)
        {
            // Safe to call many times: Awake, Load and Raise all call it, and the def is added
            // only when none carries this skill.
            if (skills == null || skills.m_skills == null) return;

            Skills.SkillDef def = null;
            foreach (var candidate in skills.m_skills)
                if (candidate != null && candidate.m_skill == Skill) { def = candidate; break; }

            if (def == null)
            {
                def = new Skills.SkillDef
                {
                    m_skill = Skill,
                    m_description = "Your luck at a wager. At 100, one losing bet in ten wins.",
                    m_increseStep = 1f
                };
                skills.m_skills.Add(def);
            }

            // CoinIcon gives null while there is no ObjectDB, so a later call fills in an icon
            // that is still missing.
            if (def.m_icon == null) def.m_icon = CoinIcon();

            Name();
        }

        // The first icon of the game's coins, or null.
        private static Sprite CoinIcon()
        {
            try
            {
                var db = ObjectDB.instance;
                var prefab = db == null ? null : db.GetItemPrefab("Coins");
                var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                var icons = item == null ? null : item.m_itemData.m_shared.m_icons;
                return icons != null && icons.Length > 0 ? icons[0] : null;
            }
            catch { return null; }
        }

        // The string for this skill, if the token is ours.
        internal static bool Names(string token, out string name)
        {
            if (token != null && token.Length == NameToken.Length && token == NameToken)
            { name = SkillName; return true; }
            name = null;
            return false;
        }

        private static bool _named;

        // Writes the skill's name into the live translation table, once.
        internal static void Name()
        {
            if (_named) return;
            try
            {
                var loc = Localization.instance;
                if (loc == null) return;
                // The table is a private field read by reflection. If it is missing or of another
                // type, _named stays false and the next call tries again.
                var table = AccessTools.Field(typeof(Localization), "m_translations")
                    ?.GetValue(loc) as Dictionary<string, string>;
                if (table == null) return;
                // The indexer overwrites, so an entry that is already there does not throw.
                table[NameKey] = SkillName;
                _named = true;
            }
            catch (Exception e) { Safety.Failed("Gambling.Name", e); }
        }

        // Lets Name write the entry again.
        internal static void Forget() { _named = false; }

        /// <summary>
        /// Static fields start in the order they are written. NameKey needs Skill, and NameToken
        /// needs NameKey, so keep them below both. A Skill of 12345 gives "skill_12345" and
        /// "$skill_12345".
        /// </summary>
        private static readonly string NameKey = NameKeyPrefix + ((int)Skill).ToString().ToLowerInvariant();
        private static readonly string NameToken = "$" + NameKey;
    }

    // Put a skill on the character.
    [HarmonyPatch(typeof(Skills), "Awake")]
    internal static class SkillsAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Skills __instance)
        {
            try { Gambling.Register(__instance); }
            catch (Exception e) { Safety.Failed("Skills.Awake", e); }
        }
    }

    // The skill's value is not one of the game's, so its validity test gets a second answer.
    [HarmonyPatch(typeof(Skills))]
    internal static class SkillsIsSkillValidPatch
    {
        private static MethodBase TargetMethod()
        {
            // Looked up by name and parameter type, so Prepare can skip the patch when the method
            // is not there.
            return AccessTools.Method(typeof(Skills), "IsSkillValid", new[] { typeof(Skills.SkillType) });
        }

        // Returning false when the method is not there skips the patch.
        private static bool Prepare() { return TargetMethod() != null; }

        [HarmonyPostfix]
        private static void Postfix(Skills.SkillType type, ref bool __result)
        {
            // Only our skill's answer is changed. Every other type keeps the game's result.
            try { if (type == Gambling.Skill) __result = true; }
            catch (Exception e) { Safety.Failed("Skills.IsSkillValid", e); }
        }
    }

    // Register before a load, too.
    [HarmonyPatch(typeof(Skills), "Load")]
    internal static class SkillsLoadPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Skills __instance)
        {
            // A prefix, so the def is in the list before the saved skills are read.
            try { Gambling.Register(__instance); }
            catch (Exception e) { Safety.Failed("Skills.Load", e); }
        }
    }

    // Names the skill's token wherever it is localized. Any other text keeps the original result.
    [HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string) })]
    internal static class LocalizeSkillNamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(string text, ref string __result)
        {
            try
            {
                string name;
                if (Gambling.Names(text, out name)) { __result = name; }
            }
            catch (Exception e) { Safety.Failed("Localization.Localize", e); }
        }
    }
}
