/*
 * Wraps a single HttpHistoricalValueUpdate as the body of a one-value update request; the value is
 * set once and cannot be replaced.
 */
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.TagHistorian.DataObjects;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    /// <summary>
    /// Structure of Http body for valueUpdate
    /// </summary>
    public class HttpUpdateValueRequestBody
    {
        public HttpHistoricalValueUpdate Value { get; }

        public HttpUpdateValueRequestBody(HttpHistoricalValueUpdate value)
        {
            this.Value = value;
        }
    }
}
