/*
 * Has no properties, so no flag binds and any JSON object deserializes to it.
 */
namespace Cyrovex.HtmlToPdf;

public sealed class HtmlToPdfJobOptions
{
}
