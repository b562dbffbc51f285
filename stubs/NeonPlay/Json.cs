// Small working replacement, written from its callers, of the framework's JSON helper, on
// Newtonsoft.Json: honours the Serialise* attributes when reading and writing.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace NeonPlay.Json
{
    public enum JsonTypeHandling
    {
        Off,
        Auto
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class SerialiseNameAttribute : Attribute
    {
        public readonly string Name;

        public SerialiseNameAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class SerialiseIgnoreAttribute : Attribute
    {
    }

    /// <summary>Includes a private field.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerialiseIncludeAttribute : Attribute
    {
    }

    /// <summary>Writes the enumeration as its name (in camel case when asked), read in any case.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class SerialiseEnumerationAsStringAttribute : Attribute
    {
        public readonly string Name;
        public readonly bool CamelCase;

        public SerialiseEnumerationAsStringAttribute(string name, bool camelCase)
        {
            Name = name;
            CamelCase = camelCase;
        }
    }

    public static class JsonDotNetHelper
    {
        public static string SerialiseObject(object jsonObject, bool fullTypeDefinition, JsonTypeHandling typeHandling, bool includeType)
        {
            return JsonConvert.SerializeObject(jsonObject, Settings(fullTypeDefinition, typeHandling, includeType));
        }

        public static T DeserialiseObject<T>(string json, bool fullTypeDefinition, JsonTypeHandling typeHandling)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings(fullTypeDefinition, typeHandling, false));
        }

        private static JsonSerializerSettings Settings(bool fullTypeDefinition, JsonTypeHandling typeHandling, bool includeType)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = AttributeContractResolver.Instance,
                TypeNameHandling = includeType ? TypeNameHandling.Objects : typeHandling == JsonTypeHandling.Auto ? TypeNameHandling.Auto : TypeNameHandling.None,
                TypeNameAssemblyFormatHandling = fullTypeDefinition ? TypeNameAssemblyFormatHandling.Full : TypeNameAssemblyFormatHandling.Simple
            };
        }

        private sealed class AttributeContractResolver : DefaultContractResolver
        {
            public static readonly AttributeContractResolver Instance = new AttributeContractResolver();

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = base.GetSerializableMembers(objectType);
                foreach (FieldInfo field in objectType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                {
                    if (field.IsDefined(typeof(SerialiseIncludeAttribute)) && !members.Contains(field))
                    {
                        members.Add(field);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);

                SerialiseNameAttribute name = member.GetCustomAttribute<SerialiseNameAttribute>();
                if (name != null)
                {
                    property.PropertyName = name.Name;
                }

                SerialiseEnumerationAsStringAttribute enumeration = member.GetCustomAttribute<SerialiseEnumerationAsStringAttribute>();
                if (enumeration != null)
                {
                    property.PropertyName = enumeration.Name;
                    property.Converter = new StringEnumConverter { NamingStrategy = enumeration.CamelCase ? new CamelCaseNamingStrategy() : null };
                }

                property.Ignored |= member.IsDefined(typeof(SerialiseIgnoreAttribute));
                if (member.IsDefined(typeof(SerialiseIncludeAttribute)))
                {
                    property.Readable = true;
                    property.Writable = true;
                }

                return property;
            }
        }
    }
}
