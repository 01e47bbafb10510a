/*
 * Holds a password and two flags about forcing or enforcing password changes.
 */
namespace LanraTec.Models.Azure
{
    public class PasswordProfileModel
    {
        public bool EnforceChangePasswordPolicy { get; set; }

        public bool ForceChangePasswordNextLogin { get; set; }

        public string Password { get; set; }
    }
}
