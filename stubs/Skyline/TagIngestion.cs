// Stand-in for the maker's tag ingestion library: tags, and the tags kept in Redis.
//
// Layout in Redis: the set "nitag:paths" holds every tag path; the string "nitag:tag:<path>" holds
// the tag as JSON ({"path", "keywords", "properties"}). A tag's retention is its
// "nitagRetention" property (NONE, DURATION, PERMANENT or COUNT); DURATION tags keep values for
// "nitagHistoryTTLDays" days (default 30), COUNT tags keep "nitagMaxHistoryCount" values
// (default 10000).
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace NationalInstruments.Skyline.TagIngestion
{
    public class Tag
    {
        public const string RetentionProperty = "nitagRetention";
        public const string HistoryTtlDaysProperty = "nitagHistoryTTLDays";
        public const string MaxHistoryCountProperty = "nitagMaxHistoryCount";

        public string Path { get; set; }

        public List<string> Keywords { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// The retention named by the retention property; Unspecified when it names none.
        /// </summary>
        [JsonIgnore]
        public RetentionType RetentionType
        {
            get
            {
                var name = GetProperty(RetentionProperty);
                return Enum.GetValues(typeof(RetentionType)).Cast<RetentionType>().FirstOrDefault(r =>
                    typeof(RetentionType).GetMember(r.ToString())[0].GetCustomAttributes(false)
                        .OfType<EnumMemberAttribute>().Any(a => a.Value == name));
            }
        }

        /// <summary>
        /// Now plus the tag's history time to live in days.
        /// </summary>
        public DateTime GetExpirationDateOrDefault()
        {
            return double.TryParse(GetProperty(HistoryTtlDaysProperty), NumberStyles.Float, CultureInfo.InvariantCulture, out var days)
                ? DateTime.UtcNow.AddDays(days)
                : DateTime.UtcNow.AddDays(30);
        }

        public uint GetMaxHistoryCountOrDefault()
        {
            return uint.TryParse(GetProperty(MaxHistoryCountProperty), out var count) ? count : 10000;
        }

        private string GetProperty(string name)
        {
            return Properties != null && Properties.TryGetValue(name, out var value) ? value : null;
        }
    }

    public static class TagUtility
    {
        private const string PathsKey = "nitag:paths";
        private const string TagKeyPrefix = "nitag:tag:";

        /// <summary>
        /// Connects to Redis at Redis.Host (default localhost) and Redis.Port (default 6379), with
        /// Redis.Password when set.
        /// </summary>
        public static ConnectionMultiplexer GetRedisConnection(Dictionary<string, string> section)
        {
            var options = new ConfigurationOptions
            {
                EndPoints = { { ConfigurationManagerService.GetValue(section, "Redis.Host", "localhost"), int.Parse(ConfigurationManagerService.GetValue(section, "Redis.Port", "6379")) } },
                Password = ConfigurationManagerService.GetValue(section, "Redis.Password", null),
            };
            return ConnectionMultiplexer.Connect(options);
        }

        /// <summary>
        /// Stores a tag, replacing the one at its path.
        /// </summary>
        public static void SaveTag(IDatabase db, Tag tag)
        {
            db.StringSet(TagKeyPrefix + tag.Path, JsonConvert.SerializeObject(tag, JsonUtility.Settings));
            db.SetAdd(PathsKey, tag.Path);
        }

        /// <summary>
        /// The tags whose path matches one of the glob search paths, that hold every keyword and
        /// whose properties hold every given value, ordered by path; count is the number of
        /// matches, of which skip are passed over and take returned.
        /// </summary>
        public static IEnumerable<Tag> QueryTags(IDatabase db, out int count, IEnumerable<string> searchPaths,
            Dictionary<string, string> properties, IEnumerable<string> keywords, int skip, int take, bool descending)
        {
            var patterns = searchPaths.Select(p => new Regex(RegexUtility.GetGlobRegex(p))).ToList();
            var paths = db.SetMembers(PathsKey).Select(p => (string)p).Where(p => patterns.Any(r => r.IsMatch(p)));
            var tags = paths.Select(p => db.StringGet(TagKeyPrefix + p)).Where(v => v.HasValue)
                .Select(v => JsonConvert.DeserializeObject<Tag>(v, JsonUtility.Settings))
                .Where(t => (keywords ?? Enumerable.Empty<string>()).All(k => t.Keywords != null && t.Keywords.Contains(k)))
                .Where(t => (properties ?? new Dictionary<string, string>()).All(p => t.Properties != null && t.Properties.TryGetValue(p.Key, out var v) && v == p.Value))
                .ToList();
            count = tags.Count;
            var ordered = descending ? tags.OrderByDescending(t => t.Path, StringComparer.Ordinal) : tags.OrderBy(t => t.Path, StringComparer.Ordinal);
            return ordered.Skip(skip).Take(take).ToList();
        }
    }
}
