/*
 * Defines the tag historian's error codes as static fields, each registered once through
 * ErrorCode.Register under the shared "TagHistorian" category when the class is first initialized.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TagHistorian
{
    public static class TagHistorianErrorCodes
    {
        /// <summary>
        /// Because each name comes from nameof, renaming a field also changes the name it is
        /// registered with.
        /// </summary>
        public static readonly ErrorCode InvalidConfiguration = ErrorCode.Register(
            "TagHistorian", nameof(InvalidConfiguration), "Invalid tag historian service configuration.");

        public static readonly ErrorCode MalformedDatabaseEntry = ErrorCode.Register(
            "TagHistorian", nameof(MalformedDatabaseEntry), "Malformed database entry.");

        public static readonly ErrorCode BadRequest = ErrorCode.Register(
            "TagHistorian", nameof(BadRequest), "Bad Request.");

        public static readonly ErrorCode DatabaseTimeout = ErrorCode.Register(
            "TagHistorian", nameof(DatabaseTimeout), "Database timeout.");

        public static readonly ErrorCode DatabaseError = ErrorCode.Register(
            "TagHistorian", nameof(DatabaseError), "Database error.");

        public static readonly ErrorCode OperationCanceled = ErrorCode.Register(
            "TagHistorian", nameof(OperationCanceled), "Operation canceled.");

        /// <summary>
        /// Unlike the other messages, this one holds a {0} placeholder for one argument, the id.
        /// </summary>
        public static readonly ErrorCode InvalidId = ErrorCode.Register(
            "TagHistorian", nameof(InvalidId), "Invalid id: {0}.");
    }
}
