/*
 * MVC result that returns the given script text with the application/javascript content type.
 */
using Microsoft.AspNetCore.Mvc;

namespace Messenger.Models
{
    public class JavaScriptResult : ContentResult
    {
        public JavaScriptResult(string script)
        {
            Content = script;
            ContentType = "application/javascript";
        }
    }
}
