/*
 * Lets administrators list, create, rename and delete gender titles in the Management area,
 * working through the GenderTitles set on the injected context. The GET AddEdit form posts to the
 * POST AddEdit, which updates or inserts depending on the Id and then returns to Index, as Delete
 * also does.
 */
using Messenger.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = "Administrator")]
    public class GenderTitlesController : Controller
    {
        private MessengerContext _messengerContext;
        public GenderTitlesController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }
        public async Task<IActionResult> Index()
        {
            var model = await _messengerContext.GenderTitles.GetAll();
            return View(model);
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A positive id opens an existing title for editing; any other id yields a blank title
            // for creation.
            var model = (id != null && id > 0) ? await _messengerContext.GenderTitles.Get(id ?? 0) : new Identity.Data.GenderTitle();
            return View(model);
        }
        [HttpPost()]
        public async Task<IActionResult> AddEdit(int Id, string Title)
        {
            Identity.Data.GenderTitle genderTitle = new();
            // The Id decides both which object is built here and, further down, whether Update or
            // Insert runs, so the two checks must stay in step.
            if (Id > 0)
            {
                genderTitle = await _messengerContext.GenderTitles.Get(Id);
                genderTitle.Title = Title;
            }
            else
            {
                genderTitle = new Identity.Data.GenderTitle() { Title = Title };
            }
            if (ModelState.IsValid)
            {
                if (Id > 0)
                {
                    var result = await _messengerContext.GenderTitles.Update(genderTitle);
                }
                else
                {
                    var result = await _messengerContext.GenderTitles.Insert(genderTitle);
                }
                return RedirectToAction(nameof(Index), controllerName: "GenderTitles", new { area = "Management" });
            }
            // When model validation fails, the form is shown again with the entered title instead
            // of redirecting.
            return View(genderTitle);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int Id)
        {
            var model = await _messengerContext.GenderTitles.Get(Id);
            var result = await _messengerContext.GenderTitles.Remove(model);
            return RedirectToAction(nameof(Index), controllerName: "GenderTitles", new { area = "Management" });
        }
    }
}
