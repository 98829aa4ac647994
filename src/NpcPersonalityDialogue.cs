using System.Collections.Generic;

namespace RoleplayNPCs
{
    /// <summary>
    /// Lexical personas layered over a resident's role and mood.
    /// </summary>
    internal static class NpcPersonalityDialogue
    {
        /// <summary>Role-coloured topics carrying the voice of the quality.</summary>
        internal static List<string[]> PersonalTopics(NpcTemperament trait)
        {
            return NpcResidentDialogueTopics.For(trait);
        }

        internal static List<string[]> PersonalTopics(NpcTemperament trait, NpcProfession role)
        {
            return NpcResidentDialogueTopics.For(trait, role);
        }

        /// <summary>Fold one voice's manner into an exchange: a second greeting
        /// variant, plus a craft remark when they are at their craft.</summary>
        internal static string[] WithVoice(
            NpcTemperament trait, NpcProfession role, bool working, string[] ordinary)
        {
            // Order is fixed: the ordinary lines first, then this voice's greetings, then the
            // craft remark last. The remark is added only when working and CraftRemark finds one.
            string[] greetings = Greetings(trait);
            string remark = working ? CraftRemark(trait, role) : null;
            // With 3 ordinary lines, 2 greetings and a remark, this is 6 slots and the remark
            // lands at index 5. With no remark it is 5 slots and nothing is left null.
            string[] lines = new string[ordinary.Length + greetings.Length + (remark == null ? 0 : 1)];
            ordinary.CopyTo(lines, 0);
            greetings.CopyTo(lines, ordinary.Length);
            if (remark != null) lines[lines.Length - 1] = remark;
            return lines;
        }

        /// <summary>
        /// Any trait without its own case falls back to Reserved. The recursion ends because
        /// Reserved has a case.
        /// </summary>
        internal static string[] Greetings(NpcTemperament trait)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy:
                    return NpcDialogueContent.Lines("personalitydialogue.ce9c9f8d6f9d76ee");
                case NpcTemperament.Cheerful:
                    return NpcDialogueContent.Lines("personalitydialogue.7a5586a5023f33a0");
				case NpcTemperament.Stern:
                    return NpcDialogueContent.Lines("personalitydialogue.9a7e6f91e076a10d");
                case NpcTemperament.Kind:
                    return NpcDialogueContent.Lines("personalitydialogue.c0c3045cf1df0ddd");
                case NpcTemperament.Reserved:
                    return NpcDialogueContent.Lines("personalitydialogue.d58a48afa34e61b0");
                case NpcTemperament.Worrier:
                    return NpcDialogueContent.Lines("personalitydialogue.2220dfbd113486d6");
                default:
                    return Greetings(NpcTemperament.Reserved);
            }
        }

        internal static string[] Remarks(
            NpcTemperament trait, NpcProfession role, bool working)
        {
            return Remarks(trait, role, working, false);
        }

        /// <summary>A resident low in spirits keeps this independent faculty
        /// but expresses it quietly; the ordinary sharpness remains only as an
        /// explicit contrast answer in the player topic.</summary>
        internal static string[] Remarks(
            NpcTemperament trait, NpcProfession role, bool working, bool subdued)
        {
            // A subdued voice returns the ambient emotion lines alone, with no trait line or craft
            // remark appended. The key is built from the lowercased enum name, so renaming a
            // temperament changes the key looked up.
            if (subdued)
                return NpcDialogueContent.Lines("emotion.ambient." + trait.ToString().ToLowerInvariant());
            string[] remarks;
            switch (trait)
            {
                case NpcTemperament.Grumpy:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.7a17a2f510b13837");
                    break;
                case NpcTemperament.Cheerful:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.b8e293066a4f29d1");
                    break;
                case NpcTemperament.Stern:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.58d22cab3cf3fbb2");
                    break;
                case NpcTemperament.Kind:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.20fe1f036c38068a");
                    break;
                case NpcTemperament.Reserved:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.ce41753d880b7e6f");
                    break;
                case NpcTemperament.Worrier:
                    remarks = NpcDialogueContent.Lines("personalitydialogue.de28708b0a56f6ad");
                    break;
                default:
                    // The fallback re-enters with subdued false, which matches this branch.
                    return Remarks(NpcTemperament.Reserved, role, working);
            }
            if (role == NpcProfession.Harlot)
            {
                // A Stern harlot still complains about her living, and a
                // Reserved one about work itself - not a Blacksmith's kind.
                if (trait == NpcTemperament.Stern) remarks[1] = NpcDialogueContent.Key("personal.0e70d0c67f311157");
                // Both overrides write slot 1, so the Stern and Reserved remark lists need at
                // least two lines.
                if (trait == NpcTemperament.Reserved) remarks[1] = NpcDialogueContent.Key("personal.7a53b6832177f2d8");
            }

            // The first three remain the role's ordinary conversation; these
            // additions prevent both voices from being identical between
            // trades and provide an independent trait line.
            string additional = AdditionalRemark(trait);
            string craft = working ? CraftRemark(trait, role) : null;
            // One slot goes to the trait line and one more to a craft remark if present. For
            // example, 3 remarks while working with a remark gives 5 slots: the trait line at
            // index 3 and the craft line at index 4.
            string[] lines = new string[remarks.Length + (craft == null ? 1 : 2)];
            remarks.CopyTo(lines, 0);
            lines[remarks.Length] = additional;
            if (craft != null) lines[lines.Length - 1] = craft;
            return lines;
        }

        static string AdditionalRemark(NpcTemperament trait)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy: return NpcDialogueContent.Key("line.561dfab6c2d64544");
                case NpcTemperament.Cheerful: return NpcDialogueContent.Key("line.6d3dcfc0599c3b6d");
                case NpcTemperament.Stern: return NpcDialogueContent.Key("line.10184652bed6ca36");
                case NpcTemperament.Kind: return NpcDialogueContent.Key("line.8bbf8e2d3438b7a9");
                case NpcTemperament.Reserved: return NpcDialogueContent.Key("line.52755d96fe4db75f");
                case NpcTemperament.Worrier: return NpcDialogueContent.Key("line.596621af4438e9af");
                default: return AdditionalRemark(NpcTemperament.Reserved);
            }
        }

        static string[] AdditionalSubdued(NpcTemperament trait)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy: return NpcDialogueContent.Lines("personalitydialogue.7b6272a1af0b5218");
                case NpcTemperament.Cheerful: return NpcDialogueContent.Lines("personalitydialogue.2ca4e5141ec78fe4");
                case NpcTemperament.Stern: return NpcDialogueContent.Lines("personalitydialogue.992f50fa79f7fe26");
                case NpcTemperament.Kind: return NpcDialogueContent.Lines("personalitydialogue.6edbf71b4efec411");
                case NpcTemperament.Reserved: return NpcDialogueContent.Lines("personalitydialogue.21d2eef6343969f5");
                case NpcTemperament.Worrier: return NpcDialogueContent.Lines("personalitydialogue.0e988576a676f75d");
                default: return AdditionalSubdued(NpcTemperament.Reserved);
            }
        }

        static string CraftRemark(NpcTemperament trait, NpcProfession role)
        {
            // Skald skips the table below and always yields a key, even for a trait with no case.
            // So a working Skald always gets a craft line.
            if (role == NpcProfession.Skald)
                return NpcDialogueContent.Key("expansion.skald.craft." + trait.ToString().ToLowerInvariant());
            switch (trait)
            {
                case NpcTemperament.Grumpy: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.4ec2b50915f65b22");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.7520e769ef757b31");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.ce490348d6f6cb36");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.875eb07ff8f19963");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.bb9fb1b678fba0bd");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.c24bf7755dafec3f");
                }
                break;
                case NpcTemperament.Cheerful: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.415a8f8d68e5c912");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.ea23df7f47111d22");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.ef0db6c1a9ef2544");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.4998c2155debd0a7");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.d4af6a4f1917980a");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.5eaaea8c081aea0b");
                }
                break;
                case NpcTemperament.Stern: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.6b6c66edd9ee88bb");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.cb028368230a8058");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.6a3fafccaceb1239");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.722ff649255e6ddf");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.b59ba59066d3fb9d");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.a7864793d8837e73");
                }
                break;
                case NpcTemperament.Kind: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.d8bb7b2a56d5ca52");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.aa88eedac19df66c");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.11ea827e8098a0fc");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.5b23fa580b2f7e23");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.40751b90650b3df8");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.a8da9f263a5dbdc2");
                }
                break;
                case NpcTemperament.Reserved: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.4804e43123081968");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.ee2fa0921fc2468b");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.79f48a18a33c05f2");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.04195565b21b0930");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.46e7cbd1faca6b87");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.e03f20f6df3747cb");
                }
                break;
                case NpcTemperament.Worrier: switch (role)
                {
                    case NpcProfession.Fisherman: return NpcDialogueContent.Key("line.fbf081a7807b6eec");
                    case NpcProfession.Blacksmith: return NpcDialogueContent.Key("line.6ef7f6fb9aa05aa6");
                    case NpcProfession.Trader: return NpcDialogueContent.Key("line.59d8528c8286ef32");
                    case NpcProfession.Tavernkeeper: return NpcDialogueContent.Key("line.ac6ebed21142e388");
                    case NpcProfession.Patron: return NpcDialogueContent.Key("line.af24cad2c6544a04");
                    case NpcProfession.Harlot: return NpcDialogueContent.Key("line.b015b77386444d25");
                }
                break;
            }
            // Any trait and role pair not listed above ends here. Callers read null as "no craft
            // line" and size their arrays without it.
            return null;
        }

        internal static List<string[]> SubduedTopics(NpcTemperament trait)
        {
            // Every subdued topic has the shared topics first, then two lines specific to the
            // trait, then one pair per extra subdued line. A trait with no case gets no specific
            // lines, but AdditionalSubdued still falls back to Reserved.
            List<string[]> topics = NpcDialogueContent.Topics("personalitydialogue.df7d2e8de141cac6");
            switch (trait)
            {
                case NpcTemperament.Grumpy:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.a87102bf1d9db392"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.9b8a94fd8971496d"));
                    break;
                case NpcTemperament.Cheerful:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.7cac63bd63b2e846"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.c2072160b1025d1c"));
                    break;
                case NpcTemperament.Stern:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.f42d90ccf3ca046c"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.346f1209915043e8"));
                    break;
                case NpcTemperament.Kind:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.5fea0c3b6adbf3fc"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.b62bd39d465246fd"));
                    break;
                case NpcTemperament.Reserved:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.dc699d265e721f91"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.74793693bae2afea"));
                    break;
                case NpcTemperament.Worrier:
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.53ee3370b5f21d52"));
                    topics.Add(NpcDialogueContent.Lines("personalitydialogue.b9625448758f604a"));
                    break;
            }
            // Each extra line becomes a two-line topic with a common closing reply.
            // SubduedExchange reads topic[0] and topic[1], so every topic must hold at least two
            // lines.
            foreach (string line in AdditionalSubdued(trait))
                topics.Add(new[] { line, NpcDialogueContent.Key("line.7edac786477b4697") });
            return topics;
        }

        internal static string[] SubduedExchange(NpcTemperament speaker, NpcTemperament listener,
                                                 bool speakerLow, bool listenerLow, int variant)
        {
            // When the speaker is not low, the listener's temperament picks the topic.
            List<string[]> topics = SubduedTopics(speakerLow ? speaker : listener);
            // The variant cycles through the list, and it is expected to be non-negative because %
            // keeps the sign. For example, variant 7 over 5 topics picks index 2.
            string[] topic = topics[variant % topics.Count];
            string[] questions = NpcDialogueContent.Lines("personalitydialogue.69ba1ae82f5f4824");
            // A speaker in good spirits asks a question, hears the topic, answers gently and hears
            // its close. A low speaker opens the topic, and the listener replies, closes it and
            // ends it.
            if (!speakerLow)
                return new[] { questions[variant % questions.Length], topic[0],
                               GentleReply(speaker, false), topic[1] };
            return new[] { topic[0], GentleReply(listener, listenerLow),
                           topic[1], GentleEnding(listener) };
        }

        internal static string GentleReply(NpcTemperament trait, bool low)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy:
                    return low ? NpcDialogueContent.Key("line.f858c222a22bdeaa") : NpcDialogueContent.Key("line.764acc154d1d0749");
                case NpcTemperament.Cheerful:
                    return low ? NpcDialogueContent.Key("line.5442b8fb6c754461") : NpcDialogueContent.Key("line.1fefca5263db0a60");
                case NpcTemperament.Stern:
                    return low ? NpcDialogueContent.Key("line.80ad77014fb8f70b") : NpcDialogueContent.Key("line.6392109b777a87a8");
                case NpcTemperament.Kind:
                    return low ? NpcDialogueContent.Key("line.f368cc07bb942fde") : NpcDialogueContent.Key("line.9fd57273be5817ee");
                case NpcTemperament.Reserved:
                    return low ? NpcDialogueContent.Key("line.3c5f4216eb54df17") : NpcDialogueContent.Key("line.4a5a923c4fad3704");
                case NpcTemperament.Worrier:
                    return low ? NpcDialogueContent.Key("line.7183963dcd60a1d5") : NpcDialogueContent.Key("line.de24d2f9e9fafc3b");
                // An unknown trait gets Reserved's reply for someone not low, whatever the value
                // of low.
                default: return NpcDialogueContent.Key("line.4a5a923c4fad3704");
            }
        }

        internal static string GentleEnding(NpcTemperament trait)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy: return NpcDialogueContent.Key("line.bc2e2f4d346a1937");
                case NpcTemperament.Cheerful: return NpcDialogueContent.Key("line.9690ed98dd059a9c");
                case NpcTemperament.Stern: return NpcDialogueContent.Key("line.d69897be1dc6ded8");
                case NpcTemperament.Kind: return NpcDialogueContent.Key("line.ab29322d0ebc4a67");
                case NpcTemperament.Reserved: return NpcDialogueContent.Key("line.e8f0148a7d35d937");
                case NpcTemperament.Worrier: return NpcDialogueContent.Key("line.f6cb3355f4da9705");
                default: return NpcDialogueContent.Key("line.e8f0148a7d35d937");
            }
        }

        /// <summary>Two residents heard in conversation together: the
        /// speaker's remarks alternating with the listener's replies, each
        /// phrased in that character's voice.</summary>
        internal static string[] Exchange(NpcTemperament speaker, NpcTemperament listener)
        {
            string[] from = JourneyLines(speaker);
            string[] to = JourneyLines(listener);
            // Even slots come from the speaker and odd slots from the listener. Every JourneyLines
            // set therefore needs at least four lines.
            return new[] { from[0], to[1], from[2], to[3] };
        }

        static string[] JourneyLines(NpcTemperament trait)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy:
                    return NpcDialogueContent.Lines("personalitydialogue.da793e48d30bdadd");
                case NpcTemperament.Cheerful:
                    return NpcDialogueContent.Lines("personalitydialogue.1a76548474171ca6");
                case NpcTemperament.Stern:
                    return NpcDialogueContent.Lines("personalitydialogue.784b5b889704994b");
                case NpcTemperament.Kind:
                    return NpcDialogueContent.Lines("personalitydialogue.0a205c7dda5ad18e");
                case NpcTemperament.Reserved:
                    return NpcDialogueContent.Lines("personalitydialogue.ddd8e8183116af27");
                case NpcTemperament.Worrier:
                    return NpcDialogueContent.Lines("personalitydialogue.aca6735202ad35c2");
                default: return JourneyLines(NpcTemperament.Reserved);
            }
        }
    }
}
