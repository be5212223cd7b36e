/*
 * Administrator pages for listing, adding, editing and deleting Building records. Each action is a
 * direct call into the Buildings set helpers on the context: GetAll, Get, Insert, Update and
 * Remove. One AddEdit pair serves both creating and editing, and an Id of 0 or less means a new
 * record.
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
    public class BuildingsController : Controller
    {
        MessengerContext _messengerContext;

        public BuildingsController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }

        public async Task<IActionResult> Index()
        {
            var Buildings = await _messengerContext.Buildings.GetAll();

            return View(Buildings);
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A missing or non-positive id opens an empty form for a new building.
            if (id.HasValue && id.Value > 0)
                return View(await _messengerContext.Buildings.Get(id.Value));
            else
                return View(new Building());
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AddEdit(int Id, string Title)
        {
            Building m;
            // The record is loaded and given the posted Title before validation, so an invalid
            // post re-renders with what was typed.
            if (Id > 0)
            {
                m = await _messengerContext.Buildings.Get(Id);
                m.Title = Title;
            }
            else
            {
                m = new Building() { Title = Title };
            }
            if (ModelState.IsValid)
            {
                if (Id > 0)
                    await _messengerContext.Buildings.Update(m);
                else
                    await _messengerContext.Buildings.Insert(m);
                return RedirectToAction("Index", "Buildings", new { area = "Management" });
            }
            return View(m);

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int Id)
        {
            // The record is fetched by Id and passed straight to Remove, then the list is shown
            // again.
            var item = await _messengerContext.Buildings.Get(Id);
            await _messengerContext.Buildings.Remove(item);
            return RedirectToAction("Index", "Buildings", new { area = "Management" });
        }
    }
}
