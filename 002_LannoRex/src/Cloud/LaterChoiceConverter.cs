using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// Reads an enum from its name, and reads a name this version has none for as <see cref="Unknown"/> instead
    /// of failing, so an older client can still read what a newer server offers.
    /// </summary>
    public sealed class LaterChoiceConverter : StringEnumConverter
    {
        /// <summary>
        /// Every enum read through this converter needs to leave -1 unused by its own members, so
        /// the result can only mean "a name this version does not know".
        /// </summary>
        public const int Unknown = -1;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The fallback covers only string tokens. A number, or a wrong token type, still
            // throws as before.
            try { return base.ReadJson(reader, objectType, existingValue, serializer); }
            catch (JsonSerializationException) when (reader.TokenType == JsonToken.String)
            {
                // A nullable enum is unwrapped so that Enum.ToObject is given the enum type
                // itself.
                return Enum.ToObject(Nullable.GetUnderlyingType(objectType) ?? objectType, Unknown);
            }
        }
    }
}
