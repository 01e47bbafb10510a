/*
 * Requires each settings type to provide Default and also Clone, which ICloneable declares with an
 * object return type.
 */
using System;

namespace LanraTec.Common.Settings {
    public interface ISettings : ICloneable {
        void Default();
    }
}
