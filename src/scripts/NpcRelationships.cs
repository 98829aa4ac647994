/*
 * Keeps each resident's relationship entries as JSON in one string field of its networked record,
 * and writes them only when the resident's view is owned locally and the process is the server.
 * Read parses and checks the whole book, and returns null instead of a partial book when anything
 * is out of range. Callers then find or create an entry with Ensure, advance it to the current
 * world day, apply a talk or presence contact, and save only when something changed. Tick runs at
 * most every 10 seconds per resident and credits presence to partners that stayed near across two
 * consecutive scans. Set lets an admin assign a kind and mode to both sides and confirms the
 * result by reading it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace RoleplayNPCs {
internal static class NpcRelationships {
/// <summary>
/// The key is hashed from a fixed name, so every peer computes the same field id.
/// </summary>
private static readonly int Key=StringExtensionMethods.GetStableHashCode("RPNPC_Relationships");
/// <summary>
/// The table holds no strong reference to a resident, so a resident's clock goes away when the
/// resident is collected.
/// </summary>
private static readonly ConditionalWeakTable<RoleplayNpc,Clock> Clocks=new ConditionalWeakTable<RoleplayNpc,Clock>();
/// <summary>
/// Next is the earliest Time.time for the next scan. Nearby holds the partner ids found on the
/// previous scan.
/// </summary>
private sealed class Clock{internal float Next;internal readonly HashSet<string> Nearby=new HashSet<string>();}
/// <summary>
/// The value is -1 when there is no environment manager. Every path that writes checks for Day&lt;0
/// and backs off.
/// </summary>
internal static int Day{get{return EnvMan.instance==null?-1:EnvMan.instance.GetDay();}}
/// <summary>
/// The "n:" and "p:" prefixes keep resident and player ids apart, and Read rejects any partner id
/// without one of them.
/// </summary>
internal static string NpcId(RoleplayNpc npc) {return "n:"+npc.UniqueId;}
internal static string PlayerId(Player player) {return "p:"+player.GetPlayerID().ToString(CultureInfo.InvariantCulture);}
/// <summary>
/// All of these must hold: a valid view that this peer owns, and a network instance running as the
/// server.
/// </summary>
internal static bool Authority(RoleplayNpc npc) {return npc!=null&&npc.View!=null&&npc.View.IsValid()&&npc.View.IsOwner()&&ZNet.instance!=null&&ZNet.instance.IsServer();}
/// <summary>
/// Returns an empty book when there is no view or the field is empty. Returns null when the data is
/// oversized or invalid, so callers can tell "nothing yet" from "do not overwrite".
/// </summary>
internal static NpcRelationshipBook Read(RoleplayNpc npc) {
    if (npc==null||npc.View==null||!npc.View.IsValid()) return new NpcRelationshipBook();
    string raw=npc.View.GetZDO().GetString(Key,"");
    if (raw.Length==0) return new NpcRelationshipBook();
    // Text over 100000 characters is rejected before parsing.
    if (raw.Length>100000) return null;
    try {
        NpcRelationshipBook book=NpcStateJson.Read<NpcRelationshipBook>(raw,new[]{"entries"});
        // Only version 1 is accepted. Set reports any rejected book as invalid or newer data and
        // leaves it unchanged.
        if (book==null||book.version!=1||book.entries==null||book.entries.Count>128) return null;
        HashSet<string> ids=new HashSet<string>();
        foreach (var e in book.entries) {
            // One bad entry rejects the whole book. Duplicate partners are caught when ids.Add
            // returns false, and a Spouse set to Auto is refused here just as Set refuses it.
            if (e==null||string.IsNullOrEmpty(e.partner)||e.partner.Length>100||(!e.partner.StartsWith("n:")&&!e.partner.StartsWith("p:"))||!ids.Add(e.partner)||!Enum.IsDefined(typeof(NpcRelationKind),e.kind)||!Enum.IsDefined(typeof(NpcRelationMode),e.mode)||(e.kind==NpcRelationKind.Spouse&&e.mode==NpcRelationMode.Auto)||e.negativeDays<0||e.negativeDays>30||e.recoveryDays<0||e.recoveryDays>30||e.calmDays<0||e.calmDays>2||e.lastNegativeDay<-1||e.lastPositiveDay<-1||e.closeness<0||e.closeness>100||e.happiness<0||e.happiness>100||e.name==null||e.name.Length>80||e.updatedDay<0||e.contactDay<0||e.positiveDays<0||e.presenceSeconds<0||e.presenceSeconds>120) return null;
        }
        return book;
    } catch(Exception){return null;}
}
/// <summary>
/// Returns false without writing unless the caller has authority. After writing, it confirms the
/// save by reading the field back and comparing it with the text.
/// </summary>
private static bool Save(RoleplayNpc npc,NpcRelationshipBook book) {
    if (!Authority(npc)||book==null) return false;
    string text=NpcStateJson.Write(book);
    npc.View.GetZDO().Set(Key,text);
    return npc.View.GetZDO().GetString(Key,"")==text;
}
/// <summary>
/// Returns the first entry whose partner matches exactly, or null for a null book.
/// </summary>
internal static NpcRelationship Find(NpcRelationshipBook book,string id) {return book==null?null:book.entries.Find(r=>r.partner==id);}
/// <summary>
/// Returns null for a null book, a missing world clock, or the resident's own id. A new entry is
/// created, with a sanitized name, only while the book has fewer than 128 entries. An existing
/// entry is still returned when the book is full.
/// </summary>
private static NpcRelationship Ensure(RoleplayNpc npc,NpcRelationshipBook book,string id,string name) {
    if (book==null||Day<0||id==NpcId(npc)) return null;
    NpcRelationship r=Find(book,id);
    if (r==null&&book.entries.Count<128) {r=NpcRelationshipPolicy.Create(NpcId(npc),id,NpcDialogue.SafeName(name),Day);book.entries.Add(r);}
    return r;
}
/// <summary>
/// Orders the two ids ordinally so both sides get the same seed; for example "p:5" and "n:a" give
/// "n:a|p:5" from either side.
/// </summary>
private static string PairSeed(RoleplayNpc npc,string id) {string own=NpcId(npc);return string.CompareOrdinal(own,id)<0?own+"|"+id:id+"|"+own;}
/// <summary>
/// Handles one contact from this resident toward a partner id, either a talk or presence, and
/// returns what was credited and why.
/// </summary>
private static NpcConversationContact Record(RoleplayNpc npc,string id,string name,bool talk,NpcConversationIntent intent=null) {
    if (!Authority(npc)||Day<0) return Unavailable("authority/world unavailable");
    // created is captured before Ensure adds the entry, so a new entry forces a save even if the
    // contact itself changes nothing.
    NpcRelationshipBook book=Read(npc);bool created=Find(book,id)==null;NpcRelationship r=Ensure(npc,book,id,name);
    if (r==null) return Unavailable("relationship unavailable/full/invalid");
    // day is captured before Advance, because the policy calls can move updatedDay, as
    // UpdateContact's own comparison shows.
    bool day=Day>r.updatedDay;NpcRelationshipPolicy.Advance(r,Day);
    int closeness=r.closeness,happiness=r.happiness;
    // A talk is credited only if the entry's talk day is before today and its updatedDay is not
    // ahead of the world day, which happens when the clock has rolled back.
    bool creditable=Day>=r.updatedDay&&r.talkDay<Day;
    // Tension counts only when the intent marks it and the intent's selection day is not in the
    // future.
    bool negative=talk&&intent!=null&&intent.Tension&&Day>=intent.SelectedDay;
    bool contact=UpdateContact(r,talk,PairSeed(npc,id),negative);
    // When nothing changed, the save is skipped and treated as successful.
    bool saved=(created||day||contact)?Save(npc,book):true;
    // The deltas are measured from the values after Advance, so they show only this contact, and
    // they are zero when the save failed. The reason checks save failure first, then whether the
    // talk was creditable, then tension.
    return new NpcConversationContact(talk&&creditable&&contact&&saved,negative,Day,saved?r.closeness-closeness:0,saved?r.happiness-happiness:0,!saved?"save failed":!creditable?"daily contact already credited/rollback":negative?"visible tension":"supportive contact",id);
}
/// <summary>
/// A talk goes through Contact; otherwise Presence credits 10 seconds, which matches Tick's scan
/// interval. Returns true if the policy reports a change or if updatedDay, presenceDay or
/// presenceSeconds moved.
/// </summary>
private static bool UpdateContact(NpcRelationship r,bool talk,string seed,bool negative) {
    int day=r.updatedDay,presenceDay=r.presenceDay,seconds=r.presenceSeconds;
    bool changed=talk?NpcRelationshipPolicy.Contact(r,Day,true,seed,negative):NpcRelationshipPolicy.Presence(r,Day,10,seed);
    return changed||day!=r.updatedDay||presenceDay!=r.presenceDay||seconds!=r.presenceSeconds;
}
private static NpcConversationContact Unavailable(string reason,string partner=null) {return new NpcConversationContact(false,false,Day,0,0,reason,partner);}
/// <summary>
/// Runs the same creditable test as Record without writing anything. An unknown partner counts as
/// available only while the book has room for a new entry.
/// </summary>
private static bool ContactAvailable(RoleplayNpc npc,string partner) {
    if (!Authority(npc)||Day<0) return false;NpcRelationshipBook book=Read(npc);
    if (book==null) return false;
    NpcRelationship current=Find(book,partner);
    return current==null?book.entries.Count<128:Day>=current.updatedDay&&current.talkDay<Day;
}
internal static NpcConversationIntent SelectTalkIntent(RoleplayNpc npc,ZDOID visitor,NpcWellbeingAssessment mood) {
    Player player=Character(visitor);
    if (player==null) return NpcConversationIntent.Supportive(Day,"visitor unavailable");
    string id=PlayerId(player);
    // The partner-personality argument is 0, and so is the visitor's chance, because the visitor
    // is a player.
    return NpcConversationIntentPolicy.Select(Day,PairSeed(npc,id),ContactAvailable(npc,id),NpcConversationIntentPolicy.Chance(mood.Known,mood.Score,(int)npc.Personality,0),0);
}
internal static NpcConversationIntent SelectExchangeIntent(RoleplayNpc a,RoleplayNpc b) {
    if (a==null||b==null||a==b) return NpcConversationIntent.Supportive(Day,"pair unavailable");
    NpcWellbeingAssessment am=NpcWellbeing.Assess(a),bm=NpcWellbeing.Assess(b);
    // The exchange counts as available only if both residents could credit it, and each side's
    // chance uses its own mood and personality first.
    return NpcConversationIntentPolicy.Select(Day,PairSeed(a,NpcId(b)),ContactAvailable(a,NpcId(b))&&ContactAvailable(b,NpcId(a)),NpcConversationIntentPolicy.Chance(am.Known,am.Score,(int)a.Personality,(int)b.Personality),NpcConversationIntentPolicy.Chance(bm.Known,bm.Score,(int)b.Personality,(int)a.Personality));
}
/// <summary>
/// Scans the loaded players for the one whose view's object id matches. Players with id 0 are
/// skipped.
/// </summary>
internal static Player Character(ZDOID id) {foreach (Player p in Player.GetAllPlayers()) {ZNetView v=p==null?null:p.GetComponent<ZNetView>();if (v!=null&&v.IsValid()&&p.GetPlayerID()!=0&&v.GetZDO().m_uid==id) return p;}return null;}
internal static void Talk(RoleplayNpc npc,ZDOID character) {Talk(npc,character,NpcConversationIntent.Supportive(Day,"supportive question/service/continuation"));}
internal static NpcConversationContact Talk(RoleplayNpc npc,ZDOID character,NpcConversationIntent intent) {
    Player p=Character(character);
    // An intent selected on a later day than the current world day, as after a clock rollback, is
    // reported as unavailable and nothing is recorded.
    if (intent!=null&&Day<intent.SelectedDay) {
        NpcConversationContact early=Unavailable("selection day is ahead of world clock",p==null?null:PlayerId(p));
        if (Authority(npc)) NpcDialogueDiagnostics.Contact(npc,early);
        return early;
    }
    NpcConversationContact contact=p==null||p.IsDead()?Unavailable("visitor unavailable"):Record(npc,PlayerId(p),p.GetPlayerName(),true,intent);
    // Wellbeing is recorded for any living visitor, even when the relationship was not credited.
    if (p!=null&&!p.IsDead()) NpcWellbeing.Record(npc,NpcWellbeingEvent.Conversation);
    if (Authority(npc)) NpcDialogueDiagnostics.Contact(npc,contact);
    return contact;
}
internal static void Conversation(RoleplayNpc a,RoleplayNpc b) {Conversation(a,b,NpcConversationIntent.Supportive(Day,"completed supportive exchange"));}
internal static void Conversation(RoleplayNpc a,RoleplayNpc b,NpcConversationIntent intent) {
    // Both residents must be under this peer's authority, because both books are written.
    if (!Authority(a)||!Authority(b)||a==b) return;
    if (intent!=null&&Day<intent.SelectedDay) {NpcDialogueDiagnostics.Contact(a,Unavailable("selection day is ahead of world clock",NpcId(b)));NpcDialogueDiagnostics.Contact(b,Unavailable("selection day is ahead of world clock",NpcId(a)));return;}
    PairContact(a,b,true,intent);NpcWellbeing.Record(a,NpcWellbeingEvent.Conversation);NpcWellbeing.Record(b,NpcWellbeingEvent.Conversation);
}
private static void PairContact(RoleplayNpc a,RoleplayNpc b,bool talk,NpcConversationIntent intent=null) {
    NpcRelationshipBook aBook=Read(a),bBook=Read(b);
    // If either side lacks an entry, both books are saved, so a new reciprocal pair is stored
    // together.
    bool created=Find(aBook,NpcId(b))==null||Find(bBook,NpcId(a))==null;
    NpcRelationship r=Ensure(a,aBook,NpcId(b),b.DisplayName),l=Ensure(b,bBook,NpcId(a),a.DisplayName);
    // If either side cannot get an entry, neither book is changed or saved.
    if (r==null||l==null) {
        if (talk) {NpcDialogueDiagnostics.Contact(a,Unavailable("reciprocal relationship unavailable/full/invalid",NpcId(b)));NpcDialogueDiagnostics.Contact(b,Unavailable("reciprocal relationship unavailable/full/invalid",NpcId(a)));}
        return;
    }
    bool dayRight=Day>r.updatedDay,dayLeft=Day>l.updatedDay;
    NpcRelationshipPolicy.Advance(r,Day);NpcRelationshipPolicy.Advance(l,Day);
    int rightClose=r.closeness,rightHappy=r.happiness,leftClose=l.closeness,leftHappy=l.happiness;
    bool rightCreditable=Day>=r.updatedDay&&r.talkDay<Day,leftCreditable=Day>=l.updatedDay&&l.talkDay<Day;
    bool negative=talk&&intent!=null&&intent.Tension&&Day>=intent.SelectedDay;
    // PairSeed is symmetric, so both sides roll with the same seed.
    bool rightContact=UpdateContact(r,talk,PairSeed(a,NpcId(b)),negative),leftContact=UpdateContact(l,talk,PairSeed(a,NpcId(b)),negative);
    bool rightSaved=(created||dayRight||rightContact)?Save(a,aBook):true,leftSaved=(created||dayLeft||leftContact)?Save(b,bBook):true;
    if (talk) {
        NpcDialogueDiagnostics.Contact(a,new NpcConversationContact(talk&&rightCreditable&&rightContact&&rightSaved,negative,Day,rightSaved?r.closeness-rightClose:0,rightSaved?r.happiness-rightHappy:0,!rightSaved?"save failed":rightCreditable?"completed captured exchange":"daily contact already credited/rollback",NpcId(b)));
        NpcDialogueDiagnostics.Contact(b,new NpcConversationContact(talk&&leftCreditable&&leftContact&&leftSaved,negative,Day,leftSaved?l.closeness-leftClose:0,leftSaved?l.happiness-leftHappy:0,!leftSaved?"save failed":leftCreditable?"completed captured exchange":"daily contact already credited/rollback",NpcId(a)));
    }
}
/// <summary>
/// Two characters count as near when they are within 8 units and no piece, static solid or terrain
/// blocks a line drawn 1.4 units above each of them.
/// </summary>
private static bool Near(RoleplayNpc npc,Component other) {return Vector3.Distance(npc.transform.position,other.transform.position)<=8f&&!Physics.Linecast(npc.transform.position+Vector3.up*1.4f,other.transform.position+Vector3.up*1.4f,LayerMask.GetMask(new[]{"piece","static_solid","terrain"}));}
internal static void Tick(RoleplayNpc npc) {
    // The scan is throttled to once every 10 seconds per resident, using that resident's clock.
    if (!Authority(npc)||Day<0) return;Clock clock=Clocks.GetOrCreateValue(npc);if(Time.time<clock.Next)return;clock.Next=Time.time+10f;
    NpcRelationshipBook book=Read(npc);if(book==null)return;
    // Every entry is advanced when the day turns, so entries age even without contact.
    bool advanced=false;foreach(var r in book.entries) if(Day>r.updatedDay){NpcRelationshipPolicy.Advance(r,Day);advanced=true;}
    if(advanced)Save(npc,book);
    HashSet<string> current=new HashSet<string>();
    // Only pairs where this resident's UniqueId sorts lower are handled here, because PairContact
    // updates both books. This keeps each pair from being handled twice. Presence is credited only
    // if the partner was also near on the previous scan.
    foreach(RoleplayNpc other in RoleplayNpc.GetLoadedSnapshot()) if(other!=null&&other!=npc&&Authority(other)&&string.CompareOrdinal(npc.UniqueId,other.UniqueId)<0&&Near(npc,other)){string id=NpcId(other);current.Add(id);if(clock.Nearby.Contains(id))PairContact(npc,other,false);}
    foreach(Player player in Player.GetAllPlayers()) if(player!=null&&player.GetPlayerID()!=0&&!player.IsDead()&&Near(npc,player)){string id=PlayerId(player);current.Add(id);if(clock.Nearby.Contains(id))Record(npc,id,player.GetPlayerName(),false);}
    // This scan's set replaces the previous one, so a partner that left the area has to be seen on
    // two scans again before it earns presence.
    clock.Nearby.Clear();foreach(string id in current) clock.Nearby.Add(id);
}
/// <summary>
/// Mode defaults to Fixed.
/// </summary>
internal static bool Set(RoleplayNpc npc,string partner,NpcRelationKind kind,out string reason) {return Set(npc,partner,kind,NpcRelationMode.Fixed,out reason);}
internal static bool Set(RoleplayNpc npc,string partner,NpcRelationKind kind,NpcRelationMode mode,out string reason) {
    reason="Relationship could not be changed.";
    // The admin check applies to the peer that made the current request.
    if (!Authority(npc)||!NpcWardrobeRpc.IsAuthorizedAdmin(NpcAdminProtocol.RequesterPeer)||Day<0) return false;
    if((mode!=NpcRelationMode.Auto&&mode!=NpcRelationMode.Fixed)||(kind==NpcRelationKind.Spouse&&mode!=NpcRelationMode.Fixed)) {reason="Choose Auto or Fixed; spouses must use Fixed.";return false;}
    long playerNumber;
    // A player id must round-trip exactly: "p:007" and "p:+7" fail because they do not equal
    // "p:7", and "p:0" is refused.
    bool validPlayerId=partner!=null&&partner.StartsWith("p:",StringComparison.Ordinal)&&long.TryParse(partner.Substring(2),NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out playerNumber)&&playerNumber!=0&&partner=="p:"+playerNumber.ToString(CultureInfo.InvariantCulture);
    if(string.IsNullOrEmpty(partner)||(partner.StartsWith("p:",StringComparison.Ordinal)&&!validPlayerId)||!Enum.IsDefined(typeof(NpcRelationKind),kind)) {reason="Choose a valid resident or player character relationship.";return false;}
    NpcRelationshipBook book=Read(npc);if(book==null) {reason="Relationship data is invalid or from a newer version; left unchanged.";return false;}
    RoleplayNpc other=null;Player player=null;
    // If several loaded residents or players match, the last one found is used.
    foreach(RoleplayNpc loaded in RoleplayNpc.GetLoadedSnapshot()) if(loaded!=null&&NpcId(loaded)==partner) other=loaded;
    foreach(Player entry in Player.GetAllPlayers()) if(entry!=null&&entry.GetPlayerID()!=0&&PlayerId(entry)==partner) player=entry;
    NpcRelationship existingPlayer=validPlayerId?Find(book,partner):null;
    // An offline player is allowed only when this resident already has an entry for them. A new
    // entry is never created for a player who is not online.
    bool offlineExistingPlayer=validPlayerId&&player==null&&existingPlayer!=null;
    if(other==npc||(other==null&&player==null&&!offlineExistingPlayer)||(other!=null&&!Authority(other))) {reason="Choose another loaded resident or an online player character.";return false;}
    NpcRelationshipBook otherBook=other==null?null:Read(other);
    if(other!=null&&otherBook==null) {reason="Relationship data is invalid or from a newer version; left unchanged.";return false;}
    NpcRelationship left=offlineExistingPlayer?existingPlayer:Ensure(npc,book,partner,other==null?player.GetPlayerName():other.DisplayName);
    NpcRelationship right=other==null?null:Ensure(other,otherBook,NpcId(npc),npc.DisplayName);
    if(left==null||(other!=null&&right==null)) {reason="Relationship limit reached (128 partners).";return false;}
    Assign(left,kind,mode);if(right!=null)Assign(right,kind,mode);
    if(!Save(npc,book)||(other!=null&&!Save(other,otherBook))) {reason="Relationship save failed. Please try again.";return false;}
    // Both books are read again from storage to confirm that the saved kind and mode are there.
    NpcRelationship saved=Find(Read(npc),partner);NpcRelationship reciprocal=other==null?null:Find(Read(other),NpcId(npc));
    if(saved==null||saved.kind!=kind||saved.mode!=mode||(other!=null&&(reciprocal==null||reciprocal.kind!=kind||reciprocal.mode!=mode))) {reason="Relationship could not be read back after saving.";return false;}
    reason="Relationship saved: "+NpcDialogue.SafeName(npc.DisplayName)+" / "+saved.name+" = "+kind+" ("+mode+").";return true;
}
/// <summary>
/// Advance runs first so the entry is up to date. Mode is always set. A change of kind resets the
/// three streak counters, raises closeness to at least 60 for Friend (40 becomes 60), and caps it
/// at 34 for Rival (50 becomes 34).
/// </summary>
private static void Assign(NpcRelationship r,NpcRelationKind kind,NpcRelationMode mode) {
    bool changed=r.kind!=kind;NpcRelationshipPolicy.Advance(r,Day);r.mode=mode;
    if(changed){r.negativeDays=0;r.recoveryDays=0;r.calmDays=0;}
    r.kind=kind;
    if(changed)r.closeness=kind==NpcRelationKind.Friend?Math.Max(60,r.closeness):kind==NpcRelationKind.Rival?Math.Min(34,r.closeness):r.closeness;
}
}
}
