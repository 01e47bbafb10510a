/*
 * Values start explicitly at 1, so zero, the enum default, names no action.
 */
namespace LanraTec.Common.Enumerations {
    public enum Actions {
        CancelledByGp = 1,
        AlertRecommendationViewed = 2,
    }
}
