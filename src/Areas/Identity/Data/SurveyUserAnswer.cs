using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A user's answer to a survey.
/// </summary>
public class SurveyUserAnswer : BaseEntity
{
    public int SurveyId { get; set; }

    /// <summary>
    /// The chosen answer, 1 to 6.
    /// </summary>
    public int AnswerIndex { get; set; }
}
