/*
 * Values are implicit, so Extraction is 0 and therefore the default.
 */
namespace LanraTec.Common.Enumerations {
    public enum ExtractorProcess {
        Extraction,
        MessageHandling
    }
}
