/*
 * Serves template lists by delegating to a lazily created DesktopService, and keeps the practice
 * id, practitioner id and PHN flag copied from the settings given at construction.
 */
using LanraTec.Common.Settings;
using LanraTec.Common.Status;
using LanraTec.Models.Templates;
using System;
using System.Collections.Generic;

namespace LanraTec.Common.Services
{
    public class TemplatesService : BaseStatusClass
    {
        private readonly Lazy<DesktopService> _desktop;
        private int _practiceID;
        private int _practitionerID;
        private readonly bool _phnUser;

        /// <summary>
        /// The ids and flag are copied as values, so later changes to the settings objects reach
        /// this service only through UpdatePracticeID and UpdatePractitionerID.
        /// </summary>
        public TemplatesService(Lazy<DesktopService> desktop, DesktopSettings practiceSettings, PractitionerSettings practitionerSettings)
        {
            _desktop = desktop;
            _practiceID = practiceSettings.PracticeID;
            _practitionerID = practitionerSettings.PractitionerId;
            _phnUser = practiceSettings.PHNUser;
        }

        public TemplatesService(ApplicationServices services)
            : this(services.Desktop, services.DesktopSettings, services.PractitionerSettings)
        {
        }

        public void UpdatePracticeID(int practiceID)
        {
            _practiceID = practiceID;
        }

        public void UpdatePractitionerID(int practitionerID)
        {
            _practitionerID = practitionerID;
        }

        public List<TemplateModel> GetTemplates()
        {
            // The first call creates the DesktopService through the Lazy, and later calls reuse
            // it.
            return _desktop.Value.GetTemplates();
        }
    }
}
