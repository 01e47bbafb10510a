/*
 * Components are numbered explicitly from 1 to 13, so reordering members leaves each stored value
 * unchanged.
 */
namespace LanraTec.Common.Enumerations {
    public enum Component {
        LanraTecCommon = 1,
        LanraTecData = 2,
        LanraTecForms = 3,
        LanraTecModel = 4,
        LanraTecDesktop = 5,
        LanraTecExtractor = 6,
        PrimaryWeb = 7,
        PrimaryAPI = 8,
        LanraTecUpdater = 9,
        PrimaryWebjobs = 10,
        ACG = 11,
        ICPC2 = 12,
        WHOATCCOdes = 13
    }
}
