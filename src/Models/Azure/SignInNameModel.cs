/*
 * Pairs a sign-in name type with its value as two strings.
 */
namespace LanraTec.Models.Azure
{
    public class SignInNameModel
    {
        public string Type { get; set; }

        public string Value { get; set; }
    }
}
