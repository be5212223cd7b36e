/*
 * Per-survey answer tally: counts for six answer choices and the total count.
 */
namespace Messenger.Models
{
    public class SurveyResultDto
    {
        public int SurveyId { get; set; }
        public int FirstRes { get; set; }
        public int SecondRes { get; set; }
        public int ThirdRes { get; set; }
        public int FourthRes { get; set; }
        public int FifthRes { get; set; }
        public int SixthRes { get; set; }
        public int CountAll { get; set; }
    }
}
