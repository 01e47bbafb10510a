/*
 * Values are implicit, counting from zero in declaration order.
 */
namespace LanraTec.Common.Enumerations {
    public enum Applications {
        Desktop,
        Extractor,
        Updater,
        Setup,
        ACGProcessTool
    }
}
