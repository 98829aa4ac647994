/*
 * Checks the dialogue catalog by reflection, reaching the mod's NpcDialogueContent and NpcDialogue
 * types by name through HarmonyLib's AccessTools. One test writes an override file into the
 * session's config folder and checks three reloads: a valid override applies, an override naming
 * an unknown id is refused and the earlier text kept, and removing the file restores the defaults.
 * The other collects every catalog id the sources name or compose and requires each to resolve to
 * non-empty content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace RoleplayNPCs.Tests
{
    // The embedded data files (src/Data) as the mod itself reads them.
    public class DialogueDataTests
    {
        [Fact]
        public void ReloadAppliesValidOverrideAndKeepsPreviousTextOnInvalidOne()
        {
            using Session session = new Session();
            string folder = Path.Combine(session.ConfigFolder, "RoleplayNPCs");
            string overrides = Path.Combine(folder, "dialogue.overrides.json");
            // The key is taken from the catalog, not built by the test, so the check follows
            // whatever Key returns for this id.
            string key = Content<string>("Key", "line.828d47da1239b1f3");
            Assert.Equal("Mmm... let me sleep.", English(key));

            Directory.CreateDirectory(folder);
            // An override for a known id replaces its English and Russian text once reloaded.
            File.WriteAllText(overrides, "{\"version\":1,\"lines\":[{\"id\":\"line.828d47da1239b1f3\",\"en\":\"Let me doze.\",\"ru\":\"Дай подремать.\"}]}");
            Assert.Contains("Dialogue reloaded. New conversations use server overrides.", session.Run("rpnpc_dialogue_reload"));
            Assert.Equal("Let me doze.", English(key));

            // An override whose only line has an id the catalog lacks is refused as a whole, and
            // the earlier override stays in effect.
            File.WriteAllText(overrides, "{\"version\":1,\"lines\":[{\"id\":\"sleep.extra\",\"en\":\"Snore.\",\"ru\":\"Храп.\"}]}");
            Assert.Contains("Dialogue reload rejected; previous content retained: ", session.Run("rpnpc_dialogue_reload"));
            Assert.Equal("Let me doze.", English(key));

            File.Delete(overrides);
            Assert.Contains("Dialogue reloaded. New conversations use built-in defaults.", session.Run("rpnpc_dialogue_reload"));
            // Reloading with no override writes the defaults file into the folder.
            Assert.True(File.Exists(Path.Combine(folder, "dialogue.defaults.json")));
            Assert.Equal("Mmm... let me sleep.", English(key));
        }

        [Fact]
        public void EveryLineAndPoolNamedInSourceResolvesInBuiltInCatalog()
        {
            using Session session = new Session();
            HashSet<string> lines = new HashSet<string>(), pools = new HashSet<string>();
            // The search starts at the test binaries and climbs directory by directory until it
            // finds the solution file, then scans src from there.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "RoleplayNPCs.slnx"))) root = Path.GetDirectoryName(root);
            // The regex takes the method name and the first string literal passed to it. An id
            // passed to Key goes into lines; one passed to Lines, Topics, DefaultTopics or
            // FindExchange goes into pools.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
                foreach (Match m in Regex.Matches(File.ReadAllText(file), "NpcDialogueContent\\.(Key|Lines|Topics|DefaultTopics|FindExchange)\\(\\s*\"([^\"]+)\"\\s*[,)]"))
                    (m.Groups[1].Value == "Key" ? lines : pools).Add(m.Groups[2].Value);

            // Names the source builds from traits, bonds, concerns, observed events and variants.
            string[] traits = { "grumpy", "cheerful", "stern", "kind", "reserved", "worrier" };
            // Ids built at runtime cannot be found by the scan, so they are composed here from the
            // same parts.
            string[] bonds = { "ordinary", "friend", "rival", "spouse" };
            string[] concerns = { "unknown", "spouse", "rain", "rain_recovery", "content", "meal", "fire", "social", "work", "roof" };
            for (int i = 0; i < 3; i++) pools.Add("conversationexchanges.skald." + i);
            foreach (string t in traits)
            {
                lines.Add("expansion.skald.craft." + t);
                pools.UnionWith(new[] { "personal." + t, "emotion.ambient." + t, "contact.tension.player." + t, "contact.tension.exchange." + t });
                foreach (string b in bonds)
                {
                    // For example, rain, grumpy and friend give "emotion.mood.rain.grumpy.friend";
                    // six traits, four bonds and ten concerns give 240 such pools.
                    pools.UnionWith(concerns.Select(c => "emotion.mood." + c + "." + t + "." + b));
                    // For example, "reaction.following.voice.kind.spouse.subdued"; this adds 6 × 4
                    // × 3 × 2 = 144 pools.
                    foreach (string e in new[] { "equipment", "following", "returning" })
                        pools.UnionWith(new[] { "neutral", "subdued" }.Select(a => "reaction." + e + ".voice." + t + "." + b + "." + a));
                }
            }

            // The floors make the test fail if the scan matches far fewer ids than expected, so it
            // cannot pass on an empty set.
            Assert.True(lines.Count > 60 && pools.Count > 500, lines.Count + " lines, " + pools.Count + " pools");
            // Failing ids are gathered and compared with an empty list, so a failure lists every
            // id that does not resolve.
            Assert.Equal(Array.Empty<string>(), lines.Where(id => !Resolves(() => Content<string>("Key", id).Length > 0)));
            // Every id in pools is looked up through Topics, and each pool must resolve with no
            // empty row.
            Assert.Equal(Array.Empty<string>(), pools.Where(id => !Resolves(() => Content<List<string[]>>("Topics", id).All(row => row.Length > 0))));
        }

        private static T Content<T>(string method, string id)
        {
            // Finds the static catalog method by name with a single string parameter and calls it
            // with the id.
            return (T)AccessTools.Method(AccessTools.TypeByName("RoleplayNPCs.NpcDialogueContent"), method, new[] { typeof(string) }).Invoke(null, new object[] { id });
        }

        private static string English(string key)
        {
            // A key is first turned into a snapshot through the catalog, then passed to Translate
            // with false.
            return (string)AccessTools.Method(AccessTools.TypeByName("RoleplayNPCs.NpcDialogue"), "Translate")
                .Invoke(null, new object[] { Content<string>("Snapshot", key), false });
        }

        private static bool Resolves(Func<bool> lookup)
        {
            // Any exception from a lookup counts as unresolved, so one missing id does not stop
            // the check of the rest.
            try { return lookup(); }
            catch (Exception) { return false; }
        }
    }
}
