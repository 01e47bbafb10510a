/*
 * Each report has a fixed number from 1 to 14, so stored values survive reordering, and zero, the
 * enum default, matches no report.
 */
namespace LanraTec.Common.Enumerations {
    public enum Reports {
        PracticePopulationProfile = 1,
        SummaryReportOptimisingCare = 2,
        PreAccreditationDataQualityChecks = 3,
        DataQualityandCompleteness = 4,
        Pregnantwomenwithoutvaccinations = 5,
        ProactiveHealthAssessments = 6,
        CoordinatedCarePlanning = 7,
        MedicationSafetyIssues = 8,
        Preventativecare = 9,
        MissingDiagnosis = 10,
        HighRiskPatientCare = 11,
        MissingLifestylerecords = 12,
        PHNPopulationProfile = 13,
        PIPQIIncentiveQualityImprovementMeasures = 14
    }
}
