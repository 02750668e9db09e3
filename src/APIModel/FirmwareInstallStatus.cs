/*
 * Defines the data types for firmware installation replies and a custom Json.NET reader for
 * FirmwareInstallStatus. The converter is attached to FirmwareInstallStatus by attribute and
 * builds the object by reflection. It matches each JSON property to a declared property through
 * that property's JsonProperty name. The one exception is "detail": its text is wrapped in a
 * FirmwareInstallError and stored in the property mapped to "error". ToString then turns the
 * fields that were read into a multi-line message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TALDEZA.LanteTro.APIModel
{
    public class Redundancy
    {
        public string role { get; set; }
        public string state { get; set; }
        public string pairId { get; set; }
    }

    public class Status
    {
        public int code { get; set; }
        public string message { get; set; }
        public string details { get; set; }
    }

    public class FirmwareInstallStatusConverter : JsonConverter
    {
        public override void WriteJson(
            JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writing is turned off, so Json.NET serializes these objects with its default logic and
        /// does not route them through WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType.GetTypeInfo().IsClass;
        }

        /// <summary>
        /// Maps JSON names that need special handling to the JsonProperty name of the target
        /// property; only "detail" is handled, and it fills the property named "error".
        /// </summary>
        private readonly Dictionary<string, string> _propertyMappings =
            new Dictionary<string, string>
            {
                {"detail", "error"}
            };

        public override object ReadJson(
            JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null result rather than an empty instance.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Activator.CreateInstance needs objectType to have a public parameterless
            // constructor.
            var instance = Activator.CreateInstance(objectType);

            // DeclaredProperties lists only the properties declared on objectType itself, so
            // inherited properties are never filled here.
            var props = objectType.GetTypeInfo().DeclaredProperties.ToList();

            foreach (var jProperty in JObject.Load(reader).Properties())
            {
                if (_propertyMappings.TryGetValue(jProperty.Name, out string propertyName))
                {
                    // The detail text becomes Message with an empty Code, so ToString prints it
                    // with no code prefix; e.g. {"detail":"disk full"} gives Error.Message "disk
                    // full".
                    if (jProperty.Name == "detail")
                    {
                        props.FirstOrDefault(pi =>
                            pi.CanWrite && pi.GetCustomAttribute<JsonPropertyAttribute>().PropertyName == propertyName)?.SetValue(instance, new FirmwareInstallError() { Code = "", Message = jProperty.Value.ToString() });
                    }

                }
                else
                {
                    // find the C# property with the same name as the json property
                    propertyName = jProperty.Name;

                    var prop = props.FirstOrDefault(pi =>
                    pi.CanWrite && pi.GetCustomAttribute<JsonPropertyAttribute>().PropertyName == propertyName);

                    // JSON properties with no matching writable property are skipped without
                    // notice. Matched values go through the serializer, so nested types and its
                    // settings still apply.
                    prop?.SetValue(instance, jProperty.Value.ToObject(prop.PropertyType, serializer));
                }
            }

            return instance;
        }
    }

    public class FirmwareLocalInstallResponse : FirmwareInfoManifestStatus
    {
        public bool Success { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("reboot")]
        public string Reboot { get; set; }

        [JsonProperty("errorDetails")]
        public string Error { get; set; }
    }

    [JsonConverter(typeof(FirmwareInstallStatusConverter))]
    public class FirmwareInstallStatus
    {
        [JsonProperty("status")]
        public bool Status { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("trace")]
        public string Trace { get; set; }

        [JsonProperty("error")]
        public FirmwareInstallError Error { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // A non-zero code always produces a line; e.g. Code 3 with no message prints "3-
            // Error" and also leaves Message set to "Error" on the object.
            if (Code != 0)
            {
                if (string.IsNullOrEmpty(Message))
                    Message = "Error";

                sb.AppendLine($"{Code}- {Message}");
            }
            else if (!string.IsNullOrEmpty(Message))
            {
                sb.AppendLine(Message);
            }

            if (!string.IsNullOrEmpty(Trace))
            {
                sb.AppendLine(Trace);
            }

            // Error lines follow the same pattern: an Error with Code "E1" and Message "bad"
            // prints "E1- bad", and one with only a message prints just the message.
            if (!string.IsNullOrEmpty(Error?.Code))
            {
                sb.AppendLine($"{Error?.Code}- {Error?.Message}");
            }
            else if (!string.IsNullOrEmpty(Error?.Message))
            {
                sb.AppendLine(Error?.Message);
            }

            return sb.ToString();
        }
    }

    public class FirmwareInstallError
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
