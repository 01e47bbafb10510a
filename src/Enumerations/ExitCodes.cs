/*
 * Process exit codes: zero means success and one means error.
 */
namespace LanraTec.Common.Enumerations {
    public enum ExitCodes {
        Ok = 0,
        Error = 1
    }
}
