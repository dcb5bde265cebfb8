/*
 * Binds the mod's settings and installs its Harmony patches, in that order. Awake copies the
 * plugin's log source and every bound setting into static fields that the rest of the mod reads.
 * Once Awake has run, the DirectorAwake postfix fires after each EnemyDirector.Awake and hands
 * that director to Builder.BuildAndRegister.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SingingMachine;

/// <summary>
/// What BepInEx loads: it keeps the log and the settings, and hooks the game so the machine is built
/// as soon as a level's enemy director wakes.
/// </summary>
[BepInPlugin(Guid, "Singing Machine", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One identifier serves as the plugin id and the Harmony instance id. BepInEx also names a
    /// plugin's config file after its GUID, so it is the name of the .cfg file as well.
    /// </summary>
    public const string Guid = "SingingMachine";

    internal static ManualLogSource Log;
    /// <summary>
    /// Awake assigns all of these, so they stay null until the plugin has loaded. After that, each
    /// entry's Value holds the setting's current value.
    /// </summary>
    internal static ConfigEntry<int> Health, Difficulty, BreakPresses;
    internal static ConfigEntry<float> Rarity, Cooldown, CharmedSpeed, AfterMeal, IdleLeave, NearRange, BeyondRoom,
        SuckRange, NearSeconds, FetchRange, GrindSeconds, GrindDamage, Volume;

    void Awake()
    {
        Log = Logger;
        Health = Config.Bind("Machine", "Health", 300, "Its health.");
        Difficulty = Config.Bind("Machine", "Difficulty", 2, "Its difficulty tier, 1 to 3.");
        Rarity = Config.Bind("Machine", "Rarity", 50f, "How likely it is picked when its tier spawns.");
        AfterMeal = Config.Bind("Machine", "AfterMeal", 10f, "Seconds unseen after a meal before it moves on.");
        IdleLeave = Config.Bind("Machine", "IdleLeave", 300f, "Seconds without a meal before it moves on, when nobody sees it.");
        Volume = Config.Bind("Machine", "Volume", 1f, "Loudness of its sounds.");
        NearRange = Config.Bind("Charm", "NearRange", 4f, "Metres around it within which the charm builds.");
        BeyondRoom = Config.Bind("Charm", "BeyondRoom", 1f, "Metres beyond its room within which the charm still builds.");
        NearSeconds = Config.Bind("Charm", "NearSeconds", 4f, "Seconds near it before a player is charmed; monsters take half.");
        CharmedSpeed = Config.Bind("Charm", "CharmedSpeed", 2f, "How fast a charmed player walks to it.");
        FetchRange = Config.Bind("Charm", "FetchRange", 8f, "Metres within which a charmed player fetches another player.");
        BreakPresses = Config.Bind("Charm", "BreakPresses", 8, "Keys in the sequence that breaks the charm, 3 to 40.");
        Cooldown = Config.Bind("Charm", "Cooldown", 20f, "Seconds a freed player can't be charmed again.");
        SuckRange = Config.Bind("Monsters", "SuckRange", 8f, "Metres within which monsters are charmed.");
        GrindSeconds = Config.Bind("Meal", "GrindSeconds", 6f, "Seconds it grinds a meal.");
        GrindDamage = Config.Bind("Meal", "GrindDamage", 15f, "Damage a second to a player being ground.");
        // Patching comes after every Bind, so no patched method can run before the static settings
        // are assigned. PatchAll finds the [HarmonyPatch] classes in this assembly, the nested
        // DirectorAwake among them.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Singing Machine loaded.");
    }

    // Every level has its director; the machine is built from the Robe it lists.
    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    static class DirectorAwake
    {
        /// <summary>
        /// As a Harmony postfix, this runs only after the game's own Awake has finished, and
        /// __instance is the director that woke.
        /// </summary>
        static void Postfix(EnemyDirector __instance) => Builder.BuildAndRegister(__instance);
    }
}
