/*
 * Administrator pages for listing, adding, editing and deleting Company records through the
 * Companies set helpers on the context: GetAll, Get, Insert, Update and Remove. A single AddEdit
 * pair handles both creation and editing, and an Id of 0 or less stands for a company not yet
 * stored.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = ("Administrator"))]
    public class CompaniesController : Controller
    {
        MessengerContext _messengerContext;

        public CompaniesController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }

        public async Task<IActionResult> Index()
        {
            var Companies = await _messengerContext.Companies.GetAll();

            return View(Companies);
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A positive id loads the existing company; anything else gives a blank Company for
            // the add form.
            if (id.HasValue && id.Value > 0)
                return View(await _messengerContext.Companies.Get(id.Value));
            else
                return View(new Company());
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AddEdit(int Id, string Title)
        {
            Company m;
            // The Title is applied before ModelState is checked, so a failed post shows the
            // submitted value rather than the stored one.
            if (Id > 0)
            {
                m = await _messengerContext.Companies.Get(Id);
                m.Title = Title;
            }
            else
            {
                m = new Company() { Title = Title };
            }
            if (ModelState.IsValid)
            {
                // The same positive-Id test that chose load versus new also chooses Update versus
                // Insert.
                if (Id > 0)
                    await _messengerContext.Companies.Update(m);
                else
                    await _messengerContext.Companies.Insert(m);
                return RedirectToAction("Index", "Companies", new { area = "Management" });
            }
            return View(m);

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int Id)
        {
            // Looks the company up by Id and removes it, then redirects to the Companies index.
            var item = await _messengerContext.Companies.Get(Id);
            await _messengerContext.Companies.Remove(item);
            return RedirectToAction("Index", "Companies", new { area = "Management" });
        }
    }
}
