/*
 * Turns state objects into JSON and reads them back, using settings that ignore type metadata.
 * Read accepts an empty object as a new instance. Otherwise it requires "version" to be the
 * integer 1 and every named field to be present and non-null before deserialising.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RoleplayNPCs {
	internal static class NpcStateJson {
		private static JsonSerializerSettings Settings(){
			return new JsonSerializerSettings{
				// Disabling type metadata prevents stored payloads from naming
				// assemblies or requesting an arbitrary CLR type on restore.
				TypeNameHandling=TypeNameHandling.None,
				MetadataPropertyHandling=MetadataPropertyHandling.Ignore
			};
		}
		internal static string Write(object value){ return JsonConvert.SerializeObject(value,Settings()); }
		internal static T Read<T>(string data,params string[] required) where T:new(){
			// Malformed JSON, or JSON that is not an object, throws here.
			JObject objectValue=JObject.Parse(data);
			// "{}" gives a fresh T for reference types, or the default value for value types.
			if(!objectValue.HasValues)return default(T)==null?Activator.CreateInstance<T>():default(T);
			JToken version=objectValue["version"];
			if(version==null||version.Type!=JTokenType.Integer||(int)version!=1)throw new FormatException("Unsupported state version");
			// Each required key that is missing or explicitly null throws a FormatException naming
			// the field.
			foreach(string key in required)if(objectValue[key]==null||objectValue[key].Type==JTokenType.Null)throw new FormatException("Missing state field: "+key);
			return objectValue.ToObject<T>(JsonSerializer.Create(Settings()));
		}
	}
}
