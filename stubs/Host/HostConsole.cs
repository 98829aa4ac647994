// Stand-in for the host (Valheim): what a player does at the keyboard - a typed line goes to the F5 console as in the game,
// and a few host commands stand for keys, mouse, movement and game time. Everything the game shows meanwhile (console
// lines, log lines, centre and top-left messages, speech bubbles) is collected as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    internal sealed class HostConsole : IDisposable
    {
        internal const string Help =
            "Host commands (anything else goes to the game console, as the F5 console does):\n" +
            "  spawn <prefab> [count]     place a vanilla piece or item 2 m in front of you\n" +
            "  place <item> [count]       put an item down 2 m in front of you as a placed piece (build mode)\n" +
            "  give <item> [count]        put items into your inventory\n" +
            "  goto <x> <z> | pos         move to a point on the ground | print where you are\n" +
            "  look <name|prefab>         face a resident (by name) or the nearest object of a prefab\n" +
            "  use [name|prefab]          press E on what you look at (after looking at the target)\n" +
            "  altuse [name|prefab]       press Shift+E on what you look at (turn a candle or torch on or off)\n" +
            "  key <key>                  press a key (1-5, Escape, E, Tab, ...)\n" +
            "  click <label>              click a GUI button (or tab) by its label\n" +
            "  type <field> <text>        type text into the numbered GUI text field\n" +
            "  wait <seconds>             let game time pass\n" +
            "  tod <HH:mm>                move the clock forward to that time of day\n" +
            "  env <name> | resetenv      force weather (e.g. env Rain) | clear it\n" +
            "  wind <angle> <intensity>   fix the wind (intensity 0..1), as the dev command does\n" +
            "  event <name> | stopevent   start a raid here | stop it\n" +
            "  setkey <key>               set a world progress key, e.g. defeated_eikthyr (Valheim's dev command)\n" +
            "  save [name] | load [name]  save the world (and a named copy) | reload the world from a save\n" +
            "  screen                     print what the screen shows\n" +
            "  inventory                  open the inventory: your items by name, and your status effects\n" +
            "  damage [amount]            hit what you look at (10 damage by default) and print its health\n" +
            "  enemy <a> [b]              print whether a and b (default: you) are enemies to the game's AI\n" +
            "  skill <skill> [times]      practise a skill (Run, Jump, WoodCutting, ...) and print its level\n" +
            "  input <key>                press a key and print what the game read on that frame\n" +
            "  language [name]            choose the game's language (English, Russian) | print it\n" +
            "  music                      print the music you hear\n" +
            "  help | quit";

        private readonly HostWorld _world;
        private readonly List<string> _output = new List<string>();
        private readonly Action<string> _onLine;
        private readonly Action<MessageHud.MessageType, string> _onMessage;
        private readonly Action<Chat.NpcText> _onSpeech;

        internal HostConsole(HostWorld world)
        {
            _world = world;
            _onLine = line => _output.Add(line);
            _onMessage = (type, text) => _output.Add("[" + type + "] " + text);
            _onSpeech = bubble => _output.Add("[Speech] " + NameOf(bubble.m_go) + ": " + bubble.m_text);
            HostLog.Written += _onLine;
            Terminal.LineAdded += _onLine;
            MessageHud.MessageShown += _onMessage;
            Chat.NpcTextAdded += _onSpeech;
        }

        public void Dispose()
        {
            HostLog.Written -= _onLine;
            Terminal.LineAdded -= _onLine;
            MessageHud.MessageShown -= _onMessage;
            Chat.NpcTextAdded -= _onSpeech;
        }

        // Runs one typed line and returns what the game printed or showed while it ran.
        internal List<string> Run(string line)
        {
            _output.Clear();
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return new List<string>();
            try
            {
                if (!RunHostCommand(words, line.Trim())) Console.instance.TryRunCommand(line);
                // Game time passes only when the host steps it: one frame after each typed line,
                // and more for commands such as wait, goto, key or click. In Valheim, frames run
                // on their own whether or not anything is typed.
                Frames.Step();
            }
            catch (Exception e)
            {
                _output.Add("Host command failed: " + e.Message);
            }
            return new List<string>(_output);
        }

        private bool RunHostCommand(string[] words, string line)
        {
            Player player = _world.Player;
            switch (words[0].ToLowerInvariant())
            {
                case "help":
                    _output.AddRange(Help.Split('\n'));
                    return true;
                case "spawn":
                case "place":
                    if (words.Length < 2) return Say("Usage: " + words[0] + " <prefab> [count]");
                    int count = words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1;
                    Vector3 forward = player.transform.forward;
                    Vector3 side = Vector3.Cross(Vector3.up, forward);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 point = player.transform.position + forward * 2f + side * (1.5f * (i - (count - 1) / 2f));
                        GameObject spawned = _world.Spawn(words[1], point, Quaternion.LookRotation(-forward));
                        if (spawned == null) return Say("Unknown prefab '" + words[1] + "'.");
                        if (words[0] == "place")
                        {
                            // Build mode puts an item down as a piece (Player.PlacePiece calls ItemDrop.MakePiece).
                            if (spawned.GetComponent<ItemDrop>() == null) { Object.Destroy(spawned); return Say("'" + words[1] + "' is not an item."); }
                            spawned.GetComponent<ItemDrop>().MakePiece(true);
                        }
                        Say("Spawned " + words[1] + " at " + Describe(spawned.transform.position));
                    }
                    return true;
                case "give":
                    GameObject item = ObjectDB.instance.GetItemPrefab(words.Length > 1 ? words[1] : "");
                    if (item == null) return Say("Unknown item '" + (words.Length > 1 ? words[1] : "") + "'.");
                    int amount = words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1;
                    return Say(player.GetInventory().AddItem(item, amount) ? "Gave " + amount + " " + words[1] + "." : "No room in the inventory.");
                case "goto":
                    if (words.Length < 3) return Say("Usage: goto <x> <z>");
                    Vector3 target = new Vector3(Number(words[1]), 0f, Number(words[2]));
                    ZoneSystem.instance.FindFloor(target + Vector3.up * 50f, out target.y);
                    player.transform.position = target;
                    player.GetComponent<ZNetView>().GetZDO().SetPosition(target);
                    Frames.Run(0.3f);
                    return Say("You are at " + Describe(player.transform.position));
                case "pos":
                    return Say("You are at " + Describe(player.transform.position) + ", facing " + Describe(player.transform.forward));
                case "look":
                case "use":
                case "altuse":
                    if (words.Length > 1 && !Look(line.Substring(words[0].Length).Trim())) return Say("Nothing called '" + line.Substring(words[0].Length).Trim() + "' is nearby.");
                    if (words[0].ToLowerInvariant() == "look") return Say("Looking at " + HoverText());
                    Interactable interactable = LookedAt()?.GetComponentInParent<Interactable>();
                    if (interactable == null) return Say("Nothing to use there.");
                    interactable.Interact(player, false, words[0].ToLowerInvariant() == "altuse");
                    return true;
                case "key":
                    if (words.Length < 2 || !TryKey(words[1], out KeyCode key)) return Say("Usage: key <key>, e.g. key 1, key Escape, key E");
                    GuiRecorder.PressKey(key);
                    Frames.Step();
                    return true;
                case "click":
                    if (!GuiRecorder.Click(line.Substring(words[0].Length).Trim())) return Say("No button '" + line.Substring(words[0].Length).Trim() + "' on the screen.");
                    Frames.Step();
                    return true;
                case "type":
                    if (words.Length < 2 || !GuiRecorder.Type(int.Parse(words[1], CultureInfo.InvariantCulture), line.Substring(line.IndexOf(words[1], words[0].Length, StringComparison.Ordinal) + words[1].Length).Trim()))
                        return Say("No such text field on the screen.");
                    Frames.Step();
                    return true;
                case "wait":
                    Frames.Run(words.Length > 1 ? Number(words[1]) : 1f);
                    return true;
                case "tod":
                    if (words.Length < 2 || !TimeSpan.TryParseExact(words[1], "h\\:mm", CultureInfo.InvariantCulture, out TimeSpan time)) return Say("Usage: tod <HH:mm>");
                    double day = EnvMan.instance.m_dayLengthSec;
                    double now = ZNet.instance.GetTimeSeconds();
                    double wanted = Math.Floor(now / day) * day + time.TotalDays * day;
                    ZNet.instance.SetNetTime(wanted < now ? wanted + day : wanted);
                    Frames.Step();
                    return Say("Day " + EnvMan.instance.GetDay() + ", " + words[1] + ".");
                case "env":
                    if (words.Length < 2) return Say("Usage: env <name>");
                    EnvMan.instance.SetForceEnvironment(words[1], words[1].IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0 || words[1].IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0);
                    return Say("Weather: " + words[1]);
                case "wind":
                    if (words.Length < 3) return Say("Usage: wind <angle> <intensity>");
                    // The angle is checked for presence but not passed on, so only the intensity
                    // changes. Valheim's wind dev command sets the wind direction from the angle
                    // as well.
                    EnvMan.instance.SetDebugWind(Number(words[2]));
                    return Say("Wind: " + EnvMan.instance.GetWindIntensity().ToString("F2", CultureInfo.InvariantCulture));
                case "resetenv":
                    EnvMan.instance.SetForceEnvironment("Clear", false);
                    return Say("Weather: Clear");
                case "event":
                    RandEventSystem.instance.SetRandomEventByName(words.Length > 1 ? words[1] : "army_eikthyr", player.transform.position);
                    return Say("Raid started here.");
                case "setkey":
                    if (words.Length < 2) return Say("Usage: setkey <key>");
                    ZoneSystem.instance.SetGlobalKey(words[1]);
                    return Say("Global key '" + words[1] + "' set.");
                case "stopevent":
                    RandEventSystem.instance.ResetRandomEvent();
                    return Say("Raid stopped.");
                case "save":
                    _world.Save(words.Length > 1 ? words[1] : null);
                    return Say("World saved" + (words.Length > 1 ? " (copy '" + words[1] + "')." : "."));
                case "load":
                    _world.Reload(words.Length > 1 ? words[1] : null);
                    return Say("World reloaded" + (words.Length > 1 ? " from '" + words[1] + "'." : "."));
                case "screen":
                    Screen();
                    return true;
                case "inventory":
                    Inventory();
                    return true;
                case "damage":
                    Character victim = LookedAt()?.GetComponentInParent<Character>();
                    if (victim == null) return Say("Nothing to hit there.");
                    float health = victim.GetHealth();
                    victim.Damage(new HitData { m_damage = words.Length > 1 ? Number(words[1]) : 10f });
                    return Say("Hit " + NameOf(victim.gameObject) + ": health " + health.ToString("F1", CultureInfo.InvariantCulture) + " -> " + victim.GetHealth().ToString("F1", CultureInfo.InvariantCulture));
                case "enemy":
                    Character first = words.Length > 1 ? Find(words[1])?.GetComponent<Character>() : null;
                    Character second = words.Length > 2 ? Find(words[2])?.GetComponent<Character>() : player;
                    if (first == null || second == null) return Say("Usage: enemy <name|prefab> [name|prefab], both characters nearby");
                    return Say(NameOf(first.gameObject) + " and " + (second == player ? "you" : NameOf(second.gameObject)) + (BaseAI.IsEnemy(first, second) ? " are enemies." : " are not enemies."));
                case "skill":
                    if (words.Length < 2 || !Enum.TryParse(words[1], true, out Skills.SkillType skillType)) return Say("Usage: skill <skill> [times]");
                    Skills skills = player.GetComponent<Skills>();
                    for (int i = words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1; i > 0; i--) skills.RaiseSkill(skillType);
                    Skills.Skill skill = skills.GetSkill(skillType);
                    return Say(skillType + ": level " + skill.m_level.ToString("F0", CultureInfo.InvariantCulture) + ", progress " + skill.m_accumulator.ToString("F2", CultureInfo.InvariantCulture));
                case "input":
                    if (words.Length < 2 || !TryKey(words[1], out KeyCode pressed)) return Say("Usage: input <key>");
                    GuiRecorder.PressKey(pressed);
                    Frames.Step();
                    return Say("Read on that frame: key " + pressed + " " + (ZInput.GetKey(pressed) ? "down" : "up") + ", player takes input " + player.ReadsInput() +
                               ", controller takes input " + player.GetComponent<PlayerController>().ReadsInput() + ", game menu open " + Menu.IsVisible() + ", cursor " + (ZCursor.LockState == CursorLockMode.Locked ? "locked" : "free"));
                case "music":
                    foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
                        if (source.isPlaying)
                            Say("[Music] " + (source == MusicMan.instance.MusicSource ? "the game's own music" : "'" + source.clip.name + "'") + " at volume " + source.volume.ToString("F2", CultureInfo.InvariantCulture));
                    return true;
                case "language":
                    if (words.Length > 1) Localization.instance.SetupLanguage(words[1]);
                    return Say("Language: " + Localization.instance.GetSelectedLanguage());
                default:
                    return false;
            }
        }

        private bool Say(string text)
        {
            _output.Add(text);
            return true;
        }

        private void Screen()
        {
            foreach (string line in GuiRecorder.Lines) _output.Add("[GUI] " + line);
            if (MessageHud.instance.m_centerMessage != null && Time.time - MessageHud.instance.m_centerTime < 4f)
                _output.Add("[Center] " + MessageHud.instance.m_centerMessage);
            foreach (string line in MessageHud.instance.m_topLeftMessages) _output.Add("[TopLeft] " + line);
            foreach (Chat.NpcText bubble in Chat.instance.GetNpcTexts(_world.Player.transform.position))
                _output.Add("[Speech] " + NameOf(bubble.m_go) + ": " + bubble.m_text);
            if (InventoryGui.instance.CurrentContainer != null)
                foreach (ItemDrop.ItemData data in InventoryGui.instance.CurrentContainer.GetInventory().GetAllItems())
                    _output.Add("[Container] " + data.m_dropPrefab?.name + " x" + data.m_stack);
            Inventory();
            _output.Add("[Hover] " + HoverText());
        }

        // The player's items by their shown names (and which are equipped), and the status effects with their time left.
        private void Inventory()
        {
            Player player = _world.Player;
            foreach (ItemDrop.ItemData data in player.GetInventory().GetAllItems())
                _output.Add("[Item] " + Localization.instance.Localize(data.m_shared.m_name) + " x" + data.m_stack + (player.IsItemEquiped(data) ? " (equipped)" : ""));
            foreach (StatusEffect effect in player.GetSEMan().m_statusEffects)
                _output.Add("[Effect] " + Localization.instance.Localize(effect.m_name) + (effect.m_ttl > 0f ? ", " + Mathf.CeilToInt(effect.m_ttl - effect.m_time) + " s left" : ""));
        }

        // Faces the target: a resident by its hover name, else the nearest object made from that prefab.
        private bool Look(string target)
        {
            Player player = _world.Player;
            Transform best = Find(target);
            if (best == null) return false;
            Collider collider = best.GetComponentInChildren<Collider>();
            Vector3 aim = collider != null ? collider.bounds.center : best.position + Vector3.up;
            Vector3 flat = aim - player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f) player.transform.rotation = Quaternion.LookRotation(flat);
            GameCamera.instance.LookAt(aim);
            return true;
        }

        // The nearest object with that hover name (a resident by its name), else made from that prefab.
        private Transform Find(string target)
        {
            Player player = _world.Player;
            Transform best = null;
            float nearest = float.MaxValue;
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view.gameObject == player.gameObject) continue;
                Hoverable hover = view.GetComponent<Hoverable>();
                bool named = hover != null && string.Equals(Localization.instance.Localize(hover.GetHoverName()), target, StringComparison.OrdinalIgnoreCase);
                if (!named && !string.Equals(Utils.GetPrefabName(view.gameObject), target, StringComparison.OrdinalIgnoreCase)) continue;
                float distance = Vector3.Distance(view.transform.position, player.transform.position);
                if (distance < nearest) { nearest = distance; best = view.transform; }
            }
            return best;
        }

        private GameObject LookedAt() => _world.Player.GetHoverObject();

        private string HoverText()
        {
            GameObject go = LookedAt();
            if (go == null) return "nothing";
            Hoverable hover = go.GetComponentInParent<Hoverable>();
            return Utils.GetPrefabName(go.transform.root.gameObject) + (hover == null ? "" : " - " + Plain(hover.GetHoverText()));
        }

        // Shown text as the screen reads: localized, without rich-text tags.
        private static string Plain(string text) => Regex.Replace(Localization.instance.Localize(text), "<[^>]*>", "").Replace("\n", " / ");

        private static string NameOf(GameObject go)
        {
            if (go == null) return "?";
            Hoverable hover = go.GetComponent<Hoverable>();
            return hover != null ? Localization.instance.Localize(hover.GetHoverName()) : Utils.GetPrefabName(go);
        }

        private static bool TryKey(string name, out KeyCode key)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return Enum.TryParse(name, true, out key);
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static string Describe(Vector3 v) => v.x.ToString("F1", CultureInfo.InvariantCulture) + ", " + v.y.ToString("F1", CultureInfo.InvariantCulture) + ", " + v.z.ToString("F1", CultureInfo.InvariantCulture);
    }
}
