/*
 * Query result ordering; Ascending is the default zero value.
 */
namespace NationalInstruments.Skyline.TagHistorian.HttpObjects
{
    public enum SortOrder
    {
        Ascending = 0,
        Descending = 1,
    }
}
