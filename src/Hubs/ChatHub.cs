/*
 * Relays a caller's text through SignalR to every connection, to one connection id, or to a named
 * group. All three paths HTML-encode the text and invoke the same "ReceiveMessage" client method.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;

namespace Messenger.Hubs
{
    public class ChatHub : Hub
    {

        public async Task SendMessageToAll(string message)
        {
            // Clients get already-escaped text, so encoding it again would show literal entities.
            await Clients.All.SendAsync("ReceiveMessage", System.Web.HttpUtility.HtmlEncode(message));
           
        }
        public async Task SendMessage(string userConnectionId, string message)
        {
            
            await Clients.Client(userConnectionId).SendAsync("ReceiveMessage", System.Web.HttpUtility.HtmlEncode(message));

        }
        public async Task SendMessageToGroup(string connectionGroupid, string message)
        {

            await Clients.Group(connectionGroupid).SendAsync("ReceiveMessage", System.Web.HttpUtility.HtmlEncode(message));

        }




    }
}
