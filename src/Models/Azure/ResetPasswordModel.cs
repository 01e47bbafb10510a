/*
 * Wraps a password profile as its only member, which is null by default.
 */
namespace LanraTec.Models.Azure
{
    public class ResetPasswordModel
    {
        public PasswordProfileModel PasswordProfile { get; set; }
    }
}
