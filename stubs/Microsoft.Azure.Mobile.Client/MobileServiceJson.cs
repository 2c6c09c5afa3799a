// Stand-in for Microsoft.Azure.Mobile.Client: the [Version] system property and how items become JSON (id -> "id", [Version] -> "version").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class VersionAttribute : Attribute
    {
    }

    public static class MobileServiceSystemColumns
    {
        public const string Version = "version";
    }

    internal static class MobileServiceJson
    {
        static readonly ContractResolver resolver = new ContractResolver();
        static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = resolver });

        public static JObject ToJObject(object item)
        {
            return JObject.FromObject(item, serializer);
        }

        public static T ToObject<T>(JObject json)
        {
            return json.ToObject<T>(serializer);
        }

        public static void Populate(JObject json, object item)
        {
            serializer.Populate(json.CreateReader(), item);
        }

        // JSON name of a member of T (what a query filters on).
        public static string NameOf(Type type, string memberName)
        {
            var contract = (JsonObjectContract)resolver.ResolveContract(type);
            return contract.Properties.First(p => p.UnderlyingName == memberName).PropertyName;
        }

        // Dates stay text, exactly as stored or sent.
        public static JToken Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.Load(reader);
        }

        class ContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);
                bool hasVersion = properties.Any(IsVersion);
                var result = new List<JsonProperty>();
                foreach (var property in properties)
                {
                    if (IsVersion(property))
                        property.PropertyName = MobileServiceSystemColumns.Version;
                    else if (hasVersion && string.Equals(property.PropertyName, MobileServiceSystemColumns.Version, StringComparison.OrdinalIgnoreCase))
                        continue; // the [Version] member owns "version"
                    // A type with no member named id (in any case) is accepted here and serialized
                    // without one, while the library's contract resolver rejects such a type with
                    // an InvalidOperationException.
                    if (string.Equals(property.PropertyName, "id", StringComparison.OrdinalIgnoreCase))
                        property.PropertyName = "id";
                    result.Add(property);
                }
                return result;
            }

            static bool IsVersion(JsonProperty property)
            {
                return property.AttributeProvider.GetAttributes(typeof(VersionAttribute), true).Count > 0;
            }
        }
    }
}
