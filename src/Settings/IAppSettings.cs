using LanraTec.Models.Core;
using LanraTec.Models.Enumerations;
using System;

namespace LanraTec.Common.Settings {
    /// <summary>
    /// ICloneable is already inherited through ISettings; the repeat changes nothing.
    /// </summary>
    public interface IAppSettings : ISettings, ICloneable {
        /// <summary>
        /// Get-only, so the API address is decided by the implementation, for example from
        /// Environment, and cannot be set directly.
        /// </summary>
        Uri ApiUrl { get; }
        Int32 CommandTimeout { get; set; }
        String Connection { get; set; }
        CodeEnvironment Environment { get; set; }
        /// <summary>
        /// Get-only; changes go through UpdatePracticeID or UpdatePractice.
        /// </summary>
        Int32 PracticeID { get; }
        String PracticeName { get; set; }
        String PracticePackage { get; set; }
        String PracticeToken { get; set; }

        /// <summary>
        /// Error flag set to true, so any use of this member fails to compile while it stays in the
        /// contract.
        /// </summary>
        [Obsolete("Terminal Services Site setting is obsolete.", true)]
        Boolean TerminalServicesSite { get; set; }

        /// <summary>
        /// Gets or sets the HL7 import folder.
        /// </summary>
        String HL7ImportFolder { get; set; }

        /// <summary>
        /// Updates the Practice values.
        /// </summary>
        /// <param name="practice">The Practice containing the new values.</param>
        Boolean UpdatePractice(PracticeModel practice);

        /// <summary>
        /// Updates the Practice ID.
        /// </summary>
        /// <param name="practiceID">The Practice ID.</param>
        void UpdatePracticeID(Int32 practiceID);
    }
}
