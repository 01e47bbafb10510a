/*
 * Lists the code environments. Undefined comes first, so it is the default value 0.
 */
namespace LanraTec.Models.Enumerations
{
    public enum CodeEnvironment
    {
        Undefined,
        Development,
        Live,
        LiveTest,
        Localhost,
        Production,
        ProductionTest,
        Integration,
        QA,
        Test
    }
}
