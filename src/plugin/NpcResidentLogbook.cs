/*
 * Draws an in-game administrative journal with Unity's immediate-mode GUI and turns its buttons
 * and edited fields into text commands passed to NpcAdminProtocol.ExecuteFromLogbook. Open checks
 * the local player and admin rights. Tick then closes the journal on death, teleport, fading, lost
 * rights or Escape/B, and Draw renders the pages in each GUI pass. All state is static: the
 * selected resident id, the open page, per-page drafts and the reply text that Record appends to.
 * Each editor remembers which resident its draft was loaded for and reloads it when the selection
 * changes.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Administrative journal. Buttons run existing administrative commands.
    /// </summary>
    internal static class NpcResidentLogbook
    {
        /// <summary>
        /// True between a successful Open and the next Close. Record, Draw and the tick check do
        /// nothing while it is false.
        /// </summary>
        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// Reports the shared NpcModalInput flag rather than IsOpen. Open treats it as a reason to
        /// refuse opening.
        /// </summary>
        internal static bool BlocksGameplay { get { return NpcModalInput.BlocksGameplay; } }
        /// <summary>
        /// Picks the Russian string only when a localization instance exists and its selected
        /// language is exactly "Russian". Any other language, or no instance yet, gets the English
        /// string.
        /// </summary>
        internal static string Text(string en, string ru)
        {
            return Localization.instance != null &&
                   Localization.instance.GetSelectedLanguage() == "Russian"
                ? ru
                : en;
        }
        /// <summary>
        /// Appends a line to the action-result panel while the journal is open. Messages that
        /// arrive while it is closed are dropped.
        /// </summary>
        internal static void Record(string message)
        {
            if (!IsOpen) return;
            // Trim removes the leading newline left when _reply starts empty, so the first message
            // is not preceded by a blank line.
            _reply = (_reply + "\n" + message).Trim();
            // Keeps only the newest 12000 characters. For example, a 12050-character log loses its
            // first 50 characters, which may cut the oldest line partway through.
            if (_reply.Length > 12000)
                _reply = _reply.Substring(_reply.Length - 12000);
            // A message containing the text Calling ' closes the journal after it has been stored.
            // Null messages skip this check.
            if (message != null && message.Contains("Calling '")) Close();
        }

        /// <summary>
        /// Opens only for a living, non-teleporting local player while no fade is running and
        /// nothing else blocks gameplay. Each of these failures returns silently.
        /// </summary>
        internal static void Open()
        {
            if (BlocksGameplay || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                Player.m_localPlayer.IsTeleporting() ||
                NpcProfessionClientEffects.IsFading) return;
            // Players without management rights get a centre-screen notice instead. Its wording
            // differs while admin confirmation from the server is still pending.
            if (!NpcAdminAccess.CanManage)
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        NpcAdminAccess.AwaitingConfirmation
                            ? Text("Waiting for the server to confirm admin access. Try again in a moment.", "Ожидаем подтверждения прав администратора от сервера. Попробуй ещё раз через мгновение.")
                            : Text("Only server administrators can use this scroll.", "Этот свиток доступен только администраторам сервера."));
                return;
            }
            // Closes the interaction menu and hides the inventory before claiming modal input, so
            // they are not left open beneath the journal.
            NpcInteractionMenu.Cleanup();
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            NpcModalInput.Opened();
            // Each opening starts with no pending confirmation, an empty result log and every
            // editor marked as unloaded. The selected resident in _target and the chosen page are
            // kept from the last session.
            IsOpen = true;
            _confirm = "";
            _reply = "";
            _hoursTarget = null;
            _relationshipResident = null;
            _placesTarget = null;
            _residentEditorTarget = null;
        }

        internal static void Close()
        {
            // The guard keeps NpcModalInput.Closed from running when the journal was not open, for
            // example when Record triggers Close more than once.
            if (!IsOpen) return;
            IsOpen = false;
            _confirm = "";
            NpcModalInput.Closed();
        }

        /// <summary>
        /// Called each frame. TickOwnInput runs inside the disposable scope returned by
        /// NpcModalInput.ReadOwnInput, and the using block disposes that scope even if the check
        /// throws.
        /// </summary>
        internal static void Tick()
        {
            using (NpcModalInput.ReadOwnInput())
                TickOwnInput();
        }

        private static void TickOwnInput()
        {
            if (Player.m_localPlayer == null)
            {
                IsOpen = false;
                return;
            }
            if (!IsOpen) { return; }
            // The same player, fade and admin checks as Open, plus Escape or the gamepad B button,
            // close the journal through Close, which releases modal input.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() ||
                Player.m_localPlayer.IsTeleporting() || !NpcAdminAccess.CanManage ||
                NpcProfessionClientEffects.IsFading ||
                ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB"))
                Close();
        }

        /// <summary>
        /// Finds the selected resident by UniqueId in the current loaded snapshot and returns null
        /// when nothing matches. It is evaluated on every call rather than cached, so a resident
        /// that unloads drops out of the panel.
        /// </summary>
        private static RoleplayNpc Selected()
        {
            foreach (RoleplayNpc npc in RoleplayNpc.GetLoadedSnapshot())
                if (npc != null && npc.UniqueId == _target) return npc;
            return null;
        }

        /// <summary>
        /// Builds one command line: the command, then a space and the values if any, then " id:"
        /// and the selected UniqueId when targeted. For example, Run("rpnpc_goto", "kitchen") with
        /// resident abc sends "rpnpc_goto kitchen id:abc". Run("rpnpc_spawn", "male Erik", false)
        /// sends "rpnpc_spawn male Erik".
        /// </summary>
        private static void Run(string command, string values = "", bool targeted = true)
        {
            // Targeted commands need a loaded selection. Otherwise a hint is appended to the log
            // and nothing is sent.
            if (targeted && Selected() == null)
            {
                Record(Text("Select a loaded resident first.", "Сначала выбери загруженного жителя."));
                return;
            }
            // Clearing the log first means the result panel shows only what is recorded after this
            // command is issued.
            _reply = "";
            NpcAdminProtocol.ExecuteFromLogbook(command + (values.Length == 0 ? "" : " " + values) +
                (targeted ? " id:" + _target : ""));
        }

        /// <summary>
        /// Draws a localized button that sends a targeted command the moment it is clicked, within
        /// the same GUI pass.
        /// </summary>
        private static void Action(string en, string ru, string command, string values = "")
        {
            if (GUILayout.Button(Text(en, ru))) Run(command, values);
        }

        /// <summary>
        /// Runs in every GUI pass while open. It swaps in the journal skin and a uniform scale
        /// matrix for the duration of DrawPages.
        /// </summary>
        internal static void Draw()
        {
            if (!IsOpen) return;
            GUISkin original = GUI.skin;
            Matrix4x4 originalMatrix = GUI.matrix;
            // Scales the 940x760 layout down to fit the screen but never up. At 1280x720 the scale
            // is min(1, 1.28, 0.9) = 0.9, and at 1920x1080 it stays 1. The 1000x800 reference
            // leaves a margin around the panel.
            float uiScale = Mathf.Min(1f, Mathf.Min(Screen.width / 1000f,
                                                     Screen.height / 800f));
            try
            {
                GUI.skin = NpcJournalSkin.Get(original);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                                           Vector3.one * uiScale);
                DrawPages(uiScale);
            }
            finally
            {
                // Restoring in finally puts back the original skin and matrix even if a page
                // throws, so other GUI code is not drawn with the journal's skin or scale.
                GUI.skin = original;
                GUI.matrix = originalMatrix;
                // Consumes the current GUI event through NpcModalInput after drawing, on the
                // exception path as well.
                NpcModalInput.ConsumeGuiEvent();
            }
        }

        private static void DrawPages(float scale)
        {
            if (!IsOpen) return;
            // Fixed panel size in the scaled coordinate space.
            const float width = 940f, height = 760f;

            // Layout is in unscaled units, so dividing the screen size by the scale centres the
            // panel in those units. At 1280x720 with scale 0.9 the virtual screen is about
            // 1422x800, giving x ≈ 241 and y = 20.
            GUILayout.BeginArea(new Rect((Screen.width / scale - width) / 2f,
                                          (Screen.height / scale - height) / 2f,
                                          width, height), GUI.skin.window);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Text("THE SETTLEMENT CHRONICLE", "ЛЕТОПИСЬ ПОСЕЛЕНИЯ"), NpcJournalSkin.Title);
            if (GUILayout.Button(Text("Close", "Закрыть"), GUILayout.Width(100f))) Close();
            GUILayout.EndHorizontal();
            GUILayout.Label(Text("Names remembered. Hearths tended. A new life beyond the veil.", "Память об именах. Тепло очагов. Новая жизнь за завесой."));
            GUILayout.Space(12f);

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(220f));
            GUILayout.Label(Text("THE PEOPLE", "ЖИТЕЛИ"), NpcJournalSkin.Heading);
            // The resident list is rebuilt from the loaded snapshot each pass, and the selected
            // entry gets a bullet prefix.
            _listScroll = GUILayout.BeginScrollView(_listScroll);
            foreach (RoleplayNpc npc in RoleplayNpc.GetLoadedSnapshot())
            {
                if (npc == null) continue;
                if (GUILayout.Button((_target == npc.UniqueId ? "• " : "") + npc.DisplayName))
                {
                    // Choosing a resident drops any pending confirmation and the old result text.
                    // It also nulls each editor's target, so the Places, Schedule, Resident and
                    // Relations pages reload their drafts for the new resident on their next draw.
                    _target = npc.UniqueId;
                    _confirm = "";
                    _reply = "";
                    _hoursTarget = null;
                    _placesTarget = null;
                    _residentEditorTarget = null;
                    _relationshipResident = null;
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Label(Text("NEW RESIDENT", "НОВЫЙ ЖИТЕЛЬ"), NpcJournalSkin.Heading);
            GUILayout.Label(Text("Name", "Имя"));
            // Name input is limited to 60 characters. The draft survives selection changes and
            // closing the journal.
            _name = GUILayout.TextField(_name, 60);
            // The two-button grid maps index 0 to man and 1 to woman, and the result is stored
            // back as a bool.
            _female = GUILayout.SelectionGrid(_female ? 1 : 0,
                                              new[] { Text("Man", "Мужчина"), Text("Woman", "Женщина") },
                                              2) == 1;
            GUILayout.Label(Text("The charter remains yours. The summoned soul begins anew.", "Хартия останется у тебя. Призванная душа начнёт новую жизнь."));
            if (GUILayout.Button(Text("Create resident", "Создать жителя"), GUILayout.Height(42f)))
            {
                // Names are trimmed and must not be empty or contain line breaks, semicolons or
                // double quotes, because the name is pasted straight into the command text after
                // the sex word, e.g. "rpnpc_spawn female Sigrid". Spaces are allowed and passed
                // through unchanged.
                string name = _name.Trim();
                if (name.Length == 0 || name.IndexOfAny(new[] { '\n', '\r', ';', '"' }) >= 0)
                    Record(Text("Enter a name without control characters or command separators.", "Введи имя без переносов строк и разделителей команд."));
                else Run("rpnpc_spawn", (_female ? "female " : "male ") + name, false);
            }
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            // The right-hand pane is drawn only while the selected resident is loaded. Otherwise
            // it shows only the prompt.
            RoleplayNpc selected = Selected();
            if (selected == null)
            {
                GUILayout.Label(Text("Select a resident, or summon a new one.", "Выбери жителя или призови нового."));
            }
            else
            {
                RoleplayNpcAI ai = selected.GetComponent<RoleplayNpcAI>();
                GUILayout.Label(selected.DisplayName + " · " + JournalProfessionLabel(selected.Profession));
                // The AI state and locomotion line is shown only on the Tools page (index 3), and
                // only when the resident has a RoleplayNpcAI component.
                if (ai != null && _page == 3) GUILayout.Label(ai.StateName + " · " + ai.LocomotionMode);
                // Toolbar indices are 0 Places, 1 Schedule, 2 Resident, 3 Tools and 4 Relations.
                // The else branch below sends index 3, and any unexpected value, to the Tools
                // reports.
                _page = GUILayout.Toolbar(_page, new[] { Text("Places", "Места"), Text("Schedule", "Расписание"), Text("Resident", "Житель"), Text("Tools", "Инструменты"), Text("Relations", "Отношения") });
                _pageScroll = GUILayout.BeginScrollView(_pageScroll);
                if (_page == 0) DrawPlaces(selected);
                else if (_page == 1) DrawHours(selected);
                else if (_page == 4) DrawRelationships(selected);
                else if (_page == 2) DrawResidentSettings(selected);
                else
                {
                // The Tools page holds report commands and immediate movement commands, all
                // targeted at the selected resident.
                GUILayout.Label(Text("Reports — these do not move the resident", "Отчёты — не перемещают жителя"), NpcJournalSkin.Heading);
                Action("Activity and last failure", "Действие и последняя ошибка", "rpnpc_state");
                Action("Review routes and setup", "Проверить пути и настройки", "rpnpc_audit");
                Action("Workplace and stock", "Работа и запасы", "rpnpc_work");
                Action("Bed and route", "Кровать и путь", "rpnpc_bed");
                Action("Pending stock payment", "Незавершённый платёж", "rpnpc_stockpayment");
                GUILayout.Space(10f);
                GUILayout.Label(Text("Send resident — starts movement now", "Отправить жителя — движение начнётся сразу"), NpcJournalSkin.Heading);
                Action("Send home", "Отправить домой", "rpnpc_returnhome");
                // goto takes the place name as its value, e.g. "rpnpc_goto bath id:<resident>".
                Action("Send to kitchen", "Отправить к кухне", "rpnpc_goto", "kitchen");
                Action("Send to bath", "Отправить к купальне", "rpnpc_goto", "bath");
                }
                GUILayout.EndScrollView();
                // The confirmation strip is drawn outside the page scroll view so it stays
                // visible. _confirm is either "remove", set on the Resident page, or "bed", set on
                // Places.
                if (_confirm.Length > 0)
                {
                    GUILayout.Label(_confirm == "remove"
                        ? Text("Permanently delete this resident and wardrobe?", "Навсегда удалить этого жителя и гардероб?")
                        : Text("Assign the nearest bed to your current position? Existing claims will be checked by the server.", "Назначить кровать, ближайшую к твоей текущей позиции? Сервер проверит владельцев."));
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(_confirm == "remove" ? Text("Delete permanently", "Удалить навсегда") : Text("Assign nearest bed", "Назначить ближайшую кровать")))
                    {
                        // The pending choice is copied and cleared before Run, so the strip
                        // disappears even if Run refuses for lack of a loaded resident. Any value
                        // other than "remove" maps to the nearest-bed command.
                        string command = _confirm;
                        _confirm = "";
                        Run(command == "remove" ? "rpnpc_remove" : "rpnpc_setnearestbed", "", true);
                    }
                    if (GUILayout.Button(Text("Cancel", "Отмена"))) _confirm = "";
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            GUILayout.Label(Text("ACTION RESULT", "РЕЗУЛЬТАТ ДЕЙСТВИЯ"), NpcJournalSkin.Heading);
            // Fixed 95-unit result area. The hint text shows whenever the log is empty, for
            // example after Open or a selection change, until something is recorded.
            _replyScroll = GUILayout.BeginScrollView(_replyScroll, GUILayout.Height(95f));
            GUILayout.Label(string.IsNullOrEmpty(_reply)
                                ? Text("Edited fields apply after Save. Action buttons apply immediately; their result appears here.", "Изменения в полях применяются после «Сохранить». Кнопки действий срабатывают сразу; результат появится здесь.")
                                : _reply);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Schedule drafts as HH:mm text, indexed by row: 0 work, 1 social time, 2 rest.
        /// </summary>
        private static readonly string[] _hourStarts = new string[3];
        private static readonly string[] _hourEnds = new string[3];
        /// <summary>
        /// Which hour editor is open: -1 none, 0 work and rest, 1 social time.
        /// </summary>
        private static int _hoursEditor = -1;

        /// <summary>
        /// Fills the three drafts from the saved schedules, or formats fresh schedule objects when
        /// nothing is saved. It then marks the drafts as loaded for this resident and closes any
        /// open editor.
        /// </summary>
        private static void LoadHourDrafts(RoleplayNpc npc)
        {
            NpcSchedule resident = NpcSchedule.Read(npc) ?? new NpcSchedule();
            NpcSocialSchedule social = NpcSocialSchedule.Read(npc) ?? new NpcSocialSchedule();
            _hourStarts[0] = NpcSchedule.Format(resident.WorkStart);
            _hourEnds[0] = NpcSchedule.Format(resident.WorkEnd);
            _hourStarts[1] = NpcSchedule.Format(social.Start);
            _hourEnds[1] = NpcSchedule.Format(social.End);
            _hourStarts[2] = NpcSchedule.Format(resident.SleepStart);
            _hourEnds[2] = NpcSchedule.Format(resident.SleepEnd);
            _hoursTarget = npc.UniqueId;
            _hoursEditor = -1;
        }

        private static void DrawHours(RoleplayNpc npc)
        {
            // Drafts reload only when the resident changes. The saved schedules are read fresh
            // each pass for the summaries.
            if (_hoursTarget != npc.UniqueId) LoadHourDrafts(npc);
            // A null resident schedule means none is saved, and the summaries then describe
            // following daylight and profession.
            NpcSchedule resident = NpcSchedule.Read(npc);
            NpcSocialSchedule social = NpcSocialSchedule.Read(npc);

            // A negative current minute is shown as a dash.
            GUILayout.Label(Text("Now: ", "Сейчас: ") +
                            (NpcSchedule.CurrentMinute < 0 ? "—" : NpcSchedule.Format(NpcSchedule.CurrentMinute)),
                            NpcJournalSkin.Heading);
            GUILayout.Label(Text("Daily routine", "Распорядок дня"), NpcJournalSkin.Title);

            GUILayout.BeginVertical(GUI.skin.box);
            DrawHourSectionHeader(npc, 0, Text("Work & rest", "Работа и отдых"));
            GUILayout.Label(Text("Saved routine", "Сохранённый распорядок"));
            SummaryRow(Text("Work", "Работа"), resident == null
                ? Text("Follows daylight and profession", "По времени суток и профессии")
                : HourRange(resident.WorkStart, resident.WorkEnd));
            SummaryRow(Text("Rest", "Отдых"), resident == null
                ? Text("At night, with an assigned bed", "Ночью, если назначена кровать")
                : HourRange(resident.SleepStart, resident.SleepEnd));
            GUILayout.Label(Text("Sleep takes the first 5-8 hours of rest, capped by the rest window. The remaining time is for home routines.", "Сон занимает первые 5-8 часов отдыха, но не дольше периода отдыха. Оставшееся время — для домашних дел."));
            // The work-and-rest editor receives the saved schedule so it can offer the daylight
            // reset only when one exists.
            if (_hoursEditor == 0) DrawHourEditor(resident, false);
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            // Social time counts as on only when a social record exists, has an area and is
            // enabled.
            bool socialOn = social != null && social.HasArea && social.Enabled;
            GUILayout.BeginVertical(GUI.skin.box);
            // Without a social area there is no Edit button, so the social editor cannot be opened
            // until a place is set.
            if (social != null && social.HasArea) DrawHourSectionHeader(npc, 1, Text("Social time", "Общение"));
            else GUILayout.Label(Text("Social time", "Общение"), NpcJournalSkin.Heading);
            GUILayout.Label(Text("Saved: ", "Сохранено: ") + (socialOn ? HourRange(social.Start, social.End) : Text("Off", "Выключено")));
            // The social editor is passed whether social time is already on, which picks the Save
            // label and the turn-off button.
            if (_hoursEditor == 1) DrawHourEditor(resident, socialOn);
            if (social == null || !social.HasArea)
                GUILayout.Label(Text("Choose a social area in Places to add social time.", "Задай место общения во вкладке «Места», чтобы добавить часы общения."));
            GUILayout.EndVertical();
            GUILayout.Space(12f);

            if (!npc.HasWorkplace)
                GUILayout.Label(Text("No work area or performance place assigned yet.", "Рабочая область или место выступления ещё не назначены."));
            if (npc.AssignedBedId.IsNone())
                GUILayout.Label(Text("No bed: fixed rest hours mean quiet time at home.", "Нет кровати: заданные часы отдыха означают отдых дома."));
            GUILayout.Label(Text("Overlapping hours: rest first, then social time, then work. Other hours are free time at home.", "При пересечении часов: сначала отдых, затем общение, затем работа. Остальное время — дома."));
        }

        /// <summary>
        /// The Edit button appears only while no editor is open, so at most one section is edited
        /// at a time. Clicking it reloads drafts from the saved values, discarding earlier unsaved
        /// text.
        /// </summary>
        private static void DrawHourSectionHeader(RoleplayNpc npc, int editor, string title)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, NpcJournalSkin.Heading);
            GUILayout.FlexibleSpace();
            if (_hoursEditor < 0 && GUILayout.Button(Text("Edit", "Изменить"), GUILayout.Width(110f)))
            {
                LoadHourDrafts(npc);
                _hoursEditor = editor;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shared editor body for the section chosen by _hoursEditor. s is the saved work-and-rest
        /// schedule, or null if none is saved.
        /// </summary>
        private static void DrawHourEditor(NpcSchedule s, bool socialOn)
        {
            GUILayout.Space(6f);
            GUILayout.Label(Text("Editing · save below to change the routine", "Редактирование · сохрани ниже, чтобы изменить распорядок"), NpcJournalSkin.Heading);
            GUILayout.BeginHorizontal();
            GUILayout.Space(126f);
            GUILayout.Label(Text("From", "С"), GUILayout.Width(85f));
            GUILayout.Space(31f);
            GUILayout.Label(Text("Until", "До"), GUILayout.Width(85f));
            GUILayout.EndHorizontal();
            bool valid;
            if (_hoursEditor == 0)
            {
                // Both rows are drawn and validated before the results are combined, so each row
                // shows its own error hint. Combining them inline with && would skip drawing the
                // rest row.
                bool workValid = EditHour(0, Text("Work", "Работа"));
                bool sleepValid = EditHour(2, Text("Rest", "Отдых"));
                valid = workValid && sleepValid;
                int ws, we, ss, se;
                // The overlap warning is shown only when both windows parse. Each window's start
                // is tested against the other window with NpcSchedule.Contains, which catches
                // overlap whichever window begins first. It only warns, and saving stays allowed.
                if (valid &&
                    NpcSchedule.TryTime(_hourStarts[0], out ws) && NpcSchedule.TryTime(_hourEnds[0], out we) &&
                    NpcSchedule.TryTime(_hourStarts[2], out ss) && NpcSchedule.TryTime(_hourEnds[2], out se) &&
                    (NpcSchedule.Contains(ws, ss, se) || NpcSchedule.Contains(ss, ws, we)))
                    GUILayout.Label(Text("These hours overlap. Rest takes priority over work.", "Часы пересекаются. Отдых важнее работы."));
            }
            else valid = EditHour(1, Text("Social time", "Общение"));
            GUILayout.Label(Text("24-hour clock. End before start means the next morning.", "24-часовой формат. Конец раньше начала означает следующее утро."));

            GUILayout.BeginHorizontal();
            {
                bool enabled = GUI.enabled;
                // Save is disabled while any row is invalid. The previous GUI.enabled value is
                // restored right after, so later controls are unaffected.
                GUI.enabled = enabled && valid;
                if (GUILayout.Button((_hoursEditor == 1 && !socialOn
                        ? Text("Save and enable social time", "Сохранить и включить общение")
                        : Text("Save hours", "Сохранить часы"))))
                {
                    // Work and rest are sent together in the order work start, work end, rest
                    // start, rest end, e.g. "rpnpc_sethours 08:00 17:00 22:00 06:00
                    // id:<resident>". Social time sends its own two values.
                    if (_hoursEditor == 0)
                        Run("rpnpc_sethours",
                            _hourStarts[0] + " " + _hourEnds[0] + " " +
                            _hourStarts[2] + " " + _hourEnds[2]);
                    else Run("rpnpc_sethours_social", _hourStarts[1] + " " + _hourEnds[1]);
                    // Closing the editor and clearing keyboard focus release the text field that
                    // was being edited.
                    _hoursEditor = -1;
                    GUI.FocusControl(null);
                }
                GUI.enabled = enabled;
            }
            if (GUILayout.Button(Text("Cancel", "Отмена"), GUILayout.Width(110f)))
            {
                _hoursEditor = -1;
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            // The daylight reset appears only when a custom schedule is saved, and the social-off
            // button only while social time is on.
            if (_hoursEditor == 0 && s != null &&
                GUILayout.Button(Text("Follow daylight instead", "Следовать времени суток")))
            {
                Run("rpnpc_schedule", "default");
                _hoursEditor = -1;
            }
            if (_hoursEditor == 1 && socialOn &&
                GUILayout.Button(Text("Turn social time off", "Выключить часы общения")))
            {
                Run("rpnpc_social", "off");
                _hoursEditor = -1;
            }
        }

        /// <summary>
        /// Formats a saved window. An end value smaller than the start marks an overnight window,
        /// so rest from 22:00 to 06:00 is shown with a +1 day suffix.
        /// </summary>
        private static string HourRange(int start, int end)
        {
            return NpcSchedule.Format(start) + " — " + NpcSchedule.Format(end) +
                   (end < start ? Text(" (+1 day)", " (+1 день)") : "");
        }

        private static void SummaryRow(string title, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, NpcJournalSkin.Heading, GUILayout.Width(130f));
            GUILayout.Label(value, NpcJournalSkin.Heading);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one editable row and returns whether both fields parse with TryTime and differ.
        /// The fields allow at most five characters, enough for HH:mm. Equal times such as
        /// 09:00–09:00 are rejected, while an end before the start is accepted and labelled as
        /// ending the next day.
        /// </summary>
        private static bool EditHour(int row, string title)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(title, GUILayout.Width(120f));
            _hourStarts[row] = GUILayout.TextField(_hourStarts[row], 5, GUILayout.Width(85f));
            GUILayout.Label("—", GUILayout.Width(25f));
            _hourEnds[row] = GUILayout.TextField(_hourEnds[row], 5, GUILayout.Width(85f));
            GUILayout.EndHorizontal();
            int start = 0, end = 0;
            bool ok = NpcSchedule.TryTime(_hourStarts[row], out start) &&
                      NpcSchedule.TryTime(_hourEnds[row], out end) && start != end;
            if (!ok)
                GUILayout.Label(Text("Enter HH:mm with different start and end times.", "Введи ЧЧ:мм; начало и конец должны различаться."));
            else if (end < start)
                GUILayout.Label(title + Text(": ends the next day", ": заканчивается на следующий день"));
            return ok;
        }

        /// <summary>
        /// The card whose radius editor is open (-1 none, 0 home, 1 work, 2 social) and its text
        /// draft. Only one card can be edited at a time.
        /// </summary>
        private static int _radiusEditor = -1;
        private static string _radiusDraft = "";

        /// <summary>
        /// Parses a radius draft in invariant culture after trimming it and turning a comma into a
        /// dot, so "7,5" reads as 7.5. AllowDecimalPoint rejects signs, so "-3" fails. Home (area
        /// 0) must be 2–50 m and the other areas 5–100 m, inclusive, and non-finite results are
        /// rejected.
        /// </summary>
        private static bool TryRadiusDraft(string text, int area, out float radius)
        {
            float minimum = area == 0 ? 2f : 5f;
            float maximum = area == 0 ? 50f : 100f;
            return float.TryParse((text ?? "").Trim().Replace(',', '.'),
                                  NumberStyles.AllowDecimalPoint,
                                  CultureInfo.InvariantCulture,
                                  out radius) &&
                   NpcPersistence.IsFinite(radius) &&
                   radius >= minimum && radius <= maximum;
        }

        private static void DrawPlaces(RoleplayNpc npc)
        {
            // A new resident closes the radius editor, drops its draft and folds the household
            // preferences.
            if (_placesTarget != npc.UniqueId)
            {
                _placesTarget = npc.UniqueId;
                _radiusEditor = -1;
                _radiusDraft = "";
                _householdPreferences = false;
            }

            GUILayout.Label(Text("Saved places for ", "Сохранённые места: ") + npc.DisplayName, NpcJournalSkin.Heading);
            GUILayout.Label(Text("Stand at the desired center, then press Set center here. Radius changes the area around that center, not its position.", "Встань в нужном центре и нажми «Задать центр здесь». Радиус меняет размер области вокруг центра, а не его положение."));

            NpcSocialSchedule social = NpcSocialSchedule.Read(npc);
            // Home is always shown as assigned, and the work card's title depends on profession.
            // Without a social record the social card shows "not set" and a 20 m radius.
            DrawAreaCard(0, Text("Home", "Дом"), true, npc.HomePosition, npc.HomeRadius,
                         "rpnpc_sethome", "rpnpc_setradius_home");
            DrawAreaCard(1, npc.Profession == NpcProfession.Skald
                    ? Text("Performance place", "Место выступления")
                    : npc.Profession == NpcProfession.Trader || npc.Profession == NpcProfession.Tavernkeeper
                        ? Text("Workplace and work area", "Рабочее место и область работы")
                        : Text("Work area", "Область работы"),
                         npc.HasWorkplace, npc.WorkPosition, npc.WorkRadius,
                         "rpnpc_setwork", "rpnpc_setradius_work");
            DrawAreaCard(2, Text("Social area", "Место общения"), social != null && social.HasArea,
                         social == null ? Vector3.zero : social.Position,
                         social == null ? 20f : social.Radius,
                         "rpnpc_setsocial", "rpnpc_setradius_social");
            GUILayout.Label(Text("Social hours are configured separately in Schedule.", "Часы общения задаются отдельно во вкладке «Расписание»."));

            GUILayout.Label(Text("Kitchen and bath are found automatically around the home.", "Кухня и купальня находятся автоматически рядом с домом."));
            Vector3 ignoredPosition;
            Vector3 ignoredForward;
            // The note appears if either a kitchen or a bath point is saved. The returned
            // positions are not used.
            if (npc.TryGetPointOfInterest("kitchen", out ignoredPosition, out ignoredForward) ||
                npc.TryGetPointOfInterest("bath", out ignoredPosition, out ignoredForward))
                GUILayout.Label(Text("Saved household preferences are active. Open preferences to change them or restore automatic discovery.", "Действуют сохранённые предпочтения. Открой настройки, чтобы изменить их или вернуть автоматический поиск."));
            if (GUILayout.Button(_householdPreferences
                    ? Text("Hide household preferences", "Скрыть предпочтения для дома")
                    : Text("Optional household preferences…", "Необязательные предпочтения для дома…")))
                _householdPreferences = !_householdPreferences;
            if (_householdPreferences)
            {
                DrawPointCard(npc, "kitchen", Text("Preferred kitchen approach", "Предпочтительное место у кухни"));
                DrawPointCard(npc, "bath", Text("Preferred tub area", "Предпочтительная купальня"));
            }

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Text("Bed", "Кровать"), NpcJournalSkin.Heading);
            ZDOID bed = npc.AssignedBedId;
            GUILayout.Label(bed.IsNone()
                                ? Text("Current: not assigned", "Сейчас: не назначена")
                                : Text("Current: assigned", "Сейчас: назначена"));
            // Bed assignment goes through the confirmation strip instead of running immediately.
            // Clearing runs at once and is offered only when a bed is assigned.
            if (GUILayout.Button(Text("Assign nearest bed to my character…", "Назначить ближайшую к моему персонажу кровать…")))
                _confirm = "bed";
            if (!npc.AssignedBedId.IsNone())
                Action("Clear bed assignment", "Снять назначение кровати", "rpnpc_clearbed");
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Formats a centre with one decimal in invariant culture, so (12.34, 30, -4.06) becomes
        /// 12.3, 30.0, -4.1. Unassigned areas get the not-set text.
        /// </summary>
        private static string PlaceSummary(bool assigned, Vector3 point)
        {
            if (!assigned) return Text("Center: not set", "Центр: не задан");
            string place = point.x.ToString("F1", CultureInfo.InvariantCulture) + ", " +
                           point.y.ToString("F1", CultureInfo.InvariantCulture) + ", " +
                           point.z.ToString("F1", CultureInfo.InvariantCulture);
            return Text("Center: ", "Центр: ") + place;
        }

        /// <summary>
        /// Draws one area card. area selects the radius limits and editor slot (0 home, 1 work, 2
        /// social), and both command names are sent targeted at the selected resident.
        /// </summary>
        private static void DrawAreaCard(int area, string title, bool assigned, Vector3 center,
                                         float radius, string centerCommand, string radiusCommand)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(title, NpcJournalSkin.Heading);
            GUILayout.Label(PlaceSummary(assigned, center));
            GUILayout.Label(Text("Current radius: ", "Текущий радиус: ") + radius.ToString("0.#", CultureInfo.InvariantCulture) + Text(" m", " м"));
            if (area == 1)
                GUILayout.Label(Text("Harlots use seats, meals, baths, lights and conversations inside their work area. Traders and innkeepers use a counter; Skalds visit their performance place only to perform.", "Во время работы куртизанки сидят, едят, купаются, поддерживают освещение и общаются в своей области. Торговцы и трактирщики работают у прилавка; скальды приходят на сцену только для выступления."));

            // The centre command is sent with no values, only the resident id.
            if (GUILayout.Button(Text("Set center here", "Задать центр здесь")))
                Run(centerCommand);
            if (_radiusEditor != area)
            {
                if (GUILayout.Button(Text("Edit radius", "Изменить радиус")))
                {
                    _radiusEditor = area;
                    // The draft starts from the saved radius with up to three decimals, so 12
                    // gives "12" and 7.5 gives "7.5". Opening another card's editor replaces this
                    // draft.
                    _radiusDraft = radius.ToString("0.###", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                GUILayout.Label(Text("New radius (metres)", "Новый радиус (метры)"));
                _radiusDraft = GUILayout.TextField(_radiusDraft, 8);
                float newRadius;
                // The draft is validated every pass, so the hint and the Save button's enabled
                // state follow the text as it is typed.
                bool valid = TryRadiusDraft(_radiusDraft, area, out newRadius);
                GUILayout.Label(area == 0 ? Text("Allowed: 2–50 m", "Допустимо: 2–50 м") : Text("Allowed: 5–100 m", "Допустимо: 5–100 м"));
                if (!valid) GUILayout.Label(Text("Enter a number within this range.", "Введи число в указанном диапазоне."));
                GUILayout.BeginHorizontal();
                {
                    bool enabled = GUI.enabled;
                    GUI.enabled = enabled && valid;
                    if (GUILayout.Button(Text("Save radius", "Сохранить радиус")))
                    {
                        // The parsed value is reformatted rather than sent as typed, so "7,50"
                        // goes out as "7.5" with a dot.
                        Run(radiusCommand, newRadius.ToString("0.###", CultureInfo.InvariantCulture));
                        _radiusEditor = -1;
                        GUI.FocusControl(null);
                    }
                    GUI.enabled = enabled;
                }
                if (GUILayout.Button(Text("Cancel", "Отмена")))
                {
                    _radiusEditor = -1;
                    GUI.FocusControl(null);
                }
                GUILayout.EndHorizontal();
            }
            // Only the work card offers clearing, and only when a workplace is set.
            if (area == 1 && assigned)
                Action("Clear work assignment", "Убрать место работы", "rpnpc_clearwork");
            GUILayout.EndVertical();
        }

        /// <summary>
        /// kind is both the lookup key and the command value, e.g. "rpnpc_setpoi kitchen
        /// id:&lt;resident&gt;". The clear button appears only when a preference is saved.
        /// </summary>
        private static void DrawPointCard(RoleplayNpc npc, string kind, string title)
        {
            Vector3 position, approach;
            bool assigned = npc.TryGetPointOfInterest(kind, out position, out approach);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(title, NpcJournalSkin.Heading);
            GUILayout.Label(assigned
                                ? PlaceSummary(true, position)
                                : Text("Automatic household discovery", "Автоматический поиск рядом с домом"));
            GUILayout.Label(kind == "kitchen"
                                ? Text("Stand where the resident should work and face the kitchen fixture. An unreachable saved approach must be cleared to use automatic discovery.", "Встань на место жителя лицом к кухне. Если сохранённое место недоступно, убери его, чтобы вернуть автоматический поиск.")
                                : Text("Stand near the preferred tub. The resident still needs an available, reachable bathtub seat within 4 m of this point.", "Встань рядом с нужной купальней. Жителю всё равно нужно свободное доступное место в купальне не дальше 4 м от точки."));
            Action("Prefer my current position", "Предпочитать моё текущее место", "rpnpc_setpoi", kind);
            if (assigned) Action("Use automatic discovery", "Использовать автоматический поиск", "rpnpc_clearpoi", kind);
            GUILayout.EndVertical();
        }
        /// <summary>
        /// The relationship draft: partner id and display name, kind index in the selection grid,
        /// mode, and the resident the draft belongs to.
        /// </summary>
        private static string _relationshipPartner = "";
        private static string _relationshipPartnerName = "";
        private static int _relationshipKind;
        private static NpcRelationMode _relationshipMode;
        private static string _relationshipResident;

        /// <summary>
        /// Loads a draft for a partner. An existing record supplies its kind and effective mode;
        /// otherwise the draft starts as an acquaintance in auto mode.
        /// </summary>
        private static void SelectRelationshipPartner(NpcRelationshipBook book, string partner, string name)
        {
            _relationshipPartner = partner;
            _relationshipPartnerName = name;
            NpcRelationship existing = NpcRelationships.Find(book, partner);
            _relationshipKind = (int)(existing == null ? NpcRelationKind.Acquaintance : existing.kind);
            _relationshipMode = existing == null ? NpcRelationMode.Auto : NpcRelationshipPolicy.EffectiveMode(existing);
        }

        private static void DrawRelationships(RoleplayNpc npc)
        {
            // A new resident resets the draft to no partner, which hides the editor until someone
            // is chosen.
            if (_relationshipResident != npc.UniqueId)
            {
                _relationshipResident = npc.UniqueId;
                SelectRelationshipPartner(null, "", "");
            }
            GUILayout.Label(Text("Relationships", "Отношения"), NpcJournalSkin.Heading);
            GUILayout.Label(Text("Closeness grows over weeks. Talk counts once per game day; two minutes nearby add a small daily benefit. After three days apart, closeness slowly fades.", "Близость растёт неделями. Разговор учитывается раз за игровой день; две минуты рядом дают небольшой дневной бонус. После трёх дней разлуки близость постепенно снижается."));
            Meter(Text("Happiness", "Счастье"), NpcWellbeing.Score(npc), true);
            NpcRelationshipBook book = NpcRelationships.Read(npc);
            // An unreadable book stops the page before any list or save button is drawn, so
            // nothing can be sent from it.
            if (book == null)
            {
                GUILayout.Label(Text("Saved relationship data cannot be read. It has not been changed.", "Не удалось прочитать отношения. Данные не изменены."));
                return;
            }
            foreach (NpcRelationship relation in book.entries)
            {
                // Each entry is passed through NpcRelationshipPolicy.Advance for the current day
                // before its meters are drawn, on every pass.
                NpcRelationshipPolicy.Advance(relation, NpcRelationships.Day);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(relation.name + " · " + RelationLabel(relation.kind) + " · " + RelationModeLabel(NpcRelationshipPolicy.EffectiveMode(relation)));
                Meter(Text("Closeness", "Близость"), relation.closeness);
                if (relation.kind == NpcRelationKind.Spouse) Meter(Text("Spouse happiness", "Счастье в браке"), relation.happiness, true);
                // Days since contact are clamped at zero, so a contact day ahead of the current
                // day (12 against 10) shows 0.
                GUILayout.Label(Text("Days since meaningful contact: ", "Дней без близкого общения: ") + Mathf.Max(0, NpcRelationships.Day - relation.contactDay));
                if (GUILayout.Button(Text("Select", "Выбрать"))) SelectRelationshipPartner(book, relation.partner, relation.name);
                GUILayout.EndVertical();
            }
            GUILayout.Label(Text("Choose another resident or an online player character", "Выбери другого жителя или персонажа игрока в сети"), NpcJournalSkin.Heading);
            // Partner candidates are every other loaded resident and every player character. The
            // bullet marks the one whose id matches the current draft.
            foreach (RoleplayNpc other in RoleplayNpc.GetLoadedSnapshot())
                if (other != null && other != npc && GUILayout.Button((_relationshipPartner == NpcRelationships.NpcId(other) ? "• " : "") + other.DisplayName))
                    SelectRelationshipPartner(book, NpcRelationships.NpcId(other), other.DisplayName);
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && GUILayout.Button((_relationshipPartner == NpcRelationships.PlayerId(player) ? "• " : "") + player.GetPlayerName() + Text(" (character)", " (персонаж)")))
                    SelectRelationshipPartner(book, NpcRelationships.PlayerId(player), player.GetPlayerName() + Text(" (character)", " (персонаж)"));
            // Nothing below is drawn until a partner is selected.
            if (string.IsNullOrEmpty(_relationshipPartner)) return;
            GUILayout.Label(npc.DisplayName + " ↔ " + _relationshipPartnerName, NpcJournalSkin.Heading);
            {
                NpcRelationship current = NpcRelationships.Find(book, _relationshipPartner);
                GUILayout.Label(Text("Current relationship: ", "Текущие отношения: ") + (current == null ? Text("Not recorded", "Пока не записаны") : RelationLabel(current.kind) + " · " + RelationModeLabel(NpcRelationshipPolicy.EffectiveMode(current))));
                GUILayout.Label(Text("Choose a relationship, then save. Switching people discards unsaved changes.", "Выбери отношения и сохрани. При выборе другого человека несохранённые изменения сбрасываются."));
                GUILayout.Label(Text("Relationship type", "Тип отношений"), NpcJournalSkin.Heading);
                // Grid indices 0–3 are cast straight to NpcRelationKind, so the grid order must
                // match the enum values. Index 3 is treated as spouse below.
                _relationshipKind = GUILayout.SelectionGrid(_relationshipKind, new[] { RelationLabel(NpcRelationKind.Acquaintance), RelationLabel(NpcRelationKind.Friend), RelationLabel(NpcRelationKind.Rival), RelationLabel(NpcRelationKind.Spouse) }, 2);
                GUILayout.Space(10f);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(Text("Relationship type progression", "Изменение типа отношений"), NpcJournalSkin.Heading);
                // Spouse drafts are forced to Fixed mode and hide the mode choice. Other kinds map
                // grid index 0 to Auto and 1 to Fixed.
                if (_relationshipKind == 3)
                {
                    _relationshipMode = NpcRelationMode.Fixed;
                    GUILayout.Label(Text("Draft mode: Fixed (spouse)", "Режим изменений: Фиксировано (брак)"));
                }
                else
                    _relationshipMode = GUILayout.SelectionGrid(
                        _relationshipMode == NpcRelationMode.Fixed ? 1 : 0,
                        new[] { RelationModeLabel(NpcRelationMode.Auto),
                                RelationModeLabel(NpcRelationMode.Fixed) }, 2) == 0
                            ? NpcRelationMode.Auto : NpcRelationMode.Fixed;
                GUILayout.Label(Text("Auto: relationship type develops through daily contact. Fixed: only the chosen relationship type is locked; closeness and happiness still change.", "Авто: тип отношений развивается при ежедневном общении. Фиксировано: сохраняется только выбранный тип отношений; близость и счастье продолжают меняться."));
                GUILayout.EndVertical();
                GUILayout.Label(Text("Draft: ", "Изменения: ") + RelationLabel((NpcRelationKind)_relationshipKind) + " · " + RelationModeLabel(_relationshipMode));
                GUILayout.Label(Text("Spouses are assigned by administrators. Happiness is separate from closeness and does not reset when editing the relationship.", "Брак назначает администратор. Счастье учитывается отдельно от близости и не сбрасывается при смене отношений."));
                // Sends kind, partner id and mode in lowercase, e.g. "rpnpc_relation friend
                // <partner> auto id:<resident>".
                if (!string.IsNullOrEmpty(_relationshipPartner) && GUILayout.Button(Text("Save relationship", "Сохранить отношения")))
                    Run("rpnpc_relation", ((NpcRelationKind)_relationshipKind).ToString().ToLowerInvariant() + " " + _relationshipPartner + " " + _relationshipMode.ToString().ToLowerInvariant());
            }
        }

        /// <summary>
        /// Shows a value as a state word and a three-segment bar, with values clamped to 0–100.
        /// Happiness reads Unhappy below 45, Settled below 70 and Happy otherwise. Closeness reads
        /// Low below 35, Moderate below 55 and Close otherwise.
        /// </summary>
        private static void Meter(string label, int value, bool happiness = false)
        {
            value = Mathf.Clamp(value, 0, 100);
            string state = happiness
                ? value < 45 ? Text("Unhappy", "Плохое настроение") : value < 70 ? Text("Settled", "Спокойное состояние") : Text("Happy", "Хорошее настроение")
                : value < 35 ? Text("Low", "Низкая") : value < 55 ? Text("Moderate", "Умеренная") : Text("Close", "Близкие отношения");
            GUILayout.Label(label + ": " + state);
            Rect bar = GUILayoutUtility.GetRect(100f, 12f, GUILayout.ExpandWidth(true));
            // The bar's width, minus two 4-unit gaps, is split into three equal segments.
            float segments = (bar.width - 8f) / 3f;
            Color oldColour = GUI.color;
            for (int segment = 0; segment < 3; segment++)
            {
                Rect back = new Rect(bar.x + segment * (segments + 4f), bar.y, segments, bar.height);
                GUI.Box(back, "");
                // Each segment covers a third of the range. A value of 50 gives 1.5, so segment 0
                // is full, segment 1 is half filled and segment 2, clamped from -0.5, is empty.
                float fill = Mathf.Clamp01(value * 3f / 100f - segment);
                if (fill > 0f)
                {
                    GUI.color = new Color(0.65f, 0.78f, 0.45f);
                    GUI.DrawTexture(new Rect(back.x + 2f, back.y + 2f,
                                             (back.width - 4f) * fill, back.height - 4f),
                                    Texture2D.whiteTexture);
                    // The tint is reset after every fill, so the next segment's background and
                    // later GUI are not tinted.
                    GUI.color = oldColour;
                }
            }
        }
        private static string RelationModeLabel(NpcRelationMode mode)
        {
            return mode == NpcRelationMode.Fixed ? Text("Fixed", "Фиксировано") : Text("Auto", "Авто");
        }
        private static string RelationLabel(NpcRelationKind kind)
        {
            switch (kind)
            {
                case NpcRelationKind.Spouse: return Text("Spouse", "Супруг / супруга");
                case NpcRelationKind.Rival: return Text("Rival", "Соперник");
                case NpcRelationKind.Friend: return Text("Friend", "Друг");
                default: return Text("Acquaintance", "Знакомство");
            }
        }

        /// <summary>
        /// Order of the profession grid. The selected entry is sent by its enum name in lowercase,
        /// so adding a profession here also adds it to the grid.
        /// </summary>
        private static readonly NpcProfession[] ResidentProfessions =
        {
            NpcProfession.None, NpcProfession.Harlot, NpcProfession.Trader,
            NpcProfession.Patron, NpcProfession.Tavernkeeper, NpcProfession.Blacksmith,
            NpcProfession.Fisherman, NpcProfession.Skald
        };

        /// <summary>
        /// Journal label for each profession. Unlisted values fall back to No profession.
        /// </summary>
        private static string JournalProfessionLabel(NpcProfession profession)
        {
            switch (profession)
            {
                case NpcProfession.Harlot: return Text("Courtesan", "Куртизанка / куртизан");
                case NpcProfession.Trader: return Text("Trader", "Торговец");
                case NpcProfession.Patron: return Text("Regular patron", "Завсегдатай");
                case NpcProfession.Tavernkeeper: return Text("Tavernkeeper", "Трактирщик");
                case NpcProfession.Blacksmith: return Text("Blacksmith", "Кузнец");
                case NpcProfession.Fisherman: return Text("Fisher", "Рыбак");
                case NpcProfession.Skald: return Text("Skald", "Скальд");
                default: return Text("No profession", "Без профессии");
            }
        }

        /// <summary>
        /// Maps the current profession to its grid index, falling back to 0 (None) for professions
        /// missing from the list. It also closes the editor.
        /// </summary>
        private static void LoadResidentDraft(RoleplayNpc npc)
        {
            _residentEditorTarget = npc.UniqueId;
            _professionDraft = Array.IndexOf(ResidentProfessions, npc.Profession);
            if (_professionDraft < 0) _professionDraft = 0;
            _editingProfession = false;
        }

        private static void DrawResidentSettings(RoleplayNpc selected)
        {
            // The draft is loaded once per resident, and again whenever editing starts or is
            // cancelled.
            if (_residentEditorTarget != selected.UniqueId) LoadResidentDraft(selected);

            GUILayout.Label(Text("Temperament: ", "Характер: ") +
                            NpcPersonality.Label(selected.Personality,
                                Localization.instance != null &&
                                Localization.instance.GetSelectedLanguage() == "Russian"));
            GUILayout.Space(10f);

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Text("Profession", "Профессия"), NpcJournalSkin.Heading);
            GUILayout.Label(Text("Current profession: ", "Текущая профессия: ") + JournalProfessionLabel(selected.Profession));
            if (!_editingProfession && GUILayout.Button(Text("Edit profession", "Изменить профессию")))
            {
                LoadResidentDraft(selected);
                _editingProfession = true;
            }
            if (_editingProfession)
            {
                GUILayout.Label(Text("Choose a profession, then save.", "Выбери профессию и сохрани изменение."));
                string[] names = new string[ResidentProfessions.Length];
                for (int index = 0; index < names.Length; index++)
                    names[index] = JournalProfessionLabel(ResidentProfessions[index]);
                _professionDraft = GUILayout.SelectionGrid(_professionDraft, names, 2);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Text("Save profession", "Сохранить профессию")))
                {
                    // Sends the chosen profession name in lowercase, e.g. "rpnpc_profession skald
                    // id:<resident>".
                    Run("rpnpc_profession",
                        ResidentProfessions[_professionDraft].ToString().ToLowerInvariant());
                    _editingProfession = false;
                }
                if (GUILayout.Button(Text("Cancel", "Отмена"))) LoadResidentDraft(selected);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Text("Daily activity", "Повседневные занятия"), NpcJournalSkin.Heading);
            GUILayout.Label(Text("Autonomy: ", "Самостоятельность: ") + (selected.AutonomousEnabled ? Text("Enabled", "Включена") : Text("Paused", "Приостановлена")));
            // The button text and the value sent flip with the current state: "on" while paused
            // and "off" while enabled.
            Action(selected.AutonomousEnabled ? "Pause autonomy" : "Enable autonomy",
                   selected.AutonomousEnabled ? "Приостановить самостоятельность" : "Включить самостоятельность",
                   "rpnpc_autonomy",
                   selected.AutonomousEnabled ? "off" : "on");
            Action("Bring beside me (within 30 m)", "Переместить ко мне (в пределах 30 м)", "rpnpc_rescue");
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Text("Appearance & clothing", "Внешность и одежда"), NpcJournalSkin.Heading);
            Action("Randomize appearance (keep sex and outfit)", "Случайная внешность (сохранить пол и одежду)",
                   "rpnpc_resetmodel");
            // The journal closes before the wardrobe request. The resident reference was taken
            // before Close, which does not clear the selection.
            if (GUILayout.Button(Text("Open wardrobe", "Открыть гардероб")))
            {
                Close();
                NpcWardrobeRpc.RequestOpen(selected);
            }
            GUILayout.EndVertical();
            GUILayout.Space(10f);

            // Deletion is only staged here. The confirmation strip in DrawPages sends the remove
            // command.
            if (GUILayout.Button(Text("Delete resident…", "Удалить жителя…"))) _confirm = "remove";
        }

        /// <summary>
        /// UniqueId of the selected resident. Open does not clear it, so the selection is kept
        /// across sessions.
        /// </summary>
        private static string _target = "";
        private static string _name = "";
        /// <summary>
        /// Result log text, capped by Record at 12000 characters.
        /// </summary>
        private static string _reply = "";
        /// <summary>
        /// Pending confirmation: empty, "remove" or "bed".
        /// </summary>
        private static string _confirm = "";
        private static Vector2 _listScroll;
        private static Vector2 _pageScroll;
        private static Vector2 _replyScroll;
        /// <summary>
        /// Toolbar index of the resident pane, kept across selections and sessions.
        /// </summary>
        private static int _page;
        private static bool _householdPreferences;
        private static bool _editingProfession;
        private static int _professionDraft;
        /// <summary>
        /// Sex choice for a new resident; false sends male.
        /// </summary>
        private static bool _female;
        /// <summary>
        /// Per-editor owner ids. Null or a different id makes the matching page reload its draft on
        /// the next draw.
        /// </summary>
        private static string _residentEditorTarget;
        private static string _placesTarget;
        private static string _hoursTarget;
    }
}
