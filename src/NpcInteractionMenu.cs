/*
 * Shows a radial action wheel for one nearby NPC and turns the player's choice into a request to
 * the matching protocol class. Open stores the NPC. Tick reads gamepad input and closes the wheel
 * when the player dies, teleports, moves more than 6 units away or another game window appears.
 * Draw paints the wheel and reads keyboard and mouse events from Event.current. Both paths fill
 * the shared Actions array through PopulateActions and end in Select, which either switches to a
 * material sub-page or closes the wheel and sends the request. The Harmony patches suppress player
 * input, hotbar use, mouse capture and the game menu while NpcModalInput reports gameplay as
 * blocked.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcInteractionMenu
    {
        /// <summary>
        /// Action codes for the slots now on the wheel, refilled by PopulateActions before every
        /// read: 0 talk, 5 mood, 1 profession interaction, 3 stock improvement, 4 seat change, 2
        /// wardrobe, 10 plus an index for a commission material, and 99 for the next material page.
        /// </summary>
        private static readonly int[] Actions = new int[5];
        private static readonly string[] CommissionMetals = { "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew" };
        private static RoleplayNpc _npc;
        private static Texture2D[] _sectors;
        private static Texture2D _hub;
        private static GUIStyle _label, _detail, _title, _hint;
        /// <summary>
        /// While true, the wheel shows commission materials instead of the main actions.
        /// </summary>
        private static bool _choosingMaterial;
        /// <summary>
        /// Stays false until a key or mouse button is released on the material page, so the press
        /// that opened the page cannot also pick a material.
        /// </summary>
        private static bool _materialInputReady;
        /// <summary>
        /// _controllerReady is false until every listed use and gamepad button is released.
        /// _controllerSelection means the highlighted slot comes from _controllerIndex rather than
        /// the mouse.
        /// </summary>
        private static bool _controllerReady, _controllerSelection;
        /// <summary>
        /// _materialPage counts pages of four materials and is used only when a list has more than
        /// five entries.
        /// </summary>
        private static int _controllerIndex, _materialPage;
        internal static bool BlocksGameplay { get { return NpcModalInput.BlocksGameplay; } }
        internal static bool IsOpen { get { return _npc != null; } }

        /// <summary>
        /// Does nothing unless the player is alive, not teleporting, and within 6 units of an NPC
        /// with a valid network view, with no console, menu, inventory, store or profession fade
        /// showing. A successful open resets the sub-page, paging and controller state, and starts
        /// in controller mode if a gamepad is active.
        /// </summary>
        internal static void Open(RoleplayNpc npc)
        {
            var player = Player.m_localPlayer;
            if (npc == null || player == null || BlocksGameplay || player.IsDead() || player.IsTeleporting() ||
                npc.View == null || !npc.View.IsValid() || Vector3.Distance(player.transform.position, npc.transform.position) > 6f ||
                Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() ||
                NpcProfessionClientEffects.IsFading) return;
            _npc = npc;
            NpcModalInput.Opened();
            _choosingMaterial = false;
            _controllerReady = false;
            _controllerSelection = ZInput.IsGamepadActive();
            _controllerIndex = 0;
            _materialPage = 0;
        }

        internal static void Tick()
        {
            // The scope from ReadOwnInput is disposed when TickOwnInput returns or throws.
            using (NpcModalInput.ReadOwnInput()) TickOwnInput();
        }

        private static void TickOwnInput()
        {
            // With no local player, the NPC reference is dropped directly, without going through
            // Close and NpcModalInput.Closed.
            if (Player.m_localPlayer == null)
            {
                _npc = null;
                return;
            }
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // The same conditions as Open, checked again on every tick; any failure closes the
            // wheel.
            if (player == null || player.IsDead() || player.IsTeleporting() || _npc.View == null || !_npc.View.IsValid() ||
                Vector3.Distance(player.transform.position, _npc.transform.position) > 6f || InventoryGui.IsVisible() ||
                StoreGui.IsVisible() || Console.IsVisible() || Menu.IsVisible() || NpcProfessionClientEffects.IsFading) { Close(); return; }
            // Input is ignored until every listed button is up, so a held Use press from opening
            // the wheel, or an A press that changed page, is not read again as a choice.
            if (!_controllerReady)
            {
                _controllerReady = !ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse") &&
                    !ZInput.GetButton("JoyButtonA") && !ZInput.GetButton("JoyButtonB") && !ZInput.GetButton("JoyStart");
                return;
            }
            // B or Start steps back from the material page to the main wheel, resetting the index
            // and waiting again for released buttons. On the main wheel it closes.
            if (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyStart"))
            {
                if (_choosingMaterial)
                {
                    _choosingMaterial = false;
                    _controllerIndex = 0;
                    _controllerReady = false;
                }
                else
                    Close();
                return;
            }
            int count = PopulateActions();
            int direction = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyLStickDown") ? 1 :
                ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyLStickUp") ? -1 :
                0;
            // Wraps in both directions: with four slots, index 0 and direction -1 give (0 - 1 + 4)
            // % 4 = 3.
            if (direction != 0) { _controllerIndex = (_controllerIndex + direction + count) % count; _controllerSelection = true; }
            if (ZInput.GetButtonDown("JoyButtonA"))
            {
                // After mouse use, the first A press only switches to controller mode so the
                // highlight shows. A second press selects.
                if (!_controllerSelection) { _controllerSelection = true; return; }
                Select(Actions[Mathf.Clamp(_controllerIndex, 0, count - 1)]);
            }
        }

        internal static void Draw()
        {
            if (!IsOpen) return;
            // ConsumeGuiEvent runs even if drawing throws.
            try { DrawOwnInput(); }
            finally { NpcModalInput.ConsumeGuiEvent(); }
        }

        private static void DrawOwnInput()
        {
            if (!IsOpen) return;
            // Any key or mouse release marks the material page as ready for a choice.
            if (_choosingMaterial && (Event.current.type == EventType.KeyUp || Event.current.type == EventType.MouseUp))
                _materialInputReady = true;
            // Escape backs out of the material page or closes the main wheel. The event is used so
            // no other GUI code reacts to it.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                if (_choosingMaterial) _choosingMaterial = false;
                else Close();
                Event.current.Use();
                return;
            }
            int count = PopulateActions();
            // DrawWheel also reports the hovered slot (or -1) and the cursor's distance from the
            // centre, in units of the wheel's outer radius.
            DrawWheel(count, out int hovered, out float radius);
            if (Event.current.type == EventType.KeyDown)
            {
                // Alpha1 maps to 0 and Alpha5 to 4. Keys past the current slot count are ignored.
                int key = Event.current.keyCode - KeyCode.Alpha1;
                if (key >= 0 && key < count)
                {
                    Event.current.Use();
                    if (!_choosingMaterial || _materialInputReady) Select(Actions[key]);
                    return;
                }
            }
            else if (Event.current.type == EventType.MouseDown)
            {
                // A right click, or a click inside the hub (below 0.38) or outside the ring (above
                // 1), acts like Escape.
                if (Event.current.button == 1 || radius < 0.38f || radius > 1f)
                {
                    if (_choosingMaterial) _choosingMaterial = false;
                    else Close();
                    Event.current.Use();
                    return;
                }
                if (Event.current.button == 0 && hovered >= 0)
                {
                    Event.current.Use();
                    if (!_choosingMaterial || _materialInputReady) Select(Actions[hovered]);
                }
            }
        }

        private static int PopulateActions()
        {
            int count = 0;
            if (_choosingMaterial)
            {
                var materials = CommissionMaterials(_npc);
                // Lists longer than five are paged four at a time, with a fifth slot (99) for the
                // next page. Shorter lists fill up to five slots. With nine baits, page 0 shows
                // indices 0–3, page 1 shows 4–7, and page 2 shows 8 plus the paging slot.
                int start = materials.Length > 5 ? _materialPage * 4 : 0;
                for (int i = start; i < materials.Length && count < (materials.Length > 5 ? 4 : 5); i++) Actions[count++] = 10 + i;
                if (materials.Length > 5) Actions[count++] = 99;
            }
            else
            {
                // Talk and mood appear on every main wheel. The other slots depend on profession
                // and admin access.
                Actions[count++] = 0;
                Actions[count++] = 5;
                if (_npc.Profession != NpcProfession.None) Actions[count++] = 1;
                if (NpcProfessionUtility.IsMerchant(_npc.Profession)) Actions[count++] = 3;
                if (_npc.Profession == NpcProfession.Patron) Actions[count++] = 4;
                if (NpcAdminAccess.CanManage) Actions[count++] = 2;
            }
            return count;
        }

        /// <summary>
        /// Fishermen commission bait from the fishing catalog. Every other profession uses the
        /// metal list.
        /// </summary>
        private static string[] CommissionMaterials(RoleplayNpc npc) =>
            npc != null && npc.Profession == NpcProfession.Fisherman ? NpcFishingCatalog.Baits : CommissionMetals;

        /// <summary>
        /// Builds a slot's short label from its action code. Codes not matched earlier, including
        /// 1, fall through to the profession's interaction label at the end.
        /// </summary>
        private static string ShortLabel(int action)
        {
            if (action == 99) return NpcDialogue.Localize("More bait");
            string[] materials = CommissionMaterials(_npc);
            if (action >= 10 && action < 10 + materials.Length)
            {
                string selected = materials[action - 10];
                // Bait entries are prefab names. They show as the item's localized name when the
                // prefab and localization are available, otherwise as the raw name.
                if (_npc.Profession == NpcProfession.Fisherman)
                {
                    var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(selected);
                    var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                    return item == null || Localization.instance == null ? selected : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                }
                // Two metal prefab names are given readable labels before localization.
                return NpcDialogue.Localize(selected == "BlackMetal" ? "Black metal" : selected == "FlametalNew" ? "Flametal" : selected);
            }
            if (action == 5) return NpcDialogue.Localize("How are you feeling?");
            if (action == 0) return NpcDialogue.Localize("Talk");
            if (action == 2) return NpcDialogue.Localize("Wardrobe");
            if (action == 3)
                return NpcDialogue.Localize(_npc.Profession == NpcProfession.Fisherman ? "Give bait" : _npc.Profession == NpcProfession.Blacksmith ? "Order weapon" : _npc.Profession == NpcProfession.Tavernkeeper ? "Improve menu" : "Improve stock");
            if (action == 4) return NpcDialogue.Localize("Change seat");
            if (_npc.Profession == NpcProfession.Skald)
                return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian" ? "Выступление" : "Perform";
            return NpcDialogue.Localize(_npc.Profession == NpcProfession.Harlot ? "Company" : _npc.Profession == NpcProfession.Patron ? "Gamble" : "Trade");
        }

        private static Sprite GetIcon(int action)
        {
            string[] materials = CommissionMaterials(_npc);
            // Maps each action to a prefab whose icon stands for it. Material slots use the
            // material's own prefab.
            string itemName = action >= 10 && action < 10 + materials.Length ? materials[action - 10] : action == 4 ? "piece_chair" : action == 5 ? "Raspberry" : action == 3 ? (_npc.Profession == NpcProfession.Blacksmith ? "Bronze" : "Coins") : action == 2 ? "ArmorRagsChest" : action == 0 ? "Tankard" : _npc.Profession == NpcProfession.Harlot ? "bed" : "Coins";
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null) return null;
            var drop = prefab.GetComponent<ItemDrop>();
            // Item icons take priority. Prefabs without one fall back to a Piece icon, and
            // anything else draws no icon.
            if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0) return drop.m_itemData.m_shared.m_icons[0];
            var piece = prefab.GetComponent<Piece>();
            return piece == null ? null : piece.m_icon;
        }

        /// <summary>
        /// Styles are created once. Sector textures are rebuilt only when the slot count changes,
        /// so redraws of a wheel the same size reuse them.
        /// </summary>
        private static void EnsureWheel(int count)
        {
            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, richText = false, wordWrap = true };
                _label.normal.textColor = new Color(1f, 0.91f, 0.7f);
                _detail = new GUIStyle(_label) { fontSize = 20 };
            }
            if (_sectors != null && _sectors.Length == count) return;
            DestroyTextures();
            _sectors = new Texture2D[count];
            for (int i = 0; i < count; i++) _sectors[i] = MakeSector(i, count, false);
            _hub = MakeSector(0, 1, true);
        }

        /// <summary>
        /// Rasterises one ring sector, or the hub disk, into a mipmapped texture. It evaluates
        /// SectorDistance at each pixel centre, mapped into the range -1 to 1.
        /// </summary>
        private static Texture2D MakeSector(int index, int count, bool hub)
        {
            const int size = 512;
            int textureSize = hub ? 256 : size;
            var pixels = new Color[textureSize * textureSize];
            // One pixel's width in that space: 2/512 for sectors and 2/256 for the hub.
            float step = 2f / textureSize;
            var gold = new Color(0.9f, 0.75f, 0.43f, 1f);
            var dark = new Color(0.13f, 0.115f, 0.095f, 0.97f);
            for (int y = 0; y < textureSize; y++) for (int x = 0; x < textureSize; x++)
            {
                float px = (x + 0.5f) * step - 1f, py = (y + 0.5f) * step - 1f;
                float distance = SectorDistance(px, py, index, count, hub);
                // Pixels within 0.008 of the edge (about two pixels at 512) stay gold and blend to
                // the dark fill over the next pixel, which draws a gold rim.
                Color color = Color.Lerp(gold, dark, Mathf.SmoothStep(0f, 1f, (distance - 0.008f) / step));
                // Alpha is 0.5 exactly on the edge and reaches 0 half a pixel outside it, which
                // smooths the outline.
                color.a *= Mathf.Clamp01(0.5f + distance / step);
                pixels[y * textureSize + x] = color;
            }
            var texture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            texture.SetPixels(pixels);
            // Uploads the pixels and mipmaps and marks the texture no longer readable from script.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Textures are Unity objects, so they are destroyed explicitly. Both fields are nulled so
        /// EnsureWheel rebuilds them on next use.
        /// </summary>
        private static void DestroyTextures()
        {
            if (_sectors != null) foreach (var texture in _sectors) UnityEngine.Object.Destroy(texture);
            if (_hub != null) UnityEngine.Object.Destroy(_hub);
            _sectors = null;
            _hub = null;
        }

        /// <summary>
        /// Resets the state and frees the textures. Unlike Close, it does not check IsOpen or call
        /// NpcModalInput.Closed.
        /// </summary>
        internal static void Cleanup()
        {
            _choosingMaterial = false;
            _npc = null;
            DestroyTextures();
        }

        private static void Close()
        {
            // The guard makes NpcModalInput.Closed run once per open.
            if (!IsOpen) return;
            _choosingMaterial = false;
            _npc = null;
            NpcModalInput.Closed();
        }

        private static void Select(int action)
        {
            // The NPC is copied before Close clears _npc, so the requests below still receive it.
            var npc = _npc;
            string[] materials = CommissionMaterials(npc);
            if (action == 99)
            {
                // Cycles through ceil(length / 4) pages and wraps: nine baits give (9 + 3) / 4 = 3
                // pages, so page 2 returns to 0. Input then waits for a release so the paging
                // press does not pick from the new page.
                _materialPage = (_materialPage + 1) % ((materials.Length + 3) / 4);
                _materialInputReady = false;
                _controllerReady = false;
                _controllerIndex = 0;
                return;
            }
            // Blacksmiths and fishermen first choose a material on a sub-page. Other merchants
            // send a plain stock request below.
            if (action == 3 && npc != null && (npc.Profession == NpcProfession.Blacksmith || npc.Profession == NpcProfession.Fisherman)) { _choosingMaterial = true; _materialInputReady = false; _controllerReady = false; _controllerIndex = 0; return; }
            // Every other choice closes the wheel before its request is sent.
            Close();
            if (action >= 10 && action < 10 + materials.Length) NpcStockRequestProtocol.Request(npc, materials[action - 10]);
            else if (action == 0) NpcProfessionProtocol.RequestTalk(npc);
            else if (action == 5) NpcProfessionProtocol.RequestMood(npc);
            else if (action == 1) NpcProfessionProtocol.RequestInteraction(npc);
            else if (action == 3) NpcStockRequestProtocol.Request(npc);
            else if (action == 4) NpcProfessionProtocol.RequestSeatChange(npc);
            else NpcWardrobeRpc.RequestOpen(npc);
        }

        /// <summary>
        /// The question shown for the improvement slot, chosen by profession. ImprovementTerms
        /// supplies the cost and odds shown with it.
        /// </summary>
        private static string ImprovementDescription(NpcProfession profession) =>
            profession == NpcProfession.Fisherman ? "Will you try this bait on your next outing?" :
            profession == NpcProfession.Blacksmith ? "Will you try forging a weapon from these bars?" :
            profession == NpcProfession.Tavernkeeper ? "Could you find better fare for tomorrow?" :
            "Could you find finer goods for tomorrow?";

        private static string ImprovementTerms(NpcProfession profession) =>
            profession == NpcProfession.Fisherman ? "Choose 20 bait. 60–90% chance on the next safe fishing day; good mood helps. Fish sold separately." :
            profession == NpcProfession.Blacksmith ? "Choose 20 matching bars. 40–90% chance for tomorrow; good mood helps. Weapon sold separately." :
            profession == NpcProfession.Tavernkeeper ? "100 coins; good mood helps find the best available fare. Food sold separately." :
            "100 coins; good mood helps find the best available goods. Goods sold separately.";

        /// <summary>
        /// Returns a value that is positive inside the shape and zero on its edge, in the -1 to 1
        /// texture space. The hub is a disk of radius 1. A sector is the ring between 0.38 and 1,
        /// cut to its angular slice; with one slot it is the whole ring.
        /// </summary>
        private static float SectorDistance(float x, float y, int index, int count, bool hub)
        {
            float radius = Mathf.Sqrt(x * x + y * y), outside = 1f - radius;
            if (hub) return outside;
            outside = Mathf.Min(outside, radius - 0.38f);
            if (count > 1)
            {
                // The angle is measured from +y toward +x, so sector 0 is centred at the top and
                // indices run clockwise, matching the icon positions in DrawWheel.
                float angle = Mathf.Atan2(x, y) * Mathf.Rad2Deg;
                float delta = Mathf.Abs(Mathf.DeltaAngle(angle, index * 360f / count));
                // Radius times the sine of the angular margin approximates the distance to the
                // nearest slice edge. Removing 2 degrees on each side leaves a gap, so with four
                // slots each slice spans 43 degrees either side of its centre.
                outside = Mathf.Min(outside, radius * Mathf.Sin((360f / count / 2 - 2f - delta) * Mathf.Deg2Rad));
            }
            return outside;
        }

        private static void DrawWheel(int count, out int hovered, out float radius)
        {
            EnsureWheel(count);
            if (_title == null)
            {
                _title = new GUIStyle(_label) { fontSize = 24, fontStyle = FontStyle.Bold };
                _hint = new GUIStyle(_label) { fontSize = 14 };
                _hint.normal.textColor = new Color(0.76f, 0.72f, 0.63f);
            }
            // Lays out a fixed 640 by 780 canvas, scaled to fit the screen up to 1.4 times and
            // centred. Every rectangle below is in canvas units.
            const float canvasWidth = 640f, canvasHeight = 780f;
            float scale = Mathf.Min(1.4f, Mathf.Min(Screen.width / canvasWidth, Screen.height / canvasHeight));
            var origin = new Vector2((Screen.width - canvasWidth * scale) * 0.5f, (Screen.height - canvasHeight * scale) * 0.5f);
            // Converts the mouse position into canvas units so hit testing matches the drawing.
            Vector2 local = (Event.current.mousePosition - origin) / scale;
            var center = new Vector2(320f, 328f);
            Vector2 delta = local - center;
            // The outer radius is 230 canvas units, so 1 is the ring's outer edge and 0.38 its
            // inner edge.
            radius = delta.magnitude / 230f;
            // The angle is 0 at the top and grows clockwise, and adding half a slice centres each
            // slot on its index. With four slots, a cursor straight to the right gives 90 + 45 =
            // 135, and 135 / 90 floors to slot 1.
            float angle = Mathf.Repeat(Mathf.Atan2(delta.x, -delta.y) * Mathf.Rad2Deg + 180f / count, 360f);
            hovered = radius >= 0.38f && radius <= 1f ? Mathf.FloorToInt(angle / (360f / count)) : -1;
            // Mouse movement or a click hands the highlight back to the mouse. Otherwise the
            // controller index wins.
            if (Event.current.type == EventType.MouseMove || Event.current.type == EventType.MouseDown) _controllerSelection = false;
            if (_controllerSelection) hovered = Mathf.Clamp(_controllerIndex, 0, count - 1);
            // The GUI matrix and colour are restored in the finally block, so later GUI code is
            // not drawn scaled or tinted.
            var previous = GUI.matrix;
            var previousColor = GUI.color;
            try
            {
                GUI.matrix = Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
                GUI.color = new Color(0.025f, 0.025f, 0.03f, 0.7f);
                // Given in canvas units, this rectangle still covers the whole screen with the
                // dimming overlay.
                GUI.DrawTexture(new Rect(-origin.x / scale, -origin.y / scale, Screen.width / scale, Screen.height / scale), Texture2D.whiteTexture);
                GUI.color = Color.white;
                FitLabel(new Rect(40f, 24f, 560f, 58f), _npc.DisplayName, _title, 24, 18);
                var rect = new Rect(center.x - 230f, center.y - 230f, 460f, 460f);
                for (int i = 0; i < count; i++)
                {
                    GUI.color = hovered == i ? new Color(1f, 0.86f, 0.59f) : new Color(0.78f, 0.74f, 0.65f);
                    GUI.DrawTexture(rect, _sectors[i]);
                    GUI.color = Color.white;
                    float a = i * Mathf.PI * 2f / count;
                    // Icons sit 0.34 of the 460-unit diameter, about 156 units, from the centre,
                    // on the same clockwise-from-top angles as the sectors.
                    var icon = center + new Vector2(Mathf.Sin(a), -Mathf.Cos(a)) * 460f * 0.34f;
                    Sprite sprite = GetIcon(Actions[i]);
                    if (sprite != null)
                    {
                        var tex = sprite.textureRect;
                        // The UVs select the sprite's region inside its possibly shared texture.
                        var uv = new Rect(tex.x / sprite.texture.width, tex.y / sprite.texture.height, tex.width / sprite.texture.width, tex.height / sprite.texture.height);
                        float aspect = tex.width / Mathf.Max(1f, tex.height);
                        // Icons fit a 34-unit box and keep their aspect ratio. A 64 by 32 sprite
                        // has aspect 2, so it draws 34 by 17 and is shifted down 8.5 to stay
                        // centred.
                        float iconWidth = aspect >= 1f ? 34f : 34f * aspect;
                        float iconHeight = aspect >= 1f ? 34f / aspect : 34f;
                        GUI.DrawTextureWithTexCoords(new Rect(icon.x - iconWidth * 0.5f, icon.y - 38f + (34f - iconHeight) * 0.5f, iconWidth, iconHeight), sprite.texture, uv);
                    }
                    FitLabel(new Rect(icon.x - 52f, icon.y, 104f, 38f), string.Concat(i + 1, "  ", ShortLabel(Actions[i])), _label, 16, 12);
                }
                GUI.color = new Color(0.85f, 0.8f, 0.68f);
                GUI.DrawTexture(new Rect(center.x - 80f, center.y - 80f, 160f, 160f), _hub);
                GUI.color = Color.white;
                FitLabel(new Rect(center.x - 54f, center.y - 30f, 108f, 60f), NpcDialogue.Localize(_choosingMaterial ? "Back\nEsc" : "Leave\nEsc"), _label, 18, 14);
                GUI.color = new Color(0.08f, 0.07f, 0.06f, 0.97f);
                GUI.DrawTexture(new Rect(24f, 582f, 592f, 152f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                string name = hovered < 0 ? NpcDialogue.Localize("Choose an action") : ShortLabel(Actions[hovered]);
                FitLabel(new Rect(40f, 590f, 560f, 28f), name, _title, 20, 14);
                // On the material page the terms show whatever is hovered. On the main wheel the
                // text follows the hovered action and is empty when nothing is hovered.
                string detail = _choosingMaterial ? ImprovementTerms(_npc.Profession) : hovered < 0 ? "" :
                    Actions[hovered] == 1 ? _npc.Profession == NpcProfession.Harlot ? NpcHarlotPayment.PriceLine(_npc) : NpcProfessionUtility.InteractionText(_npc.Profession) :
                    Actions[hovered] == 2 ? "Edit clothing and equipment" :
                    Actions[hovered] == 5 ? "Ask about mood and what is bothering them" :
                    Actions[hovered] == 4 ? "Why don't you try another seat?" :
                    Actions[hovered] == 3 ? ImprovementDescription(_npc.Profession) : "I would like to talk";
                FitLabel(new Rect(40f, 622f, 560f, 48f), NpcDialogue.Localize(detail), _detail, 18, 14);
                // The improvement slot adds its terms as a third line.
                if (!_choosingMaterial && hovered >= 0 && Actions[hovered] == 3)
                    FitLabel(new Rect(40f, 674f, 560f, 48f), NpcDialogue.Localize(ImprovementTerms(_npc.Profession)), _detail, 16, 13);
                FitLabel(new Rect(24f, 741f, 592f, 28f), NpcDialogue.Localize(ZInput.IsGamepadActive() ? "Controller: D-pad/stick to choose, A confirm, B back" : "1-5 or click to choose. Esc / right click to go back."), _hint, 14, 11);
            }
            finally { GUI.matrix = previous; GUI.color = previousColor; }
        }

        /// <summary>
        /// Shrinks the font one step at a time, from preferred down to minimum, until the wrapped
        /// text fits the rectangle's height. If it still does not fit, it trims characters and
        /// appends an ellipsis.
        /// </summary>
        private static void FitLabel(Rect rect, string text, GUIStyle style, int preferred, int minimum)
        {
            // The styles are shared static fields, so the original size is restored afterwards.
            int previous = style.fontSize;
            try
            {
                style.fontSize = preferred;
                var content = new GUIContent(text ?? string.Empty);
                while (style.fontSize > minimum && style.CalcHeight(content, rect.width) > rect.height) style.fontSize--;
                string displayed = content.text;
                while (displayed.Length > 0 && style.CalcHeight(content, rect.width) > rect.height) { displayed = displayed.Substring(0, displayed.Length - 1); content.text = displayed + "…"; }
                // The group clips the label to the rectangle.
                GUI.BeginGroup(rect);
                GUI.Label(new Rect(0f, 0f, rect.width, rect.height), content, style);
                GUI.EndGroup();
            }
            finally { style.fontSize = previous; }
        }
    }

    /// <summary>
    /// While gameplay is blocked, the local player's TakeInput reports false. Other players are
    /// unaffected.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")] internal static class NpcMenuInputPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__instance == Player.m_localPlayer && NpcInteractionMenu.BlocksGameplay) __result = false;
        }
    }
    /// <summary>
    /// The same check, for the PlayerController attached to the local player.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput")] internal static class NpcWheelControllerInputPatch
    {
        private static void Postfix(PlayerController __instance, ref bool __result)
        {
            if (NpcInteractionMenu.BlocksGameplay && __instance.GetComponent<Player>() == Player.m_localPlayer) __result = false;
        }
    }
    /// <summary>
    /// Skips the original hotbar use for the local player while gameplay is blocked.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseHotbarItem")] internal static class NpcWheelHotbarPatch
    {
        private static bool Prefix(Player __instance) => __instance != Player.m_localPlayer || !NpcInteractionMenu.BlocksGameplay;
    }
    /// <summary>
    /// While gameplay is blocked, the camera's mouse capture is replaced by an unlocked, visible
    /// cursor so the wheel can be clicked.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")] internal static class NpcMenuCursorPatch
    {
        private static bool Prefix()
        {
            if (!NpcModalInput.BlocksGameplay) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }
    /// <summary>
    /// The game menu's Update is skipped entirely while gameplay is blocked. The wheel handles
    /// Escape itself in DrawOwnInput.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")] internal static class NpcMenuEscapePatch
    {
        private static bool Prefix() => !NpcInteractionMenu.BlocksGameplay;
    }
}
