/*
 * Builds the standing capsule for a character at a point: the centres of the bottom and top end
 * spheres and the radius, for use in overlap tests. It returns false for any non-finite value, or
 * for a capsule collider that is not along Y or is tilted. A character without a capsule collider
 * keeps the preset default capsule and returns true.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs {
	internal static class NpcStandingCapsule {
		internal static bool TryGet(Character character,Vector3 point,out Vector3 bottom,out Vector3 top,out float radius){
			// Conservative fallback if a creature has an unusual or missing collider.
			bottom=point+Vector3.up*0.35f; top=point+Vector3.up*1.65f; radius=0.3f;
			if(!Finite(point.x)||!Finite(point.y)||!Finite(point.z))return false;
			var c=character==null?null:character.GetComponent<CapsuleCollider>(); if(c==null)return true;
			var t=c.transform; var scale=t.lossyScale; var localOffset=t.TransformPoint(c.center)-character.transform.position;
			float upness=Vector3.Dot(t.up,Vector3.up);
			if(c.direction!=1||!Finite(upness)||upness<0.9999f||!Finite(scale.x)||!Finite(scale.y)||!Finite(scale.z)||!Finite(localOffset.x)||!Finite(localOffset.y)||!Finite(localOffset.z)||!Finite(c.radius)||!Finite(c.height)||c.radius<=0f||c.height<=0f)return false;
			// The widest horizontal scale keeps the overlap test conservative.
			radius=c.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
			// The height is never less than the diameter, so the two sphere centres cannot cross.
			float height=Mathf.Max(c.height*Mathf.Abs(scale.y),radius*2f);
			if(!Finite(radius)||!Finite(height)||radius<=0f||Mathf.Abs(scale.y)<=0f)return false;
			top=point+localOffset+Vector3.up*(height*.5f-radius);
			// Example: with height 2 and radius 0.5, the top centre sits 0.5 above the offset and
			// the bottom centre at min(0.5, -0.45) = -0.45, so the lower sphere is lifted 0.05 off
			// the ground.
			float lowerPosition=Mathf.Min(height*.5f-radius,-height*.5f+radius+0.05f);
			bottom=point+localOffset+Vector3.up*lowerPosition;
			return Finite(bottom.x)&&Finite(bottom.y)&&Finite(bottom.z)&&Finite(top.x)&&Finite(top.y)&&Finite(top.z);
		}
		private static bool Finite(float value){ return !float.IsNaN(value)&&!float.IsInfinity(value); }
	}
}
