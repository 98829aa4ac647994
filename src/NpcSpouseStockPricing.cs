/*
 * Sets a stock price to zero when the player is the NPC's spouse, and otherwise clamps it to zero
 * or above. Spouse status comes from the NPC's relationship entry keyed "p:" plus the player id.
 * ForCharacter first resolves a character's ZDO to a player id, and a missing ZDO gives 0, which
 * never matches a spouse.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs {
	internal static class NpcSpouseStockPricing {
		internal static bool IsSpouse(RoleplayNpc npc,long playerId){
			if(npc==null||playerId==0L)return false;
			var relationship=NpcRelationships.Find(NpcRelationships.Read(npc),"p:"+playerId.ToString(System.Globalization.CultureInfo.InvariantCulture));
			return relationship!=null&&relationship.kind==NpcRelationKind.Spouse;
		}
		internal static int ForCharacter(RoleplayNpc npc,ZDOID character,int price){
			var zdo=ZDOMan.instance==null?null:ZDOMan.instance.GetZDO(character);
			return ForPlayer(npc,zdo==null?0L:zdo.GetLong(ZDOVars.s_playerID,0L),price);
		}
		internal static int ForPlayer(RoleplayNpc npc,long playerId,int price){ return IsSpouse(npc,playerId)?0:Math.Max(0,price); }
	}
}
