/*
 * Stores an NPC's social area and hours in its networked ZDO as a versioned, semicolon-separated
 * string. It answers whether the NPC should be socialising now and how far its movement route may
 * extend. Read parses the string again only when the stored text changes, and keeps the result per
 * NPC. Save writes only on the server, and only after taking ownership. IsSocialTime and Status
 * test the same conditions, and Status names the failing one.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs {
	internal sealed class NpcSocialSchedule {
		/// <summary>
		/// A stable hash gives the same ZDO key on every machine.
		/// </summary>
		private static readonly int Key=StringExtensionMethods.GetStableHashCode("RPNPC_SocialSchedule");
		private sealed class Cache { internal string Data; internal NpcSocialSchedule Value; }
		private static readonly ConditionalWeakTable<RoleplayNpc,Cache> Caches=new ConditionalWeakTable<RoleplayNpc,Cache>();
		/// <summary>
		/// Times are minutes since midnight, so the defaults are 19:00 to 21:00 with a 20 m radius.
		/// </summary>
		internal bool HasArea, Enabled; internal Vector3 Position; internal float Radius=20f; internal int Start=19*60, End=21*60;

		/// <summary>
		/// Start and End must lie in [0, 1440) and differ, the radius must be 5 to 100, and every
		/// float must be finite.
		/// </summary>
		internal bool Valid(){ return Start>=0&&Start<1440&&End>=0&&End<1440&&Start!=End&&NpcPersistence.IsFinite(Radius)&&Radius>=5f&&Radius<=100f&&NpcPersistence.IsFinite(Position.x)&&NpcPersistence.IsFinite(Position.y)&&NpcPersistence.IsFinite(Position.z); }
		/// <summary>
		/// The "R" format with the invariant culture lets floats round-trip regardless of locale.
		/// The order of the nine fields must match Parse.
		/// </summary>
		internal string Serialize(){ return string.Join(";",new[]{"v1",HasArea?"1":"0",Enabled?"1":"0",Position.x.ToString("R",CultureInfo.InvariantCulture),Position.y.ToString("R",CultureInfo.InvariantCulture),Position.z.ToString("R",CultureInfo.InvariantCulture),Radius.ToString("R",CultureInfo.InvariantCulture),NpcSchedule.Format(Start),NpcSchedule.Format(End)}); }
		internal static NpcSocialSchedule Parse(string data){
			var parts=(data??"").Split(';'); var s=new NpcSocialSchedule(); float x,y,z;
			// A wrong field count, version tag, flag or any unparseable number yields null. Null
			// or empty input splits into a single part and fails too.
			if(parts.Length!=9||parts[0]!="v1"||(parts[1]!="0"&&parts[1]!="1")||(parts[2]!="0"&&parts[2]!="1")||!float.TryParse(parts[3],NumberStyles.Float,CultureInfo.InvariantCulture,out x)||!float.TryParse(parts[4],NumberStyles.Float,CultureInfo.InvariantCulture,out y)||!float.TryParse(parts[5],NumberStyles.Float,CultureInfo.InvariantCulture,out z)||!float.TryParse(parts[6],NumberStyles.Float,CultureInfo.InvariantCulture,out s.Radius)||!NpcSchedule.TryTime(parts[7],out s.Start)||!NpcSchedule.TryTime(parts[8],out s.End))return null;
			s.Position=new Vector3(x,y,z); s.HasArea=parts[1]=="1"; s.Enabled=parts[2]=="1"; return s.Valid()?s:null;
		}
		/// <summary>
		/// Comparing the raw string means a failed parse is cached as null, and it is not retried
		/// until the stored text changes.
		/// </summary>
		internal static NpcSocialSchedule Read(RoleplayNpc npc){ if(npc==null||npc.View==null||!npc.View.IsValid())return null; var data=npc.View.GetZDO().GetString(Key,""); var cache=Caches.GetOrCreateValue(npc); if(cache.Data!=data){ cache.Data=data; cache.Value=Parse(data); } return cache.Value; }
		internal static bool IsSocialTime(RoleplayNpc npc){ var s=Read(npc); return s!=null&&s.Enabled&&s.HasArea&&NpcSchedule.CurrentMinute>=0&&!SleepBlocksSocial(npc)&&!NpcHarlotDuty.IsResting(npc)&&NpcSchedule.Contains(NpcSchedule.CurrentMinute,s.Start,s.End); }
		private static bool SleepBlocksSocial(RoleplayNpc npc){
			return NpcDutySchedule.RestDue(npc);
		}
		/// <summary>
		/// Checks run in a fixed order and the first failure is reported. A negative minute means
		/// the game clock is not available.
		/// </summary>
		internal static string Status(RoleplayNpc npc){ var s=Read(npc); if(s==null||!s.Enabled)return "disabled"; if(!s.HasArea)return "missing social area"; int m=NpcSchedule.CurrentMinute; if(m<0)return "game clock unavailable"; if(!NpcSchedule.Contains(m,s.Start,s.End))return "outside social hours"; if(SleepBlocksSocial(npc))return "sleep hours take priority"; if(NpcHarlotDuty.IsResting(npc))return "resting at home after today's visit"; return "active"; }
		/// <summary>
		/// Fails unless running as server and still the ZDO owner after claiming ownership.
		/// </summary>
		internal static bool Save(RoleplayNpc npc,NpcSocialSchedule s){ if(npc==null||npc.View==null||!npc.View.IsValid()||ZNet.instance==null||!ZNet.instance.IsServer()||s==null||!s.Valid())return false; npc.ClaimOwnership(); if(!npc.View.IsOwner())return false; npc.View.GetZDO().Set(Key,s.Serialize()); return true; }
		/// <summary>
		/// The point must be within Radius horizontally and within 3 m vertically of the area
		/// centre.
		/// </summary>
		internal static bool Contains(RoleplayNpc npc,Vector3 point){ var s=Read(npc); return s!=null&&s.HasArea&&Utils.DistanceXZ(point,s.Position)<=s.Radius&&Mathf.Abs(point.y-s.Position.y)<=3f; }
		internal static Vector3 RouteCenter(RoleplayNpc npc){ var s=Read(npc); return s==null?npc.HomePosition:(s.Position+npc.HomePosition)*0.5f; }
		internal static float RouteRadius(RoleplayNpc npc){
			var s=Read(npc);
			if(s==null)return npc.HomeRadius;
			// Example: an area radius of 20, a home radius of 10 and 40 m from home to area give
			// 20 + 20 + 5 = 45. With a workplace, the radius is widened to reach the whole work
			// radius plus 5 m.
			float radius=Mathf.Max(s.Radius,npc.HomeRadius)+Utils.DistanceXZ(s.Position,npc.HomePosition)*0.5f+5f;
			return npc.HasWorkplace?Mathf.Max(radius,Utils.DistanceXZ(RouteCenter(npc),npc.WorkPosition)+npc.WorkRadius+5f):radius;
		}
	}
}
