/*
 * Lists credential owners; SvgMakerService passes Ep to LlmOwnerResolver.Resolve.
 */
namespace Cyrovex.Entities.Llm
{
    public enum LlmOwner
    {
        Ep,
        Dw,
    }
}
