/*
 * Pairs a practice name with its practice token as two strings.
 */
namespace LanraTec.Models.Api
{
    public class PracticeDetailModel
    {
        public string PracticeName { get; set; }

        public string PracticeToken { get; set; }
    }
}
