/*
 * Chooses and localises what resident NPCs say. Tick runs on the peer that both owns the NPC and
 * is the server. It scans for nearby players, ships and other residents and stores what it saw in
 * an NpcDialogueMemory component on the NPC. The context, ambient and weather methods later read
 * that memory to pick one remark, sharing cooldown timestamps held there. Remarks travel as plain
 * catalog text, as "@rpnpc|id|argument" event tokens, or as snapshots, and Translate turns any of
 * these into English or Russian at display time. Greeting, exchange and weather catalogs are
 * fetched by profession or category from NpcDialogueContent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Has no per-NPC fields. Each NPC's state lives in its NpcDialogueMemory component and its
    /// ZDO, so every method takes the NPC explicitly. The only shared state is the three
    /// translation dictionaries, which the Register methods can extend at runtime.
    /// </summary>
    internal static class NpcDialogue
    {
        private const string Prefix = "@rpnpc|";
        /// <summary>
        /// ZDO key holding the network time, in whole seconds, of the last meal that RecordMeal
        /// saw. It sits on the NPC's ZDO rather than in the memory component, so it is kept with
        /// the NPC object instead of only for the session. AmbientLine reads -1 as "no meal
        /// recorded".
        /// </summary>
        private static readonly int MealTime = "RPNPC_DialogueMealTime".GetStableHashCode();
        /// <summary>
        /// ZDO key for the meal grade that RecordMeal computes: 0 for no nourishment, 1 for a
        /// simple meal, 2 for a rich one. AmbientLine only remarks on meals graded above 0.
        /// </summary>
        private static readonly int MealQuality = "RPNPC_DialogueMealQuality".GetStableHashCode();
        /// <summary>
        /// Loaded once, when the class is first used. ResidentGreetings appends the whole array for
        /// residents with no profession. AmbientLine picks a single entry from it, avoiding the
        /// entry it picked last time.
        /// </summary>
        internal static readonly string[] WorkWishes = NpcDialogueContent.Lines("dialoguegreetings.4d206f6da4bc7bf1");
        /// <summary>
        /// English templates for event tokens, keyed by the id that follows Prefix. {name} is
        /// replaced by the token's argument after SafeName, or by "?" when the token has no
        /// argument. The ids ship, company, visitor, meal_good, meal_simple and hungry are produced
        /// inside this class. RegisterContextTranslation may add or overwrite entries, always
        /// together with RussianEvents.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishEvents = new Dictionary<string, string>
        {
            ["workplace_missing"] = "I do not have a workplace assigned yet. Please set one before asking me to work.",
            ["harlot_insufficient_coins"] = "You don't have enough coins. My price is {name} coins. Come back when you have enough.",
            ["harlot_price"] = "My company costs {name} coins, paid at my home bed if we agree on a visit.",
            ["harlot_follow_home"] = "The price is {name} coins, paid at my bed. Follow me home.",
            ["harlot_done_today"] = "I have finished work for today. I am staying home to rest; ask me another day.",
            ["harlot_off_duty"] = "I am keeping this time for myself. Ask me during my working hours.",
            ["harlot_not_at_work"] = "Let me reach my work area first. We can speak about a visit when I am there.",
            ["harlot_visit_finished"] = "Thank you for the company. I shall stay home for the rest of today. Take care on your way.",
            ["equipment"] = "Something different about your gear today. Keeping well prepared?",
            ["visitor"] = "If you are looking for {name}, they were here just a little while ago.",
            ["ship"] = "A ship nearby. I wonder what stories its crew could tell.",
            ["supplies"] = "There are supplies lying nearby. Best not leave them in the weather.",
            ["company"] = "Good to have a neighbour nearby. Work feels less lonely.",
            ["meal_good"] = "That was a nourishing meal. I feel ready for the rest of the day.",
            ["meal_simple"] = "A simple meal, but it filled a hollow stomach.",
            ["hungry"] = "I could do with something to eat when there is a moment."
        };
        /// <summary>
        /// Russian counterparts of EnglishEvents, under the same ids. Translate consults only the
        /// dictionary for the chosen language. An id present in English but missing here therefore
        /// falls back to the generic line for Russian players only, so the two dictionaries must be
        /// kept key-for-key in step.
        /// </summary>
        private static readonly Dictionary<string, string> RussianEvents = new Dictionary<string, string>
        {
            ["workplace_missing"] = "Мне ещё не назначено место работы. Назначь его, прежде чем просить меня работать.",
            ["harlot_insufficient_coins"] = "У тебя не хватает монет. Моя цена — {name} монет. Приходи, когда наберёшь нужную сумму.",
            ["harlot_price"] = "Моя компания стоит {name} монет. Если договоримся о встрече, заплатишь у моей постели дома.",
            ["harlot_follow_home"] = "Цена — {name} монет, заплатишь у моей постели. Иди за мной домой.",
            ["harlot_done_today"] = "На сегодня я закончила работать. Останусь дома отдыхать; спроси меня в другой день.",
            ["harlot_off_duty"] = "Это время я оставляю для себя. Спроси меня в мои рабочие часы.",
            ["harlot_not_at_work"] = "Дай мне сначала добраться до рабочей области. Там и поговорим о встрече.",
            ["harlot_visit_finished"] = "Спасибо за компанию. Остаток дня я проведу дома. Береги себя в дороге.",
            ["equipment"] = "У тебя сегодня другое снаряжение. Готовишься к дороге?",
            ["visitor"] = "Если ищешь {name} — мы совсем недавно виделись здесь.",
            ["ship"] = "Неподалёку корабль. Интересно, какие истории знает его команда.",
            ["supplies"] = "Рядом лежат припасы. Не стоит оставлять их под открытым небом.",
            ["company"] = "Хорошо, когда соседи рядом. За работой не так одиноко.",
            ["meal_good"] = "Вот это сытная еда. Теперь сил прибавилось.",
            ["meal_simple"] = "Нехитрая еда, зато голод утоляет.",
            ["hungry"] = "Надо бы перекусить, как только найдётся минутка."
        };
        /// <summary>
        /// Russian translations keyed by the exact English sentence, case and punctuation included.
        /// Rewording an English line elsewhere without updating its key here leaves Russian players
        /// seeing English. Some values contain brace groups such as {speaker:...|...|...} or
        /// {listener:...|...|...}, which offer alternative wordings. Translate passes the chosen
        /// text to NpcSpeechGrammar.Resolve, which picks among them using the unpacked gender and
        /// singular values. Keys such as "Back\nEsc" must match the UI string exactly, newline
        /// included.
        /// </summary>
        private static readonly Dictionary<string, string> Russian = new Dictionary<string, string>
        {
            ["The stock has changed or this purchase was already handled."] = "Ассортимент изменился или эта покупка уже обработана.",
            ["Perform a song or story (5 coins)"] = "Песня или история (5 монет)",
            ["My songs can wait. Find me when I am back at my place."] = "Песни подождут. Найди меня, когда я вернусь на своё место.",
            ["A performance costs five coins."] = "Выступление стоит пять монет.",
            ["An earlier payment must be settled first."] = "Сначала нужно разобраться с предыдущей оплатой.",
            ["Earlier payment settled."] = "Предыдущая оплата подтверждена.",
            ["Inspiration: increased learning for twenty minutes."] = "Вдохновение: навыки осваиваются быстрее в течение двадцати минут.",
            ["No payment taken."] = "Оплата не списана.",
            ["Performance completed."] = "Выступление завершено.",
            ["Performance interrupted; no Inspiration awarded."] = "Выступление прервано; вдохновение не получено.",
            ["The earlier Skald payment data needs review."] = "Нужно проверить данные предыдущей оплаты скальду.",
            ["The earlier Skald payment needs review before another request."] = "Перед новым заказом нужно проверить предыдущую оплату скальду.",
            ["The performance cannot be prepared just now."] = "Сейчас не удаётся подготовить выступление.",
            ["The performance has started. Listen within ten metres for at least sixty seconds to earn Inspiration."] = "Выступление началось. Чтобы получить вдохновение, слушай не менее минуты в пределах десяти метров.",
            ["The Skald is getting ready. Payment is five coins once ready."] = "Скальд готовится. Когда всё будет готово, оплата составит пять монет.",
            ["Payment received. The Skald is walking to the performance spot."] = "Оплата получена. Скальд идёт к месту выступления.",
            ["Don't rush, I'm on my way."] = "Не торопи, я уже иду.",
            ["Not now. I'm going to perform."] = "Не сейчас. Я иду выступать.",
            ["Not now. I'm accompanying someone."] = "Не сейчас. Я сопровождаю гостя.",
            ["Let me finish this performance first."] = "Дай мне сначала закончить выступление.",
            ["I've already performed today. Ask me again tomorrow."] = "Сегодня выступление уже было. Приходи завтра.",
            ["The Skald is preparing another performance."] = "Скальд уже готовит другое выступление.",
            ["The Skald payment needs inventory review; it will not be charged again."] = "Оплату скальду нужно сверить с инвентарём; повторно монеты не спишутся.",
            ["The Skald payment needs review before another request."] = "Перед новым заказом нужно проверить оплату скальду.",
            ["The Skald payment receipt cannot be saved."] = "Не удалось сохранить запись об оплате скальду.",
            ["The Skald refund needs review; it will not be repeated."] = "Возврат оплаты скальду нужно проверить; повторного возврата не будет.",
            ["The unstarted performance was refunded."] = "Оплата за несостоявшееся выступление возвращена.",
            ["The unstarted Skald refund needs inventory review."] = "Возврат за несостоявшееся выступление нужно сверить с инвентарём.",
            ["This Skald has already performed today."] = "Этот скальд сегодня уже выступал.",
            ["I have finished work for today. A little quiet at home will suit me."] = "На сегодня я закончила работать. Хочется немного домашнего покоя.",
            ["I shall return to the tavern another day. For now, there is no hurry."] = "К работе вернусь в другой день. Пока торопиться некуда.",
            ["A friendly chat is welcome, but I am not receiving another guest today."] = "Поболтать по-дружески я рада, но больше гостей сегодня не принимаю.",
            ["Even good company needs room for a little rest."] = "Даже после хорошей компании нужно немного отдохнуть.",
            ["I meet guests at the tavern, but my own bed is at home."] = "С гостями я знакомлюсь на работе, но моя постель — дома.",
            ["If we agree to spend time together, I shall lead the way there."] = "Если договоримся провести время вместе, я покажу дорогу.",
            ["One visit is enough work for a day. I like to give it my full attention."] = "Одной встречи на день мне достаточно. Хочу уделить ей всё своё внимание.",
            ["Afterward I keep the rest of the day for myself at home."] = "А потом остаток дня я оставляю для себя и провожу дома.",
            ["Would it help to talk about a familiar part of your day?"] = "Может, поговорим о привычной части твоего дня?",
            ["What do you keep in mind as you go about your day?"] = "О чём ты стараешься помнить в повседневных делах?",
            ["It is the small details that make me think about it."] = "Именно мелочи заставляют меня об этом задумываться.",
            ["A plain way to put it. Better than a grand speech."] = "Сказано просто. Лучше пышной речи.",
            ["I like hearing how other people look at these things."] = "Мне нравится слушать, как другие смотрят на такие вещи.",
            ["That deserves a little thought before an answer."] = "Прежде чем ответить, стоит немного подумать.",
            ["There is room to understand it from your side."] = "Можно постараться понять и твою точку зрения.",
            ["I always wonder which small detail we might overlook."] = "Я всё думаю, какую мелочь мы можем упустить.",
            ["I see. I prefer to think it over quietly."] = "Понятно. Я предпочитаю спокойно это обдумать.",
            ["Well, at least we can talk without making a fuss."] = "Ну, хотя бы поговорить можем без лишней суеты.",
            ["That gives me something to turn over until our next chat."] = "Будет о чём подумать до нашего следующего разговора.",
            ["It is worth hearing a different view properly."] = "Стоит как следует выслушать и другое мнение.",
            ["I am glad there is time to listen to each other."] = "Хорошо, что есть время выслушать друг друга.",
            ["Talking it through is better than guessing what you mean."] = "Лучше обсудить, чем гадать, что ты имеешь в виду.",
            ["A few words can leave plenty to think about."] = "После нескольких слов бывает о чём подумать.",
            ["On a day like this, I prefer a careful inspection to ambitious plans at the forge."] = "В такой день я предпочитаю внимательный осмотр большим планам у горна.",
            ["When my spirits are low, I take the smith's work one small step at a time."] = "Когда на душе тяжело, я берусь за кузнечное дело маленькими шагами.",
            ["It takes more effort to be a welcoming host when my own spirits are low."] = "Труднее радушно принимать гостей в таверне, когда на душе тяжело.",
            ["Today I would rather listen at the tavern table than lead the whole conversation."] = "Сегодня за столом в таверне мне больше хочется слушать, чем вести весь разговор.",
            ["When I feel like this, I prefer a straightforward trade to clever bargaining."] = "С таким настроением я предпочитаю простой обмен хитрому торгу.",
            ["A difficult day is a reason to check my sums slowly, not rush a customer."] = "Трудный день — повод не спеша проверить расчёты, а не торопить покупателя.",
            ["Fishing calls for patience. On a day like this, I have to find it a little at a time."] = "Рыбалка требует терпения. В такой день приходится собирать его понемногу.",
            ["When my spirits are low, tending the fishing gear feels more manageable than a grand expedition."] = "Когда на душе тяжело, привести снасти в порядок кажется проще, чем затевать большой поход.",
            ["Today I would rather be a quiet guest than the life of the tavern."] = "Сегодня мне больше хочется спокойно посидеть в таверне, чем быть душой компании.",
            ["With my thoughts elsewhere, a small game sounds better than a serious wager."] = "Когда мысли не на месте, простая игра лучше серьёзной ставки.",
            ["Offering warm company takes more care when my own spirits are low."] = "Дарить тепло в общении труднее, когда на душе тяжело.",
            ["My work involves listening. Today I could use a little patience in return."] = "Моя работа требует умения слушать. Сегодня мне тоже пригодится немного терпения в ответ.",
            ["On a difficult day, I would rather finish one useful task than promise ten."] = "В трудный день лучше закончить одно полезное дело, чем обещать десять.",
            ["When I feel low, a familiar chore seems easier than learning something new."] = "Когда на душе тяжело, привычное дело кажется проще, чем освоение нового.",
            ["A tool should fit the hand using it. Fine ornament comes after that."] = "Инструмент должен удобно лежать в руке. Украшения — дело второе.",
            ["I judge a blade by its edge, not by the tale its owner tells."] = "О клинке я сужу по лезвию, а не по рассказам владельца.",
            ["Repair work teaches a smith where good intentions meet hard use."] = "Починка учит кузнеца тому, как добрые намерения выдерживают тяжёлую работу.",
            ["A well-fitted handle deserves as much care as the metal."] = "Хорошо подогнанная рукоять заслуживает не меньше внимания, чем металл.",
            ["Keeping a tavern means noticing who wants company and who wants a quiet bowl."] = "Держать таверну — значит замечать, кому нужна компания, а кому — спокойно поесть.",
            ["A clear place at the table is part of welcoming a guest."] = "Свободное место за столом — тоже часть гостеприимства.",
            ["I prefer a short menu done properly to a long list of excuses."] = "Лучше короткое меню с хорошей едой, чем длинный список оправданий.",
            ["A tavern needs someone to listen as well as someone to pour."] = "В таверне нужен тот, кто умеет слушать, не только тот, кто наливает.",
            ["A trader's promise should be worth something after the coins change hands."] = "Обещание торговца должно чего-то стоить и после уплаты монет.",
            ["I would rather explain a flaw before a sale than argue about it afterward."] = "Лучше объяснить недостаток до продажи, чем спорить о нём после.",
            ["The useful question is what you need, not how much your pack can hold."] = "Важнее понять, что тебе нужно, а не сколько влезет в сумку.",
            ["Getting goods here is only half the trade. Keeping them sound is the other half."] = "Доставить товар — половина дела. Сберечь его — вторая половина.",
            ["A fishing line needs checking even when the water looks calm."] = "Леску нужно проверять, даже когда вода кажется спокойной.",
            ["I watch the water before choosing where to cast. Habit alone is a poor guide."] = "Прежде чем забрасывать, я смотрю на воду. Одной привычки мало.",
            ["Fishing teaches you the difference between waiting and wasting time."] = "Рыбалка учит различать ожидание и пустую трату времени.",
            ["A sound knot is a small thing until it is the only thing holding your catch."] = "Крепкий узел кажется мелочью, пока только он не удерживает улов.",
            ["Being a regular does not give anyone the right to order the whole room about."] = "Постоянный гость не вправе командовать всем залом.",
            ["I prefer games whose rules can be explained before the first drink."] = "Мне больше нравятся игры, чьи правила можно объяснить до первой кружки.",
            ["There is an art to sharing a table without taking over the conversation."] = "Делить стол и не захватывать весь разговор — тоже умение.",
            ["A fair wager should leave everyone able to afford the journey home."] = "После честной игры у каждого должны остаться деньги на дорогу домой.",
            ["My work is company, not permission to forget your manners."] = "Моя работа — составлять компанию, а не давать повод забыть о приличиях.",
            ["Some guests want a little warmth, others someone who will listen. I prefer to ask."] = "Одним гостям нужно немного тепла, другим — чтобы их выслушали. Я предпочитаю спросить.",
            ["A private visit should stay private. Discretion is part of my work."] = "Личная встреча должна оставаться личной. Умение хранить тайну — часть моей работы.",
            ["Paying for my time does not mean deciding my wishes for me."] = "Плата за моё время не даёт права решать за меня, чего я хочу.",
            ["I would rather learn one useful skill carefully than boast of ten."] = "Лучше как следует освоить одно полезное дело, чем хвастаться десятью.",
            ["Every household needs the small jobs that nobody thinks to praise."] = "В любом доме нужны мелкие дела, за которые никто не думает хвалить.",
            ["Useful work begins with noticing what actually needs doing."] = "Полезная работа начинается с понимания, что действительно нужно сделать.",
            ["When I learn a new task, I like to know why each step matters."] = "Осваивая новое дело, я люблю понимать, зачем нужен каждый шаг.",
            ["People call it fussing until the loose hinge falls off."] = "Это называют ворчанием, пока расшатанная петля не отвалится.",
            ["I can bear a difficult day. Being told to smile through it is another matter."] = "Трудный день я выдержу. А вот совет улыбаться через силу — совсем другое дело.",
            ["Spare me the bright promises for now. Something plain and dependable will do."] = "Избавь меня пока от радужных обещаний. Хватит чего-нибудь простого и надёжного.",
            ["Even a clumsy tune can give people something to hum together."] = "Даже нескладный напев даёт людям повод напевать вместе.",
            ["My usual sparkle is taking its time today. We need not chase it."] = "Моё обычное веселье сегодня не спешит. Не будем за ним гоняться.",
            ["A small pleasant thought will do. It need not turn the whole day around."] = "Хватит одной приятной мысли. Ей необязательно менять весь день.",
            ["A promise is easier to make than to keep. I remember the keeping."] = "Обещать легче, чем исполнить. Я запоминаю исполненное.",
            ["I will not pretend to be in good spirits for the sake of appearances."] = "Я не стану изображать хорошее настроение ради приличия.",
            ["Let us keep this simple. Clear words are easier to manage today."] = "Давай без сложностей. Сегодня с ясными словами проще.",
            ["Making room for someone costs less than leaving them to feel unwelcome."] = "Дать человеку место проще, чем оставить его чувствовать себя лишним.",
            ["I want to listen properly, even if my own words come slowly today."] = "Мне хочется внимательно слушать, даже если свои слова сегодня даются медленно.",
            ["Perhaps we can set our expectations down for a little while."] = "Может, ненадолго оставим ожидания в стороне.",
            ["I tend to remember the words people choose after they stop rushing."] = "Мне обычно запоминаются слова, которые люди выбирают, перестав торопиться.",
            ["I would rather leave a pause than reach for words I do not mean."] = "Лучше помолчать, чем искать слова, за которыми для меня ничего нет.",
            ["A quiet moment with no explanation would suit me today."] = "Сегодня мне подошла бы тихая минута без объяснений.",
            ["I check the latch twice. It saves wondering about it halfway down the road."] = "Я дважды проверяю щеколду. Так не приходится думать о ней на полпути.",
            ["I would welcome a thought that does not end with another question."] = "Мне бы сейчас мысль, которая не заканчивается новым вопросом.",
            ["If I ask twice, it is my restless mind, not a lack of trust."] = "Если я спрашиваю дважды, дело в беспокойных мыслях, а не в недоверии.",
            ["Shall we leave the hurried talk for another time?"] = "Оставим торопливые разговоры на другой раз?",
            ["Is there something you would like to say without being interrupted?"] = "Хочешь сказать что-нибудь так, чтобы тебя не перебивали?",
            ["Would you prefer a simple story, or a little listening?"] = "Тебе лучше послушать простую историю или высказаться?",
            ["We need not fill every silence. How would you like to spend this moment?"] = "Не обязательно заполнять каждую паузу. Как тебе хочется провести эту минуту?",
            ["Can I offer a little company without making a fuss?"] = "Можно просто побыть рядом без лишней суеты?",
            ["Would it help to put the day's demands aside for a moment?"] = "Может, ненадолго отложим всё, что требует этот день?",
            ["What kind of conversation would suit you just now?"] = "Какой разговор сейчас был бы тебе по душе?",
            ["We have a moment. Shall we take it slowly?"] = "У нас есть минутка. Не будем спешить?",
            ["May I stay and listen for a while?"] = "Можно немного побыть рядом и послушать?",
            ["No grand advice from me. But I can stay a little."] = "Громких советов от меня не жди. Но я могу немного побыть рядом.",
            ["We need not force a laugh. A little company is enough."] = "Не обязательно выжимать из себя смех. Достаточно немного побыть вместе.",
            ["Then let us take our time and hear each other properly."] = "Тогда не будем спешить и как следует выслушаем друг друга.",
            ["You need not make this easy for me. I can listen."] = "Не нужно стараться ради моего удобства. Я могу послушать.",
            ["There is room for quiet here."] = "Здесь есть место и для тишины.",
            ["I will try to listen without inventing another worry."] = "Постараюсь послушать, не придумывая ещё одну тревогу.",
            ["My mood is sour too. At least we need not pretend."] = "У меня тоже скверное настроение. Хотя бы притворяться не придётся.",
            ["I could use a little gentleness myself today."] = "Мне сегодня тоже не помешает немного тепла.",
            ["It is a difficult day for me too. We can speak plainly."] = "У меня тоже трудный день. Можем говорить прямо.",
            ["I am a little low myself. Perhaps being kind to each other will help."] = "У меня тоже тяжело на душе. Может, доброта друг к другу поможет.",
            ["I have few words today as well. I can still listen."] = "У меня сегодня тоже мало слов. Но послушать я могу.",
            ["My thoughts are unsettled too. Let us not hurry."] = "У меня мысли тоже неспокойные. Давай не будем спешить.",
            ["Fair enough. No need to dress it up."] = "Ладно. Незачем всё приукрашивать.",
            ["Then we can leave a little room for a better moment."] = "Тогда оставим немного места для хорошей минуты.",
            ["A fair beginning. We can leave the rest until later."] = "Неплохое начало. Остальное оставим на потом.",
            ["I am glad we can give each other that much."] = "Хорошо, что хотя бы это мы можем дать друг другу.",
            ["We can leave it there for now."] = "Пока можем на этом остановиться.",
            ["One conversation at a time. I can manage that."] = "По одному разговору за раз. С этим я справлюсь.",
            ["Would a few quiet words suit you?"] = "Хочешь немного спокойно поговорить?",
            ["Some days I need fewer plans and a little more breathing room."] = "В некоторые дни хочется поменьше планов и чуть больше покоя.",
            ["One small thing at a time seems enough for now."] = "Сейчас достаточно одного небольшого дела за раз.",
            ["Would you mind keeping me company without expecting much talk?"] = "Побудешь рядом, даже если разговор не очень клеится?",
            ["Silence feels different when someone chooses to share it."] = "Тишина ощущается иначе, когда её с кем-то делишь.",
            ["I would rather hear about an ordinary part of your day."] = "Лучше расскажи о чём-нибудь обычном из твоего дня.",
            ["Something simple might help me find my footing."] = "Что-нибудь простое поможет собраться с мыслями.",
            ["I do not have much cheer to offer today, but I can listen."] = "Сегодня у меня мало бодрости, но я могу послушать.",
            ["You need not find the perfect words either."] = "Тебе тоже не обязательно подбирать идеальные слова.",
            ["A short walk sounds better than making a great decision just now."] = "Сейчас короткая прогулка лучше какого-нибудь важного решения.",
            ["Some thoughts become easier when there is no hurry."] = "С некоторыми мыслями проще разобраться без спешки.",
            ["I would like to put one small corner of my day in order."] = "Хочется привести в порядок хоть небольшой кусочек дня.",
            ["Not everything needs solving before evening."] = "Не обязательно решить всё до вечера.",
            ["Can we talk about something familiar for a while?"] = "Поговорим немного о чём-нибудь знакомом?",
            ["Knowing where a story leads can be a comfort."] = "Иногда утешает, когда знаешь, чем заканчивается история.",
            ["I may be quieter than usual. It is still good that you stopped."] = "Может, я сейчас тише обычного. Но хорошо, что ты рядом.",
            ["A little patience means more than a clever answer."] = "Немного терпения важнее остроумного ответа.",
            ["I am in no mood for a grand speech. A plain word will do."] = "Нет настроения для громких речей. Скажи что-нибудь по-простому.",
            ["You can stay. Just do not insist that everything is wonderful."] = "Можешь остаться. Только не убеждай меня, что всё прекрасно.",
            ["If I grumble, let me finish before offering a cure for it."] = "Если я ворчу, дай закончить, прежде чем предлагать лекарство от всего.",
            ["Being heard is sometimes enough."] = "Иногда достаточно, чтобы тебя выслушали.",
            ["I am trying to find a bright spot today, even a small one."] = "Сегодня пытаюсь найти хоть маленький повод улыбнуться.",
            ["A kind word is a fair place to begin."] = "Доброе слово — уже хорошее начало.",
            ["I have no lively tale ready, but perhaps you have a gentle one."] = "Весёлой истории у меня сейчас нет. Может, у тебя найдётся какая-нибудь добрая?",
            ["There will be time for laughter when it comes naturally."] = "Для смеха ещё будет время, когда он придёт сам.",
            ["I would rather admit a difficult day than pretend it is easy."] = "Лучше признать, что день трудный, чем притворяться, будто всё легко.",
            ["For now I will attend to what can actually be done."] = "Пока займусь тем, что действительно можно сделать.",
            ["A little order helps when my thoughts refuse to settle."] = "Немного порядка помогает, когда мысли никак не успокоятся.",
            ["One task, then a pause. That seems sensible."] = "Одно дело, потом передышка. По-моему, разумно.",
            ["I am not at my best today. I hope that does not make you feel unwelcome."] = "Сегодня мне не очень хорошо на душе. Надеюсь, ты не чувствуешь себя лишним человеком.",
            ["We can be gentle with each other without explaining everything."] = "Можно быть бережнее друг к другу, не объясняя всего.",
            ["It is easier to offer kindness than to remember I may need some too."] = "Проще проявить доброту, чем вспомнить, что она нужна и мне.",
            ["Thank you for leaving room for a quiet answer."] = "Спасибо, что даёшь время на спокойный ответ.",
            ["I do not quite have words for my mood yet."] = "Я пока не могу подобрать слова для своего настроения.",
            ["There is no need to draw them out of me."] = "Не нужно вытягивать их из меня.",
            ["A few unhurried words would suit me better than a long story."] = "Несколько неспешных слов сейчас лучше длинной истории.",
            ["We can leave the rest for another day."] = "Остальное можно оставить на другой день.",
            ["My thoughts keep circling. Tell me one thing I need not worry about."] = "Мысли ходят по кругу. Скажи хоть одну вещь, о которой можно не тревожиться.",
            ["A small certainty would be welcome."] = "Хочется хоть немного уверенности.",
            ["I know imagining every difficulty does not make the day easier."] = "Я знаю, что мысли обо всех возможных трудностях не облегчают день.",
            ["Perhaps we could talk about what is here, instead of what might happen."] = "Может, поговорим о том, что рядом, а не о том, что может случиться.",
            ["What small thing makes a room feel welcoming to you?"] = "Какая мелочь делает комнату уютной для тебя?",
            ["For me, it is a place to sit without having to ask twice."] = "Для меня — место, где можно присесть без лишних просьб.",
            ["Do you keep useful scraps, or does that only fill every shelf?"] = "Ты хранишь полезные обрезки, или они только занимают все полки?",
            ["I can always imagine a use for a piece of cord. Finding it later is another matter."] = "Для кусочка верёвки всегда найдётся дело. Найти его потом — другой вопрос.",
            ["Would you rather learn a song or learn how to mend an instrument?"] = "Что тебе интереснее: выучить песню или научиться чинить инструмент?",
            ["One gives a good evening; the other might give many."] = "Одно подарит хороший вечер, а другое — может быть, много вечеров.",
            ["I wonder which ordinary things people will remember about this place."] = "Интересно, какие обычные вещи запомнятся людям об этом месте.",
            ["Perhaps a familiar path, or the sound of a door everyone knows."] = "Может, знакомая тропинка или звук двери, которую все узнают.",
            ["What would you teach someone who had never kept a home before?"] = "Чему стоит научить человека, который прежде не вёл хозяйства?",
            ["I would start with putting things back where tired hands can find them."] = "Для начала — класть вещи туда, где их легко найти даже после трудного дня.",
            ["How are you feeling?"] = "Как настроение?",
            ["I would plant something by the door, given the choice. A house needs more than walls."] = "Мне хочется посадить что-нибудь у двери. Дому нужны не только стены.",
            ["Even a little patch of carrots gives you a reason to look forward to coming home."] = "Даже маленькая грядка моркови — уже повод с радостью возвращаться домой.",
            ["The sea is lovely from a dry bench. That is my preferred distance from it."] = "С сухой скамьи море прекрасно. На таком расстоянии оно мне больше по душе.",
            ["Still, I understand the temptation. You see an island and wonder what is on the other side."] = "И всё же соблазн понятен. Видишь остров и думаешь: что же там, на другой стороне?",
            ["I like hearing how people name their homes. It tells you what they hope to find there."] = "Мне нравится слушать, как люди называют свои дома. Сразу понятно, что они надеются там найти.",
            ["Some choose a grand name. I think a place earns its name through the people who keep returning."] = "Кто-то выбирает громкое имя. А мне кажется, имя дому дают те, кто снова и снова в него возвращается.",
            ["There is a certain pleasure in mending something instead of throwing it away."] = "Есть особое удовольствие в том, чтобы починить вещь, а не выбросить её.",
            ["You learn its weak places. Sometimes the repair gives it more character than it had before."] = "Узнаёшь её слабые места. Иногда после починки вещь становится даже интереснее, чем была.",
            ["If I could make only one tool, I would choose a good axe. Houses, firewood, boats... so much begins there."] = "Если бы можно было сделать лишь один инструмент, мой выбор — добрый топор. Дома, дрова, лодки... столько всего начинается с него.",
            ["A sword gets the songs. An axe does most of the work that keeps people alive."] = "Песни достаются мечу. А топор делает большую часть работы, без которой людям не выжить.",
            ["I like the moment when a rough piece finally starts to look right. Before the polishing, before anyone praises it."] = "Мне нравится миг, когда грубая заготовка наконец обретает нужную форму. Ещё до полировки, до чьей-либо похвалы.",
            ["That is why I dislike rushing a handle. The hand that uses it will notice every corner I leave."] = "Вот почему я не люблю спешить с рукоятью. Ладонь почувствует каждый оставленный уголок.",
            ["My ideal supper is something that can wait for a late guest without being spoiled."] = "Лучший ужин, по-моему, тот, что может дождаться припозднившегося гостя и не испортиться.",
            ["A stew is forgiving. That is a useful quality in food, and in the people around the table."] = "Похлёбка многое прощает. Хорошее свойство и для еды, и для тех, кто сидит за столом.",
            ["I find ordinary goods more interesting than treasures. Someone always has a use for rope or a sound knife."] = "Обычные товары мне интереснее сокровищ. Кому-нибудь всегда нужна верёвка или добротный нож.",
            ["The difficult part is knowing what to leave behind. A full pack can still be full of the wrong things."] = "Труднее всего понять, что оставить. Даже полный мешок может оказаться набит совсем не тем, что нужно.",
            ["People call fishing quiet work. I think they mean there is nobody telling you to hurry."] = "Рыбалку называют спокойным делом. Наверное, потому что никто не стоит над душой и не торопит.",
            ["You begin to notice little things: a change in the ripples, a shadow, the pull of the line."] = "Начинаешь замечать мелочи: другую рябь, тень, натяжение лески.",
            ["I enjoy a game more when the loser can laugh about it afterward."] = "Игра мне больше по душе, когда проигравший потом может над этим посмеяться.",
            ["If losing a coin ruins the whole evening, it was probably too large a wager."] = "Если потерянная монета испортила весь вечер, ставка, пожалуй, была слишком велика.",
            ["I appreciate people who can sit comfortably in silence. Company need not be a performance."] = "Мне нравятся люди, с которыми можно спокойно помолчать. Чтобы побыть вместе, не нужно разыгрывать представление.",
            ["A little kindness without a demand attached to it is rarer than it ought to be."] = "Простая доброта, за которую ничего не требуют взамен, встречается реже, чем хотелось бы.",
            ["I would like to learn a craft well enough that people could depend on me."] = "Мне хочется освоить ремесло так, чтобы люди могли на меня положиться.",
            ["Something useful and ordinary. It would be good to look at a thing and know my hands made it."] = "Что-нибудь простое и полезное. Приятно было бы смотреть на вещь и знать: это работа моих рук.",
            ["1-5 or click to choose. Esc / right click to go back."] = "Выбор: 1–5 или щелчок. Назад: Esc / правая кнопка мыши.",
            ["Give me a moment, then we can see about fish."] = "Дай минутку, потом поговорим о рыбе.",
            ["Well? Speak up, then."] = "Ну? Говори уж.",
            ["If you have news, spare me the long telling."] = "Если есть новости, рассказывай без долгих вступлений.",
            ["Come to talk? Very well. My feet could use the rest."] = "Поговорить? Ладно уж. Ноги хоть отдохнут.",
            ["There is always one boot that lets the water in."] = "Всегда найдётся сапог, который пропускает воду.",
            ["A smoky hearth will find your eyes wherever you sit."] = "У дымного очага где ни сядь, всё в глаза.",
            ["An empty pot makes a poor end to a long day."] = "Пустой котёл — скверный конец долгого дня.",
            ["Fish have a gift for leaving a patient soul hungry."] = "У рыбы талант: оставить терпеливого человека голодным.",
            ["A pretty hilt will not mend a badly forged blade."] = "Красивая рукоять плохо выкованный клинок не исправит.",
            ["Everyone wants a bargain. Few ask what the journey cost."] = "Всем бы подешевле. Мало кто спросит, во что дорога обошлась.",
            ["A chipped bowl still holds stew. Some folk need reminding."] = "И щербатая миска похлёбку держит. Некоторым надо напоминать.",
            ["If you lose, spare me the tale of your cursed luck."] = "Проиграешь — избавь меня от рассказов о проклятой удаче.",
            ["A little courtesy. Surely that is not too much to ask."] = "Немного учтивости. Не так уж много прошу.",
            ["What do you pack for a long road, besides complaints?"] = "Что берёшь в дальнюю дорогу, кроме жалоб?",
            ["Dry socks. Wet feet can sour any journey."] = "Сухие носки. Мокрые ноги любую дорогу испортят.",
            ["Best make room before someone asks you to carry their burden too."] = "Оставь место, пока кто-нибудь не навязал ещё и свою ношу.",
            ["And I would sooner carry a little extra than borrow it later."] = "И лучше понесу лишнее, чем потом выпрашивать.",
            ["Well met! Have you a tale worth sharing?"] = "Здравствуй! Есть история, которой стоит поделиться?",
            ["Come, a few words will do us both good."] = "Давай поболтаем, нам это пойдёт на пользу.",
            ["A greeting costs nothing, and here is mine!"] = "За приветствие монет не берут — вот и моё!",
            ["If my boots could sing, they would know every road song."] = "Умей мои сапоги петь — знали бы все дорожные песни.",
            ["A crooked loaf tastes just as fine when shared."] = "Кривой каравай ничуть не хуже, если есть его вместе.",
            ["I would rather mend a torn sleeve than miss a good dance."] = "Лучше потом рукав зашить, чем добрую пляску пропустить.",
            ["A little fish still makes a fine tale if you tell it well."] = "И маленькая рыбка годится для большой байки, если умеешь рассказывать.",
            ["There is music in a hammer, if you do not mind the noise."] = "В стуке молота есть музыка, если шум не мешает.",
            ["A fair bargain should leave both purses happy."] = "После честного торга оба кошелька довольны.",
            ["A good stew needs salt. A good table needs laughter."] = "Хорошей похлёбке нужна соль, хорошему застолью — смех.",
            ["Win or lose, let us have a tale worth telling."] = "Выиграем или проиграем — хоть будет что рассказать.",
            ["A laugh is a fine way to begin getting acquainted."] = "Со смеха приятно начинать знакомство.",
            ["What goes in your pack when the long road calls?"] = "Что кладёшь в суму, когда дальняя дорога зовёт?",
            ["Bread, and a little honey if there is room. Something to look forward to!"] = "Хлеб и немного мёда, если влезет. Будет чему порадоваться!",
            ["There ought to be room for a song as well."] = "Для песни тоже место найдётся.",
            ["A lighter heart helps with a heavy pack."] = "С лёгким сердцем и тяжёлую суму нести проще.",
            ["Well met. Say what you mean, and I shall do the same."] = "Здравствуй. Говори прямо, и я отвечу так же.",
            ["A word given should be a word kept."] = "Слово даёшь — держи.",
            ["There is time to talk, if we listen as well as speak."] = "Время для разговора найдётся, если будем и слушать, и говорить.",
            ["Check a knot before you trust your weight to it."] = "Проверь узел, прежде чем повиснуть на верёвке.",
            ["Put a tool back where the next hand can find it."] = "Клади инструмент туда, где его найдёт следующий.",
            ["A sound roof begins with careful work, not hopeful words."] = "Крепкая крыша начинается со старательного труда, а не с надежд.",
            ["Check the line and hook before you cast."] = "Проверь леску и крючок, прежде чем забрасывать.",
            ["A hidden flaw is still a flaw. The blade must be sound."] = "Скрытый изъян всё равно изъян. Клинок должен быть надёжным.",
            ["Count the coin and the goods. Then give your word."] = "Пересчитай монеты и товар. Потом давай слово.",
            ["Respect the table and the folk who share it."] = "Уважай стол и тех, с кем за ним сидишь.",
            ["Agree on the wager before the throw. No quarrels afterward."] = "О ставке договариваются до броска. После — без ссор.",
            ["Speak plainly, and respect my answer."] = "Говори прямо и уважай мой ответ.",
            ["What do you pack before setting out on a long road?"] = "Что собираешь, прежде чем выйти в дальнюю дорогу?",
            ["Provisions, a sound knife, and cord. I check them before leaving."] = "Припасы, надёжный нож и верёвку. Перед выходом всё проверяю.",
            ["Whatever we carry, we should check it before setting out."] = "Что бы мы ни взяли, перед выходом всё нужно проверить.",
            ["Preparation is easier than mending a mistake far from home."] = "Подготовиться проще, чем исправлять ошибку вдали от дома.",
            ["Come, there is no need to hurry your words."] = "Говори спокойно, спешить незачем.",
            ["You have something to eat for the road, I hope?"] = "Надеюсь, у тебя есть что поесть в дороге?",
            ["If something weighs on you, I can listen."] = "Если что-то тяготит, я выслушаю.",
            ["A little bread set aside may mean much to a hungry neighbour."] = "Кусок хлеба, оставленный для соседа, может спасти его от голода.",
            ["I hope no one has to make the road home alone in the dark."] = "Надеюсь, никому не придётся возвращаться в одиночку по темноте.",
            ["It is easier to bear the cold when someone makes room beside the fire."] = "Холод легче переносить, когда тебе уступают место у огня.",
            ["I like to think of a catch becoming someone's supper."] = "Приятно думать, что улов станет чьим-то ужином.",
            ["A sound tool can spare someone's hands a good deal of pain."] = "Надёжный инструмент сбережёт чьи-то руки.",
            ["Choose what you need. Leave yourself enough for the road."] = "Бери нужное. Оставь себе на дорогу.",
            ["No one should feel a stranger for long at a shared table."] = "За общим столом никто не должен долго чувствовать себя чужим.",
            ["Keep enough for supper, whatever luck brings."] = "Что бы ни принесла удача, оставь себе на ужин.",
            ["You need not hide a weary heart behind a brave face."] = "Не обязательно прятать усталость за храбрым видом.",
            ["What do you like to have with you on a long road?"] = "Что любишь брать с собой в дальнюю дорогу?",
            ["A little extra bread, in case someone has none."] = "Немного лишнего хлеба, на случай если у кого-то не окажется.",
            ["A good companion can matter as much as a full pack."] = "Хороший спутник порой важен не меньше полной сумы.",
            ["I would hate to leave someone hungry on the road."] = "Не хочется оставлять кого-то голодным в дороге.",
            ["Well met. I am listening."] = "Здравствуй. Я слушаю.",
            ["A few quiet words suit me well."] = "Тихий разговор мне по душе.",
            ["No need to fill every silence."] = "Не каждую паузу нужно заполнять словами.",
            ["I like the sound of rain when there is a roof between us."] = "Люблю слушать дождь, когда между нами крыша.",
            ["A sharp knife and a quiet corner. That is enough for carving."] = "Острый нож и тихий угол. Для резьбы по дереву довольно.",
            ["Some stories are better heard than told."] = "Иные истории лучше слушать, чем рассказывать.",
            ["I would rather watch the line than talk over it."] = "Предпочитаю следить за леской, а не разговаривать над ней.",
            ["The edge tells you more than a boast."] = "Кромка клинка скажет больше похвальбы.",
            ["Take your time looking. I can wait."] = "Осмотрись спокойно. Я подожду.",
            ["A quiet guest is no less welcome."] = "Тихий гость ничуть не хуже других.",
            ["I prefer a quiet game."] = "Мне больше по душе тихая игра.",
            ["Quiet company can be pleasant too."] = "Молчать вместе тоже приятно.",
            ["What do you carry for a long journey?"] = "Что берёшь в дальний путь?",
            ["Bread. A knife. Dry cloth."] = "Хлеб. Нож. Сухую ткань.",
            ["Best keep the pack manageable."] = "Лучше брать посильную ношу.",
            ["Enough to get there and back."] = "Достаточно, чтобы дойти и вернуться.",
            ["Well met. Nothing troubling you on the road, I hope?"] = "Здравствуй. Надеюсь, в дороге всё обошлось?",
            ["You will take care on your way back, will you not?"] = "На обратном пути побережёшь себя, ладно?",
            ["A few words might take my mind off things."] = "Разговор, может, поможет отвлечься от тревог.",
            ["I always wonder whether there is enough dry wood put aside."] = "Всё думаю, достаточно ли сухих дров отложено.",
            ["A frayed rope troubles me more than it troubles most folk."] = "Потрёпанная верёвка тревожит меня сильнее, чем других.",
            ["I hope everyone remembers food for the journey home."] = "Надеюсь, никто не забудет еду на обратную дорогу.",
            ["I would hate to lose my footing for the sake of one more fish."] = "Не хочется оступиться ради ещё одной рыбки.",
            ["I worry about the crack an eye might miss."] = "Тревожно за трещину, которую глаз может не заметить.",
            ["I always fear forgetting something needed on the road."] = "Всё боюсь забыть что-нибудь нужное в дороге.",
            ["I hope there will be enough to go around."] = "Надеюсь, на всех хватит.",
            ["Only a little wager. I would fret over anything larger."] = "Только маленькая ставка. Из-за большой буду переживать.",
            ["I find it easier to talk when nothing is hurried."] = "Мне спокойнее разговаривать, когда никто не торопит.",
            ["What do you pack for a long road? I always fear forgetting something."] = "Что берёшь в дальнюю дорогу? Всё боюсь что-нибудь забыть.",
            ["Spare cord and extra food. What if the journey takes longer?"] = "Запасную верёвку и побольше еды. А вдруг дорога затянется?",
            ["Even with a full pack, I wonder what we might have missed."] = "Даже с полной сумой думаю, не забыли ли мы чего.",
            ["I know we cannot carry everything. Still, I worry."] = "Знаю, всего с собой не унесёшь. Но всё равно тревожно.",
            ["Will you try this bait on your next outing?"] = "Попробуешь эту наживку, когда снова пойдёшь рыбачить?",
            ["Will you try forging a weapon from these bars?"] = "Попробуешь выковать оружие из этих слитков?",
            ["Could you find better fare for tomorrow?"] = "Поищешь еду получше к завтра?",
            ["Could you find finer goods for tomorrow?"] = "Поищешь товар получше к завтра?",
            ["100 coins; good mood helps find the best available fare. Food sold separately."] = "100 монет; в хорошем настроении проще найти лучшую доступную еду. Еда продаётся отдельно.",
            ["100 coins; good mood helps find the best available goods. Goods sold separately."] = "100 монет; в хорошем настроении проще найти лучшие доступные товары. Товары продаются отдельно.",
            ["Choose 20 matching bars. 40–90% chance for tomorrow; good mood helps. Weapon sold separately."] = "Нужно 20 одинаковых слитков. Шанс 40–90% к завтра; хорошее настроение помогает. Оружие продаётся отдельно.",
            ["Choose 20 bait. 60–90% chance on the next safe fishing day; good mood helps. Fish sold separately."] = "Нужно 20 единиц наживки. Шанс 60–90% в следующий подходящий день рыбалки; хорошее настроение помогает. Рыба продаётся отдельно.",
            ["25 coins; no guaranteed improvement. Food sold separately."] = "25 монет; улучшение не гарантировано. Еда продаётся отдельно.",
            ["30 coins; no guaranteed improvement. Goods sold separately."] = "30 монет; улучшение не гарантировано. Товары продаются отдельно.",
            ["Rain's coming down. I'll wait under a roof for a while."] = "Начался дождь. Немного пережду под крышей.",
            ["The rain has passed."] = "Дождь прошёл.",
            ["The wind is too strong for fishing. I'll check what needs doing here."] = "Ветер слишком сильный для рыбалки. Посмотрю, что здесь нужно сделать.",
            ["I'll cast again once the wind settles. There's other work to do meanwhile."] = "Снова заброшу удочку, когда ветер стихнет. А пока есть другая работа.",
            ["Could you move, please? I need to get through."] = "Можешь подвинуться, пожалуйста? Мне нужно пройти.",
            ["There is little wood or resin left here. Could someone bring more?"] = "Здесь почти не осталось дров и смолы. Принесёт кто-нибудь ещё?",
            ["There is little firewood left here. Could someone bring more?"] = "Здесь дров почти не осталось. Принесёт кто-нибудь ещё?",
            ["There is little resin left here. Could someone bring more?"] = "Здесь смолы почти не осталось. Принесёт кто-нибудь ещё?",
            ["We're running low on wood and resin at home. Could someone bring more?"] = "Дома заканчиваются дрова и смола. Может кто-нибудь принести ещё?",
            ["We're running low on wood at home. Could someone bring more?"] = "Дома заканчиваются дрова. Может кто-нибудь принести ещё?",
            ["We're running low on resin at home. Could someone bring more?"] = "Дома заканчивается смола. Может кто-нибудь принести ещё?",
            ["I would like to try fishing. Perhaps someone could teach me to cast a line."] = "Хочется попробовать рыбалку. Может, кто-нибудь научит меня закидывать удочку.",
            ["I wonder whether I could learn a smith's trade. Everyone needs good tools."] = "Интересно, получится ли у меня освоить кузнечное дело? Хорошие инструменты всем нужны.",
            ["A little stall of my own might suit me. I would like to try trading."] = "Небольшая собственная лавка — почему бы и нет? Хочется попробовать торговлю.",
            ["Someday I would like to run a tavern. Warm meals and a welcome at the door."] = "Когда-нибудь {speaker:я бы хотел|я бы хотела|хочется} открыть трактир. Горячая еда и радушный приём.",
            ["I have not found my trade yet. There must be something useful I can learn."] = "{speaker:Я пока не нашёл|Я пока не нашла|Пока не удалось найти} своё дело. Наверняка можно научиться чему-нибудь полезному.",
            ["Wait... I should be dead. Is this the afterlife?"] = "Постой... {speaker:Я ведь должен быть мёртв|Я ведь должна быть мертва|Это ведь должна быть смерть}. Это загробный мир?",
            ["I really should not have drunk so much yesterday."] = "Не стоило вчера столько пить.",
            ["One moment, darkness. The next, this. Where am I?"] = "Только что была темнота... А теперь это. Где я?",
            ["Well, my feet are on the ground. That is a start."] = "Ну, земля под ногами есть. Уже неплохо.",
            ["Did someone call for me, or is this another strange dream?"] = "Меня кто-то звал, или это опять странный сон?",
            ["If this is the afterlife, I hope there is supper."] = "Если это загробный мир, надеюсь, ужин здесь подают.",
            ["A little warning next time, please!"] = "В следующий раз хоть предупреди!",
            ["That was quicker than walking. What do you need?"] = "Это быстрее, чем пешком. Что нужно?",
            ["Here again? Give me a moment to catch my breath."] = "Снова здесь? Дай хоть дух перевести.",
            ["Actions"] = "Действия",
            ["Give bait"] = "Дать наживку",
            ["More bait"] = "Ещё наживка",
            ["Show me today's fish"] = "Покажи сегодняшний улов",
            ["Choose 20 bait. 60% chance on the next safe fishing day; fish sold separately."] = "Нужно 20 единиц наживки. Шанс 60% в следующий подходящий день рыбалки; рыба продаётся отдельно.",
            ["Try this bait tomorrow? 20 bait; 60% chance when the water is safe. Fish sold separately."] = "Попробуешь эту наживку завтра? Нужно 20 штук; шанс 60%, когда вода спокойна. Рыба продаётся отдельно.",
            ["I will try this bait on my next fishing day, when the water is safe. No promises about the catch."] = "Попробую эту наживку в следующий день рыбалки, когда вода будет спокойной. Улов обещать не могу.",
            ["No catch yet. I need some time by the water."] = "Улова пока нет. Нужно ещё посидеть с удочкой.",
            ["Nothing bit today. Sorry, no fish to sell."] = "Сегодня не клевало. Извини, продавать нечего.",
            ["The last fish is gone. Try me after my next catch."] = "Последнюю рыбу уже разобрали. Приходи за следующим уловом.",
            ["The fish left over went into supper. We shall see what the next catch brings."] = "Остатки улова пошли на ужин. Посмотрим, что принесёт следующая рыбалка.",
            ["My line is put away for now. Find me when I am fishing again."] = "Пока удочку откладываю. Приходи, когда снова буду рыбачить.",
            ["The bait brought in a better catch. Have a look at the fish."] = "С этой наживкой улов вышел получше. Посмотри на рыбу.",
            ["The bait did not bring a better catch this time."] = "В этот раз наживка не помогла поймать рыбу получше.",
            ["Here is today's catch."] = "Вот сегодняшний улов.",
            ["A few fish for your supper?"] = "Рыбки к ужину?",
            ["Have a look before the catch sells out."] = "Посмотри, пока весь улов не разобрали.",
            ["Patience catches more fish than hurry."] = "Терпение в рыбалке полезнее спешки.",
            ["I keep an eye on the wind as well as the line."] = "Слежу и за леской, и за ветром.",
            ["A quiet bank and steady hands. That is a good start."] = "Тихий берег и твёрдая рука. Уже хорошее начало.",
            ["Does the wind change your plans?"] = "Ветер меняет твои планы?",
            ["If the water turns rough, the fish can wait."] = "Когда поднимаются волны, рыба подождёт.",
            ["Even when the catch has been poor?"] = "Даже если улов скудный?",
            ["Better an empty basket than a swim I did not choose."] = "Лучше пустая корзина, чем незапланированное купание.",
            ["What helps when the fish will not bite?"] = "Что помогает, когда не клюёт?",
            ["Patience, and sometimes a different bait."] = "Терпение. А иногда другая наживка.",
            ["So there is no certain trick?"] = "Значит, верного способа нет?",
            ["If there were, every basket would be full."] = "Был бы — все корзины были бы полными.",
            ["Do you prefer fishing alone?"] = "Тебе больше нравится рыбачить без компании?",
            ["Quiet helps, but company makes the waiting shorter."] = "Тишина помогает, но с компанией ждать веселее.",
            ["I can keep my voice down."] = "Могу говорить потише.",
            ["Then there is room on the bank for both of us."] = "Тогда на берегу найдётся место для нас обоих.",
            ["Please wait a moment."] = "Подожди немного.",
            ["Controller: D-pad/stick to choose, A confirm, B back"] = "Геймпад: крестовина/стик — выбор, A — принять, B — назад",
            ["Mmm... let me sleep."] = "М-м-м... дай поспать.",
            ["Zzz..."] = "Хр-р-р...",
            ["A little longer... come back when I am awake."] = "Ещё немного... приходи, когда проснусь.",
            ["What is on the menu?"] = "Что у тебя в меню?",
            ["Let me see your metalwork and supplies"] = "Покажи свои изделия и материалы",
            ["Have a look at today's food and mead."] = "Посмотри, какая сегодня еда и медовуха.",
            ["Something for supper, or a bite for the road?"] = "Что-нибудь к ужину или перекус в дорогу?",
            ["Take your time choosing a meal."] = "Выбирай еду, не торопись.",
            ["Lox pie is on the menu today! A little treat from the oven."] = "Сегодня в меню пирог с мясом быкозавра! Угощение из печи.",
            ["There is lox pie today, if you fancy something special."] = "Сегодня есть пирог с мясом быкозавра, если хочется чего-нибудь особенного.",
            ["Lox meat is on the menu! A hearty meal for a hungry traveller."] = "В меню мясо быкозавра! Сытный обед для голодного путника.",
            ["I have roast lox today. It is not every day we serve that."] = "Сегодня есть жаркое из быкозавра. Не каждый день такое подаём.",
            ["There is bread from the oven on today's menu."] = "Сегодня в меню хлеб из печи.",
            ["There is grilled meat on the menu, if you are hungry."] = "Если проголодался, в меню есть жареное мясо.",
            ["Soup or stew is on the menu today. Have a look."] = "Сегодня в меню суп или рагу. Посмотри.",
            ["I have sausages on the menu today."] = "Сегодня в меню есть колбаски.",
            ["The last of the food is gone. Come back when there is more to share."] = "Всю еду уже разобрали. Приходи, когда будет чем угостить.",
            ["Have a look at my metalwork and supplies."] = "Посмотри мои изделия и материалы.",
            ["Tell me what you need for your next piece of work."] = "Скажи, что тебе нужно для работы.",
            ["Choose carefully. Good metal should be put to good use."] = "Выбирай с умом. Хорошему металлу нужно достойное применение.",
            ["Have a look at today's goods."] = "Посмотри, какие сегодня товары.",
            ["I am not ready to serve you here yet. Come back a little later."] = "Я пока не могу тебя здесь обслужить. Зайди чуть позже.",
            ["Let me get back to the counter, then we can see about a meal."] = "Дай вернуться за стойку, тогда и подберём тебе еду.",
            ["Give me a moment to put my work aside."] = "Дай минутку отложить работу.",
            ["I will look for finer ingredients. Ask about tomorrow's menu, but no promises."] = "Поищу ингредиенты получше. Спроси завтра о меню, но ничего не обещаю.",
            ["I will try those bars at the forge. Ask me about the weapon tomorrow."] = "Попробую выковать оружие из этих слитков. Спроси завтра, что получилось.",
            ["I cannot take another order just now."] = "Сейчас я не могу принять ещё один заказ.",
            ["I found something finer for the menu. Have a look."] = "{speaker:Нашёл|Нашла|Удалось найти} кое-что получше для меню. Посмотри.",
            ["I could not find better ingredients this time. Sorry, friend."] = "В этот раз ингредиентов получше не нашлось. Извини{listener:, друг|, подруга|}.",
            ["Assigned to"] = "Закреплена за",
            ["Assigned to a resident"] = "Закреплена за жителем",
            ["This bed is occupied by a resident."] = "Эта кровать занята жителем.",
            ["Change seat"] = "Пересесть",
            ["Why don't you try another seat?"] = "Может, пересядешь на другое место?",
            ["I will see if another seat is free."] = "Посмотрю, есть ли другое свободное место.",
            ["Give me a moment to get settled first."] = "Дай мне сначала немного освоиться.",
            ["Give me a moment before I change seats again."] = "Подожди немного, прежде чем я снова пересяду.",
            ["Give me a moment to find a way to another seat."] = "Дай мне немного времени найти путь к другому месту.",
            ["I cannot get down safely just now. I will stay here."] = "Сейчас не получается безопасно спуститься. Пока останусь здесь.",
            ["No good spot free just now. I will stay here."] = "Сейчас подходящего свободного места нет. Останусь здесь.",
            ["That wind could carry a careless word halfway across the water."] = "Такой ветер унесёт неосторожное слово на другой берег.",
            ["A day for tying things down before they take flight."] = "Сегодня лучше всё привязать, пока не улетело.",
            ["I would think twice before taking a small boat out in this wind."] = "{speaker:Я бы дважды подумал|Я бы дважды подумала|Стоит дважды подумать}, прежде чем выйти на маленькой лодке в такой ветер.",
            ["Rain makes even a short road feel long."] = "Под дождём даже короткая дорога кажется долгой.",
            ["Good weather for a roof and patient company."] = "В такую погоду хорошо сидеть под крышей в спокойной компании.",
            ["Best keep the firewood somewhere dry in this rain."] = "В такой дождь дрова лучше держать в сухом месте.",
            ["Let the storm have the roads for a while."] = "Пусть дороги пока побудут во власти бури.",
            ["I would leave any sea voyage until this storm passes."] = "С морским путешествием {speaker:я бы подождал|я бы подождала|лучше подождать}, пока буря не утихнет.",
            ["A sound roof earns its keep in weather like this."] = "В такую погоду крепкая крыша оправдывает все труды.",
            ["A heavy-looking sky today. Hard to read its intentions."] = "Сегодня небо хмурое. Не поймёшь, чего от него ждать.",
            ["Those clouds make the day feel quieter somehow."] = "Под этими облаками день почему-то кажется тише.",
            ["Plenty of cloud overhead. I would not promise anyone sunshine."] = "Над головой полно облаков. {speaker:Солнца я бы никому не обещал|Солнца я бы никому не обещала|На солнце лучше не рассчитывать}.",
            ["A clear sky is a welcome change of scenery."] = "Ясное небо приятно видеть.",
            ["Not much cloud to hide the sky just now."] = "Сейчас облака почти не закрывают небо.",
            ["I like a sky with room for the eyes to wander."] = "Люблю, когда по небу можно свободно блуждать взглядом.",
            ["Dawn is a fine time to listen for birds."] = "На рассвете хорошо слушать птиц.",
            ["Another morning beginning. I wonder what it will bring."] = "Начинается новое утро. Интересно, что оно принесёт.",
            ["There is something peaceful about the start of a day."] = "В начале дня есть что-то умиротворяющее.",
            ["The morning always seems shorter once the tasks begin."] = "Стоит взяться за дела, и утро пролетает незаметно.",
            ["A crust of bread tastes better before a long walk."] = "Перед долгой дорогой и корка хлеба вкуснее.",
            ["No need to spend all your strength before midday."] = "Не стоит тратить все силы до полудня.",
            ["Half the day has a way of slipping past unnoticed."] = "Половина дня умеет проходить незаметно.",
            ["Around midday I always begin thinking about a meal."] = "К полудню я всегда начинаю думать о еде.",
            ["By midday, even a dry crust sounds tempting."] = "К полудню даже сухая корка кажется заманчивой.",
            ["Still time to finish something before evening."] = "До вечера ещё можно что-нибудь закончить.",
            ["A loose boot strap can make a short road feel endless."] = "С развязанным ремешком на сапоге и короткая дорога кажется бесконечной.",
            ["Best leave the longest journey for an earlier start."] = "Самую дальнюю дорогу лучше начинать пораньше.",
            ["The day is drawing to a close. Time to think of the road home."] = "День подходит к концу. Пора подумать о дороге домой.",
            ["Come evening, I would trade a fine view for a dry bench."] = "К вечеру сухая скамья милее любого красивого вида.",
            ["I hope everyone finds their way home before the night settles in."] = "Надеюсь, все успеют добраться домой до наступления ночи.",
            ["Night is easier with a familiar voice nearby."] = "Ночь легче проходит, когда рядом знакомый голос.",
            ["A loose shutter sounds twice as loud after dark."] = "Ночью незакреплённая ставня гремит вдвое громче.",
            ["A quiet conversation suits this hour better than a long road."] = "В этот час спокойный разговор лучше дальней дороги.",
            ["Is there a secret to keeping a tavern peaceful?"] = "Есть секрет, как сохранить мир в таверне?",
            ["Listen before a grumble becomes an argument."] = "Выслушать недовольного, пока ворчание не стало ссорой.",
            ["And when listening is not enough?"] = "А если выслушать недостаточно?",
            ["Then I remind them who has to mend the chairs."] = "Тогда напоминаю, кому потом чинить стулья.",
            ["Would you rather sell one costly thing or a dozen ordinary ones?"] = "Что лучше продать: одну дорогую вещь или дюжину обычных?",
            ["Ordinary things give people a reason to return."] = "За обычными вещами люди возвращаются.",
            ["There is comfort in knowing what you will find."] = "Приятно знать, что найдёшь нужное.",
            ["That is worth more to a shop than a grand boast."] = "Для лавки это ценнее громкого хвастовства.",
            ["Can a worn tool always be saved?"] = "Изношенный инструмент всегда можно спасти?",
            ["Not always. Some cracks run deeper than they look."] = "Не всегда. Бывают трещины глубже, чем кажется.",
            ["Hard to put aside something familiar."] = "Трудно расстаться с привычной вещью.",
            ["Harder to trust it when you know it may break."] = "Ещё труднее доверять ей, зная, что она может сломаться.",
            ["Do you remember every wager you have won?"] = "Ты помнишь каждое выигранное пари?",
            ["No, but I remember who laughed with me."] = "Нет, но помню, кто смеялся вместе со мной.",
            ["Even when you lost?"] = "Даже {listener:когда ты проигрывал|когда ты проигрывала|после проигрыша}?",
            ["Those are the friends worth keeping."] = "Такими друзьями и стоит дорожить.",
            ["Would you build a home beside the sea?"] = "{listener:Ты бы построил|Ты бы построила|Хочется построить} дом у моря?",
            ["Perhaps, if I could keep the wind out."] = "Возможно, если получится укрыться от ветра.",
            ["You would never lack a view."] = "Зато на вид жаловаться не пришлось бы.",
            ["A fine view is better through a well-fitted door."] = "Прекрасный вид ещё лучше за плотно подогнанной дверью.",
            ["Take your time. A meal is better without one eye on the door."] = "Не спеши. Есть приятнее, когда не приходится всё время поглядывать на дверь.",
            ["I like a lively table, provided nobody starts throwing the mugs."] = "Люблю оживлённые застолья — пока никто не начинает бросаться кружками.",
            ["What do you miss most on the road: a warm hearth or a proper supper?"] = "Чего тебе больше не хватает в дороге: тёплого очага или доброго ужина?",
            ["A quiet guest is welcome too. Not everyone comes here for stories."] = "Тихим гостям {speaker:я тоже рад|я тоже рада|здесь тоже рады}. Не все приходят сюда за рассказами.",
            ["A comfortable grip matters more than a pretty blade."] = "Удобная рукоять важнее красивого клинка.",
            ["Salt water is no friend to a good edge. Dry your gear after sailing."] = "Солёная вода клинку не друг. Суши снаряжение после плавания.",
            ["I would rather hear a complaint here than have a weapon fail you out there."] = "Лучше выслушать жалобу здесь, чем узнать, что оружие подвело тебя в бою.",
            ["The hammer is the noisy part. Most of the work is knowing where to strike."] = "Молот — лишь шумная часть работы. Главное — знать, куда бить.",
            ["A full pack feels heavier on the way home. Choose what you need."] = "На обратном пути полный рюкзак кажется тяжелее. Бери то, что нужно.",
            ["Rare does not always mean useful. Plain wood has saved plenty of journeys."] = "Редкое не всегда полезнее. Простые дрова выручали многих путников.",
            ["What is hard to come by on your travels? I keep an ear out for such things."] = "Чего не хватает в твоих странствиях? Буду знать, о чём поспрашивать.",
            ["I prefer a customer who comes back to one who regrets the price."] = "Лучше покупатель, который вернётся, чем тот, кто жалеет о потраченных монетах.",
            ["The best seat is the one with room for another friend."] = "Лучшее место — там, где рядом поместится ещё один друг.",
            ["I enjoy a wager, but a good story lasts longer than the winnings."] = "Люблю пари, но хорошая история помнится дольше выигрыша.",
            ["No need to spend a coin just to keep me company."] = "Чтобы составить мне компанию, тратить монеты не нужно.",
            ["Some evenings are better spent listening than trying your luck."] = "Иной вечер лучше провести за разговорами, чем испытывать удачу.",
            ["You need not have a clever line ready. A simple hello will do."] = "Не нужно придумывать остроумную фразу. Простого приветствия достаточно.",
            ["I can spare a kind word even when the day is long."] = "Даже в долгий день у меня найдётся доброе слово.",
            ["Some people want to talk, others want a little quiet. Which are you?"] = "Одним хочется поговорить, другим — немного тишины. А тебе?",
            ["Leave the road at the door for a moment. You look as though you have plenty on your mind."] = "Оставь дорожные заботы за порогом хоть на минуту. Кажется, у тебя многое на уме.",
            ["A friendly voice makes a long day easier."] = "С добрым собеседником и долгий день легче.",
            ["Do you prefer the sea road or keeping solid ground under your boots?"] = "Что тебе ближе: морская дорога или твёрдая земля под ногами?",
            ["A little company makes the ordinary hours easier."] = "В хорошей компании и будни проходят легче.",
            ["There is always another task, but it can wait for a greeting."] = "Дела всегда найдутся, но поздороваться они не помешают.",
            ["You no longer have the agreed coins. Another time, perhaps."] = "У тебя больше нет оговорённой суммы. Может быть, в другой раз.",
            ["We must check the earlier payment before making another request."] = "Сначала нужно разобраться с прежней оплатой, потом примем новый заказ.",
            ["Let me check your earlier request first."] = "Дай сначала проверить твой прежний заказ.",
            ["I will see what I can find. Ask me tomorrow, but no promises."] = "Посмотрю, что удастся найти. Спроси завтра, но ничего не обещаю.",
            ["My hands are full. Ask me again later."] = "Хлопот пока хватает. Спроси попозже.",
            ["Bring the agreed payment, and we can arrange it."] = "Принеси оговорённую плату, и тогда договоримся.",
            ["Those metal bars worked well. I managed to forge a sound weapon from them."] = "Из тех слитков удалось выковать добротное оружие.",
            ["I could not get a sound weapon from that batch. I will not sell you flawed work."] = "Из той партии не вышло добротного оружия. Брак я тебе не продам.",
            ["There are finer goods to be had now. Take a look while they last."] = "Теперь есть товар получше. Посмотри, пока не разобрали.",
            ["Nothing finer to offer this time. Sorry, friend."] = "В этот раз ничего получше нет. Прости{listener:, друг|, подруга|}.",
            ["My hammer rests for now. Find me when I am back at the forge."] = "Молот пока отложен. Найдёшь меня, когда вернусь к горну.",
            ["I am resting a while. Find me when I am back behind the counter."] = "Немного передохну. Приходи, когда вернусь за прилавок.",
            ["Trading can wait. Find me when I am back at my stall."] = "Торговля подождёт. Приходи, когда вернусь в лавку.",
            ["Not just now, dear. Come back when I am ready for company."] = "Не сейчас{listener:, милый|, милая|}. Приходи, когда будет время побыть вместе.",
            ["No wagers just now. Let us enjoy the company instead."] = "Сейчас без ставок. Давай просто посидим в хорошей компании.",
            ["I am enjoying a little company before the day carries on."] = "Пока есть время, приятно побыть в хорошей компании.",
            ["No business for a little while. Pull up a seat and keep me company."] = "Делам пора немного подождать. Присаживайся, побудем в компании.",
            ["Next stock"] = "На завтра",
            ["Order weapon"] = "Заказать оружие",
            ["Improve menu"] = "Улучшить меню",
            ["Improve stock"] = "Улучшить товары",
            ["Edit clothing and equipment"] = "Изменить одежду и снаряжение",
            ["Ask about mood and what is bothering them"] = "Спросить о настроении и о том, что тревожит",
            ["Back\nEsc"] = "Назад\nEsc",
            ["Bronze"] = "Бронза",
            ["Iron"] = "Железо",
            ["Silver"] = "Серебро",
            ["Black metal"] = "Чёрный металл",
            ["Flametal"] = "Огнеметалл",
            ["Choose 20 matching bars. 40% chance for tomorrow; weapon sold separately."] = "Выбери 20 одинаковых слитков. Шанс 40% к завтра; покупка оружия отдельно.",
            ["Try forging a weapon for tomorrow? Choose the metal: 20 matching bars; 40% chance."] = "Попробуешь выковать оружие к завтра? Выбери металл: 20 одинаковых слитков; шанс 40%.",
            ["Could you find better fare for tomorrow? 25 coins; no promises."] = "Поищешь еду получше к завтра? 25 монет; без обещаний.",
            ["Could you find finer goods for tomorrow? 30 coins; no promises."] = "Поищешь товары получше к завтра? 30 монет; без обещаний.",
            ["What makes a good stew?"] = "Как сварить хорошую похлёбку?",
            ["Good ingredients, and enough time by the fire."] = "Нужны хорошие продукты и время у огня.",
            ["So there is no hurrying it?"] = "Значит, торопиться не стоит?",
            ["Only if you enjoy chewing tough meat."] = "Разве что любишь жевать жёсткое мясо.",
            ["What would you take on a long journey?"] = "Какую еду взять в дальнюю дорогу?",
            ["Something filling, and a little variety."] = "Что-нибудь сытное, и лучше разную еду.",
            ["Not just the same meal every day, then."] = "Не стоит каждый день есть одно и то же?",
            ["A full pack is better when you enjoy what is in it."] = "Полная сумка радует больше, когда еда в ней по вкусу.",
            ["How do you judge a fair price?"] = "Как определить справедливую цену?",
            ["By the work and the danger it takes to bring goods here."] = "По труду и опасностям, с которыми товар сюда доставляют.",
            ["So a short road can make a difference?"] = "Значит, короткая дорога тоже важна?",
            ["A safe road even more than a short one."] = "Безопасная дорога важнее короткой.",
            ["What supplies are worth keeping close?"] = "Какие припасы всегда стоит держать под рукой?",
            ["Wood and resin. Small repairs never wait for a grand plan."] = "Дерево и смолу. Мелкий ремонт не ждёт великих планов.",
            ["Easy to overlook the ordinary things."] = "О простых вещах легко забыть.",
            ["Until a light goes out when you need it."] = "Пока свет не погаснет в самый неподходящий момент.",
            ["How do you keep a blade in good order?"] = "Как сохранить клинок в хорошем состоянии?",
            ["Give it attention before it fails you."] = "Ухаживай за ним до того, как он тебя подведёт.",
            ["Better here than halfway through a fight."] = "Лучше здесь, чем посреди боя.",
            ["That is a lesson worth learning without a scar."] = "Такой урок лучше усвоить без шрама.",
            ["Is fine metal enough to make a good tool?"] = "Для хорошего инструмента достаточно хорошего металла?",
            ["It helps, but careful work matters just as much."] = "Это важно, но тщательная работа значит не меньше.",
            ["Then patience belongs beside the hammer."] = "Значит, терпение нужно не меньше молота.",
            ["And knowing when to put the hammer down."] = "И ещё нужно знать, когда молот пора отложить.",
            ["What is your advice for a small wager?"] = "Что посоветуешь перед небольшой ставкой?",
            ["Decide what you can spare before you begin."] = "Заранее реши, сколько можешь позволить себе потерять.",
            ["And if luck turns against you?"] = "А если удача отвернётся?",
            ["Keep enough coin for supper and leave it there."] = "Оставь монеты на ужин и на этом остановись.",
            ["Does good company improve your luck?"] = "Хорошая компания приносит удачу?",
            ["Not the odds. It makes losing less lonely."] = "На шансы не влияет. Зато проигрывать не так одиноко.",
            ["That may be worth more than a winning throw."] = "Может, это дороже удачного броска.",
            ["Especially when the conversation costs nothing."] = "Особенно когда разговор ничего не стоит.",
            ["What makes a place feel like home to you?"] = "Что делает место родным для тебя?",
            ["Somewhere to rest, and familiar voices nearby."] = "Возможность отдохнуть и знакомые голоса рядом.",
            ["More than walls and a roof, then."] = "Значит, дело не только в стенах и крыше.",
            ["The walls are quieter without the voices."] = "Без этих голосов стены слишком тихие.",
            ["Do you ever tire of the day's little tasks?"] = "Тебе не надоедают ежедневные мелкие заботы?",
            ["Sometimes. But small things keep a home together."] = "Бывает. Но именно мелочи поддерживают порядок дома.",
            ["Easier with someone to talk to."] = "С собеседником всё даётся легче.",
            ["Yes. Even a short word makes a difference."] = "Да. Даже короткий разговор многое меняет.",
            ["A fair trade."] = "Честная сделка.",
            ["Good. I will mark it off the ledger."] = "Хорошо. Отмечу в своей книге.",
            ["May it serve you well."] = "Пусть служит тебе верой и правдой.",
            ["Done. Mind the road with it."] = "Договорились. Береги покупку в дороге.",
            ["Come closer. I am already here."] = "Подойди ближе. Я уже здесь.",
            ["Follow me to my bed."] = "Пойдём со мной к постели.",
            ["A warm meal and a little mead make the road easier."] = "Горячая еда и немного медовухи скрасят дорогу.",
            ["Come in. What would you like after the road?"] = "Заходи. Чего хочется после дороги?",
            ["There is always work to do in a kitchen."] = "На кухне всегда найдётся работа.",
            ["Good iron takes patience."] = "Хорошее железо требует терпения.",
            ["Keep your tools sound, and they will see you home."] = "Береги инструменты, и они тебя не подведут.",
            ["Talk"] = "Поговорить",
            ["Wardrobe"] = "Гардероб",
            ["Trade"] = "Торговля",
            ["Gamble"] = "Сыграть",
            ["Company"] = "Компания",
            ["Leave\nEsc"] = "Уйти\nEsc",
            ["Choose an action"] = "Выберите действие",
            ["Open inventory (wardrobe)"] = "Открыть гардероб",
            ["I would like to talk"] = "Хочу поговорить",
            ["I want to have fun"] = "Хочу приятно провести время",
            ["I want to browse your goods"] = "Хочу посмотреть товары",
            ["Care for a wager?"] = "Сыграем на монеты?",
            ["Open wardrobe"] = "Открыть гардероб",
            ["Sorry, my bed is not ready."] = "Прости, моя постель ещё не готова.",
            ["Someone is using my bed. Perhaps a little later?"] = "Моя постель сейчас занята. Может, чуть позже?",
            ["Give me a moment, please. I am in the middle of something."] = "Дай мне минутку, пожалуйста. Нужно закончить одно дело.",
            ["Not now. We should find shelter first."] = "Не сейчас. Сначала надо укрыться.",
            ["Sorry, I cannot get to my bed right now. Could you check that the way is clear?"] = "Прости, к постели сейчас не пройти. Посмотришь, что загородило дорогу?",
            ["Sorry, we will have to leave it for another time."] = "Прости, придётся отложить это до другого раза.",
            ["Stay close to shelter. There is danger nearby."] = "Держись ближе к укрытию. Рядом опасность.",
            ["Looking for supplies? Ask to see my goods."] = "Нужны припасы? Посмотри мои товары.",
            ["An honest coin always finds a welcome here."] = "Честной монете здесь всегда рады.",
            ["Care for a small wager?"] = "Как насчёт небольшой ставки?",
            ["Pull up a chair. There is no hurry."] = "Присаживайся. Спешить некуда.",
            ["Some company would be welcome."] = "{speaker:Хорошей компании я всегда рад|Хорошей компании я всегда рада|Хорошая компания всегда кстати}.",
            ["A quiet moment together? Just ask."] = "Хочешь побыть вдвоём? Только скажи.",
            ["Well met. How has the road treated you?"] = "Здравствуй. Как дорога?",
            ["I hope the road treated you kindly."] = "Надеюсь, дорога была к тебе добра.",
            ["Someone is already waiting for you. Another time, perhaps?"] = "Тебя уже ждут. Может, в другой раз?",
            ["Not with danger about. We can trade later."] = "Сейчас опасно. Поторгуем позже.",
            ["My stall is not ready yet. Come back a little later."] = "Моя лавка ещё не готова. Загляни чуть позже.",
            ["Trading can wait a little. Come back another time."] = "Торговля немного подождёт. Загляни в другой раз.",
            ["Let me get to my stall first, then we can trade."] = "Дай мне сначала добраться до прилавка, тогда и поторгуем.",
            ["Take a look. The stock is fresh enough."] = "Посмотри, что сегодня есть в продаже.",
            ["Everything on the counter is for sale."] = "Всё на прилавке продаётся.",
            ["Coin first, goods second. Have a look."] = "Сначала монета, потом товар. Выбирай.",
            ["I may have something useful for your road."] = "Может, найдётся что-нибудь полезное тебе в дорогу.",
            ["Not while there is danger about. Keep your coins safe."] = "Пока рядом опасность — не до игры. Береги монеты.",
            ["I have not found a place for our game yet."] = "Для нашей игры пока нет подходящего места.",
            ["No wagers just now. Another time, perhaps."] = "Сейчас не до ставок. Может, в другой раз.",
            ["Let me find a seat first, then we can play."] = "Дай мне сначала найти место, где сесть, потом сыграем.",
            ["You will need a coin to play. Come back when you have one."] = "Для игры нужна монета. Приходи, когда будет что поставить.",
            ["Fortune favors you this time."] = "На этот раз удача на твоей стороне.",
            ["A clean win. Do not spend it all here."] = "Честная победа. Не оставь здесь весь выигрыш.",
            ["The throw is yours. Well played."] = "Этот бросок твой. Хорошая игра.",
            ["Luck sat on your side of the table."] = "Удача уселась на твоей стороне стола.",
            ["Not your lucky throw."] = "Не самый удачный бросок.",
            ["The table takes its due."] = "Стол забирает своё.",
            ["Fortune looked the other way."] = "Удача отвернулась.",
            ["A small loss, if you have sense enough to stop."] = "Небольшой проигрыш — если вовремя остановиться.",
            ["The alarm has ended. Back to our lives."] = "Тревога позади. Возвращаемся к своим делам.",
            ["Danger nearby! Stay close to home!"] = "Опасность рядом! Держитесь ближе к дому!",
            ["Hey, don't push!"] = "Эй, не толкайся!",
            ["Keep your head down until the danger passes."] = "Не высовывайся, пока опасность не минует.",
            ["This is no time to linger outside."] = "Сейчас не время стоять под открытым небом.",
            ["The counter can wait until morning."] = "Прилавок подождёт до утра.",
            ["The counter can wait. Even a trader needs a little peace."] = "Прилавок подождёт. Даже торговцу нужен покой.",
            ["The goods will still be there when I return."] = "Товары никуда не денутся, пока меня нет.",
            ["I will count the stock at first light."] = "Пересчитаю товары с первыми лучами солнца.",
            ["Even a trader must rest sometime."] = "Даже торговцу иногда нужен отдых.",
            ["Count your goods twice before you tie the bundle."] = "Пересчитай товар дважды, прежде чем завязывать тюк.",
            ["Travelers always need wood and good leather."] = "Путникам всегда нужны древесина и хорошая кожа.",
            ["Business has its own kind of weather."] = "В торговле тоже бывают ясные и ненастные дни.",
            ["I should return to the counter soon."] = "Пора бы вернуться к прилавку.",
            ["Fortune turns when she pleases."] = "Удача поворачивается, когда ей вздумается.",
            ["A steady hand still needs a lucky throw."] = "Даже твёрдой руке нужен удачный бросок.",
            ["The next wager is always the tempting one."] = "Следующая ставка всегда кажется самой заманчивой.",
            ["I know better than to chase a loss. Usually."] = "Знаю, что не стоит отыгрываться. Обычно.",
            ["I like a little company after dusk."] = "После заката приятно побыть в компании.",
            ["Some folk become honest only after dark."] = "Некоторые становятся откровенными только после темноты.",
            ["It has been a long evening."] = "Долгий сегодня вечер.",
            ["Everyone carries a story they do not tell."] = "У каждого есть история, о которой он молчит.",
            ["A kind word costs less than most comforts."] = "Доброе слово дешевле многих утешений.",
            ["I wonder what company the evening will bring."] = "Интересно, кто заглянет вечером.",
            ["May the night pass quietly."] = "Пусть ночь пройдёт тихо.",
            ["Keep close to the fire after dark."] = "После темноты держись ближе к огню.",
            ["May the night pass without trouble."] = "Пусть ночь пройдёт спокойно.",
            ["How fares your day?"] = "Как проходит день?",
            ["I should return to my duties soon."] = "Скоро пора возвращаться к делам.",
            ["It is good to see you."] = "Приятно тебя видеть.",
            ["Have you heard any news?"] = "Есть какие-нибудь новости?",
            ["Good day."] = "Доброго дня.",
            ["Safe travels."] = "Счастливого пути.",
            ["It is good to see a friendly face."] = "Приятно видеть дружелюбное лицо."
        };

        /// <summary>
        /// Builds the line array for one resident talking to another. It prefers
        /// relationship-specific dialogue and otherwise falls back to the general social
        /// conversation. PlanExchange calls this for every exchange that is not tense.
        /// </summary>
        internal static string[] CreateExchange(RoleplayNpc speaker, RoleplayNpc listener)
        {
            // Null means the pair has no relationship line to use. Any non-null array, even an
            // empty one, is returned unchanged, and only null leads to NpcSocialConversation.Next.
            string[] line = NpcRelationshipDialogue.Exchange(speaker, listener);
            if (line != null) return line;
            return NpcSocialConversation.Next(speaker, listener);
        }
        /// <summary>
        /// Picks a canned exchange for a resident in an established role. Skalds choose among three
        /// keys by variant modulo 3. Every other role has three slots: variant 2 selects one set,
        /// variant 0 another, and any other value the third. Example: a Fisherman with variant 5 is
        /// not 2, so it reaches the second switch; it is not 0 either, so it gets the second
        /// Fisherman key. A Skald with variant 5 loads the key ending in ".2".
        /// </summary>
        internal static string[] EstablishedExchange(NpcProfession role, int variant)
        {
            // Checked first, so Skalds never reach the switches below. Because the key is built
            // from the remainder, variants 0, 3 and 6 give the same exchange.
            if (role == NpcProfession.Skald) return NpcDialogueContent.Lines("conversationexchanges.skald." + variant % 3);
            // This switch is the whole body of the if. For variant 2, every role returns here
            // through one of its cases, including the default, so the second switch runs only for
            // other variants.
            if (variant == 2) switch (role)
            {
                case NpcProfession.Fisherman: return NpcDialogueContent.Lines("conversationexchanges.ca6e0bd9919ff04a");
                case NpcProfession.Tavernkeeper: return NpcDialogueContent.Lines("conversationexchanges.5b8b8a081eba6eb9");
                case NpcProfession.Trader: return NpcDialogueContent.Lines("conversationexchanges.e6c904c6bd299f94");
                case NpcProfession.Blacksmith: return NpcDialogueContent.Lines("conversationexchanges.303247c6bd2e5005");
                case NpcProfession.Patron: return NpcDialogueContent.Lines("conversationexchanges.77f359a11e7af9f1");
                // The default covers None, Harlot and any other profession without its own case.
                default: return NpcDialogueContent.Lines("conversationexchanges.f7d0f10ae7089f47");
            }
            // Reached only for variants other than 2. Each case is a conditional expression whose
            // second branch serves every variant that is not 0, including 1, 3 and negative
            // values.
            switch (role)
            {
                case NpcProfession.Fisherman: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.4295336d05309441") : NpcDialogueContent.Lines("conversationexchanges.13480773a7c205ce");
                case NpcProfession.Tavernkeeper: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.eba609f34c9842e2") : NpcDialogueContent.Lines("conversationexchanges.4f616b61b9515d08");
                case NpcProfession.Trader: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.4b6430d4d2fb3d05") : NpcDialogueContent.Lines("conversationexchanges.826ead86936e9342");
                case NpcProfession.Blacksmith: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.fcdbbb4ad5d5d031") : NpcDialogueContent.Lines("conversationexchanges.14c1232c6e55ad20");
                case NpcProfession.Patron: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.0959d99595b222b9") : NpcDialogueContent.Lines("conversationexchanges.776428eded6a962d");
                default: return variant == 0 ? NpcDialogueContent.Lines("conversationexchanges.e9d13d4e0f604331") : NpcDialogueContent.Lines("conversationexchanges.f485809060a18574");
            }
        }
        /// <summary>
        /// Offers a line reporting how a stock or order request turned out. It returns false
        /// without a line on peers without authority, while the NPC has no memory component yet, or
        /// while the 90 second outcome cooldown is running.
        /// </summary>
        internal static bool TryStockOutcome(RoleplayNpc npc, out string line)
        {
            line = null;
            if (!IsAuthority(npc)) return false;
            NpcDialogueMemory memory = npc.GetComponent<NpcDialogueMemory>();
            // Time.time counts seconds since this game session started. Cooldowns stored in the
            // memory component are therefore session-local and are not comparable with the network
            // time used for meals.
            if (memory == null || Time.time < memory.NextStockOutcome) return false;
            line = NpcStockRequests.GetOutcomeLine(npc);
            // A null or empty outcome means there is nothing to report. Returning here, before the
            // cooldown is set, lets the next call check again straight away instead of waiting 90
            // seconds.
            if (string.IsNullOrEmpty(line)) return false;
            // The cooldown starts only after a line is actually produced. For example, a success
            // at Time.time 500 blocks further outcome lines until 590.
            memory.NextStockOutcome = Time.time + 90f;
            return true;
        }

        /// <summary>
        /// Records that the NPC ate the item identified by itemHash. It logs a wellbeing meal
        /// event, then stamps the ZDO with the meal time and a quality grade. AmbientLine turns
        /// these into a meal_good or meal_simple remark within ten minutes.
        /// </summary>
        internal static void RecordMeal(RoleplayNpc npc, int itemHash)
        {
            // Only the owning server records meals, so the two ZDO values have a single writer.
            if (!IsAuthority(npc) || ZNet.instance == null) return;
            // The wellbeing event is recorded even when the item prefab cannot be found. An
            // unknown item therefore still counts as a meal for mood, but is graded 0 below.
            NpcWellbeing.Record(npc, NpcWellbeingEvent.Meal);
            // If ObjectDB is not available, or it has no prefab for the hash, item stays null and
            // the nourishment below becomes 0 instead of throwing.
            var item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemHash);
            var drop = item == null ? null : item.GetComponent<ItemDrop>();
            // Nourishment is the sum of the item's health, stamina and eitr food values. For
            // example, an item with 30 health, 20 stamina and no eitr totals 50. A missing prefab
            // or ItemDrop component gives 0.
            float food = drop == null ? 0f : drop.m_itemData.m_shared.m_food + drop.m_itemData.m_shared.m_foodStamina + drop.m_itemData.m_shared.m_foodEitr;
            // The time comes from ZNet's network clock, truncated to whole seconds, rather than
            // from Time.time. AmbientLine later compares it against the same clock.
            npc.View.GetZDO().Set(MealTime, (long)ZNet.instance.GetTimeSeconds());
            // Grades the total: 100 or more gives 2, anything above 0 gives 1, and 0 or less gives
            // 0. For example, exactly 100 grades 2, the 50 from the example above grades 1, and a
            // missing prefab grades 0. AmbientLine skips grade 0 entirely.
            npc.View.GetZDO().Set(MealQuality, food >= 100f ? 2 : (food > 0f ? 1 : 0), false);
        }

        /// <summary>
        /// Speech logic runs only where the NPC's network view exists, is valid and is owned by
        /// this peer, and this peer is also the server. Tick, RecordMeal, ContextLine and the Try
        /// methods all return early otherwise, so remarks are produced in one place.
        /// CreateExchange, the catalog getters and Translate do not check this.
        /// </summary>
        private static bool IsAuthority(RoleplayNpc npc) => npc != null && npc.View != null && npc.View.IsValid() && npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Per-NPC driver, safe to call often. It creates the memory component on demand. At most
        /// every 30 seconds it refreshes the visitor list and the set of visible ships and
        /// residents, and it may say an ambient remark. Nothing happens while arrival speech is
        /// pending or the NPC rests in bed. Scanning also requires the NPC to stand within its home
        /// radius or its work radius.
        /// </summary>
        internal static void Tick(RoleplayNpc npc)
        {
            // Authority is checked first. Clients, and servers that do not own this NPC, run none
            // of the reactions or scanning below.
            if (!IsAuthority(npc)) return;
            // Arrival speech takes precedence. Returning before NpcObservedReactions.Tick also
            // pauses those reactions until the arrival speech clears.
            if (NpcArrivalSpeech.IsPending(npc)) return;
            // Observed reactions are ticked on every call, before the bed check and the 30 second
            // gate, so their timing does not depend on the scan cadence.
            NpcObservedReactions.Tick(npc);
            var ai = npc.GetComponent<RoleplayNpcAI>();
            // A resting NPC skips the scan entirely, so no visitors are recorded and no
            // environment remarks form while it sleeps.
            if (ai != null && ai.IsRestingInBed) return;
            var memory = npc.GetComponent<NpcDialogueMemory>();
            if (memory == null)
            {
                // Created here on demand. TryWeatherTalk also creates it, but ContextLine,
                // TryAmbientLine and TryStockOutcome do not; they return false until it exists.
                memory = npc.gameObject.AddComponent<NpcDialogueMemory>();
                // The first scan is delayed by a random 1 to 15 seconds, so NPCs loaded together
                // do not all scan on the same frame. Later scans follow the fixed 30 second
                // spacing set below.
                memory.NextScan = Time.time + UnityEngine.Random.Range(1f, 15f);
            }
            if (Time.time < memory.NextScan) return;
            // The next scan is scheduled before the home and work checks. An NPC away from both
            // still waits 30 seconds before trying again.
            memory.NextScan = Time.time + 30f;
            // Visitors not seen for more than 300 seconds are dropped, along with their equipment
            // fingerprint. A player who returns after that is recorded afresh with a new baseline.
            memory.Visitors.RemoveAll(v => Time.time - v.Seen > 300f);
            // Both radius tests use horizontal (XZ) distance and ignore height. An NPC without a
            // workplace can qualify only by being at home.
            bool home = Utils.DistanceXZ(npc.transform.position, npc.HomePosition) <= npc.HomeRadius;
            bool work = npc.HasWorkplace && Utils.DistanceXZ(npc.transform.position, npc.WorkPosition) <= npc.WorkRadius;
            // Outside both areas the scan stops here. The visitor pruning above has already
            // happened.
            if (!home && !work) return;

            List<Player> players = Player.GetAllPlayers();
            bool observed = false;
            // A player counts only if alive, within 12 m and in line of sight at head height. Each
            // such player is refreshed in the visitor list. The observed flag notes whether any
            // player qualified, and later gates the ambient remark.
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                // The 12 m limit uses full 3D distance, unlike the XZ home and work tests. A
                // player more than 12 m directly above or below the NPC is ignored.
                if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, npc.transform.position) > 12f || !Visible(npc, player.transform.position)) continue;
                Observe(memory, player);
                observed = true;
            }
            // Reuses memory.Nearby as a fixed buffer. OverlapSphereNonAlloc writes at most as many
            // colliders as the buffer holds and returns that count. A crowded area therefore
            // yields a bounded sample rather than every collider.
            int count = Physics.OverlapSphereNonAlloc(npc.transform.position, 12f, memory.Nearby);
            // Collects the ids seen in this scan. They replace memory.Observed afterwards, so the
            // next scan can tell which targets are new.
            var currentObserved = new HashSet<int>();
            for (int i = 0; i < count; i++)
            {
                Collider collider = memory.Nearby[i];
                // Each slot is cleared as it is read, so the shared buffer does not keep
                // colliders, and through them their objects, referenced between scans.
                memory.Nearby[i] = null;
                if (collider == null) continue;
                // A collider with a Ship among its parents counts as that ship even if a resident
                // is also a parent, so a resident aboard is seen as the ship.
                var ship = collider.GetComponentInParent<Ship>();
                var other = collider.GetComponentInParent<RoleplayNpc>();
                var visibleTarget = ship != null ? ship : (UnityEngine.Component)other;
                // Skips colliders that belong to neither a ship nor a resident, the NPC's own
                // colliders, and targets hidden from view.
                if (visibleTarget == null || visibleTarget == npc || !Visible(npc, visibleTarget.transform.position)) continue;
                // Several colliders of one ship or resident give the same instance id, and the
                // HashSet collapses them. An object that is unloaded and created again gets a new
                // id and so counts as new.
                int id = visibleTarget.GetInstanceID();
                // Every visible target is added before the new-target check. Targets that cannot
                // cause a remark now are still remembered for the next comparison.
                currentObserved.Add(id);
                // A remark can form only after the first scan has set Baseline, so whatever is
                // already around at the start is accepted silently. The first new target wins, and
                // a pending remark is never overwritten. Example: a ship appearing on the third
                // scan sets "ship" with a 90 second window. A resident arriving on the fourth scan
                // is ignored while that remark is still pending.
                if (memory.Baseline && !memory.Observed.Contains(id) && memory.EnvironmentRemark == null)
                {
                    // A ship target gives the ship remark, any other target the company remark.
                    // These literals must match the ship and company ids in the event
                    // dictionaries.
                    memory.EnvironmentRemark = ship != null ? "@rpnpc|ship" : "@rpnpc|company";
                    memory.EnvironmentUntil = Time.time + 90f;
                }
            }
            // Observed is replaced rather than merged. A target that leaves sight and returns
            // between scans looks new again and can prompt another remark.
            memory.Observed.Clear();
            foreach (int id in currentObserved) memory.Observed.Add(id);
            memory.Baseline = true;
            // A remark not used within 90 seconds is dropped, so stale news is not announced
            // later. AmbientLine also clears it as soon as it is chosen.
            if (Time.time > memory.EnvironmentUntil) memory.EnvironmentRemark = null;
            var activity = npc.GetComponent<RoleplayNpcAI>();
            // Tries an ambient line only when a visible player was found in this scan and the AI
            // allows ambient remarks, and then with 25% probability. TryAmbientLine still applies
            // its own 90 second NextRemark cooldown, so most scans say nothing.
            if (observed && activity != null && activity.CanOfferAmbientRemark && UnityEngine.Random.value < 0.25f && TryAmbientLine(npc, out string ambient)) npc.Say(ambient, 5f);
        }

        /// <summary>
        /// Line-of-sight test between points 1.4 m above the NPC and 1.4 m above the target. Any
        /// hit on the Default, static_solid, piece or terrain layers counts as blocked. Colliders
        /// on any other layer do not block the view.
        /// </summary>
        private static bool Visible(RoleplayNpc npc, Vector3 target) { return !Physics.Linecast(npc.transform.position + Vector3.up * 1.4f, target + Vector3.up * 1.4f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain")); }
        /// <summary>
        /// Finds or creates the visitor entry for a player, refreshes its fingerprint and last-seen
        /// time, and returns it. Tick calls it for each visible player; ContextLine calls it for
        /// the player being spoken to.
        /// </summary>
        private static NpcDialogueMemory.Visitor Observe(NpcDialogueMemory memory, Player player)
        {
            // The equipment fingerprint folds the chest, leg, helmet and right-hand item values
            // from the player's ZDO into one int: ((chest*31 + leg)*31 + helmet)*31 + right. The
            // multiplications may wrap around, which is harmless because only equality with the
            // previous fingerprint matters. A player without a ZDO gets fingerprint 0.
            long id = player.GetPlayerID(); var visitor = memory.Visitors.Find(v => v.Id == id); var view = player.GetComponent<ZNetView>(); ZDO zdo = view == null ? null : view.GetZDO(); int equipment = 0; if (zdo != null) { equipment = zdo.GetInt(ZDOVars.s_chestItem, 0) * 31 + zdo.GetInt(ZDOVars.s_legItem, 0); equipment = equipment * 31 + zdo.GetInt(ZDOVars.s_helmetItem, 0); equipment = equipment * 31 + zdo.GetInt(ZDOVars.s_rightItem, 0); }
            // New players are appended to the list. At 16 entries, the entry at index 0, the
            // earliest added that is still kept, is evicted first. A new entry stores its
            // fingerprint as the baseline for later comparisons. A known player whose fingerprint
            // differs is flagged as Changed, and the new fingerprint becomes the baseline.
            if (visitor == null) { if (memory.Visitors.Count >= 16) memory.Visitors.RemoveAt(0); visitor = new NpcDialogueMemory.Visitor { Id = id, Name = SafeName(player.GetPlayerName()), Equipment = equipment }; memory.Visitors.Add(visitor); }
            else if (visitor.Equipment != equipment) { visitor.Changed = true; visitor.Equipment = equipment; }
            // Seen is refreshed on every sighting. This keeps the entry alive against the 300
            // second prune in Tick and inside the 120 second window used by ContextLine.
            visitor.Seen = Time.time;
            // Returns the entry so ContextLine can read and clear its Changed flag and compare
            // ids.
            return visitor;
        }

        /// <summary>
        /// The general variant passes null for mood and continues past the equipment check to
        /// departed visitors and ambient remarks.
        /// </summary>
        internal static bool TryContextLine(RoleplayNpc npc, ZDOID characterId, out string line) { return ContextLine(npc, characterId, false, null, out line); }
        /// <summary>
        /// The equipment variant stops after the equipment check and forwards the given mood to the
        /// topic picker.
        /// </summary>
        internal static bool TryEquipmentLine(RoleplayNpc npc, ZDOID characterId, NpcWellbeingAssessment mood, out string line) { return ContextLine(npc, characterId, true, mood, out line); }

        /// <summary>
        /// Builds a remark for the player who is addressing the NPC, in priority order: an
        /// equipment change, then another recent visitor who has since left, then an ambient line.
        /// All paths share the 90 second NextRemark cooldown with TryAmbientLine, so a success here
        /// also silences ambient remarks for that long.
        /// </summary>
        private static bool ContextLine(RoleplayNpc npc, ZDOID characterId, bool equipmentOnly, NpcWellbeingAssessment mood, out string line)
        {
            line = null;
            if (!IsAuthority(npc) || ZNetScene.instance == null) return false;
            // The player is found in the scene through the given ZDOID. If no loaded Player
            // matches, if memory does not exist yet, or if the cooldown is running, nothing is
            // said and the cooldown is left unchanged.
            GameObject instance = ZNetScene.instance.FindInstance(characterId);
            Player player = instance == null ? null : instance.GetComponent<Player>();
            var memory = npc.GetComponent<NpcDialogueMemory>();
            if (player == null || memory == null || Time.time < memory.NextRemark) return false;
            // Observing at the moment of conversation refreshes Seen and the fingerprint. A gear
            // swap made since the last 30 second scan is detected now.
            var current = Observe(memory, player);
            // If TryTopic declines, Changed stays set, so the equipment remark is retried at the
            // next conversation instead of being lost.
            if (current.Changed && NpcObservedReactions.TryTopic(npc, characterId, NpcProfessionProtocol.ShouldRemainAtWork(npc), "equipment", "observed chest/leg/helmet/right-hand item hash changed", out line, mood))
            {
                // Changed is cleared only on success, so one gear change leads to at most one
                // equipment remark.
                current.Changed = false;
                memory.NextRemark = Time.time + 90f;
                return true;
            }
            // Equipment-only callers stop here without starting the cooldown.
            if (equipmentOnly) return false;
            if (line == null)
            {
                // Walks backwards from the newest entry, so the most recently added visitor is
                // reported first. Skips the current speaker and anyone last seen 120 seconds or
                // more ago. A visitor counts as gone if no Player with that id is found or the
                // player is more than 15 m away. Removing at index i is safe because iteration
                // runs downward and breaks right after.
                for (int i = memory.Visitors.Count - 1; i >= 0; i--)
                {
                    var other = memory.Visitors[i];
                    var otherPlayer = Player.GetPlayer(other.Id);
                    if (other.Id == current.Id || Time.time - other.Seen >= 120f) continue;
                    // Example: visitor Kit was seen 45 seconds ago and is now 20 m away. The
                    // result is the token "@rpnpc|visitor|Kit", and Kit's entry is removed so the
                    // same departure is not mentioned twice.
                    if (otherPlayer == null || Vector3.Distance(otherPlayer.transform.position, npc.transform.position) > 15f)
                    {
                        // Uses the name sanitised at first sight. SafeName removed any '|', so
                        // Translate's split on '|' yields exactly one argument.
                        line = "@rpnpc|visitor|" + other.Name;
                        memory.Visitors.RemoveAt(i);
                        NpcDialogueDiagnostics.Record(
                            npc, "player/recent visitor",
                            "different visitor seen within 120s; now absent or farther than 15m",
                            line, NpcWellbeing.Assess(npc), current.Name);
                        // Only one departed visitor is mentioned per remark. Others stay in the
                        // list for later conversations while they are within the 120 second
                        // window.
                        break;
                    }
                }
            }
            if (line == null)
            {
                // If neither specific remark applied, the ambient chain decides. It may still
                // return null, in which case the cooldown is not started.
                line = AmbientLine(npc, memory);
            }
            if (line == null) return false;
            // Example: a success at Time.time 200 blocks both ContextLine and TryAmbientLine until
            // 290.
            memory.NextRemark = Time.time + 90f;
            return true;
        }

        /// <summary>
        /// Ambient entry point used by Tick. It applies the same authority, memory and 90 second
        /// cooldown rules as ContextLine, without the player-specific checks.
        /// </summary>
        internal static bool TryAmbientLine(RoleplayNpc npc, out string line)
        {
            line = null;
            if (!IsAuthority(npc)) return false;
            var memory = npc.GetComponent<NpcDialogueMemory>();
            // A missing memory component means Tick has not yet run for this NPC. The caller gets
            // false rather than a remark.
            if (memory == null || Time.time < memory.NextRemark) return false;
            line = AmbientLine(npc, memory);
            // A null result leaves NextRemark unchanged, so Tick can try again on a later scan.
            if (line == null) return false;
            memory.NextRemark = Time.time + 90f;
            return true;
        }

        /// <summary>
        /// Chooses one ambient remark in fixed priority and records why. The order is: a pending
        /// environment remark; a 25% chance of a work wish, for residents with no profession who
        /// are not subdued; a 25% chance of a personality remark; a weather or time-of-day line on
        /// its own 180 second cadence; a meal remark within 600 seconds of a graded meal; and
        /// finally, in daytime, a hunger remark if nothing was eaten on the current world day. Each
        /// stage runs only if every earlier stage produced nothing.
        /// </summary>
        private static string AmbientLine(RoleplayNpc npc, NpcDialogueMemory memory)
        {
            // Mood is assessed once and reused for the work wish and personality stages.
            bool lowSpirits = NpcWellbeing.Assess(npc).Subdued;
            string line = null;
            string ambientCategory = null;
            string ambientReason = null;
            // Checks the expiry again because this can run between Tick scans, after the 90 second
            // window has passed but before Tick has cleared it.
            if (memory.EnvironmentRemark != null && Time.time < memory.EnvironmentUntil)
            {
                line = memory.EnvironmentRemark;
                // Cleared as soon as it is chosen. The same arrival is announced at most once,
                // even though EnvironmentUntil may still lie in the future.
                memory.EnvironmentRemark = null;
                ambientCategory = "ambient/environment";
                ambientReason = "new visible ship/resident in bounded nearby sample after baseline; evidence younger than 90s";
            }
            // Residents without a profession who are not subdued may voice a wish for work.
            // Subdued residents skip this stage.
            if (line == null && !lowSpirits && npc.Profession == NpcProfession.None && UnityEngine.Random.value < 0.25f)
            {
                // Random.Range with int arguments excludes its upper bound. With no previous wish
                // it draws from the whole array; otherwise it draws from one fewer.
                int candidate = UnityEngine.Random.Range(0, memory.LastWorkWish < 0 ? WorkWishes.Length : WorkWishes.Length - 1);
                // Shifting draws at or above the previous index up by one gives an even pick that
                // never repeats the last wish. Example with 5 wishes and LastWorkWish 2: draws 0
                // to 3 map to 0, 1, 3 and 4.
                if (memory.LastWorkWish >= 0 && candidate >= memory.LastWorkWish) candidate++;
                memory.LastWorkWish = candidate;
                line = WorkWishes[candidate];
                ambientCategory = "ambient/work wish";
                ambientReason = "no profession assigned; optional 25% branch; excludes previous work wish";
            }
            if (line == null && UnityEngine.Random.value < 0.25f)
            {
                // The catalog depends on trait, profession, whether the NPC should currently stay
                // at work, and mood.
                string[] catalog = NpcPersonalityDialogue.Remarks(
                    npc.Personality, npc.Profession,
                    NpcProfessionProtocol.ShouldRemainAtWork(npc), lowSpirits);
                // NpcDialogueContinuity.Choose returns an index into the catalog. The chosen text
                // is also kept in LastPersonalityLine.
                int choice = NpcDialogueContinuity.Choose(npc, catalog);
                line = memory.LastPersonalityLine = catalog[choice];
                ambientCategory = "ambient/personality";
                ambientReason = "optional 25% branch; trait=" + npc.Personality + "; role=" + npc.Profession + "; working=" + NpcProfessionProtocol.ShouldRemainAtWork(npc) + "; subdued=" + lowSpirits + "; least-used eligible remark with resident and nearby recent penalties";
            }
            if (line == null)
            {
                // WeatherOrTimeLine sets LastRemarkWasWeather as a side effect. That flag is read
                // right after to label the line as weather or time.
                line = WeatherOrTimeLine(npc, memory);
                if (line != null)
                {
                    ambientCategory = memory.LastRemarkWasWeather ? "ambient/weather" : "ambient/time";
                    ambientReason = memory.LastRemarkWasWeather
                        ? "nearby outdoor host establishes local wet/storm/wind; current resident/attached-seat cover selects sheltered or exposed wording; 180s weather cadence"
                        : "current world day fraction; 180s weather/time cadence";
                }
            }
            // Pattern variables unpack the ZDO values inline: at is the stored meal time (-1 when
            // none) and age is the seconds since then. A remark needs an age from 0 up to, but not
            // including, 600 and a grade above 0; a stamp ahead of the current clock gives a
            // negative age and is rejected. ZNet.instance is not null-checked here because every
            // caller has passed IsAuthority. Example: a meal stamped at 1000, now 1300, grade 1,
            // gives age 300 and meal_simple.
            if (line == null && (npc.View.GetZDO().GetLong(MealTime, -1L)) is long at && at >= 0 && (ZNet.instance.GetTimeSeconds() - at) is double age && age >= 0 && age < 600 && npc.View.GetZDO().GetInt(MealQuality, 0) > 0)
            {
                // Grade 2 or higher gives meal_good and grade 1 gives meal_simple; grade 0 was
                // excluded by the condition.
                line = Prefix + (npc.View.GetZDO().GetInt(MealQuality, 0) >= 2 ? "meal_good" : "meal_simple");
                ambientCategory = "ambient/meal";
                ambientReason = "actual consumed food; age=" + age.ToString("F0") + "s; quality=" + npc.View.GetZDO().GetInt(MealQuality, 0);
            }
            else if (line == null && EnvMan.instance != null && NpcEatingProtocol.GetLastEatDay(npc) < EnvMan.instance.GetDay() && !EnvMan.IsNight())
            {
                line = Prefix + "hungry";
                ambientCategory = "ambient/hunger";
                ambientReason = "no recorded meal on current world day; daytime";
            }
            // Every chosen line is recorded for diagnostics with its category and reason. Nothing
            // is recorded when the chain yields null.
            if (line != null) NpcDialogueDiagnostics.Record(
                npc, ambientCategory, ambientReason, line, NpcWellbeing.Assess(npc));
            return line;
        }

        /// <summary>
        /// Cleans a player name before it is placed in a token or substituted for {name}. It
        /// removes '|', which would break token splitting, and '&lt;' and '&gt;', which could open
        /// rich-text tags. Line breaks become spaces, null becomes empty, and at most 40 characters
        /// are kept. Example: "Kit|&lt;b&gt;\nRo" becomes "Kitb Ro".
        /// </summary>
        internal static string SafeName(string name) { name = (name ?? string.Empty).Replace("|", "").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " "); return name.Length <= 40 ? name : name.Substring(0, 40); }
        /// <summary>
        /// Display entry point. Before translating, it calls EnsureLoaded on the resident-topic and
        /// relationship dialogue classes so their content is in place. Russian is used only when
        /// the selected game language is exactly "Russian"; any other language gets English.
        /// </summary>
        internal static string Localize(string text) { NpcResidentDialogueTopics.EnsureLoaded(); NpcRelationshipDialogue.EnsureLoaded(); bool russian = Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian"; return Translate(text, russian); }
        internal static string SnapshotDialogue(string en, string ru)
        {
            return "@rpnpcd|" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(en)) + "|" + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(ru)) + "|";
        }
        /// <summary>
        /// Resolves any speech string for display. It first strips the packed grammar data, then
        /// tries a snapshot, then an event token, then the Russian sentence dictionary. Unmatched
        /// text is shown as given after grammar resolution, and null becomes an empty string.
        /// </summary>
        internal static string Translate(string text, bool russian)
        {
            if (text == null) return string.Empty;
            // Unpack rewrites text by reference, so every later step sees the string without the
            // grammar data.
            NpcSpeechGrammar.Unpack(ref text, out int gender, out int singular);
            // A snapshot carries its own translations and an optional name, so the dictionaries
            // are not consulted. {name} is filled from the snapshot's name through SafeName.
            if (NpcDialogueCatalog.ReadSnapshot(text, out string en, out string ru, out string name)) return NpcSpeechGrammar.Resolve(russian ? ru : en, gender, singular).Replace("{name}", SafeName(name));
            // Uses an ordinal comparison, so the test does not depend on culture settings. The
            // snapshot marker "@rpnpcd|" differs from Prefix at its seventh character, so the two
            // forms cannot be confused.
            if (text.StartsWith(Prefix, StringComparison.Ordinal))
            {
                // parts[0] is the event id and parts[1], if present, the argument; any further
                // fields are ignored. Example: "@rpnpc|visitor|Kit" gives id visitor and argument
                // Kit. In English this produces "If you are looking for Kit, they were here just a
                // little while ago."
                string[] parts = text.Substring(Prefix.Length).Split('|');
                string id = parts[0];
                // An unknown id falls back to a neutral line in the chosen language instead of
                // showing the raw token.
                if (!(russian ? RussianEvents : EnglishEvents).TryGetValue(id, out string template)) return russian ? "Дай немного собраться с мыслями." : "I need a moment to collect my thoughts.";
                // Grammar is resolved before {name} is substituted, so a name is never interpreted
                // by Resolve. A token without an argument shows "?" in place of the name.
                return NpcSpeechGrammar.Resolve(template, gender, singular).Replace("{name}", parts.Length > 1 ? SafeName(parts[1]) : "?");
            }
            // Only Russian consults the dictionary. English text, and Russian text without an
            // entry, pass through unchanged apart from grammar resolution. Example: "Good day." in
            // Russian becomes "Доброго дня.".
            return NpcSpeechGrammar.Resolve(russian && Russian.TryGetValue(text, out var value) ? value : text, gender, singular);
        }

        /// <summary>
        /// Greeting pool for a resident. During social time, or when not working, the role is
        /// ignored and the generic set is used. Only residents whose role is None get the work
        /// wishes appended. Example: a Blacksmith in social time gets the generic greetings without
        /// wishes, because the role itself is not None. A resident with no role, 6 generic
        /// greetings and 5 wishes gets 11 lines.
        /// </summary>
        internal static string[] ResidentGreetings(NpcProfession role, bool socialTime, bool working = true)
        {
            string[] ordinary = Greetings((socialTime || !working) ? NpcProfession.None : role);
            if (role != NpcProfession.None) return ordinary;
            // Copies both arrays into a fresh one, leaving the source arrays untouched.
            var result = new string[ordinary.Length + WorkWishes.Length];
            ordinary.CopyTo(result, 0);
            WorkWishes.CopyTo(result, ordinary.Length);
            return result;
        }

        /// <summary>
        /// Greeting used when a shop opens. Only Fisherman, Tavernkeeper and Blacksmith have their
        /// own sets; every other role, Trader included, uses the final key.
        /// </summary>
        internal static string[] ShopGreetings(NpcProfession role)
        {
            if (role == NpcProfession.Fisherman) return NpcDialogueContent.Lines("dialoguegreetings.836b1bb033be22f9");
            if (role == NpcProfession.Tavernkeeper) return NpcDialogueContent.Lines("dialoguegreetings.8e04f81b6f27507b");
            if (role == NpcProfession.Blacksmith) return NpcDialogueContent.Lines("dialoguegreetings.5708893b838d26bc");
            return NpcDialogueContent.Lines("dialoguegreetings.de3f9cef2b1440fc");
        }

        /// <summary>
        /// Everyday greetings by role. None, and any role without its own case, such as Skald,
        /// share the default set.
        /// </summary>
        internal static string[] Greetings(NpcProfession role)
        {
            switch (role)
            {
                case NpcProfession.Fisherman: return NpcDialogueContent.Lines("dialoguegreetings.f592cd4bab719b22");
                case NpcProfession.Tavernkeeper: return NpcDialogueContent.Lines("dialoguegreetings.d00326353c3770f6");
                case NpcProfession.Blacksmith: return NpcDialogueContent.Lines("dialoguegreetings.603e0f00428e6127");
                case NpcProfession.Trader: return NpcDialogueContent.Lines("dialoguegreetings.875e9dde90646225");
                case NpcProfession.Patron: return NpcDialogueContent.Lines("dialoguegreetings.b43a1ed46080b9cd");
                // Harlot has a greeting set here but no separate shop greeting.
                case NpcProfession.Harlot: return NpcDialogueContent.Lines("dialoguegreetings.2a95b31f9314ed09");
                default: return NpcDialogueContent.Lines("dialoguegreetings.5a16078940d7487f");
            }
        }

        /// <summary>
        /// Adds or replaces an event template in both languages at once, keeping EnglishEvents and
        /// RussianEvents in step. The indexer overwrites an existing id instead of throwing on
        /// duplicates.
        /// </summary>
        internal static void RegisterContextTranslation(string id, string en, string ru) { EnglishEvents[id] = en; RussianEvents[id] = ru; }
        /// <summary>
        /// Adds a sentence translation keyed by its English text. Only Russian needs an entry,
        /// because English text is shown as is.
        /// </summary>
        internal static void RegisterRelationshipTranslation(string en, string ru) { Russian[en] = ru; }
        /// <summary>
        /// Asks the relationship system for an intent. Lines come from the tension dialogue when
        /// the intent is tense and from CreateExchange otherwise, and the intent travels with them
        /// in the returned plan.
        /// </summary>
        internal static NpcConversationPlan PlanExchange(RoleplayNpc speaker, RoleplayNpc listener) { NpcConversationIntent intent = NpcRelationships.SelectExchangeIntent(speaker, listener); return new NpcConversationPlan(intent.Tension ? NpcTensionDialogue.Exchange(speaker, listener, intent) : CreateExchange(speaker, listener), intent); }

        /// <summary>
        /// Reads the weather category around the NPC as the local player experiences it. The
        /// environment is EnvMan's current one. Shelter is checked only for rain and storm, so
        /// every other category reports covered as false.
        /// </summary>
        private static bool TryLocalWeather(RoleplayNpc npc, out string category, out bool covered)
        {
            category = null;
            covered = false;
            if (EnvMan.instance == null) return false;
            // When this peer has no local player, or that player is inside an interior, the method
            // returns false and callers fall back to time-of-day lines.
            Player player = Player.m_localPlayer;
            // Both a 3D distance limit of 32 m and a height limit of 8 m apply. A player 20 m away
            // but 10 m higher fails on height alone.
            if (player == null || player.InInterior() || Vector3.Distance(player.transform.position, npc.transform.position) > 32f ||
                Mathf.Abs(player.transform.position.y - npc.transform.position.y) > 8f) return false;
            EnvSetup environment = EnvMan.instance.GetCurrentEnvironment();
            if (environment == null) return false;
            // Passes the environment name, a wet flag that is true only when the environment is
            // wet and has no snow build-up, and the wind intensity. NpcWeatherPolicy turns these
            // into a category name.
            category = NpcWeatherPolicy.Weather(environment.m_name,
                environment.m_isWet && environment.m_snowBuildup <= 0f,
                EnvMan.instance.GetWindIntensity());
            if (category == "rain" || category == "storm") covered = NpcShelter.Covered(npc);
            return true;
        }

        /// <summary>
        /// Weather remark for a player in conversation. It needs authority and a weather reading
        /// near the local player, then asks PlayerWeather.TryTake whether this category may be
        /// spoken now. Sheltered variants are used when the NPC is covered in rain or storm.
        /// </summary>
        internal static bool TryWeatherTalk(RoleplayNpc npc, NpcWellbeingAssessment mood, out string line)
        {
            line = null;
            if (!IsAuthority(npc)) return false;
            if (!TryLocalWeather(npc, out string category, out bool covered)) return false;
            var memory = npc.GetComponent<NpcDialogueMemory>();
            // Created on demand, so weather talk works even before Tick has run for this NPC.
            if (memory == null) memory = npc.gameObject.AddComponent<NpcDialogueMemory>();
            // TryTake receives the category and the current time. When it refuses, no line and no
            // diagnostics are produced.
            if (!memory.PlayerWeather.TryTake(category, Time.time)) return false;
            string[] catalog = WeatherLines(covered ? category + "_sheltered" : category);
            // Categories that WeatherLines does not know map to an empty array and end here
            // without a line.
            if (catalog.Length == 0) return false;
            int choice = NpcDialogueContinuity.Choose(npc, catalog);
            // Keeps the raw catalog line in memory, while the caller receives a snapshot of it.
            memory.LastPlayerWeatherLine = catalog[choice];
            // The snapshot carries both languages, so Translate can later show it in each viewer's
            // language.
            line = NpcDialogueContent.Snapshot(catalog[choice]);
            NpcDialogueDiagnostics.Record(
                npc, "player/weather",
                "nearby outdoor observer; current " + category + "; resident covered=" + covered +
                "; independent 90s talk cadence, 30s minimum weather-change interval",
                catalog[choice], mood);
            return true;
        }

        /// <summary>
        /// Ambient weather or time-of-day line on a 180 second cadence. Weather and time alternate:
        /// after a weather line, the next call skips the weather check and uses the day period.
        /// Trace: rain while covered gives rain_sheltered and sets the flag. 180 seconds later the
        /// next call skips weather, picks a period such as morning from the day fraction and clears
        /// the flag, so the call after may speak of weather again.
        /// </summary>
        private static string WeatherOrTimeLine(RoleplayNpc npc, NpcDialogueMemory memory)
        {
            if (EnvMan.instance == null || Time.time < memory.NextWeatherRemark) return null;
            string category = null;
            // A covered NPC in wind gets no suffix, because TryLocalWeather reports covered only
            // for rain and storm.
            if (!memory.LastRemarkWasWeather && TryLocalWeather(npc, out category, out bool covered) && covered) category += "_sheltered";
            memory.LastRemarkWasWeather = category != null;
            // NpcWeatherPolicy maps the world day fraction to a period name that WeatherLines
            // understands.
            if (category == null) category = NpcWeatherPolicy.DayPeriod(EnvMan.instance.GetDayFraction());
            string[] lines = WeatherLines(category);
            // On an empty catalog NextWeatherRemark is left unchanged, so the next call can try
            // again without waiting.
            if (lines.Length == 0) return null;
            // The same continuity helper also picks personality and player weather lines.
            int choice = NpcDialogueContinuity.Choose(npc, lines);
            memory.LastWeatherLine = lines[choice];
            // The cadence starts only once a line is chosen. For example, a line at Time.time 400
            // makes the next weather or time remark possible at 580.
            memory.NextWeatherRemark = Time.time + 180f; return memory.LastWeatherLine;
        }

        /// <summary>
        /// Maps a category name to its catalog. Names come from NpcWeatherPolicy, plus the
        /// "_sheltered" suffix added by callers. Only rain and storm have sheltered sets; any other
        /// name, including "wind_sheltered", yields an empty array, which both callers treat as no
        /// line.
        /// </summary>
        internal static string[] WeatherLines(string category)
        {
            switch (category)
            {
                case "wind": return NpcDialogueContent.Lines("weatherlines.69cf8e563e9126a3");
                case "rain": return NpcDialogueContent.Lines("weatherlines.7dbffccd8714b58d");
                case "storm": return NpcDialogueContent.Lines("weatherlines.b7c5e7905a287613");
                case "rain_sheltered": return NpcDialogueContent.Lines("weatherlines.rain.sheltered");
                case "storm_sheltered": return NpcDialogueContent.Lines("weatherlines.storm.sheltered");
                case "dawn": return NpcDialogueContent.Lines("weatherlines.f3b8cd0fcca0720f");
                case "morning": return NpcDialogueContent.Lines("weatherlines.26c017fcace19e4b");
                case "noon": return NpcDialogueContent.Lines("weatherlines.80e1338a70700653");
                case "afternoon": return NpcDialogueContent.Lines("weatherlines.e303eeda29e4b22b");
                case "sunset": return NpcDialogueContent.Lines("weatherlines.60819d046d49bc35");
                case "night": return NpcDialogueContent.Lines("weatherlines.e5b682504f3246d1");
                default: return new string[0];
            }
        }
    }
}
