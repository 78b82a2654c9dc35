namespace Cyrovex.OptionsShared.Models.Response;

public enum FileProcessingErrorCode
{
	/// <summary>
	/// Successful file updated.
	/// </summary>
	OK = 0,

	/// <summary>
	/// Explicit values keep the serialized numbers stable if members are added or reordered.
	/// </summary>
	NoSearchResults = 10001
}
