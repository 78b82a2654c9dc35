/*
 * Processing result codes: OK is implicitly zero, and NoSearchResults is 10001.
 */
namespace Cyrovex.OptionsShared.Models.Response
{
    public enum FileProcessingErrorCode
    {
        OK,
        NoSearchResults = 10001,
    }
}
