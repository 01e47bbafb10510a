/*
 * Values are implicit, so Winstall is 0 and the default, and Squirrel is 1.
 */
namespace LanraTec.Common.Enumerations {
    public enum SetupType {
        Winstall,
        Squirrel
    }
}
