/*
 * Administrator-only pages in the Management area list, create, edit and delete relationship
 * records through the context's RelationShips set. Index loads every row for the list view. The
 * GET AddEdit shows either a stored record or a blank one. The POST AddEdit uses the posted Id to
 * choose between updating and inserting, then redirects back to Index. Delete loads the record by
 * id, removes it and also returns to Index.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles ="Administrator")]
    public class RelationShipsController : Controller
    {
        MessengerContext _messengerContext;
        public RelationShipsController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }
        public async Task<IActionResult> Index()
        {
            var relationShips =await _messengerContext.RelationShips.GetAll();
            return View(relationShips);
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A null or non-positive id, such as 0, falls through to a blank record. That form
            // posts back with Id 0, so the POST action inserts a new row.
            if (id != null && id > 0)
            {
                var relation = await _messengerContext.RelationShips.Get((int)id);
                return View(relation);
            }
            return View(new RelationShip());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> AddEdit(int Id,  string Title)
        {
            RelationShip relationShip;
            // For an existing row only Title is overwritten on the stored entity, so its other
            // columns keep their stored values when it is updated.
            if (Id > 0)
            {
                relationShip = await _messengerContext.RelationShips.Get(Id);
                relationShip.Title = Title;
            }
            else
            {
                relationShip = new RelationShip() { Title = Title };
            }
            // If validation fails, nothing is saved and the form is shown again with the built
            // record, which for an edit is the stored one carrying the new Title.
            if (ModelState.IsValid)
            {
                if (Id>0)
                {
                    var relation = await _messengerContext.RelationShips.Update(relationShip);
                }
                else
                {
                    var relation = await _messengerContext.RelationShips.Insert(relationShip, false, false);
                }
                
                return RedirectToAction("Index", "RelationShips", new { area = "Management" });
            }
            return View(relationShip);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int Id)
        {
            var relation = await _messengerContext.RelationShips.Get(Id);
             await _messengerContext.RelationShips.Remove(relation);
            return RedirectToAction("Index", "RelationShips", new { area = "Management" });
        }
    }
}
