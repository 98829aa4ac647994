/*
 * Chooses the next scripted exchange between two NPCs and remembers per pair what has already been
 * said. Both NPCs' memories point at one shared Pair record, which holds the rotating topic
 * category, the recently used topic keys and the time of the last exchange. Next asks Topics for
 * candidates in the current category and drops recently used keys. NpcDialogueContinuity.Choose
 * then picks among the rest on behalf of an owner NPC. Next advances the category and records
 * diagnostics for both NPCs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RoleplayNPCs {
	internal static class NpcSocialConversation {
		/// <summary>
		/// Seen is the Unity Time.time of the last exchange, Category cycles through 0, 1 and 2,
		/// and Recent keeps at most nine topic keys with the oldest first.
		/// </summary>
		private sealed class Pair {
			internal float Seen;
			internal int Category;
			internal readonly List<string> Recent = new List<string>();
		}
		private sealed class Contact { internal WeakReference Other; internal Pair Pair; }
		private sealed class Memory { internal readonly List<Contact> Contacts = new List<Contact>(); }
		private sealed class Topic { internal string Key; internal string[] Lines; internal Topic(string key,string[] lines){ Key=key; Lines=lines; } }
		/// <summary>
		/// ConditionalWeakTable ties each Memory to its NPC object, so the memory goes away when
		/// the NPC is collected.
		/// </summary>
		private static readonly ConditionalWeakTable<RoleplayNpc,Memory> Memories=new ConditionalWeakTable<RoleplayNpc,Memory>();

		/// <summary>
		/// Every lookup prunes first, dropping contacts whose other NPC has been collected or was
		/// last seen more than 600 seconds of game time ago.
		/// </summary>
		private static Memory Get(RoleplayNpc npc){ var memory=Memories.GetOrCreateValue(npc); memory.Contacts.RemoveAll(c=>!c.Other.IsAlive||UnityEngine.Time.time-c.Pair.Seen>600f); return memory; }
		private static Pair Find(Memory memory,RoleplayNpc other){ var contact=memory.Contacts.Find(c=>object.ReferenceEquals(c.Other.Target,other)); return contact==null?null:contact.Pair; }
		/// <summary>
		/// A second record for the same NPC is never added. At 16 contacts the list is sorted by
		/// Seen ascending, and the contact seen longest ago is evicted before the new one is added.
		/// </summary>
		private static void Remember(Memory memory,RoleplayNpc other,Pair pair){ if(Find(memory,other)!=null)return; if(memory.Contacts.Count>=16){ memory.Contacts.Sort((a,b)=>a.Pair.Seen.CompareTo(b.Pair.Seen)); memory.Contacts.RemoveAt(0); } memory.Contacts.Add(new Contact{Other=new WeakReference(other),Pair=pair}); }
		/// <summary>
		/// Searches from both sides so that A talking to B and B talking to A share one Pair. If
		/// one side has evicted or pruned the contact, the surviving record is linked back to both.
		/// A null NPC gets a fresh Pair that is never stored.
		/// </summary>
		private static Pair GetPair(RoleplayNpc a,RoleplayNpc b){
			if(a==null||b==null)return new Pair();
			var left=Get(a);var right=Get(b);
			var pair=Find(left,b)??Find(right,a)??new Pair();
			Remember(left,b,pair); Remember(right,a,pair);
			return pair;
		}
		private static bool Low(RoleplayNpc npc){ if(npc==null)return false; var assessment=NpcWellbeing.Assess(npc); return assessment!=null&&assessment.Subdued; }

		internal static string[] Next(RoleplayNpc speaker,RoleplayNpc listener){
			var pair=GetPair(speaker,listener); var category=pair.Category;
			var candidates=Topics(speaker,listener,category);
			var eligible=candidates.FindAll(topic=>!pair.Recent.Contains(topic.Key));
			// If every candidate was used recently, the oldest recent keys are discarded one at a
			// time until at least one topic becomes eligible again.
			while(eligible.Count==0&&pair.Recent.Count>0){ pair.Recent.RemoveAt(0); eligible=candidates.FindAll(topic=>!pair.Recent.Contains(topic.Key)); }
			// The listener owns the topic in the listener-profession category (1), or when only
			// the listener is subdued. Otherwise the speaker owns it. For example, in category 0
			// with a fine speaker and a subdued listener, the listener is the owner.
			var owner=category==1||(!Low(speaker)&&Low(listener))?listener:speaker;
			var keys=eligible.ConvertAll(topic=>topic.Key);
			var chosen=eligible[NpcDialogueContinuity.Choose(owner,keys)];
			pair.Recent.Add(chosen.Key); if(pair.Recent.Count>9)pair.Recent.RemoveAt(0);
			// The category advances 0→1→2→0 whoever speaks, so one pair's exchanges rotate through
			// personality, listener profession and shared topics.
			pair.Category=(category+1)%3; pair.Seen=UnityEngine.Time.time;
			var category_name=category==0?"personality":category==1?"listener profession":"shared";
			var owner_name=owner==null?"unknown":owner.DisplayName;
			var policy="A/B/A/B; category rotation; topic owner="+owner_name+"; speaker subdued="+Low(speaker)+"; listener subdued="+Low(listener)+"; recent exclusion + least-used eligible topic + resident preference + nearby topic penalty";
			var path="npc/"+category_name;
			NpcDialogueDiagnostics.Record(speaker,path,policy,chosen.Key,speaker==null?null:NpcWellbeing.Assess(speaker),listener==null?null:listener.DisplayName,null,candidates.Count,eligible.Count);
			NpcDialogueDiagnostics.Record(listener,path,policy,chosen.Key,listener==null?null:NpcWellbeing.Assess(listener),speaker==null?null:speaker.DisplayName,null,candidates.Count,eligible.Count);
			NpcDialogueDiagnostics.Exchange(speaker,chosen.Lines);
			NpcDialogueDiagnostics.Exchange(listener,chosen.Lines);
			return chosen.Lines;
		}
		/// <summary>
		/// Category 1 offers the listener's profession topics, plus three established workplace
		/// exchanges when neither NPC is subdued and the listener has a non-Harlot profession with
		/// a workplace. The other categories switch to support topics when either NPC is subdued.
		/// </summary>
		private static List<Topic> Topics(RoleplayNpc speaker,RoleplayNpc listener,int category){
			var speakerPersonality=speaker==null?NpcTemperament.Reserved:speaker.Personality;
			var listenerPersonality=listener==null?NpcTemperament.Reserved:listener.Personality;
			var speakerProfession=speaker==null?NpcProfession.None:speaker.Profession;
			var listenerProfession=listener==null?NpcProfession.None:listener.Profession;
			bool speakerLow=Low(speaker), listenerLow=Low(listener);
			var topics=new List<Topic>();
			if(category==1){
				foreach(var topic in NpcTalkConversation.ProfessionTopics(listener,listener!=null&&NpcProfessionProtocol.ShouldRemainAtWork(listener),listenerLow)){ var pair=NpcTopicExchange.Profession(topic[0]); if(pair!=null)topics.Add(new Topic(topic[0],pair)); }
				if(!speakerLow&&!listenerLow&&listenerProfession!=NpcProfession.None&&listenerProfession!=NpcProfession.Harlot&&listener.HasWorkplace)for(int i=0;i<3;i++){ var pair=NpcDialogue.EstablishedExchange(listenerProfession,i); topics.Add(new Topic(pair[0],pair)); }
				return topics;
			}
			bool support=speakerLow||listenerLow;
			// When only the listener is subdued, topics come from the listener's personality and
			// profession, so the speaker talks about the listener's state. Otherwise they come
			// from the speaker's.
			var person=!speakerLow&&listenerLow?listenerPersonality:speakerPersonality; var profession=!speakerLow&&listenerLow?listenerProfession:speakerProfession;
			var pool=!support&&category==0?NpcPersonalityDialogue.PersonalTopics(person,profession):NpcTalkConversation.CategoryTopics(person,profession,false,support,category);
			// Support topics take lines from NpcTopicExchange.Support and category 2 topics from
			// Shared. The remaining personal topics must have exactly four entries and are
			// reordered to 0, 2, 1, 3. Any topic that yields no lines is skipped.
			foreach(var topic in pool){
				string[] pair;
				// When a fine speaker comforts a subdued listener, a fixed content line is placed
				// before the first three support lines.
				if(support){ var plain=NpcTopicExchange.Support(topic[0]); if(plain==null)continue; pair=!speakerLow&&listenerLow?new[]{NpcDialogueContent.Key("line.9f4b74b998f11d0d"),plain[0],plain[1],plain[2]}:plain; }
				else if(category==2){ pair=NpcTopicExchange.Shared(topic[0]); if(pair==null)continue; }
				else{ if(topic.Length!=4)continue; pair=new[]{topic[0],topic[2],topic[1],topic[3]}; }
				topics.Add(new Topic(topic[0],pair));
			}
			// Category 0 without support also gets one exchange built from both NPCs'
			// personalities.
			if(!support&&category==0){ var pair=NpcPersonalityDialogue.Exchange(speakerPersonality,listenerPersonality); topics.Add(new Topic(pair[0],pair)); }
			if(!support&&category==2)for(int i=0;i<3;i++){ var pair=NpcDialogue.EstablishedExchange(NpcProfession.None,i); topics.Add(new Topic(pair[0],pair)); }
			return topics;
		}
	}
}
