using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A user's answer to a survey.
/// </summary>
public class SurveyUserAnswer : BaseEntity
{
}
