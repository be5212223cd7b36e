/*
 * Lets administrators list, create, rename and delete departments in the Management area, with
 * every read and write going through the Departments set on the injected context. The GET AddEdit
 * form posts back to the POST AddEdit, and both a successful save and Delete send the browser back
 * to Index.
 */
using Messenger.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = "Administrator")]
    public class DepartmentsController : Controller
    {
        private MessengerContext _messengerContext;
        public DepartmentsController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }
        public async Task<IActionResult> Index()
        {
            var model = await _messengerContext.Departments.GetAll();
            return View(model);
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A positive id loads the stored department for editing; a null, zero or negative id
            // gives an empty department for the create form.
            var model= (id!=null && id > 0)?await _messengerContext.Departments.Get(id??0):new Identity.Data.Department();
            return View(model);
        }
        [HttpPost()]
        public async Task<IActionResult> AddEdit( int Id,string Title)
        {
            // An Id above zero means edit, so the stored record is loaded and its title replaced
            // below; otherwise a new department is built with the posted title.
            Identity.Data.Department dep = (Id > 0) ? await _messengerContext.Departments.Get(Id) : new Identity.Data.Department() { Title= Title };
            if(Id > 0)
            {
                dep.Title=Title;
            }
            if (ModelState.IsValid)
            {
                if(Id > 0)
                {
                    var result = await _messengerContext.Departments.Update(dep);
                }
                else
                {
                    var result = await _messengerContext.Departments.Insert(dep);
                }
                return RedirectToAction(nameof(Index), controllerName: "Departments", new { area = "Management" });
            }
            return View(dep);
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete( int Id)
        {
            var model = await _messengerContext.Departments.Get(Id);
            var result = await _messengerContext.Departments.Remove(model);
            return RedirectToAction(nameof(Index), controllerName: "Departments", new { area = "Management" });
        }
    }
}
