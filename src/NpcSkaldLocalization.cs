/*
 * Adds the Inspiration buff's name and tooltip to the game's localization, in Russian when that
 * language is selected and in English otherwise. Register runs after each SetupLanguage call and
 * from Tick whenever the Localization instance differs from the one last registered, so a replaced
 * instance also receives the words.
 */
using System.Reflection;
using HarmonyLib;

namespace RoleplayNPCs;

// Language-matched name and tooltip for the buff.
internal static class NpcSkaldLocalization
{
    /// <summary>
    /// Looked up by reflection; when it is absent, Register returns before setting _registered, so
    /// Tick calls Register again on each call.
    /// </summary>
    private static readonly MethodInfo AddWord =
        AccessTools.Method(typeof(Localization), "AddWord");
    private static Localization _registered;

    internal static void Tick()
    {
        if (Localization.instance != null && !ReferenceEquals(_registered, Localization.instance))
            Register(Localization.instance);
    }

    internal static void Register(Localization localization)
    {
        if (localization == null || AddWord == null) return;
        // Any language other than Russian gets the English text.
        var russian = localization.GetSelectedLanguage() == "Russian";
        AddWord.Invoke(localization, new object[]
        {
            "rpnpc_inspiration", russian ? "Вдохновение" : "Inspiration"
        });
        AddWord.Invoke(localization, new object[]
        {
            "rpnpc_inspiration_tooltip",
            russian
                ? "Вдохновение от выступления скальда ускоряет освоение навыков на 20 минут. Сила зависит от его настроения в начале выступления."
                : "A Skald's performance improves skill learning for 20 minutes. Its strength depends on the Skald's mood when the performance begins."
        });
        _registered = localization;
    }
}

[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class NpcSkaldLanguagePatch
{
    [HarmonyPostfix]
    private static void Postfix(Localization __instance)
    {
        NpcSkaldLocalization.Register(__instance);
    }
}
