/*
 * Administrator-only management of surveys mixes two data paths: the context's entity sets and
 * helpers for CRUD, and a stored procedure plus a repository call over a separate data-access
 * object built from the configured connection string. Create and Edit store the selected groups as
 * one comma-joined string in ToGroups. LoadDatas fills the ViewBag multi-select lists by splitting
 * that string back, so the joined values and the list keys must stay the same identifiers.
 * LoadDatas runs before every create or edit view, including redisplays after failed validation,
 * so the selects are always populated.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Messenger.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Security.Claims;

namespace Messenger.Areas.Management.Controllers
{
    [Authorize(Roles = "Administrator")]
    [Area("Management")]
    public class SurveysController : Controller
    {
        private readonly MessengerContext _context;
        private readonly string _cs;

        public SurveysController(MessengerContext context, IConfiguration iConfiguration)
        {
            _context = context;
            // The raw connection string is kept for MonitorSurveyResult, which builds its own
            // data-access object instead of going through the context.
            _cs = iConfiguration.GetConnectionString("MessengerContextConnection");
        }

        // GET: Management/Surveys
        public async Task<IActionResult> Index()
        {
                // The list comes from the sp_getSurveys stored procedure with no parameters, not
                // from an entity query.
                List<Survey> surveys = await _context.Surveys.GetQuery<Survey>("sp_getSurveys", null,  CommandType.StoredProcedure);
            return View(surveys);
        }
        [Route("Management/Surveys/MonitorSurveyResult/{surveyId}")]
        public async Task<IActionResult> MonitorSurveyResult(int surveyId)
        {
            Messenger.Data.DataAccess dataAccess = new Data.DataAccess(_cs);
            string userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // The repository receives the route's survey id, the data-access object and the
            // signed-in user's id taken from the NameIdentifier claim, and the resulting DTO is
            // rendered directly.
            MonitorSurveyResultDto monitorSurveyResultDto = MessengerRepository.GetMonitorSurveyResult(surveyId, dataAccess, userId);
            return View(monitorSurveyResultDto);
        }

        // GET: Management/Surveys/Details/5
        public async Task<IActionResult> Details(int? id)
        {
            // NotFound is returned when the id is missing, when the Survey set is null, or when no
            // row has that id.
            if (id == null || _context.Survey == null)
            {
                return NotFound();
            }

            var survey = await _context.Survey
                .FirstOrDefaultAsync(m => m.Id == id);
            if (survey == null)
            {
                return NotFound();
            }

            return View(survey);
        }

        // GET: Management/Surveys/Create
        public async Task<IActionResult> Create()
        {
            await LoadDatas(null);
            // New surveys start with IsActive set, and LoadDatas(null) supplies empty user and
            // group selections.
            Survey survey = new Survey()
            {
                IsActive = true
            };
            return View(survey);
        }

        // POST: Management/Surveys/Create
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see http://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create([Bind("Title,UserId,Question,Answer1,Answer2,Answer3,Answer4,Answer5,Answer6,CountOfAnswer,ShowResultToUser,IsActive,StartTime,EndTime")] Survey survey , List<string> ToGroupsId)
        {
            if (ModelState.IsValid)
            {
                // UserId is in the bind list, but any posted value is replaced here by the
                // signed-in user's id.
                survey.UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                // The selected group ids are joined with commas, so ["a","b"] is stored as "a,b"
                // and an empty selection as "". LoadDatas splits this string to preselect the
                // groups.
                survey.ToGroups = string.Join(",", ToGroupsId);
                _context.Add(survey);
                await _context.SaveChangesAsync();
                return RedirectToAction(nameof(Index));
            }
             await LoadDatas(survey);
            return View(survey);
        }

        // GET: Management/Surveys/Edit/5
        public async Task<IActionResult> Edit(int? id)
        {
            if (id == null || _context.Survey == null)
            {
                return NotFound();
            }

            var survey = await _context.Survey.FindAsync(id);
            if (survey == null)
            {
                return NotFound();
            }
            await LoadDatas(survey);
            return View(survey);
        }

        // POST: Management/Surveys/Edit/5
        // To protect from overposting attacks, enable the specific properties you want to bind to.
        // For more details, see http://go.microsoft.com/fwlink/?LinkId=317598.
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, [Bind("Title,Id,UserId,Question,Answer1,Answer2,Answer3,Answer4,Answer5,Answer6,CountOfAnswer,ShowResultToUser,IsActive,StartTime,EndTime")] Survey survey, List<string> ToGroupsId)
        {
            // The route id must match the posted Id. A mismatch gives NotFound before anything is
            // loaded.
            if (id != survey.Id)
            {
                return NotFound();
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // Each editable field is copied onto the stored entity instead of attaching
                    // the posted one. Because UserId and ToUsers are not copied, the author and
                    // recipient users keep their stored values.
                    var storedSurvey = await _context.Surveys.Get(survey.Id);
                    storedSurvey.Title = survey.Title;
                    storedSurvey.Question = survey.Question;
                    storedSurvey.Answer1 = survey.Answer1;
                    storedSurvey.Answer2 = survey.Answer2;
                    storedSurvey.Answer3 = survey.Answer3;
                    storedSurvey.Answer4 = survey.Answer4;
                    storedSurvey.Answer5 = survey.Answer5;
                    storedSurvey.Answer6 = survey.Answer6;
                    storedSurvey.CountOfAnswer = survey.CountOfAnswer;
                    storedSurvey.ShowResultToUser = survey.ShowResultToUser;
                    storedSurvey.ToGroups = string.Join(",", ToGroupsId);
                    storedSurvey.IsActive = survey.IsActive;
                    storedSurvey.StartTime = survey.StartTime;
                    storedSurvey.EndTime = survey.EndTime;
                    var obj = await _context.Surveys.Update(storedSurvey);
                }
                catch (DbUpdateConcurrencyException)
                {
                    // On a concurrency conflict, a row that no longer exists yields NotFound. Any
                    // other conflict is rethrown.
                    if (!SurveyExists(survey.Id))
                    {
                        return NotFound();
                    }
                    else
                    {
                        throw;
                    }
                }
                return RedirectToAction(nameof(Index));
            }
            await LoadDatas(survey);
            return View(survey);
        }

        // GET: Management/Surveys/Delete/5
        public async Task<IActionResult> Delete(int? id)
        {
            if (id == null || _context.Survey == null)
            {
                return NotFound();
            }

            var survey = await _context.Survey
                .FirstOrDefaultAsync(m => m.Id == id);
            if (survey == null)
            {
                return NotFound();
            }

            return View(survey);
        }

        // POST: Management/Surveys/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            if (_context.Survey == null)
            {
                return Problem("Entity set 'MessengerContext.Survey'  is null.");
            }
            var survey = await _context.Survey.FindAsync(id);
            // An id with no matching row removes nothing, but the action still saves and redirects
            // to Index.
            if (survey != null)
            {
                await _context.Surveys.Remove(survey);
            }

            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }

        private bool SurveyExists(int id)
        {
          return _context.Survey.Any(e => e.Id == id);
        }
        /// <summary>
        /// This prepares the user and group multi-select lists with the survey's current choices
        /// preselected.
        /// </summary>
        private async Task LoadDatas(Survey? value)
        {
            // Create passes null, so a blank survey stands in. Both recipient strings are
            // coalesced to "" so that Split never runs on null.
            value ??= new Survey();
            value.ToUsers = value.ToUsers ?? "";
            value.ToGroups = value.ToGroups ?? "";
           // Users are projected to an Id and a "First Last" display name.
           var users=await  _context.Users.Select(r => new
            {
                FullName = (r.FirstName + " " + r.LastName),
                Id = r.Id
            }).ToListAsync();
            // Entries whose name is blank after trimming are dropped, so a user with both name
            // parts empty never appears in the list.
            users = users.Where(r => (r.FullName ?? "").Trim() != "").ToList();
            // Users are keyed by Id and preselected from the comma-separated ToUsers values.
            ViewBag.ToUsers = new MultiSelectList(users, "Id", "FullName", value.ToUsers.Split(','));
            var groups = await _context.Groups.GetAll();
            groups = groups.Where(r => (r.Title ?? "").Trim() != "").ToList();
            // Groups are keyed by GroupUniqueeId, which is the value posted back as ToGroupsId and
            // joined into ToGroups, so preselection matches what was saved.
            ViewBag.ToGroups= new MultiSelectList(groups, nameof(Group.GroupUniqueeId), nameof(Group.Title), value.ToGroups.Split(','));
        }
    }
}
