/*
 * Result codes for file processing responses, with OK as zero.
 */
namespace Cyrovex.OptionsShared.Models.Response
{
    public enum FileProcessingErrorCode
    {
        OK = 0,
        NoSearchResults = 10001,
    }
}
