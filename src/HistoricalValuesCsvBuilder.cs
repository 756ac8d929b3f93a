/*
 * Turns a sequence of historical tag values into the bytes of an in-memory CSV document. CreateCsv
 * writes the header names from _headerFields, then AddTagRecord writes one row per value in the
 * same column order, so the header list and the record fields must be changed together. All
 * writers are flushed before the memory stream is copied out.
 */
using CsvHelper;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagHistorian.DataObjects;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace NationalInstruments.Skyline.TagHistorian
{
    /// <summary>
    /// Builds a CSV file from historical tag values
    /// </summary>
    public class HistoricalValuesCsvBuilder
    {
        /// <summary>
        /// Creates a CSV from the given values
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public byte[] CreateCsv(IEnumerable<HistoricalValueModel> values)
        {
            var csv = new byte[0];

            using(var memoryStream = new MemoryStream())
            using(var streamWriter = new StreamWriter(memoryStream))
            using(var csvWriter = new CsvWriter(streamWriter))
            {
                // With an empty values sequence the result holds only this header row.
                AddHeader(csvWriter, _headerFields);

                foreach(var value in values)
                {
                    AddTagRecord(csvWriter, value);
                }

                // Each writer buffers into the one below it; without flushing both, ToArray would
                // miss the last rows.
                csvWriter.Flush();
                streamWriter.Flush();
                memoryStream.Flush();

                csv = memoryStream.ToArray();
            }

            return csv;
        }

        /// <summary>
        /// Adds a new record to the CSV
        /// </summary>
        private void AddTagRecord(CsvWriter csvWriter, HistoricalValueModel value)
        {
            // The row break comes before each record's fields, closing the header or previous row,
            // so the last record has no trailing line break.
            csvWriter.NextRecord();
            csvWriter.WriteField(value.Path);
            csvWriter.WriteField(value.Type);
            // Uses a 12-hour clock with an AM/PM marker, and the invariant culture keeps this text
            // the same on any machine locale.
            csvWriter.WriteField(value.Timestamp.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture));
            csvWriter.WriteField(value.Value);
        }

        /// <summary>
        /// Adds the CSV header
        /// </summary>
        private void AddHeader(CsvWriter csvWriter, IEnumerable<string> headerFields)
        {
            foreach(var field in headerFields)
            {
                csvWriter.WriteField(field);
            }
        }

        private List<string> _headerFields = new List<string>
        {
            "Path",
            "Type",
            "Timestamp",
            "Value"
        };
    }
}
