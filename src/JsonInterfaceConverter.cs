/*
 * Deserializes JSON into concrete types registered in TypeMatches when the requested type, such as
 * an interface, is a registered key; writing is left to default serialization. ReadJson loads the
 * whole JSON object, creates the mapped type with its parameterless constructor, then fills it
 * through the same serializer so nested converters and settings still apply.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace RaldaNo.TDMessage.RabbitMQ
{
    public class JsonInterfaceConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false the serializer does not call WriteJson, so its exception is not
        /// reached during normal serialization.
        /// </summary>
        public override bool CanWrite => false;
        public override bool CanRead => true;

        public JsonInterfaceConverter() : base()
        {
        }

        public Dictionary<Type, Type> TypeMatches { get; } = new Dictionary<Type, Type>();

        public override bool CanConvert(Type objectType)
        {
            // Only types added as keys to TypeMatches are handled; any other type falls through to
            // the serializer's default handling.
            return TypeMatches.ContainsKey(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException("Use default serialization.");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                // Load JObject from stream
                JObject jObject = JObject.Load(reader);

                // Create target object based on JObject
                var target = Activator.CreateInstance(TypeMatches[objectType]);

                // Populate the object properties
                serializer.Populate(jObject.CreateReader(), target);

                return target;
            }
            catch (Exception)
            {

            }

            // Reached when loading, creating or populating throws, for example on a non-object
            // token or a mapped type without a parameterless constructor; the value becomes null.
            return null;
        }
    }
}
