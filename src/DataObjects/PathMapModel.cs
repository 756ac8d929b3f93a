using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;

namespace NationalInstruments.Skyline.TagHistorian.DataObjects
{
    /// <summary>
    /// Mongodb representation of Path Map mapping
    /// </summary>
    public class PathMapModel
    {
        /// <summary>
        /// Generated id when a model is inserted into mongodb
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// Path that this mapping represents
        /// Mongodb representation of a path with a specific collection id
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The collection id that the path map value is stored
        /// </summary>
        [BsonRepresentation(BsonType.ObjectId)]
        public string CollectionId { get; set; }
    }
}
