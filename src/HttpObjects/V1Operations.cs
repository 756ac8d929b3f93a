/*
 * Advertises which version 1 tag historian operations a caller may use, based on the privilege
 * names it holds.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public class V1Operations : OperationMap
    {
        public sealed override Dictionary<string, Operation> Operations { get; set; }
    
        public V1Operations(ICollection<string> privileges)
        {
            // The read privilege unlocks only the query operation, while the write privilege
            // unlocks both the modify and delete operations.
            var readAvailable = privileges.Contains("taghistorian.Read");
            var writeAvailable = privileges.Contains("taghistorian.Write");
            // All three operations are always listed at version 1; a missing privilege sets
            // Available to false instead of dropping the entry.
            this.Operations = new Dictionary<string, Operation>
            {
                {
                    "queryHistoricalTagValues", new Operation
                    {
                        Available = readAvailable,
                        Version = 1
                    }
                },
                {
                    "modifyHistoricalTagValues", new Operation
                    {
                        Available = writeAvailable,
                        Version = 1
                    }
                },
                {
                    "deleteHistoricalTagValues", new Operation
                    {
                        Available = writeAvailable,
                        Version = 1
                    }
                }
            };
        }
    }
}
