/*
 * Pairs a Survey with its individual answers. Each answer carries the chosen index and text, the
 * time it was given, and the respondent's full name and personnel number.
 */
using Messenger.Areas.Identity.Data;
using System;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class MonitorSurveyResultDto
    {
        public Survey Survey { get; set; }
        public List<SurveyMonitorResultDto> SurveyResults { get; set; }
    }

    public class SurveyMonitorResultDto
    {
        public int AnswerIndex { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Answer { get; set; }
        public string FullName { get; set; }
        public string PersonnelNo { get; set; }
    }
}
