using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    /// Writes a string dictionary as a BSON document whose keys are encoded so that any key can be
    /// a Mongo field name: '%', '.' and '$' are written as %25, %2E and %24, and read back as they
    /// were. A null dictionary is written and read as null.
    /// </summary>
    public class KeyEncodingDictionarySerializer : SerializerBase<Dictionary<string, string>>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Dictionary<string, string> value)
        {
            var writer = context.Writer;
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartDocument();
            foreach (var pair in value)
            {
                writer.WriteName(EncodeKey(pair.Key));
                if (pair.Value == null)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteString(pair.Value);
                }
            }
            writer.WriteEndDocument();
        }

        public override Dictionary<string, string> Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            var reader = context.Reader;
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                return null;
            }

            var dictionary = new Dictionary<string, string>();
            reader.ReadStartDocument();
            while (reader.ReadBsonType() != BsonType.EndOfDocument)
            {
                var key = Uri.UnescapeDataString(reader.ReadName());
                if (reader.CurrentBsonType == BsonType.Null)
                {
                    reader.ReadNull();
                    dictionary[key] = null;
                }
                else
                {
                    dictionary[key] = reader.ReadString();
                }
            }
            reader.ReadEndDocument();
            return dictionary;
        }

        /// <summary>
        /// Every '%' of an encoded key starts an escape, so unescaping gives the key back.
        /// </summary>
        private static string EncodeKey(string key)
        {
            return key.Replace("%", "%25").Replace(".", "%2E").Replace("$", "%24");
        }
    }
}
