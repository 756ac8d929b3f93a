/*
 * HTTP body for updating several historical values, built either directly from a list or by
 * decoding raw request bytes.
 */
using System.Collections.Generic;
using System.Text;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public class HttpUpdateValuesRequestBody
    {
        public List<HttpHistoricalValueUpdate> Values { get; }

        [JsonConstructor]
        public HttpUpdateValuesRequestBody(List<HttpHistoricalValueUpdate> values)
        {
            Values = values;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 text, has HttpUtility deserialize it into a second instance,
        /// and keeps only that instance's list.
        /// </summary>
        public HttpUpdateValuesRequestBody(byte[] body)
        {
            var deserializedObject = HttpUtility.DeserializeObject<HttpUpdateValuesRequestBody>(Encoding.UTF8.GetString(body));
            Values = deserializedObject.Values;
        }
    }
}
