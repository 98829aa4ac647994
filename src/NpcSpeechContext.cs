/*
 * Looks up character model indices and carries them inside speech text so that lines can choose
 * wording by speaker and listener model. NpcSpeechContext reads the model index for a ZDO, a peer
 * or a target transform, and returns -1 when it is unknown. NpcSpeechGrammar adds a prefixed
 * header holding two model codes, strips it again, and resolves placeholders. NpcSpeechTiming
 * estimates display time as the longest result over all model combinations and both languages.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs {
	internal static class NpcSpeechContext {
		internal static int Model(ZDOID character){
			var zdo=ZDOMan.instance==null?null:ZDOMan.instance.GetZDO(character);
			return zdo==null?-1:zdo.GetInt(ZDOVars.s_modelIndex,0);
		}
		internal static int PeerModel(long peer){
			ZDOID character;
			return peer==0L||!NpcProfessionProtocol.TryGetPeerCharacter(peer,out character)?-1:Model(character);
		}
		internal static int TargetModel(Transform target){
			if(target==null)return -1;
			var npc=target.GetComponent<RoleplayNpc>();
			if(npc!=null)return npc.Appearance.ModelIndex;
			var player=target.GetComponent<Player>();
			var view=player==null?null:player.GetComponent<ZNetView>();
			return view!=null&&view.IsValid()?Model(view.GetZDO().m_uid):-1;
		}
	}

	internal static class NpcSpeechGrammar {
		private const string Prefix="@rpnpcg|";
		/// <summary>
		/// The header looks like the prefix followed by speaker code, "|", listener code, "|", and
		/// then the text.
		/// </summary>
		internal static string Pack(string text,int speaker,int listener){ return Prefix+ModelCode(speaker)+"|"+ModelCode(listener)+"|"+text; }
		/// <summary>
		/// Only models 0 and 1 get digit codes, and every other value becomes "?".
		/// </summary>
		private static string ModelCode(int model){ return model==1?"1":model==0?"0":"?"; }
		internal static void Unpack(ref string text,out int speaker,out int listener){
			speaker=listener=-1; if(!text.StartsWith(Prefix,StringComparison.Ordinal))return;
			// Text carrying the prefix with a malformed header is blanked rather than shown raw.
			int i=Prefix.Length; if(text.Length<i+4||text[i+1]!='|'||text[i+3]!='|'||"01?".IndexOf(text[i])<0||"01?".IndexOf(text[i+2])<0){text=string.Empty;return;}
			speaker=text[i]=='?'?-1:text[i]-'0'; listener=text[i+2]=='?'?-1:text[i+2]-'0'; text=text.Substring(i+4);
			// A second header after the first also blanks the text.
			if(text.StartsWith(Prefix,StringComparison.Ordinal))text=string.Empty;
		}
		internal static string Resolve(string text,int speaker,int listener){
			// In a placeholder such as {speaker:a|b|c}, model 0 selects "a", model 1 selects "b",
			// and any other value selects "c".
			return System.Text.RegularExpressions.Regex.Replace(text,@"\{(speaker|listener):([^{}|]*)\|([^{}|]*)\|([^{}|]*)\}",m=>{
				int model=m.Groups[1].Value=="speaker"?speaker:listener;
				return m.Groups[model==1?3:model==0?2:4].Value;
			});
		}
	}

	internal static class NpcSpeechTiming {
		internal static float ReadableSeconds(string english,string russian,float minimum){
			if(float.IsNaN(minimum)||float.IsInfinity(minimum))minimum=4f;
			int length=Math.Max(VisibleLength(english),VisibleLength(russian));
			// Gives 2 s plus 1 s per 15 visible characters, raised to at least 4 s and the
			// minimum, and capped at 15 s. For example, 90 characters give 2 + 6 = 8 s.
			return Math.Min(15f,Math.Max(minimum,Math.Max(4f,2f+(length/15f))));
		}
		private static int VisibleLength(string text){
			// Markup tags are removed before counting, so only visible characters count.
			return string.IsNullOrEmpty(text)?0:System.Text.RegularExpressions.Regex.Replace(text,"<[^>]*>","").Length;
		}
		internal static float Duration(string text,float minimum){
			string content=NpcDialogueContent.Snapshot(text); if(string.IsNullOrEmpty(content))return ReadableSeconds("","",minimum);
			int speaker,listener; NpcSpeechGrammar.Unpack(ref content,out speaker,out listener); float longest=minimum;
			// Tries all nine pairings of -1, 0 and 1, and passes the running maximum back in as
			// the minimum so that the longest rendering wins.
			for(int sm=-1;sm<=1;sm++)for(int lm=-1;lm<=1;lm++){ string packed=NpcSpeechGrammar.Pack(content,sm,lm); longest=ReadableSeconds(NpcDialogue.Translate(packed,false),NpcDialogue.Translate(packed,true),longest); }
			return longest;
		}
	}
}
